using windows_clementine.Models;

namespace windows_clementine.Services;

public sealed record OperationResult(bool Success, string Message);

public sealed record XrayProbeResult(VlessProfile Profile, bool Success, TimeSpan Elapsed, string? Error);
