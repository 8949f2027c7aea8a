/*
 * Checks that UninstallEngine throws InvalidOperationException instead of deleting when the
 * install directory is a filesystem root.
 */
using Clementine.Maintenance;

namespace windows_clementine.Tests;

public class UninstallEngineTests
{
    [Fact]
    public void UninstallRefusesADriveRoot()
    {
        var root = Path.GetPathRoot(Path.GetTempPath())!;
        var options = new MaintenanceOptions(MaintenanceAction.Uninstall, root, null, false, true, false);

        Assert.Throws<InvalidOperationException>(() => UninstallEngine.Uninstall(options, null));
    }
}
