namespace windows_clementine.Services;

/// <summary>The TUN adapter could not be created, and no fallback adapter is left to try.</summary>
public sealed class TunAdapterUnavailableException(string message, Exception innerException)
    : Exception(message, innerException);
