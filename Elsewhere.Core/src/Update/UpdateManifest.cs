using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Elsewhere.Core.Update;

/// <summary>The ECDSA P-256 public key release manifests are verified against.</summary>
public static class UpdateKeys
{
    /// <summary>Base64 of the X.509 <c>SubjectPublicKeyInfo</c> DER.</summary>
    public const string PublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEXQlDxOhyFQGII8xq66Cn4n527xltmYfaUYxC/5R2doOE+yVTCC1m3f/IBBHGrA80/xMDemlN+" +
        "RCmSHU/6A9qsQ==";

    public static byte[] PublicKeySpki => Convert.FromBase64String(PublicKeyBase64);

    /// <summary>The static manifest URL.</summary>
    public static readonly Uri FeedUrl = new("https://updates.example/updates/windows/latest.json");
}

public sealed record UpdateInfo(Version Version, Uri Url, string Sha256, long Size, string Notes, DateTimeOffset? Published);

/// <summary>
/// Manifest integrity: an ECDSA P-256 signature over the canonical payload bytes.
/// </summary>
public static class UpdateManifest
{
    /// <summary>Refuse an installer bigger than this (CWE-770): checking the number before downloading bounds the
    /// disk-fill and hash cost.</summary>
    public const long MaxInstallerBytes = 600L * 1024 * 1024;

    /// <summary>Canonical comparison form of a version: an unset <c>Build</c> or <c>Revision</c> is reported as -1 where
    /// an explicit version has 0, so unclamped comparisons would miscount a version as older than its own .0 form.</summary>
    public static Version Normalise(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>Signs a manifest payload (the build/publish side). Returns the JSON envelope to write to disk.</summary>
    public static string Sign(UpdateInfo info, ECDsa privateKey)
    {
        var payload = new JsonObject
        {
            ["version"] = info.Version.ToString(),
            ["url"] = info.Url.AbsoluteUri,
            ["sha256"] = info.Sha256.ToLowerInvariant(),
            ["size"] = info.Size,
            ["notes"] = info.Notes,
            ["published"] = info.Published?.ToString("O"),
        }.ToJsonString();

        // The signature covers the exact UTF-8 bytes of the serialised payload string, so the
        // payload travels as a string inside the envelope rather than as nested JSON that a reader
        // could reformat.
        byte[] sig = privateKey.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256);
        return new JsonObject { ["payload"] = payload, ["signature"] = Convert.ToBase64String(sig) }
            .ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Verifies a feed document against the pinned key and parses the payload. Null → treat as no update.</summary>
    public static UpdateInfo? Verify(string document, ReadOnlySpan<byte> publicKeySpki)
    {
        try
        {
            var root = JsonNode.Parse(document);
            // GetValue<string> throws InvalidOperationException if either field is not a JSON
            // string; the catch below turns that into null.
            string? payload = root?["payload"]?.GetValue<string>();
            string? sig = root?["signature"]?.GetValue<string>();
            if (payload is null || sig is null)
            {
                return null;
            }

            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKeySpki, out _);
            // The signature is checked against the raw payload text before it is parsed, so no
            // unsigned field is ever read.
            if (!key.VerifyData(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(sig), HashAlgorithmName.SHA256))
            {
                return null;
            }

            var p = JsonNode.Parse(payload);
            if (p is null || !Version.TryParse(p["version"]?.GetValue<string>(), out Version? version))
            {
                return null;
            }

            // Only HTTPS download addresses are accepted; any other scheme yields no update.
            if (!Uri.TryCreate(p["url"]?.GetValue<string>(), UriKind.Absolute, out Uri? url) || url.Scheme != Uri.UriSchemeHttps)
            {
                return null;
            }

            string? hash = p["sha256"]?.GetValue<string>();
            // A SHA-256 digest is 32 bytes, so exactly 64 hex digits; casing is folded to lower
            // below to match what Sign writes.
            if (hash is null || hash.Length != 64 || !hash.All(Uri.IsHexDigit))
            {
                return null;
            }

            // A missing size becomes 0 and is then rejected by the range check, the same as a
            // negative one.
            long size = p["size"]?.GetValue<long>() ?? 0;
            if (size is <= 0 or > MaxInstallerBytes)
            {
                return null;
            }

            // Normalising here means a signed "1.2" compares equal to an installed 1.2.0.0.
            version = Normalise(version);

            return new UpdateInfo(
                version,
                url,
                hash.ToLowerInvariant(),
                size,
                p["notes"]?.GetValue<string>() ?? string.Empty,
                DateTimeOffset.TryParse(p["published"]?.GetValue<string>(), out var published) ? published : null);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }
}
