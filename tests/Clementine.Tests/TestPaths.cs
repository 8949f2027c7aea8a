using System.Reflection;
using windows_clementine.Services;

namespace windows_clementine.Tests;

/// <summary>Points AppPaths at a temporary data folder and skips its Windows-only hardening.</summary>
internal static class TestPaths
{
    private static readonly Lazy<bool> Initialized = new(() =>
    {
        var root = Directory.CreateTempSubdirectory("clementine-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        typeof(AppPaths).GetField("_rootDirectoryHardened", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, true);
        return true;
    });

    public static void Initialize() => _ = Initialized.Value;
}
