namespace Elsewhere.Core.Install;

/// <summary>The steps of an install, in order.</summary>
public enum InstallStep { Signing, InstallingApp, Pairing, Verifying, Injecting, InjectingLockdown, Done }

/// <summary>Which kind of pairing file a property list is.</summary>
public enum PairingFileKind { Unknown, LockdownRecord, RpPairing }
