using Elsewhere.Core.AppleId;
using Elsewhere.Core.Daemon;
using Elsewhere.Core.Install;
using Elsewhere.Core.Models;
using Elsewhere.Core.Update;

namespace Elsewhere.Core.Setup;

/// <summary>
/// Everything the setup window knows about, with no opinion about how it's drawn.
/// </summary>
public sealed class SetupModel : IAsyncDisposable
{
    /// <summary>
    /// Pause before moving on automatically once Connect or Developer Mode is satisfied, so the
    /// satisfied state is seen briefly.
    /// </summary>
    public static readonly TimeSpan AutoAdvanceDelay = TimeSpan.FromMilliseconds(1100);

    /// <summary>
    /// Report calls the handler directly on the reporting thread, without posting to a
    /// synchronization context as Progress&lt;T&gt; does.
    /// </summary>
    private sealed class InlineProgress(Action<InstallProgress> report) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress value) => report(value);
    }

    /// <summary>
    /// How long after a failed install another press is held off.
    /// </summary>
    public static readonly TimeSpan FailureCooldown = TimeSpan.FromSeconds(8);

    /// <summary>
    /// What we say when the tools, the signing service or the bundled .ipa are not there.
    /// </summary>
    private const string MissingPart = "Part of Elsewhere is missing. Download it again from get-the-app.example.";

    private readonly IDaemonController _daemon;
    private readonly PhoneInstaller _installer;
    /// <summary>
    /// Udids are compared ignoring case here, as everywhere else in this class.
    /// </summary>
    private readonly HashSet<string> _renewedThisSession = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<DateTimeOffset> _restarts = new();
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Action<string, Exception?> _log;
    private readonly Func<DateTimeOffset> _clock;
    private AppleSigningService? _signing;
    private UpdateService? _updates;
    /// <summary>
    /// What to do the moment the codes are accepted — whatever they were doing, really. Re-running the
    /// whole setup from the top, on a signing window that has just succeeded, is not sensible. Remembered
    /// as where we came from, not as a step, so Back can't set a trap; and always cleared, whether the
    /// code is accepted or abandoned.
    /// </summary>
    private Func<Task>? _afterCode;

    private string? _revealedFor;
    private string? _trustAskedFor;
    private readonly CancellationTokenSource _lifetime = new();

    // ------------------------------ navigation

    public SetupStep Step { get; private set; } = SetupStep.Welcome;
    public bool MovingForward { get; private set; } = true;
    private SetupStep _stepBeforeCode = SetupStep.Install;
    private SetupStep? _advanceScheduledFor;

    // ------------------------------ status

    /// <summary>Entitlement renewal: sign again and replace what's on the phone, nothing else.</summary>
    private bool _renewOnly;

    private DateTimeOffset? _lastFailureAt;

    public bool BackendRunning { get; private set; }
    public string? BackendProblem { get; private set; }
    public DeviceInfo? Device { get; private set; }
    public PhoneStatus Phone { get; private set; } = PhoneStatus.Unknown;

    /// <summary>Whether this developer mode screen was revealed showing the switch off — the upgrading case.</summary>
    public bool SawDeveloperModeOff { get; private set; }
    public RevealState Reveal { get; private set; } = RevealState.Idle;
    public string? RevealError { get; private set; }

    /// <summary>The .ipa the app carries, if any — a missing one is a release error, not a user one.</summary>
    public bool BundledAppPresent { get; }

    /// <summary>What the bundled .ipa says about itself — <see langword="null"/> when it says nothing.</summary>
    public string? BundledVersion { get; }
    public string? BundledBuild { get; }

    public bool Installing { get; private set; }
    public InstallStage? Stage { get; private set; }
    public string? Detail { get; private set; }
    public SetupNote? Note { get; private set; }
    /// <summary>Updating is signing and installing again, over the top — the same thing reached from the staying-current step.</summary>
    public bool Updating { get; private set; }
    /// <summary>Renewing the seven-day signature is signing and replacing what's there — same work, different reason.</summary>
    public bool Renewing { get; private set; }

    public AppleSigningService? Signing => _signing;
    public UpdateService? Updates => _updates;

    // ------------------------------ facts

    public ConnectionState Connection => SetupRules.Connection(BackendRunning, Device);
    public DeveloperModeState DeveloperMode => SetupRules.DeveloperMode(Device, SawDeveloperModeOff);
    public bool SignedIn => _signing?.Snapshot.Phase is AppleAccountPhase.SignedIn or AppleAccountPhase.Working;
    public bool AppInstalledAndPaired => Phone.InstalledAndPaired;
    /// <summary>
    /// Null builds are judged by PhoneInstaller.IsNewerBuild.
    /// </summary>
    public bool AppUpdateAvailable =>
        Phone.AppInstalled && PhoneInstaller.IsNewerBuild(BundledBuild, Phone.Build);

    public SetupFacts Facts => new(Connection, DeveloperMode, SignedIn, AppInstalledAndPaired);

    public bool IsComplete(SetupStep step) => SetupRules.IsComplete(step, Facts);
    /// <summary>
    /// No jumping while an install is running.
    /// </summary>
    public bool CanJump(SetupStep target) => !Installing && SetupRules.CanJump(Step, target, Facts);
    public bool CanContinue => !Installing && SetupRules.CanContinue(Step, Facts);

    // ------------------------------ renewal

    /// <summary>
    /// What Elsewhere knows about the iPhone in front of us — its own record, so the count says 'your iPhone'
    /// rather than pretending to be about every phone it has ever signed for.
    /// </summary>
    public PhoneSigningRecord? SignatureRecord
    {
        get
        {
            if (_signing is null)
            {
                return null;
            }
            IReadOnlyDictionary<string, PhoneSigningRecord> phones = _signing.Snapshot.Phones;
            if (Device?.Udid is { } udid)
            {
                return phones.FirstOrDefault(p => string.Equals(p.Key, udid, StringComparison.OrdinalIgnoreCase)).Value;
            }
            // With no phone, this falls back to the most recently renewed record that has an expiry.
            return phones.Values.Where(p => p.ProfileExpires is not null).OrderByDescending(p => p.LastRenewedAt).FirstOrDefault();
        }
    }

    /// <summary>Whole days left on the signature the iPhone is carrying, if we know.</summary>
    public int? DaysUntilExpiry => RenewalPolicy.DaysLeft(SignatureRecord, _clock());

    // ------------------------------ construction

    public SetupModel(IDaemonController daemon, PhoneInstaller installer, string? bundledIpa,
                      Func<TimeSpan, CancellationToken, Task>? delay = null,
                      Action<string, Exception?>? log = null, Func<DateTimeOffset>? clock = null)
    {
        _daemon = daemon;
        _installer = installer;
        // Defaults are the real Task.Delay, a logger that does nothing, and the UTC clock.
        _delay = delay ?? Task.Delay;
        _log = log ?? ((_, _) => { });
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // Without the .ipa, BundledAppPresent stays false and both bundle fields stay null, which
        // blocks installing with MissingPart.
        if (bundledIpa is not null && File.Exists(bundledIpa))
        {
            BundledAppPresent = true;
            (BundledVersion, BundledBuild) = PhoneInstaller.ReadBundleInfo(bundledIpa);
        }
        _daemon.Event += OnDaemonEvent;
    }

    public void AttachSigning(AppleSigningService signing)
    {
        _signing = signing;
        signing.Changed += OnSigningChanged;
        signing.CodeAccepted += OnCodeAccepted;
        // Other entry points (the menu bar) can finish signing while we're waiting for the codes.
        signing.PasswordEntered += OnCodeAccepted;
        // With an account already signed in, the window opens on the Account step.
        if (SignedIn)
        {
            Step = SetupStep.Account;
        }
    }

    public void AttachUpdates(UpdateService updates)
    {
        _updates = updates;
        updates.Changed += Notify;
    }

    /// <summary>Detail is meaningful on exactly one screen, and anything firing mid-install points there.</summary>
    private void OnSigningChanged(AppleAccountSnapshot snapshot)
    {
        lock (_gate)
        {
            // Signing messages are shown only during the Sign stage of an install. At other times
            // they would overwrite install progress.
            if (Installing && Stage == InstallStage.Sign && snapshot.Message is { } detail)
            {
                Detail = detail;
            }
        }
        Notify();
    }

    // ------------------------------ actions

    public void Go(SetupStep next)
    {
        lock (_gate)
        {
            if (next == Step)
            {
                return;
            }
            // Direction comes from the enum order of SetupStep.
            MovingForward = next > Step;
            Step = next;
        }
        RevealIfNeeded();
        Notify();
    }

    public void Advance()
    {
        if (Step < SetupStep.Finish)
        {
            Go(Step + 1);
        }
    }

    public void Back()
    {
        // Back is disabled from Account and from Welcome.
        if (Step > SetupStep.Welcome && Step != SetupStep.Account)
        {
            Go(Step - 1);
        }
    }

    public bool TryJump(SetupStep target)
    {
        if (!CanJump(target))
        {
            return false;
        }
        Go(target);
        return true;
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        try
        {
            await _daemon.StartAsync(ct).ConfigureAwait(false);
            lock (_gate)
            {
                BackendRunning = true;
                BackendProblem = null;
            }
            Notify();
        }
        catch (DeviceException e)
        {
            BackendProblem = e.Message;
            Notify();
            return;
        }
        try
        {
            DeviceInfo? device = await _daemon.StatusAsync(ct).ConfigureAwait(false);
            ApplyDevice(device);
        }
        catch (DeviceException)
        {
        }
    }

    /// <summary>Leaving the setup window (or quitting) all the same.</summary>
    public async Task ShutdownAsync()
    {
        // Cancelling first ends pending delays, restarts and reveals. Unsubscribing keeps the
        // helper's exit during shutdown from triggering a restart.
        _lifetime.Cancel();
        _daemon.Event -= OnDaemonEvent;
        try
        {
            await _daemon.ShutdownAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _log("daemon shutdown failed", e);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await ShutdownAsync().ConfigureAwait(false);
        // The signing and update services outlive this model, so their events must not reach it.
        if (_signing is { } signing)
        {
            signing.Changed -= OnSigningChanged;
            signing.CodeAccepted -= OnCodeAccepted;
            signing.PasswordEntered -= OnCodeAccepted;
        }
        if (_updates is { } updates) updates.Changed -= Notify;
        _lifetime.Dispose();
    }

    // ------------------------------ daemon

    private void OnDaemonEvent(DaemonEvent evt)
    {
        switch (evt)
        {
            case DaemonEvent.Ready:
                lock (_gate)
                {
                    BackendRunning = true;
                    BackendProblem = null;
                }
                Notify();
                break;
            case DaemonEvent.Device(var device):
                ApplyDevice(device);
                break;
            case DaemonEvent.BackendExited(var code, var stderr):
                lock (_gate)
                {
                    BackendRunning = false;
                    Device = null;
                }
                _log($"the iPhone helper exited ({code?.ToString() ?? "?"}): {stderr}", null);
                RestartBackendAsync(code);
                Notify();
                break;
        }
    }

    private async Task RestartBackendAsync(int? code)
    {
        lock (_restarts)
        {
            var now = _clock();
            // Each restart is timestamped, and entries older than two minutes are dropped first.
            // So only restarts inside the last two minutes count toward the limit.
            while (_restarts.Count > 0 && now - _restarts.Peek() > TimeSpan.FromMinutes(2))
            {
                _restarts.Dequeue();
            }
            // At most three restarts in any two-minute window. For example, crashes at 0 s, 30 s
            // and 60 s are each restarted, but a fourth at 90 s gives up. A crash at 150 s would
            // restart again, because the 0 s entry has aged out by then.
            if (_restarts.Count >= 3)
            {
                BackendProblem = $"Elsewhere's iPhone helper stopped{(code is { } c ? $" (code {c})" : "")}. Quit and reopen Elsewhere.";
                Notify();
                return;
            }
            // The attempt is recorded before the delay, so a crash during the one-second wait
            // still counts against the limit.
            _restarts.Enqueue(now);
        }

        try
        {
            await _delay(TimeSpan.FromSeconds(1), _lifetime.Token).ConfigureAwait(false);
            await _daemon.StartAsync(_lifetime.Token).ConfigureAwait(false);
            lock (_gate)
            {
                BackendRunning = true;
            }
            Notify();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            BackendProblem = e.Message;
            Notify();
        }
    }

    private void ApplyDevice(DeviceInfo? info)
    {
        bool deviceChanged;
        bool becamePaired;
        bool askTrust = false;
        lock (_gate)
        {
            DeviceInfo? previous = Device;
            Device = info;

            // SawDeveloperModeOff only changes on reports from a paired phone. An unpaired one
            // cannot report Developer Mode, so the flag is left as it was.
            if (info is { Paired: true, DeveloperMode: false })
            {
                SawDeveloperModeOff = true;
            }
            if (info is { Paired: true, DeveloperMode: true })
            {
                SawDeveloperModeOff = false;
            }

            deviceChanged = !string.Equals(info?.Udid, previous?.Udid, StringComparison.OrdinalIgnoreCase);
            becamePaired = info is { Paired: true } && previous?.Paired != true;

            if (deviceChanged)
            {
                Phone = PhoneStatus.Unknown;
                Reveal = RevealState.Idle;
                RevealError = null;
                if (info is null)
                {
                    // Forgetting which phone was asked means that unplugging and reconnecting asks
                    // for trust again.
                    _trustAskedFor = null;
                }
                else
                {
                    if (!Installing)
                    {
                        Note = null;
                    }
                    // With a different phone, the previous pairing says nothing, so becamePaired
                    // follows the new phone's own flag.
                    becamePaired = info.Paired;
                }
            }
            else if (info is { Paired: true } && previous?.Paired != true)
            {
                becamePaired = true;
            }

            // Trust is requested once per unpaired udid, not on every status event while the
            // prompt is showing.
            if (info is { Paired: false } && !string.Equals(_trustAskedFor, info.Udid, StringComparison.OrdinalIgnoreCase))
            {
                _trustAskedFor = info.Udid;
                askTrust = true;
            }
        }

        if (askTrust)
        {
            AskForTrustAsync();
        }
        if (becamePaired)
        {
            RefreshPhoneStatusAsync();
        }

        RevealIfNeeded();
        AutoAdvance();
        RenewIfDue();
        Notify();
    }

    private async Task AskForTrustAsync()
    {
        try
        {
            await _daemon.PairAsync(_lifetime.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is DeviceException or OperationCanceledException)
        {
        }
    }

    private void AutoAdvance()
    {
        SetupStep watching;
        lock (_gate)
        {
            watching = Step;
            var shouldAdvance = watching switch
            {
                SetupStep.Connect => Connection == ConnectionState.Ready,
                SetupStep.DeveloperMode => DeveloperMode == DeveloperModeState.On,
                _ => false,
            };
            // At most one pending auto-advance per step. Repeated device events while waiting do
            // not stack extra advances.
            if (!shouldAdvance || _advanceScheduledFor == watching)
            {
                return;
            }
            _advanceScheduledFor = watching;
        }

        Task.Run(async () =>
        {
            try
            {
                await _delay(AutoAdvanceDelay, _lifetime.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            lock (_gate)
            {
                // Clearing this lets a later event schedule again if this advance turns out not to
                // apply.
                _advanceScheduledFor = null;
            }
            // This is checked again after the delay. The user may have moved on, or the phone may
            // have changed, during those 1.1 seconds.
            if (Step == watching && IsComplete(watching))
            {
                Advance();
            }
        });
    }

    public async Task RefreshPhoneStatusAsync()
    {
        if (_installer is null || Device is not { Paired: true } device)
        {
            return;
        }
        try
        {
            // The bundle last signed for this phone, if there is a record of one; otherwise the beta's.
            var knownBundle = _signing?.Snapshot.Phones.FirstOrDefault(p => string.Equals(p.Key, device.Udid, StringComparison.OrdinalIgnoreCase)).Value?.BundleId;

            InstalledApp? app = null;
            try
            {
                app = await _daemon.AppInfoAsync(knownBundle ?? PhoneStatusParser.BundleId, _lifetime.Token)
                    .ConfigureAwait(false);
            }
            catch (DeviceException e)
            {
                _log($"app_info failed: {e.Message}", null);
            }

            PhoneStatus status = await _installer.StatusAsync(device.Udid, app?.BundleId, _lifetime.Token)
                .ConfigureAwait(false);
            // The helper's app info is preferred for version and build, but only when it names the
            // same bundle the installer found.
            if (status.AppInstalled && app is not null && app.BundleId == status.BundleId)
            {
                status = status with { Version = app.Version ?? status.Version, Build = app.Build ?? status.Build };
            }

            lock (_gate)
            {
                // The phone may have been swapped or unplugged while the status was being fetched.
                // A result for a udid that is no longer current is dropped.
                if (!string.Equals(Device?.Udid, device.Udid, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                Phone = status;
            }
            RenewIfDue();
            Notify();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            _log("phone status failed", e);
        }
    }

    // ------------------------------ dev mode

    public async Task RevealDeveloperModeAsync()
    {
        string? udid;
        lock (_gate)
        {
            if (Reveal == RevealState.Revealing)
            {
                return;
            }
            Reveal = RevealState.Revealing;
            RevealError = null;
            udid = Device?.Udid;
        }
        Notify();
        try
        {
            await _daemon.RevealDeveloperModeAsync(_lifetime.Token).ConfigureAwait(false);
            lock (_gate)
            {
                _revealedFor = udid;
                Reveal = RevealState.Revealed;
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception e)
        {
            lock (_gate)
            {
                Reveal = RevealState.Failed;
                RevealError = e is DeviceException
                    ? e.Message
                    : "The iPhone wouldn't show the Developer Mode switch. Unplug it, unlock it, plug it back in and try again.";
            }
        }
        Notify();
    }

    private void RevealIfNeeded()
    {
        lock (_gate)
        {
            if (Step != SetupStep.DeveloperMode || DeveloperMode != DeveloperModeState.Off || Reveal == RevealState.Revealing)
            {
                return;
            }
            if (Device?.Udid is not { } udid || string.Equals(udid, _revealedFor, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _revealedFor = udid;
        }
        RevealDeveloperModeAsync();
    }

    // ------------------------------ sign + install

    /// <summary>Remember the work to resume once the codes are accepted, then go and ask for them — see <see cref="OnCodeAccepted"/>.</summary>
    private void AwaitCodeThen(Func<Task> work)
    {
        lock (_gate)
        {
            _afterCode = work;
            // If they were already on the Apple ID step, coming back means Install. Returning to
            // AppleId would leave them on the code screen after the code is accepted.
            _stepBeforeCode = Step == SetupStep.AppleId ? SetupStep.Install : Step;
        }
        Go(SetupStep.AppleId);
    }

    private void OnCodeAccepted()
    {
        Func<Task>? work;
        SetupStep back;
        lock (_gate)
        {
            work = _afterCode;
            // The pending work is taken and cleared in one locked step. CodeAccepted and
            // PasswordEntered can both fire, and only the first may resume it.
            _afterCode = null;
            back = _stepBeforeCode;
        }
        if (work is null)
        {
            return; // nothing was waiting on the codes
        }
        _log("code accepted; carrying on with the interrupted work", null);
        // The window returns to the earlier step before the work restarts, so the resumed install
        // or renewal reports on the screen it began from.
        Go(back);
        _ = work();
    }

    public async Task InstallAsync(bool showFinish = true)
    {
        AppleSigningService? signing = _signing;
        // Signing service and device are captured once, so a device event mid-install cannot swap
        // the phone being signed for.
        DeviceInfo? device = Device;

        lock (_gate)
        {
            // Install and renewal exclude each other, and only one of either runs at a time.
            if (Installing || Renewing)
            {
                return;
            }
        }

        // Not rate limiting — there is no rate, only the next press. See FailureCooldown.
        if (_lastFailureAt is { } failed && _clock() - failed < FailureCooldown)
        {
            _log($"install: pressed again {(int)(_clock() - failed).TotalSeconds} s after a failure; waiting", null);
            lock (_gate)
            {
                Note = SetupRules.PausedNote(Note);
            }
            Notify();
            return;
        }
        lock (_gate)
        {
            Note = null;
        }

        if (_installer is not { ToolsAvailable: true } || signing is not { SigningAvailable: true } || !BundledAppPresent)
        {
            SetNote(MissingPart, failure: true);
            return;
        }
        if (device is not { Paired: true })
        {
            SetNote("Your iPhone isn't connected. Plug it in, unlock it, and try again.", failure: true);
            return;
        }
        if (!SignedIn)
        {
            // Not signed in yet: the Apple ID step comes first.
            Go(SetupStep.AppleId);
            return;
        }

        lock (_gate)
        {
            // Checked again where it is set, so two starts that both passed the check above cannot
            // both run.
            if (Installing || Renewing)
            {
                return;
            }
            Installing = true;
            Stage = InstallStage.Sign;
            Detail = "Signing in to Apple…";
            _renewOnly = false;
        }
        Notify();

        RenewalOutcome outcome;
        try
        {
            outcome = await signing.RenewAsync(device.Udid, device.Name, RenewalTrigger.Manual, _lifetime.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            // Installing is cleared before the status refresh below. RenewIfDue inside that
            // refresh would otherwise see an install still running and skip.
            lock (_gate)
            {
                Installing = false;
                Stage = null;
                Detail = null;
            }
        }

        await RefreshPhoneStatusAsync().ConfigureAwait(false);

        if (outcome.Renewed)
        {
            // The Wi-Fi note appears only when the app installed but LockdownPresent is false.
            // Otherwise the note is cleared.
            SetNote(Phone.AppInstalled && !Phone.LockdownPresent
                ? "Installed. Cellular support couldn't be added this time, so Elsewhere needs Wi-Fi for now — install again any time to retry."
                : null, failure: false);
            if (showFinish)
            {
                Go(SetupStep.Finish);
            }
        }
        else if (signing.Snapshot.Phase == AppleAccountPhase.TwoFactor)
        {
            SetNote(null, failure: false);
            // The same install is rerun with the same showFinish once the code arrives, so an
            // update stays off the Finish step.
            AwaitCodeThen(() => InstallAsync(showFinish));
        }
        else if (outcome.PasswordNeeded)
        {
            _log("install: the saved password couldn't be read; asking for it again", null);
            SetNote(null, failure: false);
            AwaitCodeThen(() => InstallAsync(showFinish));
        }
        else
        {
            _lastFailureAt = _clock();
            _log($"install failed: {outcome.Message}", null);
            // The error is cleared from the signing service because the message now lives in Note.
            signing.ClearError();
            SetNote(outcome.Message, failure: true);
        }
        Notify();
    }

    /// <summary>
    /// Installs an already signed .ipa on the iPhone, reporting progress as install stages.
    /// </summary>
    public async Task InstallSignedAppAsync(string udid, string signedIpa, string bundleId, CancellationToken ct)
    {
        if (_installer is null)
        {
            throw new InstallFailure(InstallStep.InstallingApp, MissingPart, null);
        }
        var progress = new InlineProgress(p =>
        {
            lock (_gate)
            {
                if (SetupRules.StageFor(p.Step) is { } stage)
                {
                    Stage = stage;
                }
                Detail = p.Message;
            }
            Notify();
        });

        // Replacing is only the same answer when we're certain what's there is what we signed for it — by
        // bundle id, not by whether something is installed at all. Anything else goes through the front
        // door, which is what a fresh push is for.
        bool inPlace = _renewOnly && (await _installer.StatusAsync(udid, bundleId, ct).ConfigureAwait(false)).BundleId == bundleId;
        if (_renewOnly && !inPlace)
        {
            _log($"{bundleId} is new on this iPhone; running the full setup", null);
        }

        if (inPlace)
        {
            await _installer.InstallAppAsync(udid, signedIpa, bundleId, progress, ct).ConfigureAwait(false);
        }
        else
        {
            await _installer.InstallAsync(udid, signedIpa, bundleId, progress, ct).ConfigureAwait(false);
        }
    }

    public async Task UpdateAsync()
    {
        if (!SignedIn)
        {
            Go(SetupStep.AppleId);
            return;
        }
        lock (_gate)
        {
            Updating = true;
        }
        try
        {
            await InstallAsync(showFinish: false).ConfigureAwait(false);
        }
        finally
        {
            lock (_gate)
            {
                Updating = false;
            }
            Notify();
        }
    }

    // ------------------------------ renewal

    /// <summary>
    /// Runs once per iPhone per session, and only from the two places that already know the phone is in
    /// front of us and the app is on it.
    /// </summary>
    private void RenewIfDue()
    {
        lock (_gate)
        {
            if (Device is not { Paired: true } device || Installing || Renewing || !SignedIn || !Phone.AppInstalled)
            {
                return;
            }
            // Renewal triggers at two days left or fewer. Add returns false for an iPhone already
            // handled this session, so each udid renews automatically at most once. Because Add
            // runs inside the lock, two callers cannot both pass.
            if (DaysUntilExpiry is not { } days || days > RenewalPolicy.DueAtDaysLeft || !_renewedThisSession.Add(device.Udid))
            {
                return;
            }
        }
        // Automatic because nobody asked: a refusal here says nothing, and a sign-in window must not
        // open in front of someone typing into a different app.
        RenewAsync(automatic: true);
    }

    /// <summary>
    /// Sign again and replace what's on the iPhone — nothing else; renewing is exactly this.
    /// </summary>
    public async Task RenewAsync(bool automatic = false)
    {
        AppleSigningService? signing = _signing;
        DeviceInfo? device = Device;
        if (signing is null)
        {
            return;
        }
        lock (_gate)
        {
            if (Renewing || Installing)
            {
                return;
            }
            Renewing = true;
            // _renewOnly is what InstallSignedAppAsync reads to choose replacing in place over the
            // full install. It is reset in finally.
            _renewOnly = true;
        }
        Notify();
        try
        {
            if (device is not { Paired: true })
            {
                SetNote("Plug in your iPhone, unlock it, and try again — Elsewhere needs it connected to renew the app on it.", failure: true);
                return;
            }
            RenewalOutcome outcome = await signing.RenewAsync(device.Udid, device.Name, automatic ? RenewalTrigger.Scheduled : RenewalTrigger.Manual, _lifetime.Token)
                .ConfigureAwait(false);
            _log(outcome.Renewed ? $"renewed Elsewhere on {device.Name}" : $"renewal did not finish: {outcome.Message}", null);
            // An automatic renewal never opens the Apple ID step. Only a manual one waits for
            // codes or a password.
            if (!outcome.Renewed && !automatic && (outcome.PasswordNeeded || signing.Snapshot.Phase == AppleAccountPhase.TwoFactor))
            {
                AwaitCodeThen(() => RenewAsync(automatic: false));
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            lock (_gate)
            {
                Renewing = false;
                _renewOnly = false;
            }
            Notify();
        }
        // Status is refreshed after finally, so Renewing is already false when RenewIfDue runs
        // inside the refresh.
        await RefreshPhoneStatusAsync().ConfigureAwait(false);
    }

    private void SetNote(string? text, bool failure)
    {
        lock (_gate)
        {
            Note = text is null ? null : new SetupNote(text, failure);
        }
        Notify();
    }

    private readonly object _gate = new();

    private void Notify()
    {
        // A throwing handler is logged rather than rethrown, so the state change that raised it
        // still completes.
        try
        {
            Changed?.Invoke();
        }
        catch (Exception e)
        {
            _log("a Changed handler threw", e);
        }
    }

    public event Action? Changed;
}
