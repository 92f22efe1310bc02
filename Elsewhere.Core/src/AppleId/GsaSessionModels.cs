namespace Elsewhere.Core.AppleId;

// The types a signed-in GSA session produces, plus the failures that can stop one from getting there.

/// <summary>
/// A device as the developer portal lists it.
/// </summary>
public sealed record PortalDevice(string Id, string Udid, string Name, string? Status = null)
{
    /// <summary>Builds a device from one entry of an Apple property list, or <c>null</c> if it has no UDID.</summary>
    internal static PortalDevice? From(IReadOnlyDictionary<string, object?> plist)
    {
        // An entry without a string deviceNumber is skipped. When deviceId is absent, the UDID
        // also serves as the Id.
        if (plist.GetValueOrDefault("deviceNumber") is not string udid)
            return null;
        return new(
            Id: plist.GetValueOrDefault("deviceId") as string ?? udid,
            Udid: udid,
            Name: plist.GetValueOrDefault("name") as string ?? "iPhone",
            Status: plist.GetValueOrDefault("status") as string);
    }

    /// <summary>Whether two UDIDs name the same device, ignoring hyphens and case.</summary>
    public static bool SameUdid(string a, string b) =>
        string.Equals(a.Replace("-", string.Empty), b.Replace("-", string.Empty), StringComparison.OrdinalIgnoreCase);
}

/// <summary>A development certificate as the developer portal lists it.</summary>
public sealed record PortalCertificate(
    string Id,
    string SerialNumber,
    string? MachineName,
    DateTime? Expires,
    byte[]? Der)
{
    /// <summary>Whether the certificate is past its expiry at <paramref name="now"/>.</summary>
    public bool IsExpired(DateTimeOffset now) =>
        Expires is { } expires && expires <= now.UtcDateTime;

    /// <summary>Builds a certificate from one entry of an Apple property list, or <c>null</c> with no identifier.</summary>
    internal static PortalCertificate? From(IReadOnlyDictionary<string, object?> plist)
    {
        // An entry without a string certificateId is skipped. Every other field may be missing.
        if (plist.GetValueOrDefault("certificateId") is not string id)
            return null;
        // Takes the first key that holds raw bytes. Der stays null when none of these keys does.
        byte[]? der = new[] { "certContent", "certificateContent", "certData", "certificate" }
            .Select(k => plist.GetValueOrDefault(k) as byte[])
            .FirstOrDefault(d => d is not null);
        return new(
            Id: id,
            SerialNumber: plist.GetValueOrDefault("serialNumber") as string
                          ?? plist.GetValueOrDefault("serialNum") as string
                          ?? string.Empty,
            MachineName: plist.GetValueOrDefault("machineName") as string,
            Expires: plist.GetValueOrDefault("expirationDate") as DateTime?,
            Der: der);
    }
}

/// <summary>An App ID as the developer portal lists it.</summary>
public sealed record PortalAppId(string Id, string BundleId, string Name)
{
    /// <summary>Builds an App ID from one entry of an Apple property list, or <c>null</c> with no identifier.</summary>
    internal static PortalAppId? From(IReadOnlyDictionary<string, object?> plist)
    {
        // An entry without a string appIdId is skipped. A missing identifier or name becomes an
        // empty string.
        if (plist.GetValueOrDefault("appIdId") is not string id)
            return null;
        return new(
            Id: id,
            BundleId: plist.GetValueOrDefault("identifier") as string ?? string.Empty,
            Name: plist.GetValueOrDefault("name") as string ?? string.Empty);
    }
}

/// <summary>A failure on Apple's end — credentials, locks, or refusals to issue access.</summary>
public sealed partial class GsaException : Exception
{
    public GsaException(int code, string appleMessage, string round = "")
        : base($"Apple error {code}: {appleMessage}")
    {
        Code = code;
        AppleMessage = appleMessage;
        Round = round;
    }

    /// <summary>Apple's error code.</summary>
    public int Code { get; }

    /// <summary>
    /// Which step was running when Apple refused; empty when none was attached.
    /// </summary>
    public string Round { get; }
    /// <summary>
    /// Apple's own error text. UserFacingMessage shows it only for codes not matched by one of the
    /// properties above, and only when it is not empty.
    /// </summary>
    public string AppleMessage { get; }

    /// <summary>A bad Apple ID or password.</summary>
    public bool IsBadCredentials => Code is -22406 or -20101;

    /// <summary>Locked after too many attempts.</summary>
    public bool IsLocked => Code == -20209;

    /// <summary>
    /// <c>-80045</c>: Apple turned down the way this client signs in.
    /// </summary>
    public bool IsClientRefused => Code == -80045;

    /// <summary>
    /// <c>-80046</c>: sign-in succeeded, but Apple declined developer access.
    /// </summary>
    public bool IsDeveloperAccessDeclined => Code == -80046;

    /// <summary>
    /// Returns this failure with the step it came from attached.
    /// </summary>
    public GsaException WithRound(string round) => new(Code, AppleMessage, round);

    /// <summary>True for any failure that none of the known codes explains.</summary>
    public bool MightBeAnisetteIdentity =>
        !IsBadCredentials && !IsLocked && !IsClientRefused && !IsDeveloperAccessDeclined;

