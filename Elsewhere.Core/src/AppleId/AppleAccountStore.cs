/*
 * Persists a single account record as indented camelCase JSON at one file path, with per-device
 * entries keyed by UDID. Load turns a missing, blank, unreadable or malformed file, or one with no
 * account id, into null. Save creates the folder and writes through AtomicFile, and Clear deletes
 * the file. Records are immutable, so a change goes through WithPhone and then Save.
 */
using System.Text.Json;
using Elsewhere.Core.Storage;

namespace Elsewhere.Core.AppleId;

/// <summary>One phone's ledger under an Apple account.</summary>
public sealed record PhoneSigningRecord(
    string DeviceName,
    DateTimeOffset? ProfileExpires = null,
    DateTimeOffset? LastRenewedAt = null,
    DateTimeOffset? LastAttemptAt = null,
    string? LastError = null,
    string? BundleId = null);

/// <summary>One Apple ID account: its team, its per-UDID ledgers, and the auto-renew flag.</summary>
public sealed record AppleAccountRecord(
    string AppleId,
    string? TeamId = null,
    string? TeamName = null,
    bool AutoRenew = true,
    IReadOnlyDictionary<string, PhoneSigningRecord>? Phones = null,
    bool? TeamIsFree = null)
{
    /// <summary>
    /// A null Phones map reads as empty, and a new empty dictionary is built on each access.
    /// </summary>
    public IReadOnlyDictionary<string, PhoneSigningRecord> PhoneRecords => Phones ?? new Dictionary<string, PhoneSigningRecord>();

    /// <summary>
    /// A linear scan compares keys case-insensitively whatever comparer the deserialized dictionary
    /// uses, and it returns null when no entry matches.
    /// </summary>
    public PhoneSigningRecord? Phone(string udid) =>
        PhoneRecords.FirstOrDefault(p => string.Equals(p.Key, udid, StringComparison.OrdinalIgnoreCase)).Value;

    public AppleAccountRecord WithPhone(string udid, PhoneSigningRecord record)
    {
        // The copy uses a case-insensitive comparer, so a UDID that differs only in case replaces
        // the existing entry instead of adding a second one.
        var dict = new Dictionary<string, PhoneSigningRecord>(PhoneRecords, StringComparer.OrdinalIgnoreCase)
        {
            [udid] = record,
        };
        return this with { Phones = dict };
    }
}

/// <summary>A single-account store in AppPaths.AppleAccountDir, atomic JSON, camelCase on the wire.</summary>
public sealed class AppleAccountStore
{
    private readonly string _filePath;

    public AppleAccountStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(AppPaths.AppleAccountDir, "account.json");
    }

    public AppleAccountRecord? Load()
    {
        try
        {
            var json = AtomicFile.ReadAllTextOrNull(_filePath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            var parsed = JsonSerializer.Deserialize<AppleAccountRecord>(json, WireOptions);
            // A record whose AppleId is blank counts as no account at all.
            return string.IsNullOrWhiteSpace(parsed?.AppleId) ? null : parsed;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    public void Save(AppleAccountRecord record)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        AtomicFile.WriteAllText(_filePath, JsonSerializer.Serialize(record, WireOptions));
    }

    public void Clear()
    {
        try
        {
            // File.Delete does not throw when only the file is missing, so just a missing
            // directory has to be caught.
            File.Delete(_filePath);
        }
        catch (DirectoryNotFoundException)
        {
            // already absent
        }
    }

    private static readonly JsonSerializerOptions WireOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };
}
