using System.Diagnostics;

namespace Elsewhere.Tests;

/// <summary>A stand-in from stubs/, run with python3 for one test; its first line of output is kept.</summary>
public sealed class StubProcess : IDisposable
{
    private readonly Process _process;

    private StubProcess(Process process, string firstLine)
    {
        _process = process;
        FirstLine = firstLine;
    }

    /// <summary>The repository's root, where Elsewhere.sln is.</summary>
    public static string Root { get; } = FindRoot();

    /// <summary>The first line the stand-in printed (its port, for a server).</summary>
    public string FirstLine { get; }

    public static StubProcess Start(string script, params string[] arguments)
    {
        var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(Root, "stubs", script));
        foreach (var argument in arguments) psi.ArgumentList.Add(argument);
        var process = Process.Start(psi)!;
        string? first = null;
        try { first = process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20)).GetAwaiter().GetResult(); }
        finally { if (first is null) new StubProcess(process, "").Dispose(); } // not left running when it fails to start
        if (first is null) throw new InvalidOperationException(script + " ended before it printed anything");
        // Drained so the stand-in never blocks on a full pipe.
        _ = process.StandardOutput.ReadToEndAsync();
        return new StubProcess(process, first);
    }

    public void Dispose()
    {
        try { _process.Kill(entireProcessTree: true); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        _process.Dispose();
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Elsewhere.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Elsewhere.sln not found above the test folder");
    }
}
