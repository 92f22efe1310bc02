using System.Diagnostics;

using Elsewhere.Core.Storage;

namespace Elsewhere.App.Platform;

/// <summary>
/// Host-side pieces of Apple signing: its own diagnostic log, the build-time switch and the
/// cleanup of the old renewal task.
/// </summary>
internal static class AppleSigningHost
{
    /// <summary>
    /// One-line diagnostic appended to the signing log. Failures to write are ignored.
    /// </summary>
    internal static void SigningLog(string line)
    {
        try
        {
            // The lock keeps appends from different threads in this process from interleaving
            // within the file.
            lock (SigningLogGate)
            {
                Directory.CreateDirectory(AppPaths.LocalDir);
                // The "O" format gives a round-trip timestamp with its UTC offset.
                File.AppendAllText(AppPaths.SigningLogFile,
                    $"{DateTimeOffset.Now:O}  {line}{Environment.NewLine}");
            }
        }
        catch { }
    }

    /// <summary>
    /// This is read once per process. It is true only when the assembly carries AppleSigning
    /// metadata equal to "on" in any case. A missing attribute yields null, which compares as
    /// false.
    /// </summary>
    public static bool Enabled { get; } =
        string.Equals(
            typeof(AppleSigningHost).Assembly
                .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                .OfType<System.Reflection.AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "AppleSigning")?.Value,
            "on", StringComparison.OrdinalIgnoreCase);

    // Name of the old renewal task, kept so it can be removed.
    private const string LegacyTaskName = @"\Elsewhere\RenewPhoneApp";

    /// <summary>Removes the old renewal task. Idempotent; safe when it never existed.</summary>
    public static void RemoveLegacyRenewalTask()
    {
        try
        {
            var psi = new ProcessStartInfo("schtasks.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // ArgumentList passes the task path as a single argument even with its backslashes. /F
            // skips the confirmation prompt.
            foreach (var arg in new[] { "/Delete", "/TN", LegacyTaskName, "/F" })
                psi.ArgumentList.Add(arg);
            using var p = Process.Start(psi);
            if (p == null) return;
            // The output is read and discarded.
            p.StandardOutput.ReadToEnd();
            p.StandardError.ReadToEnd();
            // The wait is capped at 15 s. The exit code isn't checked, so a task that never
            // existed is not reported.
            p.WaitForExit(15_000);
        }
        catch (Exception ex)
        {
            App.Log("could not remove the old renewal task", ex);
        }
    }

    private static readonly object SigningLogGate = new();
}
