/*
 * Drives an Apple ID account through sign-in, second-factor codes, team choice and signing and
 * installing the phone app, and publishes each state change as a snapshot. There are two routes.
 * When a signing helper is configured, the helper logs in, signs and installs. Otherwise GSA
 * authentication and the developer portal provision a profile, and the resigner signs the bundled
 * IPA. Every operation that talks to Apple or changes the saved account waits on one semaphore,
 * while phase, message, error and code-round fields sit under a short lock. Set and Fail are the
 * only places the phase changes, and both publish through Changed.
 */
using System.IO.Compression;
using Elsewhere.Core.AppleId.Anisette;
using Elsewhere.Core.AppleId.Secrets;
using Elsewhere.Core.AppleId.Sideloader;
using Elsewhere.Core.AppleId.Signing;
using Elsewhere.Core.Install;

namespace Elsewhere.Core.AppleId;

public sealed partial class AppleSigningService
{
    /// <summary>
    /// Hint shown whenever a code is requested from trusted devices, both on the first request and
    /// on a resend.
    /// </summary>
    private const string DeviceHint = "Check your iPhone or another trusted device for a six-digit code.";

    /// <summary>
    /// Every outside collaborator (storage, HTTP, anisette, helper, clock, logs, installer) comes
    /// through this one object.
    /// </summary>
    private readonly AppleSigningDependencies _dependencies;
    /// <summary>
    /// Passwords are stored per Apple ID on top of the shared secret store.
    /// </summary>
    private readonly AppleIdPasswordStore _passwords;
    /// <summary>
    /// Certificates live under SigningDir/certs, with their secrets in the same secret store as the
    /// passwords.
    /// </summary>
    private readonly SigningKeyStore _keys;

    /// <summary>
    /// Holds one operation at a time across awaits, which a plain lock cannot do. It covers
    /// sign-in, code submission, SMS requests, direct-route resends, team choice and renewals.
    /// Snapshot, Set and Fail never take it, so the UI can read state while a network call runs.
    /// </summary>
    private readonly SemaphoreSlim _busy = new(1, 1);
    /// <summary>
    /// Guards the phase, message, error and code-round fields below. It is held only briefly and
    /// never across an await.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// Seeded by the constructor from the saved record, then changed only through Set and Fail.
    /// </summary>
    private AppleAccountPhase _phase;

    // The Apple ID a confirmation round is under way for, when there is no record of it yet.
    private string? _pendingAppleId;
    /// <summary>
    /// Progress or hint text. Fail keeps it only while the phase is TwoFactor.
    /// </summary>
    private string? _message;
    /// <summary>
    /// Last error shown to the person. Set and ClearError clear it, and Fail sets it.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Session from the last direct-route sign-in. Portal() requires it, and SessionAsync reuses it
    /// while its app token is fresh.
    /// </summary>
    private GsaSession? _session;

    /// <summary>
    /// Non-null while a direct-route code round is open; SubmitCodeAsync, SendSmsAsync and
    /// ResendCodeAsync do nothing useful without it.
    /// </summary>
    private TwoFactorContext? _twoFactor;
    /// <summary>
    /// Trusted numbers from the last SMS round. Snapshots expose them only in the TwoFactor phase.
    /// </summary>
    private IReadOnlyList<TrustedPhoneNumber> _numbers = [];
    /// <summary>
    /// Number the last text went to. An SMS code can only be submitted against it.
    /// </summary>
    private int? _smsPhoneId;
    /// <summary>
    /// Teams offered when the portal could not pick one. ChooseTeamAsync accepts only IDs from this
    /// list.
    /// </summary>
    private IReadOnlyList<PortalTeam> _teamChoices = [];

    // The kind of code Apple asked for when the helper does the signing. The helper knows the answer but
    // only tells us through its login replies; this keeps the "try a new code" link offering the right thing.
    private TwoFactorMethod? _helperCodeMethod;

    /// <summary>
    /// Raised synchronously on the calling thread with a fresh snapshot, after every Set, Fail,
    /// ClearError and pacing message, and always outside _sync.
    /// </summary>
    public event Action<AppleAccountSnapshot>? Changed;
    /// <summary>
    /// Raised only after the semaphore is released, and only when a submitted code ended in
    /// SignedIn.
    /// </summary>
    public event Action? CodeAccepted;

    // Fires once a sign-in through the signing helper has completed, after the password was saved.
    public event Action? PasswordEntered;

    /// <summary>
    /// Static, so all instances share it. LogEnvironmentOnceAsync flips it atomically from 0 to 1.
    /// </summary>
    private static int _environmentLogged;

    /// <summary>
    /// No network work happens here; only stores are built and the phase is read from disk.
    /// </summary>
    public AppleSigningService(AppleSigningDependencies dependencies)
    {
        _dependencies = dependencies;
        _passwords = new AppleIdPasswordStore(_dependencies.Secrets);
        // Certificates go in a "certs" folder under the signing directory, next to the "profiles"
        // and "stage" folders used later.
        _keys = new SigningKeyStore(_dependencies.Secrets, Path.Combine(_dependencies.SigningDir, "certs"));
        (_dependencies.Budget ?? GsaRequestBudget.Shared).Waiting += OnBudgetWaiting;

        // A saved record that counts as established starts the service SignedIn; anything else,
        // including no record, starts SignedOut.
        var account = _dependencies.Accounts.Load();
        _phase = Established(account) ? AppleAccountPhase.SignedIn : AppleAccountPhase.SignedOut;
    }

    /// <summary>
    /// True only when a bundled IPA path is set and that file exists. With a helper, the helper's
    /// own availability decides; without one, the resigner's does.
    /// </summary>
    public bool SigningAvailable
        => _dependencies.BundledIpa is { } ipa && File.Exists(ipa) && (_dependencies.Sideloader?.Available ?? _dependencies.Resigner.SignerAvailable);

    public AppleAccountSnapshot Snapshot
    {
        get
        {
            // The record is loaded before taking the lock, so storage I/O never holds _sync.
            var record = _dependencies.Accounts.Load();
            lock (_sync)
            {
                var confirming = _phase is not (AppleAccountPhase.SignedIn or AppleAccountPhase.Working);
                return new AppleAccountSnapshot(
                    _phase,
                    confirming ? _pendingAppleId ?? record?.AppleId : record?.AppleId,
                    record?.TeamName,
                    _message,
                    _error,
                    record?.AutoRenew ?? true,
                    _phase == AppleAccountPhase.TwoFactor ? _twoFactor?.Method ?? _helperCodeMethod : null,
                    _phase == AppleAccountPhase.TwoFactor ? _numbers : [],
                    _phase == AppleAccountPhase.ChoosingTeam ? _teamChoices : [],
                    record?.PhoneRecords ?? new Dictionary<string, PhoneSigningRecord>(),
                    record?.TeamIsFree);
            }
        }
    }

    // ---- Signing in -------------------------------------------------------------------------

