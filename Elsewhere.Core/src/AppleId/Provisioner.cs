using Elsewhere.Core.AppleId.Secrets;

namespace Elsewhere.Core.AppleId;

/// <summary>Why provisioning stopped, with the teams to choose from when that is the reason.</summary>
public sealed class ProvisionException : Exception
{
    public ProvisionException(ProvisionFailure failure, string message, IReadOnlyList<PortalTeam>? teams = null)
        : base(message)
    {
        Failure = failure;
        Teams = teams ?? Array.Empty<PortalTeam>();
    }

    public ProvisionFailure Failure { get; }

    public IReadOnlyList<PortalTeam> Teams { get; }
}

/// <summary>What to do with the Apple ID. Everything here is the user's own account.</summary>
public sealed record ProvisionRequest(
    string AppleId,
    string Udid,
    string DeviceName,
    string MachineName,
    /// <summary>When the Apple ID belongs to more than one team the
    /// caller asks the user rather than guessing — the wrong team registers
    /// the device where it will never be reachable.</summary>
    string? TeamId);

/// <summary>
/// What a provisioning run produced: the team, the signing identity, the
/// profile both as downloaded and parsed, and the bundle identifier signed under.
/// </summary>
public sealed record ProvisionResult(
    PortalTeam Team,
    SigningIdentity Identity,
    byte[] ProfileBytes,
    ProvisioningProfile Profile,
    bool CreatedCertificate,
    string BundleId);

/// <summary>
/// The order is dictated by the portal: the device is registered and confirmed
/// on the team first, then a certificate is reused or created, then the App ID
/// is ensured and the provisioning profile fetched.
/// </summary>
public sealed class Provisioner
{
    /// <summary>
    /// The base identifier; teams that don't own it sign under it with their team ID appended.
    /// </summary>
    public const string BundleId = "com.elsewhere.ios.beta";

    private readonly DeveloperPortalClient _portal;
    private readonly SigningKeyStore _keys;
    private readonly Func<DateTimeOffset> _now;
    private readonly string _baseBundleId;
    private readonly Action<string>? _log;

    public Provisioner(DeveloperPortalClient portal, SigningKeyStore keys,
        Func<DateTimeOffset> now, string baseBundleId = BundleId, Action<string>? log = null)
    {
        _portal = portal;
        _keys = keys;
        _now = now;
        _baseBundleId = baseBundleId;
        _log = log;
    }

    /// <summary>
    /// Every team signs under an identifier it owns: the base identifier when
    /// this team already has it, otherwise the base plus the team's own ID.
    /// </summary>
    public static string BundleIdForTeam(string teamId, string baseId,
        IEnumerable<string> ownedAppIds)
        => ownedAppIds.Contains(baseId, StringComparer.Ordinal) ? baseId : baseId + "." + teamId;

