using System.Reflection;
using System.Runtime.InteropServices;

namespace Elsewhere.Core.Install;

/// <summary>
/// What a signing failure needs printing next to before it is useful: what version, on what platform, and what
/// the log had just said.
/// </summary>
/// <remarks>
/// Everything here is read from the process and the log file, so the report can be taken in the middle of the operation
/// that just failed.
/// </remarks>
public static class SigningDiagnostics
{
    /// <summary>An Apple ID masked to its first character and its domain, or <c>?</c> when it is not an address.</summary>
    public static string Masked(string appleId)
    {
        // Splitting at the first '@' only, so everything after it, including any further '@', is
        // kept as the domain.
        var parts = appleId.Trim().Split('@', 2);
        return parts.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0
            ? $"{parts[0][0]}***@{parts[1]}"
            : "?";
    }

    /// <summary>The program version, the operating system, and the architecture the process is actually running on.</summary>
    /// <remarks>
    /// The informational version from the executable's metadata first, since that is the string a release was stamped with;
    /// the assembly version is the fallback for a build that carries none.
    /// <para>
    /// The process architecture is reported as well when it differs from the operating system's, so a process running under
    /// emulation can be told apart from a native one.
    /// </para>
    /// </remarks>
    public static string EnvironmentSummary()
    {
        var version = System.Reflection.Assembly.GetEntryAssembly()?
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
            ?? "?";

        // The informational version may carry build metadata after a '+' (such as a commit); only the version before it is
        // reported.
        var plus = version.IndexOf('+');
        // A '+' at index 0 is left alone, so the version is never cut down to an empty string.
        if (plus > 0)
            version = version[..plus];

        return $"{version} · {RuntimeInformation.OSDescription.Trim()} · {RuntimeInformation.OSArchitecture}" +
            (RuntimeInformation.ProcessArchitecture != RuntimeInformation.OSArchitecture ? $" (app runs as {RuntimeInformation.ProcessArchitecture})" : "");
    }

    /// <summary>The last lines of the persistent signing log, prefixed with the environment, for pasting into an issue.</summary>
    public static string Report(string logPath, int lastLines = 60)
    {
        // Only I/O and permission failures become a line in the report; any other exception still
        // propagates.
        string[] tail;
        try
        {
            // Blank lines are dropped before taking the tail, so lastLines counts only non-empty
            // lines.
            tail = File.Exists(logPath)
                ? File.ReadAllLines(logPath).Where(l => l.Length > 0).TakeLast(lastLines).ToArray()
                : ["(no log yet)"];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The report is still produced with the reason in place of the log, since it is taken
            // while something has already failed.
            tail = ["(couldn't read the log: " + e.Message + ")"];
        }

        // Two line breaks separate the header from the log tail, and the report always ends with a
        // line break.
        return $"Elsewhere diagnostics{Environment.NewLine}{EnvironmentSummary()}{Environment.NewLine}{Environment.NewLine}" +
            string.Join(Environment.NewLine, tail) + Environment.NewLine;
    }
}
