namespace Elsewhere.Core.Storage;

/// <summary>
/// Where Elsewhere keeps things.
///
/// <list type="bullet">
/// <item>Roaming application data - see <see cref="RoamingDir"/></item>
/// <item>Local application data - logs, signing log, anisette, account and signing folders -
/// see <see cref="LocalDir"/></item>
/// </list>
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Appended to each resolved base, so both Roaming and Local paths end in this folder.
    /// </summary>
    private const string FolderName = "Elsewhere";

    /// <summary>
    /// Resolved once at type initialisation; later changes to the environment do not move these
    /// paths.
    /// </summary>
    public static string RoamingDir { get; } = Resolve(Environment.SpecialFolder.ApplicationData);
    public static string LocalDir { get; } = Resolve(Environment.SpecialFolder.LocalApplicationData);

    public static string LogDir { get; } = Path.Combine(LocalDir, "logs");

    /// <summary>The signing log, under <see cref="LocalDir"/>.</summary>
    public static string SigningLogFile { get; } = Path.Combine(LocalDir, "signing.log");

    /// <summary>Local, not Roaming - device identity is per-machine</summary>
    public static string AnisetteDir { get; } = Path.Combine(LocalDir, "Anisette");

    public static string AppleAccountDir { get; } = Path.Combine(LocalDir, "AppleAccount");

    public static string SigningDir { get; } = Path.Combine(LocalDir, "Signing");

    /// <summary>
    /// Only the base folders and logs are created here; the Anisette, account and signing folders
    /// are left for whoever uses them.
    /// </summary>
    public static void EnsureCreated()
    {
        Directory.CreateDirectory(RoamingDir);
        Directory.CreateDirectory(LocalDir);
        Directory.CreateDirectory(LogDir);
    }

    private static string Resolve(Environment.SpecialFolder folder)
    {
        // DoNotVerify: the path is wanted even when the folder does not exist yet.
        var path = Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify);

        // Fall back to the user profile, then to the temp folder.
        if (string.IsNullOrEmpty(path))
            path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify);
        // Reached when even the user profile is unavailable, so data may then land under the temp
        // folder and not survive cleanup.
        if (string.IsNullOrEmpty(path))
            path = Path.GetTempPath();
        return Path.Combine(path, FolderName);
    }
}
