/*
 * Seven connection health states; Unknown is the default zero value.
 */
namespace windows_clementine.Models;

public enum ConnectionHealth
{
    Unknown,
    Healthy,
    NoNetwork,
    NoInternet,
    CaptivePortal,
    RestrictedNetwork,
    NodeUnreachable
}