    /// <summary>
    /// The code suffix is built once and then appended to whichever message applies. The Round step
    /// is named in it only when one was attached through WithRound.
    /// </summary>
    public string UserFacingMessage =>
        (Round.Length == 0 ? $" (Apple error {Code})" : $" (Apple error {Code} at the {Round} step)") is var codeSuffix
        && IsBadCredentials ? "That Apple ID or password wasn't accepted." + codeSuffix
        : IsLocked ? "Apple has locked this account. Unlock it at appleid.apple.com, then try again." + codeSuffix
        : IsClientRefused ? "Apple turned down the way this version of Elsewhere signs in — it isn't your Apple ID or password. Check for an update to Elsewhere, and if there isn't one, press Copy Details and send it to us." + codeSuffix
        : IsDeveloperAccessDeclined ? "You're signed in, but Apple declined to give Elsewhere developer access right now, and doesn't say why. Your Apple ID and password are fine. Please wait a few hours before trying again — trying again straight away can make Apple hold off for longer. If it still happens, press Copy Details and send it to us." + codeSuffix
        : AppleMessage.Length > 0
            ? $"{AppleMessage}{codeSuffix}"
            : "Apple wouldn't complete the sign-in from this PC, and didn't say why. Your Apple ID and password may be fine. " +
              "Wait a few minutes and try again; if it keeps happening, press Copy Details and send it to us." + codeSuffix;
}

/// <summary>Two-factor verification failed.</summary>
public sealed class TwoFactorException : Exception
{
    public TwoFactorException(TwoFactorFailure kind, int status) : base(Describe(kind, status))
    {
        Kind = kind;
        Status = status;
    }

    public TwoFactorFailure Kind { get; }
    public int Status { get; }

    /// <summary>
    /// Any Kind other than CouldNotSendCode and BadCode is reported as a missing phone number for
    /// SMS.
    /// </summary>
    public string UserFacingMessage => Kind switch
    {
        TwoFactorFailure.CouldNotSendCode => "Apple couldn't send a code to your devices. Try signing in again.",
        TwoFactorFailure.BadCode => "That code wasn't right. Check your other Apple devices and try again.",
        _ => "Apple wants to text a code to this account, but it has no phone number set up. "
             + "Add one at appleid.apple.com, then sign in again.",
    };

    /// <summary>
    /// Gives the same failures in technical wording, including the HTTP status when sending a code
    /// fails.
    /// </summary>
    private static string Describe(TwoFactorFailure kind, int status) => kind switch
    {
        TwoFactorFailure.CouldNotSendCode => $"Apple wouldn't send a verification code (HTTP {status}).",
        TwoFactorFailure.BadCode => "That verification code wasn't accepted.",
        _ => "Apple asked for an SMS code but listed no phone number for the account.",
    };
}

/// <summary>
/// A sign-in step failed in a way that is never the user's fault.
/// </summary>
public sealed class GsaProtocolException : Exception
{
    /// <summary>
    /// Inner keeps the underlying failure, if any, for diagnostics.
    /// </summary>
    public GsaProtocolException(string message, Exception? inner = null) : base(message, inner) { }

    /// <summary>
    /// Apple's server proof didn't verify.
    /// </summary>
    public static GsaProtocolException ServerProofMismatch() =>
        new("Apple's response failed verification. Sign-in was stopped.");
}

/// <summary>Apple refused one of the developer-service steps.</summary>
/// <remarks>
/// Reported by its HTTP status and a plain rendering of the reply's first bytes.
/// </remarks>
public sealed class AppleHttpException : Exception
{
    public AppleHttpException(int status, string endpoint, string body)
        : base($"Apple refused the \"{endpoint}\" step (HTTP {status}).")
    {
        Status = status;
        Endpoint = endpoint;
        Body = body;
    }

    public int Status { get; }
    public string Endpoint { get; }
    public string Body { get; }

    /// <summary>
    /// The Apple said line is added only when Body is not empty.
    /// </summary>
    public string UserFacingMessage =>
        $"Apple refused the \"{Endpoint}\" step (HTTP {Status})."
        + (Body.Length > 0 ? "\nApple said: " + Body : string.Empty);

    /// <summary>A short, readable rendering of a response — its first line if it is text.</summary>
    public static string Preview(byte[] data, int limit = 300)
    {
        // An empty reply gives a sample of 0, so nothing counts as binary and the result is an
        // empty string.
        int sample = Math.Min(data.Length, 64);
        // Counts control bytes other than tab, newline, vertical tab, form feed and carriage
        // return (9–13). With 64 sampled bytes, more than 6 such bytes marks the reply as binary.
        int binary = data.Take(sample).Count(b => b < 9 || (b is > 13 and < 32) || b == 127);
        if (binary > sample / 10)
            return $"{data.Length} bytes of binary data starting {Convert.ToHexString(data, 0, Math.Min(data.Length, 8))}";
        // Decodes at most limit * 4 bytes, since one UTF-8 character takes up to four bytes. That
        // is enough for limit characters even before whitespace runs are collapsed.
        string text = System.Text.Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, limit * 4));
        // Each run of newlines, tabs and spaces becomes a single space, so a multi-line reply
        // reads as one line.
        string oneLine = string.Join(' ', text.Split(['\n', '\r', '\t', ' '], StringSplitOptions.RemoveEmptyEntries));
        // With the default limit of 300, a 450-character line keeps its first 300 characters plus
        // an ellipsis.
        return oneLine.Length <= limit ? oneLine : oneLine[..limit] + "…";
    }
}
