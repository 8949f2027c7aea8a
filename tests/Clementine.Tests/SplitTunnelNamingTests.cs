/*
 * Checks that PlanAddition compares paths case-insensitively, trims spaces, drops blank and
 * repeated entries, and reports already-listed paths in the spelling they were given.
 */
using windows_clementine.Services;

namespace windows_clementine.Tests;

public class SplitTunnelNamingTests
{
    [Fact]
    public void PlanAdditionAddsOnlyNewPathsAndReportsThoseAlreadyListed()
    {
        var plan = SplitTunnelNaming.PlanAddition(
            [@"C:\Games\game.exe"],
            [@"c:\games\GAME.exe", @" C:\Tools\tool.exe ", @"C:\Tools\tool.exe", "  "]);

        Assert.Equal([@"C:\Tools\tool.exe"], plan.ToAdd);
        Assert.Equal([@"c:\games\GAME.exe"], plan.AlreadyPresent);
    }
}
