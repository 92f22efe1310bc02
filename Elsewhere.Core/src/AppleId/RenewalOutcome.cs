namespace Elsewhere.Core.AppleId;

/// The user-facing result of an attempt to renew a phone's profile.
public sealed record RenewalOutcome(
    bool Renewed,
    string Message,
    DateTimeOffset? Expires = null,
    bool NeedsAttention = false,
    bool PasswordNeeded = false);
