namespace windows_clementine.Services;

/// <summary>Another VPN's adapter owns internet egress, so the tunnel cannot start.</summary>
public sealed class VpnConflictException(string message) : Exception(message);
