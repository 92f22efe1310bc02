using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Elsewhere.Core.Install;

/// <summary>
/// Puts Elsewhere on the iPhone: installs the signed app over USB and
/// hands it the iPhone's pairing file and lockdown record.
/// </summary>
public sealed class PhoneInstaller
{
    /// <summary>Name the pairing is requested under.</summary>
    public const string PairingHostname = "Elsewhere";

    /// <summary>
    /// The app install gets five minutes because it copies the whole IPA; every other tool call
    /// gets a minute.
    /// </summary>
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan StepTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Where the app reads its pairing file: its own Documents folder on the iPhone.</summary>
    private const string RemotePairingPath = "/Documents/pairing.mobiledevicepairing";

    /// <summary>Where the app reads its lockdown record from.</summary>
    private const string RemoteLockdownPath = "/Documents/lockdown.plist";

    /// <summary>
    /// Shown as the recovery step whenever pairing, verifying or uploading the pairing file fails.
    /// </summary>
    private const string PairingRecovery =
        "Unlock the iPhone, tap Trust if it asks, and make sure Developer Mode is on (Settings › Privacy & Security).";

    private readonly InstallerPaths _paths;
    private readonly IToolRunner _runner;
    private readonly string _tempRoot;

    public PhoneInstaller(InstallerPaths paths, IToolRunner runner, string? tempRoot = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        // Each install makes its own subfolder under this root, so runs that share the root do not
        // see each other's files.
        _tempRoot = tempRoot ?? Path.Combine(Path.GetTempPath(), PairingHostname);
    }

    /// <summary>
    /// Only the presence of the tools executable is checked, not whether it runs.
    /// </summary>
    public bool ToolsAvailable => File.Exists(_paths.IdeviceTools);

