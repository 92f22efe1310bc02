namespace Elsewhere.Core.AppleId;

/// What to render on a sign-in step's page: the current phase and whatever the client knows
/// about the account. It never carries the password or the short-lived login session.
public sealed record AppleAccountSnapshot(
    AppleAccountPhase Phase,
    string? AppleId,
    string? TeamName,
    string? Message,
    string? Error,
    bool AutoRenew,
    TwoFactorMethod? TwoFactorMethod,
    IReadOnlyList<TrustedPhoneNumber> PhoneNumbers,
    IReadOnlyList<PortalTeam> TeamChoices,
    IReadOnlyDictionary<string, PhoneSigningRecord> Phones,
    bool? TeamIsFree = null);
