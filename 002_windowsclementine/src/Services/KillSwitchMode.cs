/*
 * Three kill switch settings: Off, Auto, Always; Off is the default.
 */
namespace windows_clementine.Services;

public enum KillSwitchMode
{
    Off,
    Auto,
    Always
}
