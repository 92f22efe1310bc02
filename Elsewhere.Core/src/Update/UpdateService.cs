using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace Elsewhere.Core.Update;

/// <summary>
/// Asks the update feed whether a newer build exists, downloads it, and checks it against what
/// the feed promised - size first, then the SHA-256.
/// </summary>
public sealed partial class UpdateService
{
    // HttpClient, the feed URL and the public key come from the host application.
    private readonly HttpClient _http;
    private readonly Uri? _feed;
    private readonly byte[] _publicKey;
    private readonly string _dir;

    // One check at a time, so two callers never work on the download directory at once.
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Host decides what version the running build is and where downloads go -
    /// core does not look at the process entry assembly.
    /// </summary>
    public UpdateService(HttpClient http, Uri? feed, Version current, byte[] publicKeySpki, string downloadDir)
    {
        _http = http;
        _feed = feed;

        // Normalised so that versions with two, three or four components compare equal.
        Current = UpdateManifest.Normalise(current);

        _publicKey = publicKeySpki;
        _dir = downloadDir;
    }

    /// <summary>What's running right now</summary>
    public Version Current { get; }

    public UpdatePhase Phase { get; private set; }

    /// <summary>The newer build the verified feed offered.</summary>
    public UpdateInfo? Latest { get; private set; }

    public string? InstallerPath { get; private set; }

    /// <summary>0..1 while <see cref="UpdatePhase.Downloading"/></summary>
    public double Progress { get; private set; }

    /// <summary>Why the last check failed. Null unless <see cref="Phase"/> is <see cref="UpdatePhase.Failed"/>.</summary>
    public string? Error { get; private set; }

    public DateTimeOffset? LastChecked { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// Returns whether an installer is ready. If another check is already running, the current
    /// phase answers. Once an installer is verified, later checks keep the file on disk rather
    /// than fetching it again, and the phase does not go back through Checking.
    /// </summary>
    public async Task<bool> CheckAsync(CancellationToken ct = default)
    {
        // WaitAsync with a zero timeout never queues: a second caller returns at once with
        // whatever the running check has reached.
        if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false)) return Phase == UpdatePhase.Ready;
        try
        {
            // Ready only counts while the file is still on disk; if it was deleted, the check
            // starts over as though nothing were held.
            var alreadyReady = Phase == UpdatePhase.Ready
                && InstallerPath is not null && File.Exists(InstallerPath);

            // Do not demand a connection to *say* there is nothing to do.
            if (!alreadyReady) Set(UpdatePhase.Checking);

            string raw;
            try
            {
                // The feed has to be pulled fresh, so the request carries its own cache header.
                using var request = new HttpRequestMessage(HttpMethod.Get, _feed);
                request.Headers.CacheControl = new() { NoCache = true };
                using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            // A failed mirror is an offline app, not a crashed one.
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                // Only the caller's own cancellation propagates; a timeout from the client also
                // surfaces as TaskCanceledException but is treated as offline.
                if (ct.IsCancellationRequested) throw;
                // With an installer already held, a failed fetch leaves the phase and error
                // untouched and still answers true.
                if (!alreadyReady) Fail("Could not reach the update server.");
                return alreadyReady;
            }
            // Set only after a response body arrived, even if that body later fails verification.
            LastChecked = DateTimeOffset.Now;

            // Verified before *anything* is trusted, including whether it is newer.
            var info = UpdateManifest.Verify(raw, _publicKey);
            if (info is null) // fake feed?
            {
                if (!alreadyReady) Fail("The update server sent something Elsewhere does not trust.");
                return alreadyReady;
            }

            // Equal also counts as up to date, so a feed offering the running build never triggers
            // a download.
            if (info.Version <= Current)
            {
                // A held installer stays Ready even when the feed now offers nothing newer.
                if (alreadyReady) return true; // what we hold is still the answer
                Latest = null;
                Set(UpdatePhase.UpToDate);
                return false;
            }
            // A newer feed version than the one held falls through and replaces Latest, so the
            // staged file is fetched again.
            if (alreadyReady && Latest is not null && info.Version <= Latest.Version) return true;

            Latest = info;
            return await DownloadAsync(info, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static async Task<bool> HashMatchesAsync(string path, UpdateInfo info, CancellationToken ct)
    {
        await using var verify = File.OpenRead(path);
        // Size is compared before hashing so a wrong-length file is rejected without reading it
        // all.
        if (verify.Length != info.Size) return false;
        var checksum = await SHA256.HashDataAsync(verify, ct).ConfigureAwait(false);
        // Case-insensitive because ToHexString gives uppercase and the feed may give either case.
        return string.Equals(Convert.ToHexString(checksum), info.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes installers left behind by versions that have since been replaced. The one for a
    /// newer build than the running one is kept - it may be staged, awaiting a restart - as is
    /// anything there that is not one of ours to delete.
    /// </summary>
    public void CleanUpOld()
    {
        try
        {
            if (!Directory.Exists(_dir)) return;

            foreach (var file in Directory.EnumerateFiles(_dir, "Elsewhere-Setup-*.exe*"))
            {
                // The pattern ends in ".exe*" so partial or temporary downloads are matched too;
                // the version is the text between the prefix and the first ".exe".
                var rest = Path.GetFileName(file)["Elsewhere-Setup-".Length..];
                var cut = rest.IndexOf(".exe", StringComparison.Ordinal);
                // Files whose name does not parse as a version, or that are newer than the running
                // build, are skipped.
                if (!(cut > 0 && Version.TryParse(rest[..cut], out var version) && version <= Current)) continue;

                try { File.Delete(file); }
                // A copy still in use, or one we may no longer touch.
                catch { }
            }
        }
        // Housekeeping only - nothing to fail that the user can act on.
        catch { }
    }

    private void Fail(string message) { Error = message; Set(UpdatePhase.Failed); }

    /// <summary>
    /// Every phase change raises Changed, including the Checking to Failed path.
    /// </summary>
    private void Set(UpdatePhase phase)
    {
        // Keep the last message for as long as the phase is Failed, so the UI can still show it.
        if (phase is not UpdatePhase.Failed) Error = null;

        Phase = phase;
        Changed?.Invoke();
    }
}
