using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Elsewhere.Core.Install;

/// <summary>
/// Pure parsing of the command-line helpers' output into the page's
/// vocabulary, kept separate from the tools themselves so it is testable
/// without a cable or an iPhone attached.
/// </summary>
public static partial class PhoneStatusParser
{
    /// <summary>Elsewhere's bundle ID.</summary>
    public const string BundleId = "com.elsewhere.ios.beta";

    /// <summary>
    /// The file names the app reads from its Documents folder.
    /// </summary>
    public const string PairingFileName = "pairing.mobiledevicepairing";
    /// <summary>
    /// These names must match what the app looks for and the names given to RemotePairingPath and
    /// RemoteLockdownPath.
    /// </summary>
    public const string LockdownFileName = "lockdown.plist";

    /// <summary>
    /// Matches CSI sequences such as "\x1B[0;31m", including private "?" forms.
    /// </summary>
    [GeneratedRegex(@"\x1B\[[0-9;?]*[ -/]*[@-~]")]
    private static partial Regex AnsiEscape();

    /// <summary>
    /// Multiline lets the header appear on any line, after warnings or other chatter.
    /// </summary>
    [GeneratedRegex(@"^\s*Found\s+\d+\s+applications?:", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex ListingHeader();

    /// <summary>
    /// Handles escaped quotes inside a name, e.g. "a\"b" is one entry.
    /// </summary>
    [GeneratedRegex(@"""((?:[^""\\]|\\.)*)""")]
    private static partial Regex QuotedString();

    /// <summary>Removes terminal colour codes the tools print regardless of stream.</summary>
    public static string StripAnsi(string? text)
        => string.IsNullOrEmpty(text) ? string.Empty : AnsiEscape().Replace(text, string.Empty);

    public static bool IsNoDevice(string output)
        => StripAnsi(output).Contains("No devices connected", StringComparison.OrdinalIgnoreCase);

    public static bool ListingSucceeded(string stdout)
        => ListingHeader().IsMatch(StripAnsi(stdout));

    /// <summary>
    /// Returns the installed bundle ID that belongs to this app: the official one
    /// as-is, or a variant whose ID extends it with a further dotted component.
    /// Anything else is not this app, so the caller must not report its version
    /// or pairing as ours.
    /// </summary>
    public static string? InstalledBundleId(string applicationListingOutput, string baseId = BundleId)
    {
        var rows = new List<string>();

        // Each row starts with its bundle ID; take the first field of every line.
        foreach (var raw in StripAnsi(applicationListingOutput).Split('\n'))
        {
            var fields = raw.Trim().Split(
                (char[]?)null,
                StringSplitOptions.RemoveEmptyEntries);

            if (fields.Length > 0)
            {
                rows.Add(fields[0]);
            }
        }

        // The exact ID wins over any variant even if a variant row comes first.
        if (rows.Contains(baseId, StringComparer.Ordinal))
        {
            return baseId;
        }

        // A variant needs at least one character after the dot, so "com.elsewhere.ios.beta." alone
        // does not count; a lookalike such as "com.elsewhere.ios.betax" never matches.
        return rows.FirstOrDefault(id => id.Length > baseId.Length + 1
            && id.StartsWith(baseId + ".", StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns the installed app's version string, limited to the exact app
    /// indicated by <paramref name="bundleId"/>, or <c>null</c> when that bundle ID
    /// is not present in the output. Malformed layouts return an empty string so
    /// callers can distinguish "wrong output" from "not installed". The
    /// version is taken from the last column of the app's line.
    /// </summary>
    public static string? ParseInstalledVersion(
        string applicationListingOutput,
        string bundleId = BundleId)
    {
        foreach (var raw in StripAnsi(applicationListingOutput).Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();

            if (line.Length == 0)
            {
                continue;
            }

            var fields = line.Split(
                (char[]?)null,
                StringSplitOptions.RemoveEmptyEntries);

            if (fields.Length == 0 || !string.Equals(fields[0], bundleId, StringComparison.Ordinal))
            {
                continue;
            }

            // The version is the last column, so a row that is just the bundle ID would yield the
            // ID itself; the length check below rejects that.
            var version = fields[^1];

            // "?" is what the listing shows when it has no version, and it is treated like a
            // malformed row.
            if (fields.Length < 2 || version == "?")
            {
                return string.Empty;
            }

            return version;
        }

        // Null only when no row starts with the exact bundle ID.
        return null;
    }

    /// <summary>
    /// Reads an AFC directory listing into the two questions the page needs.
    /// Entries may carry their full path, so the last path component is what
    /// gets compared.
    /// </summary>
    public static (bool HasPairing, bool HasLockdownRecord) ParseDocumentsListing(string afcListOutput)
    {
        // Names are compared exactly, case-sensitively.
        var names = NamesIn(afcListOutput);
        return (names.Contains(PairingFileName), names.Contains(LockdownFileName));
    }

    /// <summary>Last path component of every entry in a listing, however it is quoted or rowed.</summary>
    private static HashSet<string> NamesIn(string afcListOutput)
    {
        var text = StripAnsi(afcListOutput);
        var names = new HashSet<string>(StringComparer.Ordinal);

        // Quoted strings are entries.
        foreach (Match match in QuotedString().Matches(text))
        {
            // Group 1 is the text inside the quotes, escapes left as they are.
            names.Add(LastSegment(match.Groups[1].Value));
        }

        // Bare lines are read too, with quotes and trailing commas stripped.
        foreach (var raw in text.Split('\n'))
        {
            // Lines are read as well, so bare names count too; noise lines are added but match no
            // file name.
            var line = raw.TrimEnd('\r').Trim().TrimEnd(',').Trim('"');

            if (line.Length > 0)
            {
                names.Add(LastSegment(line));
            }
        }

        return names;
    }

    private static string LastSegment(string path)
    {
        // Both slash kinds are accepted so either path style reduces to the file name.
        var slash = path.LastIndexOfAny(new[] { '/', '\\' });
        return slash < 0 ? path : path[(slash + 1)..];
    }
}
