using System.Diagnostics;
using Elsewhere.Core.Install;

namespace Elsewhere.Tests.Device;

public sealed class ProcessToolRunnerTests
{
    private static readonly IToolRunner Runner = new ProcessToolRunner();

    [Theory]
    [InlineData("/nonexistent/idevice-tools")] // cannot start
    [InlineData("sleep")]                      // outlives its timeout
    public async Task A_tool_that_does_not_finish_comes_back_failed(string tool)
    {
        var clock = Stopwatch.StartNew();
        var result = await Runner.RunAsync(tool, ["30"], TimeSpan.FromSeconds(1));
        Assert.False(result.Succeeded);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task Cancelling_ends_the_tool()
    {
        var clock = Stopwatch.StartNew();
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => Runner.RunAsync("sleep", ["30"], TimeSpan.FromMinutes(1), cancel.Token));
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task Input_reaches_the_tool()
    {
        var result = await Runner.RunWithInputAsync("cat", [], "one line\n", TimeSpan.FromSeconds(30));
        Assert.Equal(new ToolResult(0, "one line\n", ""), result);
    }
}
