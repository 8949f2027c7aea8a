using windows_clementine.Services;

namespace windows_clementine.Tests;

public class StartupTraceTests
{
    [Fact]
    public void Step_RecordsEachStepAndAFailingStepInTheTraceFile()
    {
        TestPaths.Use();
        var marker = Guid.NewGuid().ToString("N");

        StartupTrace.Mark($"main enter {marker}");
        StartupTrace.Step($"guard {marker}", () => { });
        var failure = Assert.Throws<InvalidOperationException>(
            () => StartupTrace.Step($"redirect {marker}", () => throw new InvalidOperationException("no broker")));

        Assert.Equal("no broker", failure.Message);
        var lines = File.ReadAllLines(StartupTrace.TracePath).Where(line => line.Contains(marker)).ToArray();
        Assert.Equal(5, lines.Length);
        Assert.EndsWith($"main enter {marker}", lines[0]);
        Assert.Contains($"guard {marker} ok", lines[2]);
        Assert.Contains($"redirect {marker} failed", lines[4]);
        Assert.Contains("no broker", lines[4]);
    }
}
