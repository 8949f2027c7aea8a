using System.Reflection;
using windows_clementine.Services;

namespace windows_clementine.Tests;

internal static class TestPaths
{
    private static readonly object Gate = new();
    private static bool _prepared;

    /// <summary>Points AppPaths at a temporary data root and marks it hardened (WindowsIdentity throws on Linux).</summary>
    public static void Prepare()
    {
        lock (Gate)
        {
            if (_prepared)
            {
                return;
            }

            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("clementine-tests-").FullName);
            typeof(AppPaths).GetField("_rootDirectoryHardened", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, true);
            _prepared = true;
        }
    }
}
