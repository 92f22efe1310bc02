using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Elsewhere.Core.AppleId.Anisette;
using Elsewhere.Core.AppleId.Srp;
using Elsewhere.Core.Install;

namespace Elsewhere.Core.AppleId;

/// <summary>
/// Apple ID sign-in against Apple's sign-in service: the two SRP rounds (init, complete), the app token for the
/// developer services, and the trusted-device and SMS codes. Every request to the service first waits for room
/// in the request budget; each carries this machine's anisette.
/// </summary>
public sealed class GsaClient(HttpClient http, IAnisetteProvider anisette, GsaRequestBudget? budget, Action<string>? signingLog = null)
{
    private const string GsService = "https://gsa.apple.com/grandslam/GsService2";
    private const string Auth = "https://gsa.apple.com/auth";
    private const string XcodeApp = "com.apple.gs.xcode.auth";
    private const int BadCode = -21669;

    /// <summary>
    /// With no budget given, the process-wide shared budget is used, so every client built without
    /// one draws from the same allowance.
    /// </summary>
    private readonly GsaRequestBudget _budget = budget ?? GsaRequestBudget.Shared;

    /// <summary>
    /// Signs in with the password. Apple either hands over the session (the app token is fetched straight
    /// away) or asks for a second factor, in which case the login is parked in the context.
    /// <paramref name="rememberTrust"/> asks Apple to trust this machine once it has passed a code.
    /// </summary>
    public async Task<GsaOutcome> AuthenticateAsync(string appleId, string password, bool rememberTrust, CancellationToken ct)
    {
        var srp = SrpClient.AppleGsa();
        // The private SRP value, 32 fresh random bytes per sign-in. The same bytes must reach both
        // PublicKey here and Session below, because the client proof depends on both.
        var a = RandomNumberGenerator.GetBytes(32);
        var init = await GsServiceAsync("init", new Dictionary<string, object?>
        {
            ["A2k"] = srp.PublicKey(a),
            ["ps"] = new[] { ApplePasswordDerivation.S2k, ApplePasswordDerivation.S2kFo },
            ["u"] = appleId,
        }, rememberTrust, ct).ConfigureAwait(false);

        // If Apple names no variant, S2k is assumed.
        var variant = init.GetValueOrDefault("sp") as string ?? ApplePasswordDerivation.S2k;
        var salt = Bytes(init, "s");
        // Only an integer read as a long counts. Anything else ends the sign-in here, before the
        // password is derived.
        var iterations = init.GetValueOrDefault("i") as long? ?? throw new GsaProtocolException("Apple's first answer had no iteration count.");
        var derived = ApplePasswordDerivation.Derive(password, salt, (int)iterations, variant);
        var session = srp.Session(appleId, derived, salt, Bytes(init, "B"), a, includeUsernameInX: false);

        var complete = await GsServiceAsync("complete", new Dictionary<string, object?>
        {
            ["M1"] = session.ClientProof,
            ["c"] = init.GetValueOrDefault("c"),
            ["u"] = appleId,
        }, rememberTrust, ct).ConfigureAwait(false);
        // The server proof is checked before spd is decrypted, so nothing from an answer that
        // fails it is used or stored. The comparison takes fixed time, so its duration does not
        // show how many leading bytes matched.
        if (!CryptographicOperations.FixedTimeEquals(Bytes(complete, "M2"), session.ExpectedServerProof))
            throw GsaProtocolException.ServerProofMismatch();

        // spd is decrypted with the SRP session key. Its "sk" and "c" become the key and
        // continuation that the apptokens request needs later.
        var spd = Plist.ReadDictionary(GsaCrypto.DecryptSessionData(Bytes(complete, "spd"), session.SessionKey));
        var login = new PendingLogin(
            spd.GetValueOrDefault("adsid") as string ?? throw new GsaProtocolException("Apple's session data had no adsid."),
            spd.GetValueOrDefault("GsIdmsToken") as string ?? throw new GsaProtocolException("Apple's session data had no token."),
            Bytes(spd, "sk"), Bytes(spd, "c"));

        // No "au" means Apple asked for no second factor.
        var au = (complete.GetValueOrDefault("Status") as IReadOnlyDictionary<string, object?>)?.GetValueOrDefault("au") as string;
        signingLog?.Invoke($"gsa: password accepted ({variant})" + (au is null ? string.Empty : ", Apple asks for " + au));
        // An unknown kind of verification throws rather than counting as signed in.
        return au switch
        {
            null => GsaOutcome.Authenticated(await CompleteLoginAsync(login, ct).ConfigureAwait(false)),
            "trustedDeviceSecondaryAuth" => GsaOutcome.TwoFactor(new TwoFactorContext(login.Adsid, login.IdmsToken, TwoFactorMethod.TrustedDevice) { Login = login }),
            "secondaryAuth" => GsaOutcome.TwoFactor(new TwoFactorContext(login.Adsid, login.IdmsToken, TwoFactorMethod.Sms) { Login = login }),
            _ => throw new GsaProtocolException($"Apple asked for a kind of verification Elsewhere doesn't know ({au})."),
        };
    }

