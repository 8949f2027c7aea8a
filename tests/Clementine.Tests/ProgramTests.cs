/*
 * Checks how the maintenance tool turns its command line into MaintenanceOptions, and that Main
 * refuses bad arguments with exit code 2.
 */
using Clementine.Maintenance;

namespace windows_clementine.Tests;

public class ProgramTests
{
    [Fact]
    public void ArgumentsBecomeOptions()
    {
        var options = Clementine.Maintenance.Program.ParseArguments(
            ["Update", "--dir", "/opt/Clementine", "--setup", "/tmp/setup", "--desktop-shortcut", "--remove-app-data", "--launch"]);

        Assert.Equal(new MaintenanceOptions(MaintenanceAction.Update, "/opt/Clementine", "/tmp/setup", true, true, true), options);
        // The action name parses without regard to case, since both "Update" and "uninstall" are
        // accepted.
        Assert.Equal(MaintenanceAction.Uninstall, Clementine.Maintenance.Program.ParseArguments(["uninstall"]).Action);
    }

    /// <summary>
    /// The refused cases are no arguments, an unknown action, two actions, and --dir with no value
    /// after it.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("repair")]
    [InlineData("install", "uninstall")]
    [InlineData("install", "--dir")]
    public void WrongArgumentsAreRefused(params string[] args)
    {
        Assert.Equal(2, Clementine.Maintenance.Program.Main(args));
    }
}
