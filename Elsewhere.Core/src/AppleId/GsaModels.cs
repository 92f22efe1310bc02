namespace Elsewhere.Core.AppleId;

// The records the GSA login pipeline passes around: the parked two-factor state, the trusted
// phones, the authenticated session and the login outcome.

/// <summary>Everything the pipeline parked when Apple demanded two-factor.</summary>
public sealed record TwoFactorContext(string Adsid, string IdmsToken, TwoFactorMethod Method)
{
    /// <summary>True when an earlier step already triggered Apple's code send.</summary>
    public bool CodeAlreadySent { get; init; }

    /// <summary>The pipeline state a resumed login continues from, or null when none was kept.</summary>
    public PendingLogin? Login { get; init; }
}

/// <summary>The state a half-finished login keeps so it can be resumed: the identity tokens,
/// the session key and the continuation.</summary>
public sealed record PendingLogin(string Adsid, string IdmsToken,
    byte[] SessionKey,
    byte[] Continuation);

/// <summary>A trusted phone number, with its full number and its last two digits.</summary>
public sealed record TrustedPhoneNumber(int Id, string NumberWithDialCode, string LastTwoDigits);

/// <summary>An account's trusted phones. <see cref="AlreadySent"/> tells whether a code was
/// already sent.</summary>
public sealed record TrustedPhones(
    IReadOnlyList<TrustedPhoneNumber> Numbers,
    bool AlreadySent);

/// <summary>
/// An authenticated GSA session: <see cref="Adsid"/>, <see cref="IdmsToken"/> and the
/// <see cref="AppToken"/> with its expiry, if known.
/// </summary>
public sealed record GsaSession(
    string Adsid,
    string IdmsToken,
    string AppToken,
    DateTimeOffset? AppTokenExpiry);

/// <summary>
/// The outcome of the login: either authenticated, or parked on Apple's code challenge.
/// The factory methods set exactly one of <see cref="Session"/>/<see cref="NeedsTwoFactor"/>.
/// </summary>
/// <param name="Session">The session, when the login completed.</param>
/// <param name="NeedsTwoFactor">Set when Apple demanded a second factor.</param>
public sealed record GsaOutcome(GsaSession? Session, TwoFactorContext? NeedsTwoFactor)
{
    /// <summary>
    /// These factories are the only place that guarantees exactly one of the two fields is set; the
    /// positional constructor allows both or neither.
    /// </summary>
    public static GsaOutcome Authenticated(GsaSession session) => new(session, null);
    public static GsaOutcome TwoFactor(TwoFactorContext context) => new(null, context);
}

/// <summary>Which second factor Apple is demanding.</summary>
public enum TwoFactorMethod
{
    /// <summary>
    /// Unknown is the default value, so an unset method reads as Unknown.
    /// </summary>
    Unknown,
    TrustedDevice,
    Sms,
    /// <summary>
    /// NotProtected is one of the values a TwoFactorContext can carry, even though it names no
    /// second-factor channel.
    /// </summary>
    NotProtected
}