    /// <summary>Finishes a login whose password (and code, if asked) Apple accepted: fetches the developer services' app token.</summary>
    public async Task<GsaSession> CompleteLoginAsync(PendingLogin login, CancellationToken ct)
    {
        // rememberTrust is false here because trust was already settled during the password
        // rounds.
        var answer = await GsServiceAsync("apptokens", new Dictionary<string, object?>
        {
            ["app"] = new[] { XcodeApp },
            ["c"] = login.Continuation,
            ["checksum"] = GsaCrypto.AppTokensChecksum(login.SessionKey, login.Adsid, XcodeApp),
            ["t"] = login.IdmsToken,
            ["u"] = login.Adsid,
        }, false, ct).ConfigureAwait(false);
        // "et" is encrypted with the same spd session key.
        var tokens = Plist.ReadDictionary(GsaCrypto.DecryptAppToken(Bytes(answer, "et"), login.SessionKey));
        var app = (tokens.GetValueOrDefault("t") as IReadOnlyDictionary<string, object?>)?.GetValueOrDefault(XcodeApp) as IReadOnlyDictionary<string, object?>;
        var token = app?.GetValueOrDefault("token") as string ?? throw new GsaProtocolException("Apple's answer had no app token for the developer services.");
        // Expiry is in milliseconds since the Unix epoch. A missing or non-integer value leaves
        // the expiry unknown (null).
        DateTimeOffset? expiry = app.GetValueOrDefault("expiry") is long ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null;
        return new GsaSession(login.Adsid, login.IdmsToken, token, expiry);
    }

