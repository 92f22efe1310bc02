namespace Elsewhere.Core.AppleId;

/// What the renew sweep decides about a phone, in one place. A profile is renewed when it
/// comes within `DueAtDaysLeft` days of expiring.
public static class RenewalPolicy {
    /// <summary>
    /// Compared with DaysLeft, which floors partial days and never goes below zero: 2.9 days left
    /// counts as 2, and an expired profile counts as 0.
    /// </summary>
    public const int DueAtDaysLeft = 2;

    /// Days left on a profile, or null when the phone has no provisioning timeline yet.
    public static int? DaysLeft(PhoneSigningRecord? phone, DateTimeOffset now)
        => phone?.ProfileExpires is { } expires
            ? Math.Max(0, (int)Math.Floor((expires - now).TotalDays))
            : null;
}
