/*
 * Immutable result records for services: general operation outcome, Xray probe timing and error,
 * warmup flags, core telemetry, balancer tag, endpoint count, and prepared config port with
 * profiles.
 */
using windows_clementine.Models;

namespace windows_clementine.Services;

public sealed record OperationResult(bool Success, string Message);

public sealed record XrayProbeResult(VlessProfile Profile, bool Success, TimeSpan Elapsed, string? Error);

public sealed record XrayWarmupSnapshot(bool HasTransport, bool HasHttp, string? TransportProbe);

public sealed record XrayCoreTelemetry(XrayTrafficStats? TrafficStats, long? WorkingSetBytes);

public sealed record XrayBalancerSelection(string? EffectiveTag);

public sealed record CoreBalancerPlan(int EndpointCount);

public sealed record XrayPreparedConfig(int ServerPort, IReadOnlyList<VlessProfile> AppliedPool);