    public async Task SignInAsync(string appleId, string password, CancellationToken ct = default)
    {
        // Validation fails straight to SignedOut without taking the semaphore; the "@" test is the
        // only format check.
        appleId = appleId.Trim();
        if (!appleId.Contains('@'))
        {
            Fail(AppleAccountPhase.SignedOut, "Enter the full Apple ID, including the @.");
            return;
        }
        if (password.Length == 0)
        {
            Fail(AppleAccountPhase.SignedOut, "Enter your Apple ID password.");
            return;
        }

        // The outcome is captured here and the event raised in finally after Release. A handler
        // that starts another operation then does not wait on a semaphore this call still holds.
        var signedIn = false;
        // Defaults to Absent, so a failure before Read has nothing to restore; AbandonSignIn
        // restores only a Found password.
        var previous = (Status: SecretStatus.Absent, Password: string.Empty);
        // A cancellation here throws before the try, so finally never releases a semaphore that
        // was not taken.
        await _busy.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Passing the ID makes it the pending ID, so snapshots show what was typed before any
            // record exists.
            Set(AppleAccountPhase.SigningIn, "Signing in to Apple…", appleId);
            // Saved before Apple is contacted, so a later code round can read it back.
            // AbandonSignIn removes it again when the account was not already set up, and puts back
            // the one saved before when it was.
            previous = _passwords.Read(appleId);
            _passwords.Save(appleId, password);
            await LogEnvironmentOnceAsync().ConfigureAwait(false);
            // The Apple ID is masked in the log. On the direct route, the anisette source is named
            // when a router is in use.
            Trace("sign-in: starting for " + SigningDiagnostics.Masked(appleId) +
                  (_dependencies.Sideloader == null
                      ? (_dependencies.Anisette is AnisetteRouter routed ? " (anisette: " + routed.Source.ToString().ToLowerInvariant() + ")" : string.Empty)
                      : " (signing helper)"));

            if (_dependencies.Sideloader is { } helper)
            {
                await HelperSignInAsync(helper, appleId, password, ct).ConfigureAwait(false);
                // Read under the lock because the helper path may end in SignedIn or in TwoFactor.
                lock (_sync) signedIn = _phase == AppleAccountPhase.SignedIn;
                return;
            }

            // On the direct route, the outcome carries either a session or a request for a second
            // factor.
            var outcome = await AuthenticateTryingEachSourceAsync(appleId, password, ct).ConfigureAwait(false);
            if (outcome.NeedsTwoFactor is { } context)
            {
                Trace($"sign-in: Apple wants a second factor ({context.Method})");
                // Ends this call with the phase at TwoFactor; the password saved above stays for
                // SubmitCodeAsync to read.
                await SendCodeAsync(context, ct).ConfigureAwait(false);
                return;
            }
            Trace("sign-in: ok, no second factor needed");
            // Stored before FinishSignInAsync because Portal() reads it.
            _session = outcome.Session;
            await FinishSignInAsync(appleId, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation skips AbandonSignIn, so the phase and the password saved above stay as
            // they were when cancelled.
            throw;
        }
        catch (Exception ex)
        {
            Trace("sign-in: FAILED — " + DescribeForLog(ex));
            // The earlier password is passed so an account already set up gets it back instead of
            // the one just typed.
            AbandonSignIn(appleId, Report("Apple ID sign-in failed", ex), previous);
        }
        finally
        {
            _busy.Release();
            if (signedIn) PasswordEntered?.Invoke();
        }
    }

    public async Task SubmitCodeAsync(string code, CancellationToken ct = default)
    {
        // The helper holds the session Apple handed it and submits the code itself, so for this path the
        // code is the whole of the sign-in.
        if (_dependencies.Sideloader is { } helper)
        {
            await HelperSubmitCodeAsync(helper, code, ct).ConfigureAwait(false);
            return;
        }

        // Non-digits are stripped, so "123 456" becomes "123456". Only fewer than four digits is
        // rejected here.
        var digits = new string(code.Where(char.IsAsciiDigit).ToArray());
        TwoFactorContext? context;
        string? appleId;
        lock (_sync)
        {
            context = _twoFactor;
            // A code prompt opened by a renewal sets the pending ID, so that is tried first, then
            // the saved record.
            appleId = _pendingAppleId ?? _dependencies.Accounts.Load()?.AppleId;
        }
        // No open round or no known account means the person must start again.
        if (context is null || appleId is null)
        {
            Fail(AppleAccountPhase.SignedOut, "Sign in again.");
            return;
        }
        if (digits.Length < 4)
        {
            Fail(AppleAccountPhase.TwoFactor, "Enter the code Apple sent to your devices.");
            return;
        }

        var accepted = false;
        await _busy.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // SigningIn is also the only phase in which OnBudgetWaiting shows its pacing message.
            Set(AppleAccountPhase.SigningIn, "Checking the code…");
            var (status, password) = _passwords.Read(appleId);
            // The password was saved when the first round started, so it is there by the time Apple
            // asks for a code. Anything other than "got it" is not something to re-prompt for.
            if (status != SecretStatus.Found)
                throw new SignInRequiredException(PasswordMessage(status), status == SecretStatus.Absent);

            var gsa = Gsa();
            // An SMS code is checked against the number the last text went to. Without one, the
            // NoTrustedPhoneNumber failure is not BadCode, so it abandons the sign-in.
            if (context.Method == TwoFactorMethod.Sms)
                await gsa.SubmitSmsCodeAsync(digits, _smsPhoneId ?? throw new TwoFactorException(TwoFactorFailure.NoTrustedPhoneNumber, 0), context, ct).ConfigureAwait(false);
            else
                await gsa.SubmitDeviceCodeAsync(digits, context, ct).ConfigureAwait(false);
            Trace("sign-in: code accepted");
            // Sign in again now that the code is accepted, and fall back on the session the code was
            // entered for when that fresh attempt doesn't give one.
            var session = await SessionAfterCodeAsync(gsa, appleId, password, context, ct).ConfigureAwait(false);
            _session = session;
            // Cleared only once a session is in hand. A BadCode throw leaves the round open so the
            // person can try again.
            lock (_sync) _twoFactor = null;
            await FinishSignInAsync(appleId, ct).ConfigureAwait(false);
            // ChoosingTeam leaves this false, so CodeAccepted fires only when the sign-in is fully
            // done.
            lock (_sync) accepted = _phase == AppleAccountPhase.SignedIn;
        }
        catch (TwoFactorException ex) when (ex.Kind == TwoFactorFailure.BadCode)
        {
            // Wrong digits keep the code screen open; a code that could not be sent or read is a failure
            // and goes through the normal handler below.
            Trace("sign-in: second factor refused — " + DescribeForLog(ex));
            // Fail keeps the hint message in the TwoFactor phase, so the hint and the error show
            // together.
            Fail(AppleAccountPhase.TwoFactor, ex.UserFacingMessage);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Trace("sign-in: second factor FAILED — " + DescribeForLog(ex));
            // No earlier password is passed here. For an account already set up, the password
            // saved at the start of this round stays in place.
            AbandonSignIn(appleId, Report("Apple ID two-factor failed", ex));
        }
        finally
        {
            _busy.Release();
        }

