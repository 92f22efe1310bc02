namespace Elsewhere.Core.Install;

/// <summary>
/// What the backend can say about the phone while an install runs: whether the
/// app is installed and which version, and whether the pairing and lockdown
/// records are present.
/// </summary>
public sealed record PhoneStatus(
    bool AppInstalled,
    string? BundleId,
    string? Version,
    string? Build,
    bool PairingPresent,
    bool LockdownPresent)
{
    /// <summary>Nothing confirmed.</summary>
    public static readonly PhoneStatus Unknown = new(false, null, null, null, false, false);

    /// <summary>
    /// The app is on the phone and its pairing record is present.
    /// </summary>
    public bool InstalledAndPaired => AppInstalled && PairingPresent;
}
