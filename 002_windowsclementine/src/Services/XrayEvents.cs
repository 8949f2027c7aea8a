/*
 * Event data for an Xray process exit: exit code and whether the exit was expected.
 */
namespace windows_clementine.Services;

public sealed class XrayProcessExitedEventArgs : EventArgs
{
    public XrayProcessExitedEventArgs(int exitCode, bool wasExpected)
    {
        ExitCode = exitCode;
        WasExpected = wasExpected;
    }

    public int ExitCode { get; }

    public bool WasExpected { get; }
}
