using System.Reflection;
using windows_clementine.Services;

namespace windows_clementine.Tests;

// Points AppPaths at a temporary LocalApplicationData and marks its root as hardened (NOTES.md, "Testing on Linux").
internal static class TestPaths
{
    /// <summary>
    /// Created once per process, so every test that calls Use shares this root. On Linux, .NET
    /// resolves LocalApplicationData from XDG_DATA_HOME, so the variable has to be set before
    /// AppPaths first asks for it.
    /// </summary>
    private static readonly Lazy<string> Root = new(() =>
    {
        var root = Directory.CreateTempSubdirectory("clementine-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        // GetField returns null if the private field is renamed. The ! then makes the first test
        // to call Use fail with a NullReferenceException.
        typeof(AppPaths).GetField("_rootDirectoryHardened", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, true);
        return root;
    });

    /// <summary>
    /// Touching Value runs the setup. Later calls cost nothing.
    /// </summary>
    public static void Use() => _ = Root.Value;
}
