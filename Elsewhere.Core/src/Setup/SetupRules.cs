using Elsewhere.Core.Install;
using Elsewhere.Core.Models;

namespace Elsewhere.Core.Setup;

/// <summary>A line of text the wizard shows, marked when it reports a failure.</summary>
public sealed record SetupNote(string Text, bool IsFailure);

/// <summary>
/// What the wizard knows about the phone at one moment, gathered from the backend.
/// </summary>
public readonly record struct SetupFacts(
    ConnectionState Connection,
    DeveloperModeState DeveloperMode,
    bool SignedIn,
    bool InstalledAndPaired);

/// <summary>
/// Pure policy for the setup wizard: which step a state constitutes, which jumps
/// are honest, and what an error means in words. Kept out of the platform layer so
/// it is testable on its own — this is where "done" must never be guessed.
/// </summary>
public static class SetupRules
{
    /// <summary>
    /// What a pause does to a failure that already exists, pure so the contract
    /// is testable. An existing failure keeps its text and gains the retry advice
    /// once; otherwise the advice alone is shown.
    /// </summary>
    public static SetupNote PausedNote(SetupNote? current) =>
        current is { IsFailure: true }
            ? (current.Text.EndsWith(RetryPause, System.StringComparison.Ordinal)
                ? current
                : current with { Text = current.Text + " " + RetryPause })
            : new SetupNote(RetryPause, false);

    /// <summary>The pause screen's standing advice — and the words an error keeps once one exists.</summary>
    public const string RetryPause =
        "Give it a few seconds before trying again — Apple limits how fast sign-in requests can come in, " +
        "and pressing again straight away makes it worse.";

    /// <summary>The path in order, with the Account screen reachable from the last step.</summary>
    public static readonly IReadOnlyList<SetupStep> Setup =
    [
        SetupStep.Welcome, SetupStep.Connect, SetupStep.DeveloperMode,
        SetupStep.AppleId, SetupStep.Install, SetupStep.Finish,
    ];

    // ------------------------------------------------------------------
    // Folding the backend into wizard state
    // ------------------------------------------------------------------

    /// <summary>What one poll of the backend concludes about the cable.</summary>
    public static ConnectionState Connection(bool backendRunning, DeviceInfo? device)
    {
        // Checked in order of dependency: with the backend down nothing about the phone is known,
        // and an unpaired phone hides its version, so trust is asked for before any update.
        if (!backendRunning) return ConnectionState.Starting;
        if (device is null) return ConnectionState.NoPhone;
        if (!device.Paired) return ConnectionState.NeedsTrust;
        // A null ProductVersion passes through to IsAtLeast174, which treats it as unknown and
        // therefore supported.
        return IsAtLeast174(device.ProductVersion) ? ConnectionState.Ready : ConnectionState.NeedsUpdate;
    }

    /// <summary>
    /// True for iOS/iPadOS 17.4 or later. An empty or unreadable version counts as supported.
    /// </summary>
    public static bool IsAtLeast174(string version)
    {
        // An unknown version must not block setup; a later step reports a real incompatibility.
        if (string.IsNullOrWhiteSpace(version)) return true;  // Unknown: assume supported.
        // Parsing stops at the first non-numeric part, so "17.4b" reads as [17] and "17.4.1" as
        // [17, 4, 1].
        var parts = version.Split('.')
            .Select(p => int.TryParse(p, out var v) ? v : -1)
            .TakeWhile(v => v >= 0)
            .ToArray();
        // A version whose first part isn't a number, such as "beta", also counts as supported.
        if (parts.Length == 0) return true;
        // Only the major number matters away from 17: "16.7" is false, "18.0" is true.
        if (parts[0] != 17) return parts[0] > 17;
        // A bare "17" has no minor part and reads as 17.0, so it is not supported; "17.4" and
        // "17.10" are.
        return (parts.Length > 1 ? parts[1] : 0) >= 4;
    }

    /// <summary>
    /// Developer Mode as far as it can be read. Without a paired phone the wizard is
    /// either waiting for it or waiting for it to come back from a restart; a
    /// missing flag on a paired phone reads as Unknown, not Off.
    /// </summary>
    public static DeveloperModeState DeveloperMode(DeviceInfo? device, bool sawDeveloperModeOff) => device switch
    {
        null or { Paired: false } => sawDeveloperModeOff ? DeveloperModeState.Restarting : DeveloperModeState.WaitingForPhone,
        _ => device.DeveloperMode switch
        {
            true => DeveloperModeState.On,
            false => DeveloperModeState.Off,
            null => DeveloperModeState.Unknown,
        },
    };

    // ------------------------------------------------------------------
    // Jumping
    // ------------------------------------------------------------------

    /// <summary>Has this step's work verifiably been done.</summary>
    public static bool IsComplete(SetupStep step, SetupFacts facts) => step switch
    {
        SetupStep.Welcome => true,
        SetupStep.Connect => facts.Connection == ConnectionState.Ready,
        SetupStep.DeveloperMode => facts.DeveloperMode == DeveloperModeState.On,
        SetupStep.AppleId => facts.SignedIn,
        SetupStep.Install => facts.InstalledAndPaired,
        _ => false,
    };

    /// <summary>
    /// A path bar step is a jump only when everything before it is already done,
    /// and backward jumps are always allowed. Account is always reachable.
    /// </summary>
    public static bool CanJump(SetupStep current, SetupStep target, SetupFacts facts)
    {
        // Going back never skips unfinished work, and Account sits outside the linear path, so
        // neither needs checking.
        if (target <= current || target == SetupStep.Account) return true;
        // The current step counts as well as the ones between, so jumping from Connect to AppleId
        // needs both Connect and DeveloperMode complete. Account and Finish are never complete, so
        // a jump can never pass Finish.
        return Setup.Where(s => s >= current && s < target).All(s => IsComplete(s, facts));
    }

    /// <summary>
    /// Continue re-checks before it moves: a green dot taken from some earlier
    /// moment must never be what unlocks the next screen.
    /// </summary>
    public static bool CanContinue(SetupStep step, SetupFacts facts) => step switch
    {
        SetupStep.Welcome => true,
        // Off or Restarting: the wizard is waiting on the phone, so nothing may move.
        SetupStep.DeveloperMode => facts.DeveloperMode is DeveloperModeState.On or DeveloperModeState.Unknown,
        _ => IsComplete(step, facts),
    };

    // ------------------------------------------------------------------
    // Install progress
    // ------------------------------------------------------------------

    /// <summary>
    /// Which checklist stage an install step lights, or null when the step
    /// belongs to the preceding stage.
    /// </summary>
    public static InstallStage? StageFor(InstallStep step) => step switch
    {
        InstallStep.Signing => InstallStage.Sign,
        InstallStep.InstallingApp => InstallStage.Install,
        InstallStep.Pairing or InstallStep.Verifying or InstallStep.Injecting => InstallStage.Pair,
        InstallStep.InjectingLockdown => InstallStage.Cellular,
        _ => null,
    };
}
