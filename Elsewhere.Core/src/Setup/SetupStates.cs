namespace Elsewhere.Core.Setup;

/// <summary>The wizard's steps; the order is the path's order.</summary>
public enum SetupStep { Welcome, Connect, DeveloperMode, AppleId, Install, Finish, Account }

public enum ConnectionState { Starting, NoPhone, NeedsTrust, NeedsUpdate, Ready }

public enum DeveloperModeState { WaitingForPhone, Off, Restarting, On, Unknown }

public enum RevealState { Idle, Revealing, Revealed, Failed }

public enum InstallStage { Sign, Install, Pair, Cellular }
