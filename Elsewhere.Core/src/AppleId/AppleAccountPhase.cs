namespace Elsewhere.Core.AppleId;

/// <summary>Where the Apple ID sign-in stands.</summary>
public enum AppleAccountPhase { SignedOut, SigningIn, TwoFactor, ChoosingTeam, SignedIn, Working }

/// <summary>Who started a renewal: the person, or the unattended schedule.</summary>
public enum RenewalTrigger { Manual, Scheduled }

/// <summary>Why a two-factor round failed.</summary>
public enum TwoFactorFailure { CouldNotSendCode, BadCode, NoTrustedPhoneNumber }

/// <summary>The steps of a provisioning run, in the order they are reported.</summary>
public enum ProvisionStep { SelectingTeam, RegisteringDevice, ReusingCertificate, CreatingCertificate, RegisteringAppId, FetchingProfile }

/// <summary>Why provisioning stopped.</summary>
public enum ProvisionFailure
{
    NoTeams,
    ChooseTeam,
    DeviceNotRegistered,
    DeviceStillProcessing,
    CertificateNeedsConfirmation,
    CertificateLimit,
    NoCertificateIssued,
    AppIdLimit,
    AppIdNotFound,
    ProfileUnreadable,
}

/// <summary>A developer team an Apple ID belongs to.</summary>
public sealed record PortalTeam(string Id, string Name, bool IsFree);
