using System.Net.Http.Headers;
using Elsewhere.Core.AppleId.Anisette;
using Elsewhere.Core.Install;

namespace Elsewhere.Core.AppleId;

/// <summary>
/// Apple's developer services, as Xcode reaches them: each call is a property list posted to one action, signed
/// in with the session's app token and this machine's anisette headers, and answered with a property list that
/// carries a result code.
/// </summary>
public sealed class DeveloperPortalClient(HttpClient http, IAnisetteProvider anisette, GsaSession session, PortalOptions? options)
{
    private const string ServicesUrl = "https://developerservices2.apple.com/services/";
    private const string PlistType = "text/x-xml-plist";

    private readonly PortalOptions _options = options ?? new PortalOptions();

    /// <summary>The teams the Apple ID belongs to; a team is free when its only program is free provisioning.</summary>
    public async Task<IReadOnlyList<PortalTeam>> TeamsAsync(CancellationToken ct)
    {
        var reply = await SendAsync("listTeams.action", [], ct).ConfigureAwait(false);
        return Entries(reply, "teams").Select(TeamFrom).OfType<PortalTeam>().ToList();
    }

    /// <summary>Adds the device to the team; Apple refuses one it already lists.</summary>
    public Task RegisterDeviceAsync(string teamId, string udid, string name, CancellationToken ct)
        => SendAsync("ios/addDevice.action", new() { ["teamId"] = teamId, ["deviceNumber"] = udid, ["name"] = name }, ct);

    /// <summary>The team's registered devices.</summary>
    public async Task<IReadOnlyList<PortalDevice>> DevicesAsync(string teamId, CancellationToken ct)
    {
        var reply = await SendAsync("ios/listDevices.action", new() { ["teamId"] = teamId }, ct).ConfigureAwait(false);
        return Entries(reply, "devices").Select(PortalDevice.From).OfType<PortalDevice>().ToList();
    }

    /// <summary>The team's development certificates, each with its DER bytes when Apple sends them.</summary>
    public async Task<IReadOnlyList<PortalCertificate>> CertificatesAsync(string teamId, CancellationToken ct)
    {
        var reply = await SendAsync("ios/listAllDevelopmentCerts.action", new() { ["teamId"] = teamId }, ct).ConfigureAwait(false);
        return Entries(reply, "certificates").Select(PortalCertificate.From).OfType<PortalCertificate>().ToList();
    }

    /// <summary>
    /// Asks for a development certificate for the key behind <paramref name="csrPem"/>. Null when the answer
    /// names no certificate; the team's list then has to be read again.
    /// </summary>
    public async Task<PortalCertificate?> SubmitCsrAsync(string teamId, string csrPem, string machineName, string machineId, CancellationToken ct)
    {
        var reply = await SendAsync("ios/submitDevelopmentCSR.action", new()
        {
            ["teamId"] = teamId, ["csrContent"] = csrPem, ["machineId"] = machineId, ["machineName"] = machineName,
        }, ct).ConfigureAwait(false);
        return reply.GetValueOrDefault("certRequest") is IReadOnlyDictionary<string, object?> request ? PortalCertificate.From(request) : null;
    }

    /// <summary>The team's App IDs.</summary>
    public async Task<IReadOnlyList<PortalAppId>> AppIdsAsync(string teamId, CancellationToken ct)
    {
        var reply = await SendAsync("ios/listAppIds.action", new() { ["teamId"] = teamId }, ct).ConfigureAwait(false);
        return Entries(reply, "appIds").Select(PortalAppId.From).OfType<PortalAppId>().ToList();
    }

    /// <summary>Registers an explicit App ID for the bundle identifier.</summary>
    public Task AddAppIdAsync(string teamId, string name, string bundleId, CancellationToken ct)
        => SendAsync("ios/addAppId.action", new() { ["teamId"] = teamId, ["identifier"] = bundleId, ["name"] = name }, ct);

    /// <summary>
    /// The team provisioning profile for the App ID, as signed by Apple. Empty when the answer holds none, which
    /// the profile reader then refuses.
    /// </summary>
    public async Task<byte[]> ProvisioningProfileAsync(string teamId, string appIdId, CancellationToken ct)
    {
        var reply = await SendAsync("ios/downloadTeamProvisioningProfile.action", new() { ["teamId"] = teamId, ["appIdId"] = appIdId }, ct)
            .ConfigureAwait(false);
        return (reply.GetValueOrDefault("provisioningProfile") as IReadOnlyDictionary<string, object?>)?
            .GetValueOrDefault("encodedProfile") as byte[] ?? [];
    }