    /// <summary>Asks Apple to show a code on the account's trusted devices.</summary>
    public async Task RequestDeviceCodeAsync(TwoFactorContext context, CancellationToken ct)
    {
        // Only the HTTP status is checked; the body is not read.
        using var response = await AuthAsync(HttpMethod.Get, Auth + "/verify/trusteddevice", context, null, null, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new TwoFactorException(TwoFactorFailure.CouldNotSendCode, (int)response.StatusCode);
    }

    /// <summary>The account's trusted phone numbers, and whether Apple already texted a code while listing them.</summary>
    public async Task<TrustedPhones> TrustedPhoneNumbersAsync(TwoFactorContext context, CancellationToken ct)
    {
        using var doc = await JsonAsync(HttpMethod.Get, Auth, context, null, "trusted phone numbers", ct).ConfigureAwait(false);
        var root = doc.RootElement;
        // A missing or non-array list gives no numbers. An entry without "id" throws, and missing
        // number fields become empty strings.
        var numbers = root.TryGetProperty("trustedPhoneNumbers", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(n => new TrustedPhoneNumber(
                n.GetProperty("id").GetInt32(),
                n.TryGetProperty("numberWithDialCode", out var full) ? full.GetString() ?? string.Empty : string.Empty,
                n.TryGetProperty("lastTwoDigits", out var last) ? last.GetString() ?? string.Empty : string.Empty)).ToList()
            : [];
        // codeSent counts only when it is the JSON literal true.
        return new TrustedPhones(numbers, root.TryGetProperty("codeSent", out var sent) && sent.ValueKind == JsonValueKind.True);
    }

    /// <summary>Asks Apple to text a code to the trusted number <paramref name="phoneId"/>.</summary>
    public async Task RequestSmsCodeAsync(int phoneId, TwoFactorContext context, CancellationToken ct)
    {
        // For phone 2 this serialises to {"phoneNumber":{"id":2},"mode":"sms"}.
        var body = JsonSerializer.Serialize(new { phoneNumber = new { id = phoneId }, mode = "sms" });
        using var response = await AuthAsync(HttpMethod.Put, Auth + "/verify/phone", context, body, null, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new TwoFactorException(TwoFactorFailure.CouldNotSendCode, (int)response.StatusCode);
    }

    /// <summary>Hands Apple the code texted to <paramref name="phoneId"/>; a wrong one is a BadCode TwoFactorException.</summary>
    public async Task SubmitSmsCodeAsync(string code, int phoneId, TwoFactorContext context, CancellationToken ct)
    {
        // For phone 2 and code 123456:
        // {"phoneNumber":{"id":2},"securityCode":{"code":"123456"},"mode":"sms"}.
        var body = JsonSerializer.Serialize(new { phoneNumber = new { id = phoneId }, securityCode = new { code }, mode = "sms" });
        // The document is only disposed. JsonAsync already throws for a wrong code or any other
        // error.
        using var doc = await JsonAsync(HttpMethod.Post, Auth + "/verify/phone/securitycode", context, body, "SMS code", ct).ConfigureAwait(false);
    }

    /// <summary>Hands Apple the code shown on a trusted device; a wrong one is a BadCode TwoFactorException.</summary>
    public async Task SubmitDeviceCodeAsync(string code, TwoFactorContext context, CancellationToken ct)
    {
        // The device code travels in the security-code header. The answer is a plist, so it is
        // checked here rather than through JsonAsync.
        using var response = await AuthAsync(HttpMethod.Get, GsService + "/validate", context, null, code, ct).ConfigureAwait(false);
        var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new AppleHttpException((int)response.StatusCode, "device code", AppleHttpException.Preview(bytes));
        // A 2xx answer can still carry a wrong-code status inside the plist.
        CheckStatus(Plist.ReadDictionary(bytes), "device code", (int)response.StatusCode);
    }

    // One GsService2 round: the request wrapped with this machine's client data, Apple's status checked.
    private async Task<IReadOnlyDictionary<string, object?>> GsServiceAsync(string op, Dictionary<string, object?> request,
        bool rememberTrust, CancellationToken ct)
    {
        var headers = await anisette.HeadersAsync(ct).ConfigureAwait(false);
        var cpd = new Dictionary<string, object?>
        {
            ["bootstrap"] = true,
            ["icscrec"] = true,
            ["pbe"] = false,
            ["prkgen"] = true,
            ["svct"] = "iCloud",
            ["loc"] = "en_US",
            ["rememberTrust"] = rememberTrust,
        };
        // Anisette values overwrite any fixed cpd key that has the same name.
        foreach (var (name, value) in headers) cpd[name] = value;
        // The caller's dictionary is changed in place: it gains "cpd" and "o".
        request["cpd"] = cpd;
        request["o"] = op;
        var body = PlistWriter.Write(new Dictionary<string, object?>
        {
            ["Header"] = new Dictionary<string, object?> { ["Version"] = "1.0.1" },
            ["Request"] = request,
        });

        // The budget is taken only once the body is built, right before sending. A cancelled wait
        // sends nothing.
        await _budget.AcquireAsync(1, ct).ConfigureAwait(false);
        using var message = new HttpRequestMessage(HttpMethod.Post, GsService) { Content = new ByteArrayContent(body) };
        message.Content.Headers.ContentType = new MediaTypeHeaderValue("text/x-xml-plist");
        message.Headers.TryAddWithoutValidation("Accept", "*/*");
        message.Headers.TryAddWithoutValidation("User-Agent", "akd/1.0 CFNetwork/978.0.7 Darwin/18.7.0");
        // The client info goes both into cpd and into the HTTP header.
        if (headers.TryGetValue("X-Mme-Client-Info", out var clientInfo))
            message.Headers.TryAddWithoutValidation("X-Mme-Client-Info", clientInfo);
        using var response = await http.SendAsync(message, ct).ConfigureAwait(false);
        var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        // An HTTP error throws before any attempt to parse the body.
        if (!response.IsSuccessStatusCode)
            throw new AppleHttpException((int)response.StatusCode, op, AppleHttpException.Preview(bytes));

        IReadOnlyDictionary<string, object?> answer;
        try { answer = Plist.ReadDictionary(bytes); }
        catch (FormatException ex) { throw new GsaProtocolException($"Apple's answer to the {op} step was not a property list.", ex); }
        // Answers nested under "Response" and flat answers are both accepted.
        var inner = answer.GetValueOrDefault("Response") as IReadOnlyDictionary<string, object?> ?? answer;
        CheckStatus(inner, op, (int)response.StatusCode);
        return inner;
    }

    // Apple's status inside a plist answer: ec 0 is success, the bad-code status is a wrong code, any other is Apple's error.
    private static void CheckStatus(IReadOnlyDictionary<string, object?> answer, string round, int httpStatus)
    {
        var status = answer.GetValueOrDefault("Status") as IReadOnlyDictionary<string, object?>;
        // A missing Status or "ec" counts as success.
        var ec = status?.GetValueOrDefault("ec") as long? ?? 0;
        if (ec == 0) return;
        if (ec == BadCode) throw new TwoFactorException(TwoFactorFailure.BadCode, httpStatus);
        throw new GsaException((int)ec, status?.GetValueOrDefault("em") as string ?? string.Empty, round);
    }

    // A request under /auth (or the code check), identified by the parked login's identity token.
    private async Task<HttpResponseMessage> AuthAsync(HttpMethod method, string url, TwoFactorContext context, string? json,
        string? securityCode, CancellationToken ct)
    {
        var headers = await anisette.HeadersAsync(ct).ConfigureAwait(false);
        await _budget.AcquireAsync(1, ct).ConfigureAwait(false);
        using var message = new HttpRequestMessage(method, url);
        foreach (var (name, value) in headers) message.Headers.TryAddWithoutValidation(name, value);
        // The header is base64 of "adsid:token". For adsid A and token T, "A:T" becomes "QTpU".
        message.Headers.TryAddWithoutValidation("X-Apple-Identity-Token",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(context.Adsid + ":" + context.IdmsToken)));
        message.Headers.TryAddWithoutValidation("X-Apple-App-Info", XcodeApp);
        message.Headers.TryAddWithoutValidation("X-Xcode-Version", "14.2 (14C18)");
        // The code check answers with a plist, so it asks for any type. The other requests ask for
        // JSON.
        message.Headers.TryAddWithoutValidation("Accept", securityCode is null ? "application/json" : "*/*");
        if (securityCode is not null) message.Headers.TryAddWithoutValidation("security-code", securityCode);
        if (json is not null) message.Content = new StringContent(json, Encoding.UTF8, "application/json");
        // The caller owns the response and must dispose it.
        return await http.SendAsync(message, ct).ConfigureAwait(false);
    }

    // A JSON request under /auth; Apple's service errors come back as the bad-code TwoFactorException or a GsaException.
    private async Task<JsonDocument> JsonAsync(HttpMethod method, string url, TwoFactorContext context, string? body, string round,
        CancellationToken ct)
    {
        using var response = await AuthAsync(method, url, context, body, null, ct).ConfigureAwait(false);
        var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        JsonDocument? doc = null;
        // An empty body parses as {}, so a bodiless success still returns a document. An
        // unreadable body leaves doc null, and even a 2xx answer then ends in AppleHttpException.
        try { doc = JsonDocument.Parse(bytes.Length == 0 ? "{}"u8.ToArray() : bytes); }
        catch (JsonException) { }
        // The returned document belongs to the caller, who must dispose it.
        if (response.IsSuccessStatusCode && doc is not null) return doc;

        // Disposes the document on every error path. A null doc is allowed.
        using (doc)
        {
            // Only the first service error is read. Its code must parse as an int, otherwise this
            // falls through to AppleHttpException.
            if (doc?.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("service_errors", out var errors) && errors.ValueKind == JsonValueKind.Array
                && errors.GetArrayLength() > 0 && int.TryParse(errors[0].GetProperty("code").GetString(), out var code))
            {
                if (code == BadCode) throw new TwoFactorException(TwoFactorFailure.BadCode, (int)response.StatusCode);
                throw new GsaException(code, errors[0].TryGetProperty("message", out var m) ? m.GetString() ?? string.Empty : string.Empty, round);
            }
        }
        throw new AppleHttpException((int)response.StatusCode, round, AppleHttpException.Preview(bytes));
    }

    /// <summary>
    /// A missing key and a value that is not bytes both throw the same protocol error.
    /// </summary>
    private static byte[] Bytes(IReadOnlyDictionary<string, object?> plist, string key)
        => plist.GetValueOrDefault(key) as byte[] ?? throw new GsaProtocolException($"Apple's answer had no \"{key}\".");
}
