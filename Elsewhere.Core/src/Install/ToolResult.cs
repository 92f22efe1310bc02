namespace Elsewhere.Core.Install;

/// <summary>The outcome of one helper-tool invocation.</summary>
public sealed record ToolResult(int ExitCode, string StdOut, string StdErr)
{
    /// <summary>
    /// Only exit code zero counts as success; output on stderr alone does not make a run fail.
    /// </summary>
    public bool Succeeded => ExitCode == 0;
}
