namespace Elsewhere.Core.Install;

/// <summary>
/// Runs a local helper tool (ideviceinfo, cfgutil, ideviceimagemounter, pymobiledevice3, …) and
/// captures its output. A tool that cannot start resolves as a non-zero <see cref="ToolResult"/>
/// rather than throwing; the orchestrator treats that like any failed tool. Cancellation and
/// timeouts are the runner's business.
/// </summary>
public interface IToolRunner
{
    /// <summary>
    /// A tool that cannot start comes back as a non-zero result here, so callers check Succeeded
    /// instead of catching.
    /// </summary>
    Task<ToolResult> RunAsync(
        string executable, IReadOnlyList<string> arguments, TimeSpan timeout,
        CancellationToken ct = default);

    /// <summary>
    /// Writes <paramref name="standardInput"/> to the tool's stdin, then reads its output as usual.
    /// </summary>
    public Task<ToolResult> RunWithInputAsync(
        string executable, IReadOnlyList<string> arguments, string standardInput,
        TimeSpan timeout, CancellationToken ct = default)
        => throw new NotSupportedException($"{GetType().Name} cannot write to a tool's stdin.");
}
