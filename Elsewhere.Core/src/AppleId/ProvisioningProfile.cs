using System.Security.Cryptography;
using Elsewhere.Core.Install;

namespace Elsewhere.Core.AppleId;

/// <summary>
/// A provisioning profile, read down to what a sideload has to act on: who signed it, which devices it covers, when it lapses,
/// what it grants the app, and the developer certificates it trusts.
/// </summary>
/// <remarks>
/// <see cref="BundleId"/> is derived from <c>application-identifier</c>: everything after the team prefix and its dot.
/// </remarks>
public sealed record ProvisioningProfile(
    string? TeamId,
    string? TeamName,
    string? Name,
    DateTimeOffset? Expires,
    IReadOnlySet<string> Devices,
    bool AllDevices,
    IReadOnlyDictionary<string, object?> Entitlements,
    IReadOnlyList<byte[]> DeveloperCertificates)
{
    /// <summary>
    /// A dot at index 0 or no dot at all gives null; with "ABCDE12345.com.example.app" the result
    /// is "com.example.app", and "ABCDE12345.*" gives "*".
    /// </summary>
    public string? BundleId =>
        Entitlements.GetValueOrDefault("application-identifier") is string identifier && identifier.IndexOf('.') is var dot and > 0
            ? identifier[(dot + 1)..]
            : null;

    /// <summary>
    /// A profile with no expiration date never reads as expired, and one expiring exactly at now
    /// already counts as expired.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) => Expires is { } expires && expires <= now;

    /// <summary>Whether this profile authorizes the app on a device, by its identifier.</summary>
    public bool Covers(string udid) => AllDevices || Devices.Contains(udid.Trim());

    /// <summary>Whether one of this profile's trusted certificates is the certificate a build was signed with.</summary>
    public bool Trusts(byte[] certificateDer) => DeveloperCertificates.Any(certificate => CryptographicOperations.FixedTimeEquals(certificate, certificateDer));

    /// <summary>The profile's entitlements as the plist a build is signed with.</summary>
    public byte[] EntitlementsPlist() => PlistWriter.Write(Entitlements);

    /// <summary>
    /// Reads a profile.
    /// </summary>
    /// <remarks>
    /// Every field is optional; a missing or mistyped field reads as absent. Only a profile that holds no readable plist at all
    /// is refused.
    /// </remarks>
    /// <exception cref="FormatException">The bytes hold no readable plist.</exception>
    public static ProvisioningProfile Parse(byte[] mobileprovision)
    {
        var root = ReadPlist(mobileprovision) ?? throw new FormatException("The provisioning profile holds no readable plist.");

        // Ordinal, case-insensitive and trimmed, so a device listed in another case or with stray
        // spaces still matches Covers.
        var devices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (root.GetValueOrDefault("ProvisionedDevices") is IReadOnlyList<object?> provisioned)
            foreach (var device in provisioned)
                if (device is string udid && !string.IsNullOrWhiteSpace(udid))
                    devices.Add(udid.Trim());

        // Only the first team identifier is kept; an empty list or a non-string first entry leaves
        // TeamId null.
        var teams = root.GetValueOrDefault("TeamIdentifier") as IReadOnlyList<object?>;

        return new ProvisioningProfile(
            TeamId: teams is { Count: > 0 } ? teams[0] as string : null,
            TeamName: root.GetValueOrDefault("TeamName") as string,
            Name: root.GetValueOrDefault("Name") as string,
            Expires: root.GetValueOrDefault("ExpirationDate") is DateTime expires
                // A provisioning date is UTC and is kept that way rather than read into the machine's zone.
                ? new DateTimeOffset(DateTime.SpecifyKind(expires, DateTimeKind.Utc))
                : null,
            Devices: devices,
            AllDevices: root.GetValueOrDefault("ProvisionsAllDevices") is true,
            Entitlements: root.GetValueOrDefault("Entitlements") as IReadOnlyDictionary<string, object?> ?? new Dictionary<string, object?>(),
            DeveloperCertificates: root.GetValueOrDefault("DeveloperCertificates") is IReadOnlyList<object?> certificates
                ? certificates.OfType<byte[]>().ToList()
                : []);
    }

    /// <summary>
    /// The embedded plist, on its own: the document is cut out from <c>&lt;?xml</c> to the first <c>&lt;/plist&gt;</c> after it,
    /// rather than parsing the whole signed file. <see langword="null"/> when either marker is missing or the span holds no
    /// readable document.
    /// </summary>
    public static IReadOnlyDictionary<string, object?>? ReadPlist(byte[] mobileprovision)
    {
        // A null array is a caller error and throws, unlike unreadable bytes, which give null.
        ArgumentNullException.ThrowIfNull(mobileprovision);

        var opener = mobileprovision.AsSpan().IndexOf("<?xml"u8);
        if (opener < 0)
            return null;

        // The search starts at the opener, so a closing tag earlier in the signed wrapper is
        // skipped; closer is relative to opener.
        var closer = mobileprovision.AsSpan(opener).IndexOf("</plist>"u8);
        if (closer < 0)
            return null;

        try
        {
            // The slice end adds the tag length so the closing tag is included: an opener at 100
            // and closer at 500 give bytes 100 to 607.
            return Plist.ReadDictionary(mobileprovision[opener..(opener + closer + "</plist>".Length)]);
        }
        catch (FormatException) { return null; } // A span that holds no readable document.
    }
}
