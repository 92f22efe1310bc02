namespace Elsewhere.Core.Update;

/// <summary>
/// Idle is the first member, so a default UpdatePhase is Idle.
/// </summary>
public enum UpdatePhase { Idle, Checking, UpToDate, Downloading, Ready, Failed }