        // Only now that the lock is released.
        if (accepted)
            CodeAccepted?.Invoke();
    }

    /// <summary>
    /// Returns the fresh session when Apple trusts this PC now, or else completes the login the
    /// code was entered for. It throws BadCode when neither exists.
    /// </summary>
    private async Task<GsaSession> SessionAfterCodeAsync(GsaClient gsa, string appleId, string password,
        TwoFactorContext context, CancellationToken ct)
    {
        GsaOutcome again;
        try
        {
            // rememberTrust asks Apple to trust this PC, which is why a fresh attempt right after
            // the code can skip the second factor.
            again = await gsa.AuthenticateAsync(appleId, password, rememberTrust: true, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && context.Login is not null)
        {
            Trace("sign-in: signing in again after the code failed (" + DescribeForLog(ex) + ") — continuing with the session the code was entered for");
            // The catch filter runs only when the context carries a login; without one, the fresh
            // attempt's exception reaches SubmitCodeAsync unchanged.
            return await gsa.CompleteLoginAsync(context.Login, ct).ConfigureAwait(false);
        }

        // Use the fresh session when Apple gave one; otherwise carry on with the login the code was
        // entered for, or the one the fresh attempt is waiting on.
        if (again.Session is { } session)
        {
            Trace("sign-in: signed in again after the code — Apple trusts this PC now (hsc=200)");
            return session;
        }
        // The login from the code's own round is preferred over the one the fresh attempt is
        // waiting on.
        if ((context.Login ?? again.NeedsTwoFactor?.Login) is { } login)
        {
            Trace("sign-in: signed in again after the code, Apple still wants a second factor — continuing with the session the code was entered for");
            return await gsa.CompleteLoginAsync(login, ct).ConfigureAwait(false);
        }
        Trace("sign-in: code accepted, but the fresh login still wants a second factor");
        // BadCode makes SubmitCodeAsync keep the code screen open with the round still set.
        throw new TwoFactorException(TwoFactorFailure.BadCode, 0);
    }

    // The X-Apple-App-Info for the remaining challenges, so every round comes from the one client.
    private DeveloperPortalClient Portal() => new(_dependencies.Http, _dependencies.Anisette, _session ?? throw new InvalidOperationException("Not signed in to Apple."), _dependencies.PortalOptions);

    private async Task FinishSignInAsync(string appleId, CancellationToken ct)
    {
        // The existing record is kept when it is for the same ID, compared case-insensitively, so
        // its phones and auto-renew setting survive. Otherwise a new record replaces it.
        var account = _dependencies.Accounts.Load() is { } existing && string.Equals(existing.AppleId, appleId, StringComparison.OrdinalIgnoreCase)
            ? existing : new AppleAccountRecord(appleId);

        // Outside the try, so a portal failure reaches the caller's handler and abandons the
        // sign-in.
        var teams = await Portal().TeamsAsync(ct).ConfigureAwait(false);
        try
        {
            // The saved team is offered to SelectTeam; when it cannot decide, it signals
            // ChooseTeam by throwing.
            var team = Provisioner.SelectTeam(teams, account.TeamId);
            _dependencies.Accounts.Save(account with { TeamId = team.Id, TeamName = team.Name, TeamIsFree = team.IsFree });
            lock (_sync) _pendingAppleId = null;
            Set(AppleAccountPhase.SignedIn);
        }
        catch (ProvisionException ex) when (ex.Failure == ProvisionFailure.ChooseTeam)
        {
            // The team is cleared, so on the direct route Established stays false until a team is
            // chosen.
            _dependencies.Accounts.Save(account with { TeamId = null, TeamName = null, TeamIsFree = null });
            lock (_sync)
            {
                _teamChoices = ex.Teams;
                // The record now holds this ID, so the pending copy is no longer needed.
                _pendingAppleId = null;
            }
            Set(AppleAccountPhase.ChoosingTeam, ex.Message);
        }
    }

    /// <summary>
    /// Undoes a failed sign-in in proportion to what was already there: a new account loses its
    /// password and record, while an established one keeps both.
    /// </summary>
    private void AbandonSignIn(string appleId, string error, (SecretStatus Status, string Password)? previous = null)
    {
        var existing = _dependencies.Accounts.Load();
        var sameAccount = existing is not null && string.Equals(existing.AppleId, appleId, StringComparison.OrdinalIgnoreCase);
        // A failure on an account that is already set up must not take its record and saved password
        // with it.
        var alreadySetUp = sameAccount && Established(existing);
        // Example: the first sign-in of a new ID fails. Its password is deleted, and the record is
        // cleared only if it was for that same ID.
        if (!alreadySetUp)
        {
            _passwords.Delete(appleId);
            if (sameAccount) _dependencies.Accounts.Clear();
        }
        else if (previous is { Status: SecretStatus.Found } kept)
            _passwords.Save(appleId, kept.Password);
        // The session is dropped in every case, so the next renewal signs in again with the saved
        // password.
        _session = null;
        lock (_sync)
        {
            _twoFactor = null;
            _numbers = [];
            _smsPhoneId = null;
            // For a new account the typed ID stays pending, so the sign-in screen still shows it.
            _pendingAppleId = alreadySetUp ? null : appleId;
            _helperCodeMethod = null;
        }
        // An established account stays SignedIn with the error shown; anything else returns to
        // SignedOut.
        Fail(alreadySetUp ? AppleAccountPhase.SignedIn : AppleAccountPhase.SignedOut, error);
    }

    /// <summary>
    /// With a helper, any saved record counts, because the helper's team comes back from signing.
    /// The direct route needs a chosen team.
    /// </summary>
    private bool Established(AppleAccountRecord? account)
        => account is not null && (account.TeamId != null || _dependencies.Sideloader != null);

    // ---- Two-factor -------------------------------------------------------------------------

    private async Task SendCodeAsync(TwoFactorContext context, CancellationToken ct, bool duringInstall = false)
    {
        // Stored before any request, so later submits and resends find the round even if the
        // request below fails.
        lock (_sync) _twoFactor = context;
        // Apple has already pushed the code, so only the prompt text is set.
        if (context.CodeAlreadySent)
        {
            Set(AppleAccountPhase.TwoFactor, duringInstall
                ? "Apple sent a six-digit code to your trusted devices. Enter it to carry on with the install."
                : "Apple sent a six-digit code to your trusted devices. Enter it below.");
            return;
        }
        var gsa = Gsa();
        if (context.Method == TwoFactorMethod.TrustedDevice)
        {
            await gsa.RequestDeviceCodeAsync(context, ct).ConfigureAwait(false);
            Set(AppleAccountPhase.TwoFactor, DeviceHint);
            return;
        }

        // Any method other than trusted device is treated as SMS, and the first offered number is
        // used.
        var phones = await gsa.TrustedPhoneNumbersAsync(context, ct).ConfigureAwait(false);
        // No trusted number throws, and SignInAsync then abandons the sign-in.
        var number = phones.Numbers.FirstOrDefault() ?? throw new TwoFactorException(TwoFactorFailure.NoTrustedPhoneNumber, 0);
        // Apple sends the code along with offering the number, so a second push is skipped when that has
        // already happened.
        if (!phones.AlreadySent)
            await gsa.RequestSmsCodeAsync(number.Id, context, ct).ConfigureAwait(false);
        lock (_sync)
        {
            // Stored after the request so submit and resend use the number the text actually went
            // to.
            _numbers = phones.Numbers;
            _smsPhoneId = number.Id;
        }
        Set(AppleAccountPhase.TwoFactor, SmsHint(number));
    }

    /// <summary>
    /// A null number or an empty ending gives "your phone".
    /// </summary>
    private static string SmsHint(TrustedPhoneNumber? number)
        => "Apple texted a six-digit code to " + (number?.LastTwoDigits is { Length: > 0 }
            ? "the number ending " + number.LastTwoDigits + "." : "your phone.");

    public async Task SendSmsAsync(int phoneNumberId, CancellationToken ct = default)
    {
        TwoFactorContext? context;
        lock (_sync) context = _twoFactor;
        // No open round means nothing to text; the call quietly does nothing.
        if (context is null) return;

        await _busy.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await Gsa().RequestSmsCodeAsync(phoneNumberId, context, ct).ConfigureAwait(false);
            // An ID not in the offered list still gets texted; the hint then falls back to "your
            // phone".
            var number = _numbers.FirstOrDefault(n => n.Id == phoneNumberId);
            // Later code submits are checked against this number.
            lock (_sync) _smsPhoneId = phoneNumberId;
            Set(AppleAccountPhase.TwoFactor, SmsHint(number));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A failed request keeps the code screen open.
            Fail(AppleAccountPhase.TwoFactor, Report("Apple ID SMS request failed", ex));
        }
        finally
        {
            _busy.Release();
        }
    }

    // A new code the way the last one went: by text to the chosen number, or to the trusted devices.
    public async Task ResendCodeAsync(CancellationToken ct = default)
    {
        // The helper route neither takes the semaphore nor needs a local round; a failure keeps
        // the TwoFactor screen.
        if (_dependencies.Sideloader is { } helper)
        {
            try { await helper.ResendCodeAsync(ct).ConfigureAwait(false); Trace("sign-in: asked Apple for a new code"); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Fail(AppleAccountPhase.TwoFactor, Report("Apple ID new code failed", ex));
            }
            return;
        }

        TwoFactorContext? context;
        int? phoneId;
        lock (_sync) { context = _twoFactor; phoneId = _smsPhoneId; }
        if (context is null) return;

        await _busy.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var gsa = Gsa();
            // An SMS round with no recorded number falls back to a device-code request.
            if (context.Method == TwoFactorMethod.Sms && phoneId is { } id)
                await gsa.RequestSmsCodeAsync(id, context, ct).ConfigureAwait(false);
            else
                await gsa.RequestDeviceCodeAsync(context, ct).ConfigureAwait(false);
            Trace("sign-in: asked Apple for a new code");
            Set(AppleAccountPhase.TwoFactor, context.Method == TwoFactorMethod.Sms && phoneId is not null
                ? SmsHint(_numbers.FirstOrDefault(n => n.Id == phoneId)) : DeviceHint);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Fail(AppleAccountPhase.TwoFactor, Report("Apple ID new code failed", ex));
        }
        finally
        {
            _busy.Release();
        }
    }

    public async Task ChooseTeamAsync(string teamId, CancellationToken ct = default)
    {
        PortalTeam? team;
        // Only an ID from the offered list is accepted. An unknown ID, or a record that has gone,
        // sends the person back to sign in.
        lock (_sync) team = _teamChoices.FirstOrDefault(t => t.Id == teamId);
        var account = _dependencies.Accounts.Load();
        if (team is null || account is null) { Fail(AppleAccountPhase.SignedOut, "Sign in again."); return; }

        await _busy.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The team is saved without any portal call, since the list came from the portal
            // already.
            _dependencies.Accounts.Save(account with { TeamId = team.Id, TeamName = team.Name, TeamIsFree = team.IsFree });
            lock (_sync) _teamChoices = [];
            Set(AppleAccountPhase.SignedIn);
        }
        finally
        {
            _busy.Release();
        }
    }

    // ---- Signing ----------------------------------------------------------------------------

    public async Task<RenewalOutcome> RenewAsync(string udid, string deviceName, RenewalTrigger trigger, CancellationToken ct = default)
    {
        // Behind a running renewal the round is skipped, not failed: the phone is being handled at
        // this very moment, and the result of that same round is the answer to this one.
        if (!await _busy.WaitAsync(trigger == RenewalTrigger.Scheduled ? TimeSpan.Zero : Timeout.InfiniteTimeSpan, ct).ConfigureAwait(false))
            return new RenewalOutcome(false, "Elsewhere is already busy with your Apple ID.", null, false, false);
        try
        {
            // Loaded inside the semaphore so a sign-in or sign-out cannot change it partway.
            var account = _dependencies.Accounts.Load();
            if (!Established(account))
                return new RenewalOutcome(false, "Sign in with your Apple ID first.", null, NeedsAttention: true, PasswordNeeded: false);

            // Captured at the start, so a failed attempt is stamped with when it began.
            var started = _dependencies.Clock();
            // An unknown phone gets a new record carrying only its name.
            var phone = account!.Phone(udid) ?? new PhoneSigningRecord(deviceName);
            if (!SigningAvailable)
                return new RenewalOutcome(false, "This copy of Elsewhere can't sign the phone app. Reinstall Elsewhere.", null, false, false);

            // With a signing helper, the helper signs; the installer is told one thing: install these
            // signed bytes.
            if (_dependencies.Sideloader is { } helper)
                return await HelperRenewAsync(helper, account, udid, deviceName, trigger, phone, started, ct).ConfigureAwait(false);

            try
            {
                // Working is the one phase, besides SignedIn, where the snapshot shows the saved
                // ID rather than a pending one.
                Set(AppleAccountPhase.Working, "Signing in to Apple…");
                var session = await SessionAsync(account.AppleId, trigger, ct).ConfigureAwait(false);
                if (session is null)
                {
                    var reason = trigger == RenewalTrigger.Manual
                        ? "Enter the code Apple sent, then try again."
                        : "Apple wants a verification code. Open Elsewhere and sign in to your Apple ID again.";
                    // For a manual renewal, keepPhase leaves the TwoFactor prompt from
                    // SendCodeAsync in place; a scheduled one goes back to SignedIn with the
                    // error.
                    return Record(account, udid, phone with { LastAttemptAt = started, LastError = reason }, needsAttention: true, keepPhase: trigger == RenewalTrigger.Manual);
                }

                // Every provisioning step becomes a Working message. Progress<T> reports on the
                // synchronization context it was created on, if there is one.
                var progress = new Progress<ProvisionStep>(step => Set(AppleAccountPhase.Working, StepMessage(step)));
                // Only a manual renewal may create a certificate; a scheduled one must reuse an
                // existing one.
                var provisioner = new Provisioner(Portal(), _keys, _dependencies.Clock, Provisioner.BundleId, _dependencies.SigningLog);
                var result = await provisioner.ProvisionAsync(
                    new ProvisionRequest(account.AppleId, udid, deviceName, _dependencies.MachineName, account.TeamId),
                    mayCreateCertificate: trigger == RenewalTrigger.Manual,
                    progress, ct).ConfigureAwait(false);

                var profilesDir = Path.Combine(_dependencies.SigningDir, "profiles");
                Directory.CreateDirectory(profilesDir);
                // One profile file per device ID, overwritten on each renewal and removed by
                // SignOut.
                await File.WriteAllBytesAsync(Path.Combine(profilesDir, udid + ".mobileprovision"), result.ProfileBytes, ct).ConfigureAwait(false);

                // Sign once and install that.
                var stage = Path.Combine(_dependencies.SigningDir, "stage", Guid.NewGuid().ToString("N"));
                // The staging folder is deleted whether signing and installing succeed or fail.
                try
                {
                    Set(AppleAccountPhase.Working, "Signing Elsewhere for your iPhone…");
                    var ipa = await _dependencies.Resigner.ResignAsync(_dependencies.BundledIpa!, stage, result.ProfileBytes, result.Identity, udid, _dependencies.Clock(), _dependencies.RequireAppleChain, ct, result.BundleId).ConfigureAwait(false);
                    _dependencies.SigningLog?.Invoke("re-signed as " + result.BundleId);
                    Set(AppleAccountPhase.Working, "Installing on your iPhone…");
                    await _dependencies.InstallSignedApp(udid, ipa, result.BundleId, ct).ConfigureAwait(false);
                }
                finally
                {
                    DeleteQuietly(stage);
                }

                var now = _dependencies.Clock();
                // Reloaded so the phone entry goes into the latest saved record, not the copy read
                // at the start.
                account = _dependencies.Accounts.Load() ?? account;
                Record(account, udid, new PhoneSigningRecord(deviceName, result.Profile.Expires, LastRenewedAt: now, LastAttemptAt: now), needsAttention: false);
                return new RenewalOutcome(true, "Signed and installed.", result.Profile.Expires, NeedsAttention: false, PasswordNeeded: false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Needs attention for portal provisioning failures, bad credentials, or a password
                // the person must enter again. Network failures and other errors do not raise that
                // flag.
                var needs = ex is ProvisionException or GsaException { IsBadCredentials: true } or SignInRequiredException { CustomerMustAct: true };
                _dependencies.SigningLog?.Invoke("signing failed: " + UserMessage(ex));
                account = _dependencies.Accounts.Load() ?? account;
                // The previous phone record is kept, with only the attempt time and error changed,
                // so a still-valid expiry is not lost.
                return Record(account, udid, phone with { LastAttemptAt = started, LastError = Report("Elsewhere Mobile renewal failed", ex) }, needsAttention: needs);
            }
        }
        finally
        {
            _busy.Release();
        }
    }

    // The live session is reused while its app token has more than five minutes left; otherwise the
    // saved password signs in again. Only a manual renewal starts a code prompt: on a scheduled one
    // there is nobody there to enter the code.
    private async Task<GsaSession?> SessionAsync(string appleId, RenewalTrigger trigger, CancellationToken ct)
    {
        // Example: with the clock at 10:00, an expiry of 10:04 is not past 10:05, so the password
        // signs in again. A token with no expiry is always reused.
        if (_session is { AppToken: { } } live
            && (live.AppTokenExpiry is not { } expiry || expiry > _dependencies.Clock().AddMinutes(5)))
            return live;

        var (status, password) = _passwords.Read(appleId);
        if (status != SecretStatus.Found)
            throw new SignInRequiredException(PasswordMessage(status), status == SecretStatus.Absent);
        var outcome = await Gsa().AuthenticateAsync(appleId, password, rememberTrust: true, ct).ConfigureAwait(false);
        // The new session replaces the cached one before it is returned.
        if (outcome.Session is { } session) return _session = session;

        if (trigger == RenewalTrigger.Manual)
        {
            // The code prompt belongs behind an install the person is watching.
            Trace("sign-in: Apple asked for a code in the middle of an install; prompting");
            lock (_sync) _pendingAppleId = appleId;
            // A missing session implies Apple asked for a second factor, so the context is taken
            // as non-null.
            await SendCodeAsync(outcome.NeedsTwoFactor!, ct, duringInstall: true).ConfigureAwait(false);
        }
        // Null means a code is needed, whether or not a prompt was opened.
        return null;
    }

    private RenewalOutcome Record(AppleAccountRecord account, string udid, PhoneSigningRecord phone, bool needsAttention, bool keepPhase = false)
    {
        // Saves the phone entry first; the phase and outcome below are derived from its LastError.
        _dependencies.Accounts.Save(account.WithPhone(udid, phone));
        // keepPhase only republishes, leaving a prompt opened by the caller. Otherwise, success
        // sets SignedIn and an error keeps SignedIn with the error shown.
        if (keepPhase) Publish(); else if (phone.LastError is null) Set(AppleAccountPhase.SignedIn); else Fail(AppleAccountPhase.SignedIn, phone.LastError);
        // Success is exactly "no error". PasswordNeeded is always false here, and a caller that
        // needs it sets it with a with-expression.
        return new RenewalOutcome(phone.LastError is null, phone.LastError ?? "Renewed.", phone.ProfileExpires, needsAttention, false);
    }

    /// <summary>
    /// Any step not listed, including the profile fetch, shows the fetching message.
    /// </summary>
    private static string StepMessage(ProvisionStep step) => step switch
    {
        ProvisionStep.SelectingTeam => "Finding your team…",
        ProvisionStep.RegisteringDevice => "Registering this iPhone…",
        ProvisionStep.ReusingCertificate => "Using your signing certificate…",
        ProvisionStep.CreatingCertificate => "Creating a signing certificate…",
        ProvisionStep.RegisteringAppId => "Registering the app…",
        _ => "Fetching the provisioning profile…",
    };

    // The Apple ID half of the helper route. The helper signs and installs; here the account is
    // recorded as signed in, or the code prompt is opened.
    private async Task HelperSignInAsync(ISideloader helper, string appleId, string password, CancellationToken ct)
    {
        var result = await helper.LoginAsync(appleId, password, ct).ConfigureAwait(false);
        // Anything short of signed in is taken as a code request from the helper.
        if (!result.SignedIn) { HelperAwaitCode(appleId, result, duringInstall: false); return; }
        Trace("sign-in: ok, no code needed");
        HelperSignedIn(appleId);
    }

    private void HelperSignedIn(string appleId)
    {
        var account = _dependencies.Accounts.Load();
        // Same-ID records are saved unchanged; a different or missing one is replaced by a bare
        // record without a team.
        _dependencies.Accounts.Save(account is not null && string.Equals(account.AppleId, appleId, StringComparison.OrdinalIgnoreCase)
            ? account : new AppleAccountRecord(appleId));
        lock (_sync)
        {
            _pendingAppleId = null;
            _helperCodeMethod = null;
        }
        Set(AppleAccountPhase.SignedIn);
    }

    // Opens the code prompt for a code the helper reports Apple has sent.
    private void HelperAwaitCode(string appleId, SideloaderLogin login, bool duringInstall)
    {
        Trace("sign-in: Apple asked for a code; prompting");

        // The helper route offers no choice of number, so any list from an earlier direct round is
        // dropped.
        lock (_sync)
        {
            _helperCodeMethod = login.Sms ? TwoFactorMethod.Sms : TwoFactorMethod.TrustedDevice;
            _numbers = [];
        }
        // Passing the ID makes it pending, which HelperSubmitCodeAsync requires.
        Set(AppleAccountPhase.TwoFactor,
            "Apple " + CodeDestination(login) + ". Enter it " + (duringInstall
                ? "to carry on with the install."
                : "below."), appleId);
    }

    private static string CodeDestination(SideloaderLogin login)
        => login.Sms
            ? "texted a six-digit code to " + (login.PhoneEnding is { Length: > 0 }
                ? "the number ending in " + login.PhoneEnding : "your phone")
            : "sent a six-digit code to your trusted devices";

    private async Task HelperSubmitCodeAsync(ISideloader helper, string code, CancellationToken ct)
    {
        var digits = new string(code.Where(char.IsAsciiDigit).ToArray());
        string? appleId;
        string? hint;
        lock (_sync)
        {
            // Only the TwoFactor phase counts as an open round. In any other phase the person is
            // sent back to sign in.
            appleId = _phase == AppleAccountPhase.TwoFactor ? _pendingAppleId : null;
            // Kept so the prompt text can be put back after a refusal.
            hint = _message;
        }
        if (appleId is null) { Fail(AppleAccountPhase.SignedOut, "Sign in again."); return; }
        if (digits.Length < 4) { Fail(AppleAccountPhase.TwoFactor, "Enter the code Apple sent to your devices."); return; }

        var accepted = false;
        await _busy.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Set(AppleAccountPhase.SigningIn, "Checking the code…");
            var result = await helper.SubmitCodeAsync(digits, ct).ConfigureAwait(false);
            if (!result.SignedIn)
            {
                // A rejected code is a code question, not a sign-in failure: keep this screen open
                // and ask again. Without an error, Apple has sent another code.
                if (result.LastError is null)
                {
                    Trace("sign-in: code accepted; Apple sent another");
                    lock (_sync) _helperCodeMethod = result.Sms ? TwoFactorMethod.Sms : TwoFactorMethod.TrustedDevice;
                    Set(AppleAccountPhase.TwoFactor, "That code worked, and Apple " + CodeDestination(result) + " to finish signing in. Enter the new one.");
                    return;
                }
                Trace("sign-in: code refused");
                // Set puts the earlier hint back and clears the error; Fail then adds the error
                // and, in TwoFactor, keeps that hint. This publishes two snapshots.
                Set(AppleAccountPhase.TwoFactor, hint);
                Fail(AppleAccountPhase.TwoFactor, "Apple didn't accept that code. Check it and try again, or send a new one.");
                return;
            }
            Trace("sign-in: code accepted");
            HelperSignedIn(appleId);
            accepted = true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Trace("sign-in: code step FAILED — " + DescribeForLog(ex));
            // A code step that fails outright gets the helper a fresh start.
            helper.Reset(false);
            AbandonSignIn(appleId, Report("Apple ID two-factor failed", ex));
        }
        finally
        {
            _busy.Release();
        }

        if (accepted)
            CodeAccepted?.Invoke();
    }

    private async Task<RenewalOutcome> HelperRenewAsync(ISideloader helper, AppleAccountRecord account, string udid,
        string deviceName, RenewalTrigger trigger, PhoneSigningRecord phone, DateTimeOffset started, CancellationToken ct)
    {
        // A unique folder per run, so concurrent or leftover stages never collide; finally removes
        // it.
        var stage = Path.Combine(_dependencies.SigningDir, "stage", Guid.NewGuid().ToString("N"));
        try
        {
            await LogEnvironmentOnceAsync().ConfigureAwait(false);
            // Only the first eight characters of the device ID go to the log.
            Trace($"signing run for iPhone {(udid.Length > 8 ? udid[..8] + "…" : udid)}, device name '{deviceName}'");
            Set(AppleAccountPhase.Working, "Signing in to Apple…");
            // A non-null result means the helper is not ready, and that outcome is returned as it
            // is.
            if (await HelperEnsureSignedInAsync(helper, account, udid, trigger, phone, started, ct).ConfigureAwait(false) is { } notReady)
                return notReady;

            Set(AppleAccountPhase.Working, "Signing Elsewhere for your iPhone…");
            Directory.CreateDirectory(stage);
            var ipa = Path.Combine(stage, "ElsewhereMobile-signed.ipa");
            var unpacked = Path.Combine(stage, "unpacked");
            // The bundled IPA is copied first so the original is never touched, then its contents
            // are extracted next to the copy.
            File.Copy(_dependencies.BundledIpa!, ipa);
            ZipFile.ExtractToDirectory(ipa, unpacked);

            var app = AppResigner.FindApp(unpacked);
            SideloaderSigned signed;
            try
            {
                // Retried once after a fresh sign-in when the session has expired; a second
                // failure goes to the outer handler.
                signed = await helper.SignAsync(app, udid, deviceName, ct).ConfigureAwait(false);
            }
            catch (SideloaderException ex) when (ex.Kind == "session_expired")
            {
                // The helper's session ages out on Apple's schedule; sign in once more and retry.
                Trace("Apple ended the sign-in session; signing in again");
                Set(AppleAccountPhase.Working, "Signing in to Apple…");
                if (await HelperEnsureSignedInAsync(helper, account, udid, trigger, phone, started, ct).ConfigureAwait(false) is { } notReadyAgain)
                    return notReadyAgain;
                Set(AppleAccountPhase.Working, "Signing Elsewhere for your iPhone…");
                signed = await helper.SignAsync(app, udid, deviceName, ct).ConfigureAwait(false);
            }

            // Repack what the helper hands back even when it wrote it in place; when it wrote it
            // elsewhere, its copy replaces the unpacked app first.
            if (!string.Equals(Path.GetFullPath(signed.AppDir).TrimEnd('\\', '/'), Path.GetFullPath(app).TrimEnd('\\', '/'),
                               StringComparison.OrdinalIgnoreCase))
            {
                Directory.Delete(app, recursive: true);
                CopyDirectory(signed.AppDir, app);
            }
            AppResigner.Repack(ipa, unpacked);

            // The bundle ID comes from the signed app's Info.plist. A missing one throws a helper
            // exception, which marks the run as needing attention.
            var bundleId = Plist.ReadDictionary(File.ReadAllBytes(Path.Combine(app, "Info.plist")))
                               .GetValueOrDefault("CFBundleIdentifier") as string
                           ?? throw new SideloaderException("the signed app has no bundle identifier");
            DateTimeOffset? expires = null;
            // The profile inside the signed app gives the expiry; one that won't parse leaves it unknown.
            var profile = Path.Combine(app, "embedded.mobileprovision");
            // Only a parse failure is swallowed, and the expiry stays unknown; read errors fall
            // through to the outer handler.
            try { if (File.Exists(profile)) expires = ProvisioningProfile.Parse(File.ReadAllBytes(profile)).Expires; }
            catch (FormatException) { /* the installer will refuse it with the real reason */ }
            Trace("signed as " + bundleId + ", profile expires " + (expires?.ToString("u") ?? "?"));
            // Results only go to the log; a failed check never stops the install.
            SelfCheck(ipa, udid);

            Set(AppleAccountPhase.Working, "Installing on your iPhone…");
            await _dependencies.InstallSignedApp(udid, ipa, bundleId, ct).ConfigureAwait(false);

            var now = _dependencies.Clock();
            account = _dependencies.Accounts.Load() ?? account;
            var team = signed.TeamId;
            if (team is not null && account.TeamId != team)
                account = account with { TeamId = team, TeamName = team };
            Record(account, udid, new PhoneSigningRecord(deviceName, expires, LastRenewedAt: now, LastAttemptAt: now, BundleId: bundleId), needsAttention: false);
            return new RenewalOutcome(true, "Signed and installed.", expires, false, false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any helper failure, or a password that is absent, needs attention.
            var needs = ex is SideloaderException or SignInRequiredException { CustomerMustAct: true };
            Trace("signing FAILED — " + DescribeForLog(ex));
            account = _dependencies.Accounts.Load() ?? account;
            return Record(account, udid, phone with { LastAttemptAt = started, LastError = Report("Elsewhere Mobile signing failed", ex) }, needsAttention: needs);
        }
        finally
        {
            DeleteQuietly(stage);
        }
    }

    // Cheap checks first: a helper already signed in to this Apple ID needs nothing, and a saved
    // session is resumed before the saved password is used. Returns null when the helper is ready,
    // otherwise the outcome to report.
    private async Task<RenewalOutcome?> HelperEnsureSignedInAsync(ISideloader helper, AppleAccountRecord account,
        string udid, RenewalTrigger trigger, PhoneSigningRecord phone, DateTimeOffset started, CancellationToken ct)
    {
        if (string.Equals(helper.SignedInEmail, account.AppleId.Trim().ToLowerInvariant(), StringComparison.Ordinal)) return null;
        try
        {
            // Resuming the helper's saved session avoids sending the password at all.
            await helper.ResumeAsync(account.AppleId, ct).ConfigureAwait(false);
            Trace("sign-in: ok, picked up the saved session");
            return null;
        }
        // Refusals that mean there is no usable saved session fall back to the saved password.
        catch (SideloaderException ex) when (SideloaderClient.ResumeFallsBackToPassword(ex.Kind))
        {
            Trace("sign-in: no saved session to use" + (ex.Kind is { } kind ? $" [{kind}]" : "") + "; signing in with the saved password");
        }
        var (status, password) = _passwords.Read(account.AppleId);
        // Only a manual renewal asks for the password again; a scheduled one falls through and
        // throws below.
        if (status == SecretStatus.Unreadable && trigger == RenewalTrigger.Manual)
        {
            Trace("sign-in: Windows couldn't read the saved password; asking for it again");
            lock (_sync) _pendingAppleId = account.AppleId;
            const string reason = "Windows couldn't read your saved Apple ID password. Enter it again to carry on with the install.";
            // The phase goes to SignedOut, and keepPhase stops Record from replacing it with
            // SignedIn; PasswordNeeded tells the caller to prompt.
            Fail(AppleAccountPhase.SignedOut, reason);
            return Record(account, udid, phone with { LastAttemptAt = started, LastError = reason }, needsAttention: true, keepPhase: true) with { PasswordNeeded = true };
        }
        if (status != SecretStatus.Found)
            throw new SignInRequiredException(PasswordMessage(status), status == SecretStatus.Absent);

        var signIn = await helper.LoginAsync(account.AppleId, password, ct).ConfigureAwait(false);
        if (signIn.SignedIn)
        {
            Trace("sign-in: ok");
            return null;
        }
        // Any result short of signed in is taken as a code request.
        if (trigger == RenewalTrigger.Manual)
        {
            // Only an install the person is watching opens the code prompt.
            HelperAwaitCode(account.AppleId, signIn, duringInstall: true);
            return Record(account, udid, phone with { LastAttemptAt = started, LastError = "Enter the code Apple sent, then try again." }, needsAttention: true, keepPhase: true);
        }
        // Without someone to enter a code, the helper is reset without erasing and the account
        // stays SignedIn with the error shown.
        helper.Reset(false);
        return Record(account, udid, phone with { LastAttemptAt = started, LastError = "Apple wants a verification code. Open Elsewhere and sign in to your Apple ID again." }, needsAttention: true, keepPhase: false);
    }

    private void SelfCheck(string ipa, string udid)
    {
        // Any failure of the verifier itself is logged and ignored, so it never affects the
        // install.
        try
        {
            var report = SignatureVerifier.Verify(ipa, udid, _dependencies.Clock(), _dependencies.RequireAppleChain);
            Trace(report.Passed
                ? $"self-check: all {report.Checks.Count} checks pass"
                : "self-check (not blocking): " + string.Join("; ", report.Failures.Select(f => f.What)));
        }
        catch (Exception ex)
        {
            Trace("self-check could not run: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Directories are created first so each file copy has its parent; existing files are
    /// overwritten.
    /// </summary>
    private static void CopyDirectory(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var source in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, source)));
        foreach (var source in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(source, Path.Combine(to, Path.GetRelativePath(from, source)), overwrite: true);
    }

    public void SignOut()
    {
        // The saved record's ID is used first, falling back to the pending one, so an abandoned
        // first sign-in is cleaned up too.
        var appleId = _dependencies.Accounts.Load()?.AppleId;
        lock (_sync) appleId ??= _pendingAppleId;
        if (appleId is not null)
        {
            _passwords.Delete(appleId);
            // Signing keys for the ID are removed along with its password.
            _keys.DeleteAll(appleId);
        }
        // Profiles for all phones are deleted, not only those for this ID.
        DeleteQuietly(Path.Combine(_dependencies.SigningDir, "profiles"));
        // Unlike the resets elsewhere, this one erases the helper's saved state.
        _dependencies.Sideloader?.Reset(erase: true);
        _dependencies.Accounts.Clear();
        (_dependencies.Anisette as AnisetteRouter)?.Reset();

        _session = null;
        lock (_sync)
        {
            _twoFactor = null;
            _numbers = [];
            _smsPhoneId = null;
            _teamChoices = [];
            _pendingAppleId = null;
            _helperCodeMethod = null;
            // The error is cleared here because Set clears it as well but this keeps the lock's
            // field state complete before publishing.
            _error = null;
        }
        Set(AppleAccountPhase.SignedOut);
    }

    public void ClearError()
    {
        lock (_sync)
        {
            // With no error there is nothing to publish, so no Changed event fires.
            if (_error is null) return;
            _error = null;
        }
        Publish();
    }

    /// <summary>Abandons whatever is in progress. Only applied to a sign-in that is waiting on the
    /// person.</summary>
    public void Cancel()
    {
        AppleAccountPhase phase;
        // The phase is read once under the lock; the decision below uses that copy.
        lock (_sync) phase = _phase;
        // SignOut removes the saved password, keys, profiles and record, not only the open round.
        if (phase is AppleAccountPhase.TwoFactor or AppleAccountPhase.ChoosingTeam) SignOut();
    }

    /// <summary>
    /// A new client is built for every call, sharing the HTTP, anisette and budget dependencies.
    /// </summary>
    private GsaClient Gsa() => new(_dependencies.Http, _dependencies.Anisette, _dependencies.Budget, signingLog: _dependencies.SigningLog);

    private void Trace(string line) => _dependencies.SigningLog?.Invoke(line);

    // Once per process, one line summarising where this run is happening, with the helper's account
    // of its environment when a reader for it is wired.
    private async Task LogEnvironmentOnceAsync()
    {
        // Exchange returns the old value, so only the first caller in the process sees 0 and logs.
        if (Interlocked.Exchange(ref _environmentLogged, 1) != 0) return;
        var remote = string.Empty;
        if (_dependencies.EnvironmentDetail is { } read)
        {
            // A failing environment reader is noted by exception type only, and logging still goes
            // ahead.
            try { remote = " · " + await read().ConfigureAwait(false); }
            catch (Exception ex) { remote = " · (" + ex.GetType().Name + " reading the environment)"; }
        }
        Trace($"---- Elsewhere {SigningDiagnostics.EnvironmentSummary()}{remote}");
    }

    /// <summary>
    /// Used only for log lines. Unlike UserMessage, it keeps Apple's codes and the helper's failure
    /// kinds.
    /// </summary>
    public static string DescribeForLog(Exception ex)
        => ex switch
        {
            // Apple's own code and the round it was returned in are the anchor for working out what
            // Apple is answering.
            GsaException g => $"Apple code {g.Code} at round '{g.Round}': {g.AppleMessage}",
            // The helper's kind of failure, when it names one, alongside its message.
            SideloaderException s => s.Kind is null ? s.Message : $"[{s.Kind}] {s.Message}",
            _ => ex.GetType().Name + ": " + UserMessage(ex),
        };

    private void OnBudgetWaiting(TimeSpan wait)
    {
        // Rounded up with a floor of one second: a 2.3 s wait shows "3 s", and a 0.2 s wait shows
        // "1 s".
        var seconds = Math.Max(1, (int)Math.Ceiling(wait.TotalSeconds));
        lock (_sync)
        {
            // Only while the person is waiting on the sign-in screen.
            if (_phase != AppleAccountPhase.SigningIn) return;
            _message = $"Pacing requests so Apple doesn't block your account. Continuing in about {seconds} s…";
        }
        // Publish runs outside the lock because Snapshot takes it again.
        Publish();
    }

    // ---- Messages and state -----------------------------------------------------------------

    private static string PasswordMessage(SecretStatus status) => status == SecretStatus.Unreadable
        ? "Windows couldn't read your saved Apple ID password right now. Elsewhere will try again when you're signed in to Windows."
        : "Your Apple ID password isn't saved on this PC. Sign in again in Elsewhere.";

    /// <summary>
    /// The full exception goes to the log, and only the person-facing text is returned for the
    /// snapshot.
    /// </summary>
    private string Report(string what, Exception ex)
    {
        var user = UserMessage(ex);
        _dependencies.Log?.Invoke(what + ": " + user, ex);
        return user;
    }

    /// <summary>
    /// A TaskCanceledException reaching this switch is described as Apple answering too slowly.
    /// Types not listed fall back to their own message.
    /// </summary>
    public static string UserMessage(Exception ex) => ex switch
    {
        GsaException g => g.UserFacingMessage,
        SideloaderException s => s.CustomerMessage,
        TwoFactorException t => t.UserFacingMessage,
        AppleHttpException a => a.UserFacingMessage,
        PortalException p => $"Apple's developer service said: {p.AppleMessage} (error {p.Code})",
        InstallFailure i => i.Text,
        AnisetteException an => an.UserFacingMessage,
        AnisetteUnavailableException u => u.UserFacingMessage,
        HttpRequestException h => "Couldn't reach Apple (" + Innermost(h).Message.TrimEnd('.') + "). Check your internet connection and try again.",
        TaskCanceledException => "Apple took too long to answer. Try again.",
        _ => ex.Message,
    };

    /// <summary>
    /// Example: an HttpRequestException wrapping a socket error yields the socket error, whose
    /// message goes into the "Couldn't reach Apple" text.
    /// </summary>
    private static Exception Innermost(Exception ex)
    {
        while (ex.InnerException is not null) ex = ex.InnerException;
        return ex;
    }

    /// <summary>
    /// The pending ID is overwritten only when one is given, so Set(phase) keeps the current one.
    /// Every Set clears the error.
    /// </summary>
    private void Set(AppleAccountPhase phase, string? message = null, string? pendingAppleId = null)
    {
        lock (_sync)
        {
            _phase = phase;
            _message = message;
            _error = null;
            if (pendingAppleId is not null) _pendingAppleId = pendingAppleId;
        }
        Publish();
    }

    /// <summary>
    /// The message is kept in TwoFactor so the code hint stays beside the error, and cleared in
    /// every other phase.
    /// </summary>
    private void Fail(AppleAccountPhase phase, string error)
    {
        lock (_sync)
        {
            _phase = phase;
            _error = error;
            if (phase != AppleAccountPhase.TwoFactor) _message = null;
        }
        Publish();
    }

    /// <summary>
    /// Each publish rebuilds the snapshot, which reloads the saved record from storage.
    /// </summary>
    private void Publish() => Changed?.Invoke(Snapshot);

    /// <summary>
    /// Tries up to five times, 50 ms apart, blocking the calling thread; after the fifth failure it
    /// gives up without an error.
    /// </summary>
    private static void DeleteQuietly(string dir)
    {
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
                return;
            }
            catch (IOException) { Thread.Sleep(50); }
            catch (UnauthorizedAccessException) { Thread.Sleep(50); }
        }
    }
}
