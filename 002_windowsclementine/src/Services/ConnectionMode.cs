/*
 * Two connection modes, Auto and Manual; Auto is the default zero.
 */
namespace windows_clementine.Services;

public enum ConnectionMode
{
    Auto,
    Manual
}