    /// <summary>
    /// Reads the version and build numbers from the IPA's Info.plist. Returns
    /// none when the file can't be read as an app's bundle.
    /// </summary>
    public static (string? Version, string? Build) ReadBundleInfo(string ipaPath)
    {
        // Any read or parse failure means "not an app bundle", so the caller gets (null, null) and
        // never an exception of these kinds.
        try
        {
            using var archive = ZipFile.OpenRead(ipaPath);
            // An IPA keeps its bundle at Payload/<Name>.app/Info.plist. Deeper
            // entries are Watch apps and extensions, which are not necessarily
            // the same build.
            var entry = archive.Entries.FirstOrDefault(e =>
            {
                // Entry names in a zip always use forward slashes, so splitting on '/' gives
                // exactly three parts for the top-level Info.plist.
                var parts = e.FullName.Split('/');
                return parts.Length == 3
                    && parts[0] == "Payload"
                    && parts[1].EndsWith(".app", StringComparison.OrdinalIgnoreCase)
                    && parts[2] == "Info.plist";
            });

            // An archive with no top-level bundle is treated like an unreadable one.
            if (entry is null)
            {
                return (null, null);
            }

            // The entry is copied into memory first because the plist reader takes a byte array.
            using var source = entry.Open();
            using var copy = new MemoryStream();
            source.CopyTo(copy);

            var info = Plist.ReadDictionary(copy.ToArray());
            // A key that is missing or not a string gives null for that half only.
            return ((info.GetValueOrDefault("CFBundleShortVersionString") as string)?.Trim(),
                    (info.GetValueOrDefault("CFBundleVersion") as string)?.Trim());
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or FormatException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Whether the bundled build is higher than the one already on the iPhone,
    /// compared part by part. Returns false when either is missing.
    /// </summary>
    public static bool IsNewerBuild(string? bundled, string? installed)
    {
        // Parts that are not plain digits count as 0, so "1.2b" is compared as 1.0 and a sign or
        // space inside a part does not parse.
        static long[] Parts(string text)
            => text.Trim().Split('.')
                .Select(p => long.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0L)
                .ToArray();

        // With either side unknown, no upgrade is offered.
        if (string.IsNullOrWhiteSpace(bundled) || string.IsNullOrWhiteSpace(installed))
        {
            return false;
        }

        var a = Parts(bundled);
        var b = Parts(installed);

        // The shorter number is padded with zeros, so "1.2" and "1.2.0" are equal and the result
        // is false; "1.10" beats "1.9" because parts compare as numbers.
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;

            if (x != y)
            {
                return x > y;
            }
        }

        // Equal builds are not newer.
        return false;
    }

    /// <summary>Reads what is on the iPhone. Never throws; returns <see cref="PhoneStatus.Unknown"/> when unreachable.</summary>
    public async Task<PhoneStatus> StatusAsync(
        string? udid,
        string? knownBundleId = null,
        CancellationToken ct = default)
    {
        if (!ToolsAvailable)
        {
            return PhoneStatus.Unknown;
        }

        // The listing is the only source of installed bundle IDs and versions; everything after
        // depends on it.
        var listing = await RunToolAsync(
            udid,
            StepTimeout,
            ct,
            "application_listing").ConfigureAwait(false);

        // Output without the listing header is treated as unreachable rather than as "no apps
        // installed".
        if (PhoneStatusParser.IsNoDevice(listing.StdOut + listing.StdErr)
            || !PhoneStatusParser.ListingSucceeded(listing.StdOut))
        {
            return PhoneStatus.Unknown;
        }

        // Prefer the bundle ID this install is already known under when it is
        // installed exactly; otherwise look for the app or a variant of it.
        var bundleId = knownBundleId is not null
            && PhoneStatusParser.InstalledBundleId(listing.StdOut, knownBundleId) is { } matched
            && matched == knownBundleId
            ? knownBundleId
            : PhoneStatusParser.InstalledBundleId(
                listing.StdOut,
                PhoneStatusParser.BundleId);

        // The device answered, so the app is known to be missing; other fields stay as in Unknown.
        if (bundleId is null)
        {
            // "with" copies Unknown and changes only AppInstalled.
            return PhoneStatus.Unknown with { AppInstalled = false };
        }

        // An empty string from the parser means the row was there but had no readable version; it
        // is reported as null.
        var version = PhoneStatusParser.ParseInstalledVersion(listing.StdOut, bundleId);

        var (documentsReadable, documentsListing) =
            await ListDocumentsAsync(udid, bundleId, ct).ConfigureAwait(false);

        // If neither route could list the folder, both files are reported absent.
        var (hasPairing, hasLockdownRecord) = documentsReadable
            ? PhoneStatusParser.ParseDocumentsListing(documentsListing)
            : (false, false);

        return new PhoneStatus(
            AppInstalled: true,
            BundleId: bundleId,
            Version: string.IsNullOrEmpty(version) ? null : version,
            Build: null,
            PairingPresent: hasPairing,
            LockdownPresent: hasLockdownRecord);
    }

    /// <summary>
    /// Lists the app's Documents folder, trying the documents route first and
    /// the container route after it.
    /// </summary>
    private async Task<(bool Readable, string Listing)> ListDocumentsAsync(
        string? udid,
        string bundleId,
        CancellationToken ct)
    {
        // The first route that yields a real listing wins; the container route is only tried if
        // the documents route fails.
        foreach (var sourceFlag in new[] { "--documents", "--container" })
        {
            var result = await RunToolAsync(
                udid,
                StepTimeout,
                ct,
                "afc", sourceFlag, bundleId, "list", "/Documents").ConfigureAwait(false);

            // A real listing quotes entry names; output without quotes is not
            // taken as a listing.
            if (result.Succeeded
                && !PhoneStatusParser.IsNoDevice(result.StdOut + result.StdErr)
                && result.StdOut.Contains('"'))
            {
                return (true, result.StdOut);
            }
        }

        return (false, string.Empty);
    }

    /// <summary>
    /// Installs the signed IPA, then injects the pairing. Raises
    /// <see cref="InstallFailure"/> with a plain-language reason on any failure.
    /// </summary>
    public async Task InstallAsync(
        string? udid,
        string signedIpa,
        string bundleId,
        IProgress<InstallProgress>? progress,
        CancellationToken ct = default)
    {
        // The app has to be on the iPhone before anything can be copied into its storage, and a
        // failure here stops before any pairing work.
        await InstallAppAsync(udid, signedIpa, bundleId, progress, ct).ConfigureAwait(false);

        // Pairing files are written only inside this folder, which the finally block deletes on
        // success and failure alike.
        var work = CreateWorkDirectory();

        try
        {
            // ---- Pair -----------------------------------------------------
            // Requests a pairing file for this host.
            Report(progress, InstallStep.Pairing, "Pairing with your iPhone…");

            // The tool writes the new pairing to this path; it never leaves the work folder except
            // by upload.
            var rpFile = Path.Combine(work, "pairing.plist");

            var paired = await RunToolAsync(
                udid,
                StepTimeout,
                ct,
                "remotepairing_lockdown", "pair", PairingHostname, rpFile).ConfigureAwait(false);

            // Both the tool's verdict and the file are required.
            if (!PhoneStatusParser.StripAnsi(paired.StdOut).Contains("paired", StringComparison.OrdinalIgnoreCase)
                || !File.Exists(rpFile))
            {
                // Tail appends the last lines of the tool's output so the message carries the
                // tool's own words.
                throw new InstallFailure(
                    InstallStep.Pairing,
                    "Pairing with the iPhone failed." + Tail(paired),
                    PairingRecovery);
            }

            Report(progress, InstallStep.Verifying, "Checking the pairing…");

            // Verifying asks the iPhone whether it knows this pairing, so a file written by a pair
            // step the iPhone did not accept is caught here.
            var verify = await RunToolAsync(
                udid,
                StepTimeout,
                ct,
                "remotepairing_lockdown", "verify", rpFile, PairingHostname).ConfigureAwait(false);

            var verifySaid = PhoneStatusParser.StripAnsi(verify.StdOut + verify.StdErr);

            // Accept both spellings of the confirmation.
            if (!verifySaid.Contains("recognizes", StringComparison.OrdinalIgnoreCase)
                && !verifySaid.Contains("recognises", StringComparison.OrdinalIgnoreCase))
            {
                throw new InstallFailure(
                    InstallStep.Verifying,
                    "The iPhone didn't recognise the new pairing." + Tail(verify),
                    PairingRecovery);
            }

            // Paranoia, but cheap: never hand an unrecognised file to the app.
            RequireKind(rpFile, PairingFileKind.RpPairing, PhoneStatusParser.PairingFileName, InstallStep.Verifying);

            Report(progress, InstallStep.Injecting, "Handing Elsewhere its pairing…");

            // The pairing is uploaded before the lockdown record; only the pairing upload is
            // required for success.
            await UploadAsync(udid, bundleId, rpFile, RemotePairingPath, InstallStep.Injecting, ct).ConfigureAwait(false);

            // Optional; a failure here does not fail the install.
            Report(progress, InstallStep.InjectingLockdown, "Turning on cellular support…");

            try
            {
                // Only InstallFailure is swallowed; cancellation and other exceptions still end
                // the install.
                await InjectLockdownRecordAsync(udid, bundleId, work, ct).ConfigureAwait(false);
            }
            catch (InstallFailure)
            {
                // The pairing is already in place.
            }

            Report(progress, InstallStep.Done, "Done");
        }
        finally
        {
            // Runs even when cancelled, so the pairing files do not outlive the install.
            DeleteWorkDirectory(work);
        }
    }

    /// <summary>
    /// Installs the signed IPA over USB and verifies that the operating system
    /// accepted it. A pairing failure later cannot hide under this step.
    /// </summary>
    public async Task InstallAppAsync(
        string? udid,
        string signedIpa,
        string bundleId,
        IProgress<InstallProgress>? progress,
        CancellationToken ct = default)
    {
        // Checked here as well because this method is public and may be called without StatusAsync
        // first.
        if (!ToolsAvailable)
        {
            throw new InstallFailure(
                InstallStep.InstallingApp,
                "Part of Elsewhere is missing. Download it again from downloads.example.",
                null);
        }

        if (!File.Exists(signedIpa))
        {
            throw new InstallFailure(
                InstallStep.InstallingApp,
                "The signed copy of Elsewhere went missing before it could be installed. Try again.",
                null);
        }

        Report(progress, InstallStep.InstallingApp, "Installing Elsewhere on your iPhone…");

        // "upgrade" installs the app or replaces an existing copy.
        var install = await RunToolAsync(
            udid,
            InstallTimeout,
            ct,
            "ideviceinstaller", "upgrade", signedIpa).ConfigureAwait(false);

        // Both streams are joined because the tool can report the refusal on either one.
        var installSaid = PhoneStatusParser.StripAnsi(install.StdOut + "\n" + install.StdErr);

        if (PhoneStatusParser.IsNoDevice(installSaid))
        {
            throw new InstallFailure(
                InstallStep.InstallingApp,
                "Your iPhone isn't connected.",
                "Plug it in, unlock it, and try again.");
        }

        // iOS refuses to replace an installed copy signed by a different team.
        if (installSaid.Contains("MismatchedApplicationIdentifierEntitlement", StringComparison.OrdinalIgnoreCase))
        {
            throw new InstallFailure(
                InstallStep.InstallingApp,
                "The Elsewhere already on this iPhone was signed by a different Apple ID, so iOS won't replace it.",
                "Delete Elsewhere from the iPhone (touch and hold its icon, then Remove App), then try again.");
        }

        // The listing afterwards catches installs that report success without the app appearing.
        var after = await RunToolAsync(
            udid,
            StepTimeout,
            ct,
            "application_listing").ConfigureAwait(false);

        // A failing listing is not held against the install; only a listing that works and lacks
        // the exact bundle ID is.
        if (!install.Succeeded
            || (PhoneStatusParser.ListingSucceeded(after.StdOut)
                && PhoneStatusParser.InstalledBundleId(after.StdOut, bundleId) != bundleId))
        {
            throw InstallRefused(installSaid);
        }
    }

    /// <summary>
    /// Verbatim output from a refused install must never become a person's only
    /// account of what went wrong, so every common refusal gets its own words and
    /// the verbatim line stays behind as a footnote for reporting a problem.
    /// Unknown refusals name no cause of their own.
    /// </summary>
    internal static InstallFailure InstallRefused(string toolOutput)
    {
        // The last line mentioning an error or failure is kept as the footnote; earlier ones are
        // usually less specific.
        var line = toolOutput
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault(l => l.Contains("error", StringComparison.OrdinalIgnoreCase)
                             || l.Contains("fail", StringComparison.OrdinalIgnoreCase));

        // The trailing full stop is normalised so the footnote always ends with exactly one, e.g.
        // "ERROR: x." becomes " (ERROR: x.)".
        var footnote = line is null ? string.Empty : $" ({line.TrimEnd('.')}.)";

        if (KnownRefusal(toolOutput) is { } known)
        {
            return new InstallFailure(InstallStep.InstallingApp, known.Reason + footnote, known.Recovery);
        }

        return new InstallFailure(
            InstallStep.InstallingApp,
            "iOS refused to install Elsewhere on this iPhone." + footnote,
            "Elsewhere was signed for this iPhone, but iOS still refused it. Unlock the iPhone, check that Developer Mode is on, and try again.");
    }

    /// <summary>
    /// Matches common install refusals to a plain reason and what to do about
    /// it. Returns null for anything else.
    /// </summary>
    internal static (string Reason, string Recovery)? KnownRefusal(string toolOutput)
    {
        // Lowercased once so every needle below must be written in lower case.
        var text = toolOutput.ToLowerInvariant();

        static bool Has(string text, params string[] needles)
            => needles.Any(text.Contains);

        // Checks run in order and the first match wins, so output naming several causes gets the
        // earliest one listed here.
        if (Has(text, "maximum number of installed apps", "maximum number of apps for free", "free developer profile"))
        {
            return (
                "iOS refused to install Elsewhere: this iPhone already has 3 apps installed with free Apple IDs, the most Apple allows.",
                "Delete another sideloaded app from your iPhone — apps that no longer open still count — then install again.");
        }

        // Another computer or sideloading app signing with this Apple ID
        // revokes the shared certificate.
        if (Has(text, "0xe8008018", "identity used to sign the executable is no longer valid"))
        {
            return (
                "iOS refused to install Elsewhere: the certificate it was signed with has been revoked.",
                "Install again to sign a fresh copy. A free Apple ID gets one certificate, so another computer or sideloading app using the same Apple ID replaces it — and stops the apps it signed.");
        }

        if (Has(text, "0xe8008015", "valid provisioning profile for this executable was not found"))
        {
            return (
                "iOS refused to install Elsewhere: its provisioning profile doesn't include this iPhone.",
                "Wait a minute and install again — Apple can take a moment to add a newly registered iPhone. If it keeps happening, sign out of your Apple ID in Elsewhere and sign back in.");
        }

        if (Has(text, "developermodedisabled", "developer mode is disabled", "developer mode disabled", "requires developer mode"))
        {
            return (
                "iOS refused to install Elsewhere because Developer Mode is off.",
                "Turn it on in Settings › Privacy & Security › Developer Mode, let the iPhone restart, then install again.");
        }

        if (Has(text, "0xe8008016", "signed with invalid entitlements"))
        {
            return (
                "iOS refused to install Elsewhere: it doesn't accept the permissions it was signed with.",
                "Check for an update to Elsewhere. If there isn't one, press Copy Details and send it to us.");
        }

        if (Has(text, "devicelocked", "device is locked", "passcode protected"))
        {
            return (
                "iOS refused to install Elsewhere while the iPhone is locked.",
                "Unlock your iPhone, keep it on the Home Screen, and install again.");
        }

        if (Has(text, "not enough space", "insufficient storage", "out of space", "disk full"))
        {
            return (
                "iOS refused to install Elsewhere: the iPhone is out of storage.",
                "Free up some space in Settings › General › iPhone Storage, then install again.");
        }

        return null;
    }

    /// <summary>
    /// Reads this computer's pair record for the iPhone through the backend and
    /// installs it in the app's Documents folder.
    /// </summary>
    private async Task InjectLockdownRecordAsync(
        string? udid,
        string bundleId,
        string work,
        CancellationToken ct)
    {
        var lockdownFile = Path.Combine(work, "lockdown.plist");

        // The backend's own prefix arguments come first, then the save request.
        var args = new List<string>(_paths.BackendPrefixArgs)
        {
            "--save-pair-record", udid!, lockdownFile
        };

        var result = await _runner.RunAsync(
            _paths.BackendExecutable,
            args,
            StepTimeout,
            ct).ConfigureAwait(false);

        if (!result.Succeeded || !File.Exists(lockdownFile))
        {
            throw new InstallFailure(
                InstallStep.InjectingLockdown,
                "Could not read this PC's pair record for the iPhone." + Tail(result),
                null);
        }

        // The record is checked for the expected format before it can reach the iPhone.
        RequireKind(lockdownFile, PairingFileKind.LockdownRecord, PhoneStatusParser.LockdownFileName, InstallStep.InjectingLockdown);
        await UploadAsync(udid, bundleId, lockdownFile, RemoteLockdownPath, InstallStep.InjectingLockdown, ct).ConfigureAwait(false);
    }

    private async Task UploadAsync(
        string? udid,
        string bundleId,
        string localFile,
        string remotePath,
        InstallStep step,
        CancellationToken ct)
    {
        // Try the documents route first, then the container route.
        ToolResult? last = null;

        // The upload stops at the first route that works; the failure reported is from the last
        // route tried.
        foreach (var sourceFlag in new[] { "--documents", "--container" })
        {
            var result = await RunToolAsync(
                udid,
                StepTimeout,
                ct,
                "afc", sourceFlag, bundleId, "upload", localFile, remotePath).ConfigureAwait(false);

            // A zero exit code alone is not enough, since a missing device can still be reported
            // on success.
            if (result.Succeeded && !PhoneStatusParser.IsNoDevice(result.StdOut + result.StdErr))
            {
                return;
            }

            last = result;
        }

        // Only the pairing upload gets a recovery hint; the lockdown upload failure is swallowed
        // by its caller.
        throw new InstallFailure(
            step,
            $"Couldn't copy {Path.GetFileName(remotePath)} into Elsewhere's storage on the iPhone." + Tail(last),
            step == InstallStep.Injecting ? PairingRecovery : null);
    }

    private Task<ToolResult> RunToolAsync(
        string? udid,
        TimeSpan timeout,
        CancellationToken ct,
        params string[] command)
    {
        var args = new List<string>(command.Length + 2);

        // Without a UDID the tools pick the connected device themselves.
        if (!string.IsNullOrWhiteSpace(udid))
        {
            args.Add("--udid");
            args.Add(udid);
        }

        args.AddRange(command);

        return _runner.RunAsync(_paths.IdeviceTools, args, timeout, ct);
    }

    /// <summary>
    /// Refuses to hand the app a file that does not look like what it will read.
    /// </summary>
    private static void RequireKind(string file, PairingFileKind expected, string name, InstallStep step)
    {
        static string Describe(PairingFileKind k) => k switch
        {
            PairingFileKind.RpPairing => "an RPPairing file",
            PairingFileKind.LockdownRecord => "a lockdown pair record",
            _ => "an unrecognised file"
        };

        // The file's contents decide its kind, not its name.
        var actual = PairingFormat.ClassifyFile(file);

        if (actual != expected)
        {
            throw new InstallFailure(
                step,
                $"{name} has the wrong format ({Describe(actual)} where {Describe(expected)} is required), so it was not installed.",
                null);
        }
    }

    private static string Tail(ToolResult? r)
    {
        if (r is null)
        {
            return string.Empty;
        }

        // Standard error is preferred because it carries the tool's reason; standard output is the
        // fallback.
        var text = PhoneStatusParser.StripAnsi(string.IsNullOrWhiteSpace(r.StdErr) ? r.StdOut : r.StdErr).Trim();

        if (text.Length == 0)
        {
            return string.Empty;
        }

        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Only the last three lines are kept so messages stay short; a leading space separates
        // them from the sentence before.
        return " " + string.Join(" ", lines.TakeLast(3));
    }

    private static void Report(IProgress<InstallProgress>? progress, InstallStep step, string message)
        => progress?.Report(new InstallProgress(step, message));

    private string CreateWorkDirectory()
    {
        // A fresh GUID folder per install keeps concurrent or leftover runs apart.
        var dir = Path.Combine(_tempRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static void DeleteWorkDirectory(string dir)
    {
        // Remove the pairing files as soon as they have been handed off,
        // retrying briefly while they are still held open.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    // Deletion can fail briefly while another process still holds a file.
                    Directory.Delete(dir, recursive: true);
                }

                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Five tries 50 ms apart, about a quarter second; after that the folder is left
                // behind without an error.
                Thread.Sleep(50);
            }
        }
    }
}