    /// <summary>
    /// Apple marks a registration 'p' while it is still being processed. Such a
    /// device exists but can't be put into a provisioning profile yet.
    /// </summary>
    public static bool IsStillProcessing(string status)
        => string.Equals(status, "p", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Selects the team, registers the device, gets a certificate and App ID,
    /// and downloads the provisioning profile for them.
    /// </summary>
    public async Task<ProvisionResult> ProvisionAsync(ProvisionRequest request,
        bool mayCreateCertificate, IProgress<ProvisionStep>? progress = null,
        CancellationToken ct = default)
    {
        _log?.Invoke($"signing run for iPhone {Short(request.Udid)}, device name '{request.DeviceName}'");

        progress?.Report(ProvisionStep.SelectingTeam);
        var teams = await _portal.TeamsAsync(ct).ConfigureAwait(false);
        // Team selection happens before anything is sent, so a ChooseTeam or NoTeams failure
        // registers nothing.
        var team = SelectTeam(teams, request.TeamId);
        _log?.Invoke("team " + team.Id + ", free provisioning: " + team.IsFree);

        progress?.Report(ProvisionStep.RegisteringDevice);
        // Before the certificate: the device has to be on the team first.
        await RegisterAndConfirmAsync(team, request, ct).ConfigureAwait(false);

        // Certificate creation may be forbidden by the caller; then an unusable list stops the run
        // rather than minting a new key.
        var (identity, created) = await EnsureCertificateAsync(team, request, mayCreateCertificate, progress, ct)
            .ConfigureAwait(false);
        _log?.Invoke($"certificate {identity.Fingerprint[..Math.Min(10, identity.Fingerprint.Length)]}… ({(created ? "new" : "reused")})");

        progress?.Report(ProvisionStep.RegisteringAppId);
        var owned = await _portal.AppIdsAsync(team.Id, ct).ConfigureAwait(false);
        // Owned identifiers are read first, so a team that already has the base identifier keeps
        // using it instead of adding a team-suffixed one.
        var bundleId = BundleIdForTeam(team.Id, _baseBundleId, owned.Select(a => a.BundleId));
        var appId = await EnsureAppIdAsync(team, bundleId, owned, ct).ConfigureAwait(false);
        _log?.Invoke("App ID " + appId.Id + " for " + bundleId);

        progress?.Report(ProvisionStep.FetchingProfile);
        var profile = await _portal.ProvisioningProfileAsync(team.Id, appId.Id, ct).ConfigureAwait(false);

        ProvisioningProfile parsed;
        try { parsed = ProvisioningProfile.Parse(profile); }
        catch (FormatException) { throw new ProvisionException(ProvisionFailure.ProfileUnreadable, "Apple sent a provisioning profile that couldn't be read."); }
        _log?.Invoke($"profile covers this iPhone: {parsed.Covers(request.Udid)}; expires {parsed.Expires:u}");

        return new ProvisionResult(team, identity, profile, parsed, created, bundleId);
    }

    private async Task RegisterAndConfirmAsync(PortalTeam team, ProvisionRequest request, CancellationToken ct)
    {
        // A refusal here is not the end: the team's device list is the truth,
        // and a device that is already registered still shows up there.
        var refusal = string.Empty;
        try
        {
            await _portal.RegisterDeviceAsync(team.Id, request.Udid, DeviceName(request.DeviceName), ct).ConfigureAwait(false);
        }
        catch (PortalException ex)
        {
            refusal = ex.AppleMessage;
            _log?.Invoke($"addDevice answered {ex.Code}: {ex.AppleMessage}");
        }

        // The list is read even after a refusal, because an already registered device is still
        // usable.
        var devices = await _portal.DevicesAsync(team.Id, ct).ConfigureAwait(false);
        // UDIDs are matched through SameUdid rather than plain string equality.
        var device = devices.FirstOrDefault(d => PortalDevice.SameUdid(d.Udid, request.Udid));
        _log?.Invoke($"team lists {devices.Count} device(s); this iPhone listed: {device is not null}, status: {device?.Status ?? "?"}");

        if (device is null)
            throw new ProvisionException(ProvisionFailure.DeviceNotRegistered,
                "Apple didn't register this iPhone to your developer account" + (refusal.Length == 0 ? "." : ": " + refusal));

        // Registered, but Apple is still processing it: a profile can't include
        // it yet, so nothing further is requested.
        if (IsStillProcessing(device.Status))
            throw new ProvisionException(ProvisionFailure.DeviceStillProcessing,
                "Apple has this iPhone's registration but is still processing it, and won't put a new device in a provisioning profile until that's done — for newly added devices that can take up to 72 hours. Nothing to fix on this PC: try again later.");
    }

    /// <summary>The first eight characters of the UDID, for the log.</summary>
    private static string Short(string udid) => udid.Length <= 8 ? udid : udid[..8] + "…";

    /// <summary>
    /// One team is the common case and none is a real answer; more than one is the
    /// user's choice to make, because signing under the wrong team registers this
    /// iPhone where Elsewhere will never look for it.
    /// </summary>
    public static PortalTeam SelectTeam(IReadOnlyList<PortalTeam> teams, string? chosenTeamId)
    {
        if (teams.Count == 0)
            throw new ProvisionException(ProvisionFailure.NoTeams,
                "That Apple ID has no developer team yet. Sign in once at developer.apple.com with it and accept Apple's agreement, then try again.");

        // A chosen ID that no longer matches any team is ignored, and selection falls through as
        // if none were chosen.
        if (chosenTeamId is not null) {
            var chosen = teams.FirstOrDefault(t => t.Id == chosenTeamId);
            if (chosen is not null) return chosen;
        }

        if (teams.Count > 1)
            throw new ProvisionException(ProvisionFailure.ChooseTeam,
                "Choose which team to sign Elsewhere Mobile with.",
                teams.OrderByDescending(t => t.IsFree).ToList());

        return teams[0];
    }

    private async Task<(SigningIdentity identity, bool created)> EnsureCertificateAsync(
        PortalTeam team, ProvisionRequest request, bool mayCreate,
        IProgress<ProvisionStep>? progress, CancellationToken ct)
    {
        foreach (var cert in await _portal.CertificatesAsync(team.Id, ct).ConfigureAwait(false))
        {
            // Expired certificates and ones without DER data are skipped; only those whose key
            // this store holds for the Apple ID can be reused.
            if (cert.IsExpired(_now()) || cert.Der is null) continue;
            var identity = _keys.IdentityFor(cert.Der, request.AppleId);
            if (identity is null) continue;    // made somewhere else — not ours to wear
            progress?.Report(ProvisionStep.ReusingCertificate);
            return (identity, false);
        }

        if (!mayCreate)
            throw new ProvisionException(ProvisionFailure.CertificateNeedsConfirmation,
                "Elsewhere needs to create a new signing certificate for your Apple ID. Open Elsewhere and choose Refresh Now.");

        progress?.Report(ProvisionStep.CreatingCertificate);
        // The key is created before the CSR and disposed when the method ends; its stored copy is
        // kept unless Apple refuses.
        var (target, key) = _keys.CreateKey(request.AppleId);
        using var _ = key;
        try
        {
            var csrPem = CertificateSigningRequest.CreatePem(key, request.MachineName);

            // If the answer doesn't carry a usable certificate, the team's list
            // is read again before giving up.
            var created = await _portal.SubmitCsrAsync(team.Id, csrPem, request.MachineName,
                Guid.NewGuid().ToString().ToUpperInvariant(), ct).ConfigureAwait(false);

            if (created?.Der is { } createdDer)
            {
                var identity = _keys.IdentityFor(createdDer, request.AppleId);
                if (identity is not null) return (identity, true);
            }

            // Expiry isn't checked on this second read, since a certificate just issued is
            // expected to be current.
            var afterSubmission = await _portal.CertificatesAsync(team.Id, ct).ConfigureAwait(false);
            foreach (var cert in afterSubmission)
            {
                if (cert.Der is null) continue;
                var identity = _keys.IdentityFor(cert.Der, request.AppleId);
                if (identity is not null) return (identity, true);
            }

            // The key stays stored here, so a later run can pair it with the certificate once it
            // appears instead of requesting another.
            throw new ProvisionException(ProvisionFailure.NoCertificateIssued,
                "Apple issued a signing certificate but it hasn't appeared in your account yet. Wait a minute and try again — Elsewhere will pick up that same certificate rather than asking for another.");
        }
        catch (PortalException ex)
        {
            // Apple refused, so the new key has no certificate and is of no use.
            _keys.Delete(target);

            if (ex.IsCertificateLimit)
                throw new ProvisionException(ProvisionFailure.CertificateLimit,
                    "This Apple ID already has the most signing certificates Apple allows, and none of them were made on this PC. Revoke one at developer.apple.com (it may belong to AltStore or SideStore), or use a different Apple ID.");

            throw;
        }
    }

    private async Task<PortalAppId> EnsureAppIdAsync(PortalTeam team, string bundleId,
        IReadOnlyList<PortalAppId> owned, CancellationToken ct)
    {
        // Bundle identifiers are compared ordinally, consistent with BundleIdForTeam.
        var existing = owned.FirstOrDefault(a => a.BundleId == bundleId);
        if (existing is not null) return existing;

        try
        {
            await _portal.AddAppIdAsync(team.Id, "Elsewhere", bundleId, ct).ConfigureAwait(false);
        }
        catch (PortalException ex) when (ex.IsAppIdLimit)
        {
            throw new ProvisionException(ProvisionFailure.AppIdLimit,
                "This Apple ID has registered its limit of 3 App IDs in the last 7 days. That limit is shared with any other sideloading app you use. Wait a few days, or use a different Apple ID.");
        }

        // Read the new App ID back from the team's list.
        var after = await _portal.AppIdsAsync(team.Id, ct).ConfigureAwait(false);
        // The add call's response isn't used; the App ID is taken from a fresh list so its portal
        // ID is the listed one.
        return after.FirstOrDefault(a => a.BundleId == bundleId)
            ?? throw new ProvisionException(ProvisionFailure.AppIdNotFound,
                "Could not find or create an App ID for " + bundleId + ".");
    }

    /// <summary>Apple's name field: letters, digits and a few punctuation marks, 50 chars.</summary>
    internal static string DeviceName(string name)
    {
        // Example: "Ann's iPhone (2)" becomes "Ann's iPhone 2"; an all-filtered name falls back to
        // "iPhone", and anything longer is cut to 50 characters.
        var cleaned = new string(name.Where(c => char.IsLetterOrDigit(c) || c is ' ' or '\'' or '-' or '.' or '_').ToArray()).Trim();
        return cleaned.Length == 0 ? "iPhone" : cleaned[..Math.Min(50, cleaned.Length)];
    }
}