    /// <summary>
    /// Posts one action. A reply that isn't HTTP success is an <see cref="AppleHttpException"/>; a non-zero
    /// resultCode is a <see cref="PortalException"/> with Apple's own text.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, object?>> SendAsync(string action, Dictionary<string, object?> fields, CancellationToken ct)
    {
        fields["clientId"] = _options.ClientId;
        fields["protocolVersion"] = _options.ProtocolVersion;
        fields["requestId"] = Guid.NewGuid().ToString().ToUpperInvariant();
        fields["userLocale"] = new List<object?> { "en_US" };

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{ServicesUrl}{_options.ProtocolVersion}/{action}?clientId={_options.ClientId}");
        request.Content = new ByteArrayContent(PlistWriter.Write(fields));
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(PlistType);
        request.Headers.Accept.ParseAdd(PlistType);
        request.Headers.TryAddWithoutValidation("User-Agent", "Xcode");
        request.Headers.TryAddWithoutValidation("X-Xcode-Version", _options.XcodeVersion);
        request.Headers.TryAddWithoutValidation("X-Apple-App-Info", "com.apple.gs.xcode.auth");
        request.Headers.TryAddWithoutValidation("X-Apple-I-Identity-Id", session.Adsid);
        request.Headers.TryAddWithoutValidation("X-Apple-GS-Token", session.AppToken);
        foreach (var (name, value) in await anisette.HeadersAsync(ct).ConfigureAwait(false))
            request.Headers.TryAddWithoutValidation(name, value);

        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new AppleHttpException((int)response.StatusCode, action, AppleHttpException.Preview(body));

        IReadOnlyDictionary<string, object?> reply;
        try { reply = Plist.ReadDictionary(body); }
        catch (FormatException) { throw new AppleHttpException((int)response.StatusCode, action, AppleHttpException.Preview(body)); }

        // Apple sends the code as an integer; a missing one counts as success, as the reply then carries data.
        var code = reply.GetValueOrDefault("resultCode") switch { long l => (int)l, string s when int.TryParse(s, out var n) => n, _ => 0 };
        if (code != 0)
            throw new PortalException(code, reply.GetValueOrDefault("userString") as string
                                            ?? reply.GetValueOrDefault("resultString") as string ?? string.Empty);
        return reply;
    }

    private static IEnumerable<IReadOnlyDictionary<string, object?>> Entries(IReadOnlyDictionary<string, object?> reply, string key)
        => (reply.GetValueOrDefault(key) as IReadOnlyList<object?> ?? []).OfType<IReadOnlyDictionary<string, object?>>();

    /// <summary>
    /// A team without a teamId is skipped. Free when one of its memberships is the free provisioning program;
    /// a team with none listed counts as paid.
    /// </summary>
    private static PortalTeam? TeamFrom(IReadOnlyDictionary<string, object?> team)
    {
        if (team.GetValueOrDefault("teamId") is not string id)
            return null;
        var free = (team.GetValueOrDefault("memberships") as IReadOnlyList<object?> ?? [])
            .OfType<IReadOnlyDictionary<string, object?>>()
            .Any(m => m.GetValueOrDefault("name") is string name && name.Contains("Free", StringComparison.OrdinalIgnoreCase));
        return new PortalTeam(id, team.GetValueOrDefault("name") as string ?? id, free);
    }
}

/// <summary>How this client names itself to the developer services: Xcode's client ID, protocol and version.</summary>
public sealed record PortalOptions(
    string ClientId = "XABBG36SBA",
    string ProtocolVersion = "QH65B2",
    string XcodeVersion = "11.2 (11B41)");

/// <summary>The developer services answered with a non-zero result code.</summary>
public sealed class PortalException(int code, string appleMessage)
    : Exception($"Apple's developer service refused (error {code}): {appleMessage}")
{
    /// <summary>Apple's resultCode.</summary>
    public int Code { get; } = code;

    /// <summary>Apple's own text for the refusal; empty when it sent none.</summary>
    public string AppleMessage { get; } = appleMessage;

    /// <summary><c>7460</c>: the team already has as many development certificates as Apple allows.</summary>
    public bool IsCertificateLimit => Code == 7460;

    /// <summary><c>9120</c>: the team has registered as many App IDs as Apple allows in seven days.</summary>
    public bool IsAppIdLimit => Code == 9120;
}
