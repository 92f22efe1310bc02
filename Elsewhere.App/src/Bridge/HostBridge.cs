/*
 * Turns the state of one SetupModel into a JSON snapshot for the embedded page, and turns the
 * page's JSON command messages into calls on that model. Outbound, PushSnapshot wraps
 * BuildSnapshot, which builds sub-objects with BuildPhone, BuildApple, BuildUpdate and
 * BuildAppleSupport and maps each enum to a fixed camel-case string. Inbound, HandleMessageAsync
 * parses a message, DispatchAsync routes it by its "cmd" value, and Reply answers with an
 * "invokeResult" that carries the message's id. Long-running model work is started through
 * InBackground and is not awaited, so the reply goes out before that work finishes. Snapshots and
 * replies travel through the same _post sink, and the page tells them apart by their "type" key.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Elsewhere.Core.AppleId;
using Elsewhere.Core.Install;
using Elsewhere.Core.Setup;

namespace Elsewhere.App.Bridge;

/// <summary>
/// The seam between the embedded page and the app's real behavior.
///
/// Unknown commands are an error, and the snapshot is shaped to match what
/// the page reads.
///
/// JSON by hand on purpose: one place that says which C# property becomes
/// which JSON key, and which design state each value means.
/// </summary>
public sealed class HostBridge
{
    /// <summary>
    /// The one model that snapshots read from and that commands act on.
    /// </summary>
    private readonly SetupModel _model;
    /// <summary>
    /// Receives every outgoing JSON string, both snapshots and replies.
    /// </summary>
    private readonly Action<string> _post;
    /// <summary>
    /// Optional. When it is null, the "quit" command does nothing but still replies with success.
    /// </summary>
    private readonly Func<Task>? _requestQuit;
    /// <summary>
    /// Stays null until SetAppleSupport is called. BuildAppleSupport reports a null status as
    /// "running" with empty text.
    /// </summary>
    private Platform.AppleDeviceSupport.Status? _appleSupport;

    public HostBridge(SetupModel model, Action<string> post, Func<Task>? requestQuit = null)
    {
        _model = model;
        _post = post;
        _requestQuit = requestQuit;
    }

    /// <summary>
    /// Only stores the status and posts nothing. The new value reaches the page with the next
    /// PushSnapshot.
    /// </summary>
    public void SetAppleSupport(Platform.AppleDeviceSupport.Status status) => _appleSupport = status;

    /// <summary>
    /// The one command that leaves the app rather than acting inside it,
    /// because it replaces it with the build that is ready to install.
    /// </summary>
    public event Action? InstallUpdateRequested;

    /// <summary>Send a snapshot now.</summary>
    public void PushSnapshot() => _post(new JsonObject { ["type"] = "snapshot", ["snapshot"] = BuildSnapshot() }.ToJsonString(Json));

    /// <summary>
    /// On success the reply always has a "result" key, even when the result is null. For example,
    /// id 7 with a null result posts {"type":"invokeResult","id":7,"ok":true,"result":{}}. On
    /// failure it carries "error" instead, and the text falls back to a generic message when the
    /// caller passes null.
    /// </summary>
    private void Reply(long id, bool ok, JsonNode? result, string? error)
    {
        var reply = new JsonObject { ["type"] = "invokeResult", ["id"] = id, ["ok"] = ok };
        if (ok) reply["result"] = result ?? new JsonObject();
        else reply["error"] = error ?? "Something went wrong.";
        _post(reply.ToJsonString(Json));
    }

    // ------------------------------------------------------------------ snapshot

    private JsonObject BuildSnapshot()
    {
        var model = _model;
        // Account is added after the steps in SetupRules.Setup, so it is the last entry. Each
        // entry's id comes from StepName, which ParseStep accepts back when the page sends "go".
        var steps = new JsonArray();
        foreach (var step in SetupRules.Setup.Append(SetupStep.Account))
            steps.Add(new JsonObject
            {
                ["id"] = StepName(step),
                ["complete"] = model.IsComplete(step),
                ["canJump"] = model.CanJump(step),
            });

        // Each enum switch has a catch-all arm. Any value not listed becomes "ready" for
        // connection, "unknown" for developerMode and "idle" for reveal, so a new enum member
        // shows up under that default rather than as an error.
        return new JsonObject
        {
            ["step"] = StepName(model.Step),
            ["movingForward"] = model.MovingForward,
            ["steps"] = steps,
            ["canContinue"] = model.CanContinue,
            ["backendRunning"] = model.BackendRunning,
            ["backendProblem"] = model.BackendProblem,
            ["appleSupport"] = BuildAppleSupport(),

            ["device"] = model.Device is { } d ? new JsonObject
            {
                ["udid"] = d.Udid,
                ["name"] = d.Name,
                ["displayLine"] = d.DisplayLine,
                ["productVersion"] = d.ProductVersion,
                ["paired"] = d.Paired,
                ["developerMode"] = d.DeveloperMode,
            } : null,
            ["connection"] = model.Connection switch
            {
                ConnectionState.Starting => "starting",
                ConnectionState.NoPhone => "noPhone",
                ConnectionState.NeedsTrust => "needsTrust",
                ConnectionState.NeedsUpdate => "needsUpdate",
                _ => "ready",
            },
            ["developerMode"] = model.DeveloperMode switch
            {
                DeveloperModeState.WaitingForPhone => "waitingForPhone",
                DeveloperModeState.Off => "off",
                DeveloperModeState.Restarting => "restarting",
                DeveloperModeState.On => "on",
                _ => "unknown",
            },
            ["reveal"] = new JsonObject
            {
                ["state"] = model.Reveal switch
                {
                    RevealState.Revealing => "revealing",
                    RevealState.Revealed => "revealed",
                    RevealState.Failed => "failed",
                    _ => "idle",
                },
                ["error"] = model.RevealError,
            },

            ["phone"] = BuildPhone(model.Phone),
            ["bundled"] = new JsonObject
            {
                // Whether an .ipa is in the bundle.
                ["present"] = model.BundledAppPresent,
                ["version"] = model.BundledVersion,
                ["build"] = model.BundledBuild,
            },
            ["install"] = new JsonObject
            {
                ["installing"] = model.Installing,
                ["stage"] = model.Stage switch
                {
                    InstallStage.Sign => "sign",
                    InstallStage.Install => "install",
                    InstallStage.Pair => "pair",
                    InstallStage.Cellular => "cellular",
                    _ => null,
                },
                ["detail"] = model.Detail,
                ["note"] = model.Note is { } n ? new JsonObject { ["text"] = n.Text, ["failure"] = n.IsFailure } : null,
                ["updating"] = model.Updating,
                ["renewing"] = model.Renewing,
                ["updateAvailable"] = model.AppUpdateAvailable,
                ["installedAndPaired"] = model.AppInstalledAndPaired,
            },
            ["apple"] = BuildApple(model),
            ["update"] = BuildUpdate(model.Updates),
            ["appVersion"] = typeof(HostBridge).Assembly.GetName().Version?.ToString(3) ?? string.Empty,
        };
    }

    /// <summary>
    /// Account and any unlisted value become "account". ParseStep reverses this for all seven
    /// names, so every step id the snapshot sends can be parsed back.
    /// </summary>
    private static string StepName(SetupStep step) => step switch
    {
        SetupStep.Welcome => "welcome",
        SetupStep.Connect => "connect",
        SetupStep.DeveloperMode => "developerMode",
        SetupStep.AppleId => "appleId",
        SetupStep.Install => "install",
        SetupStep.Finish => "finish",
        _ => "account",
    };

    /// <summary>
    /// A null or unrecognised name gives null, and the "go" command then ignores the request
    /// instead of failing.
    /// </summary>
    private static SetupStep? ParseStep(string? name) => name switch
    {
        "welcome" => SetupStep.Welcome,
        "connect" => SetupStep.Connect,
        "developerMode" => SetupStep.DeveloperMode,
        "appleId" => SetupStep.AppleId,
        "install" => SetupStep.Install,
        "finish" => SetupStep.Finish,
        "account" => SetupStep.Account,
        _ => null,
    };

    /// <summary>
    /// Copies the phone status field by field, with no defaults. Null values stay null in the JSON.
    /// </summary>
    private static JsonObject BuildPhone(Core.Install.PhoneStatus p) => new()
    {
        ["appInstalled"] = p.AppInstalled,
        ["bundleId"] = p.BundleId,
        ["version"] = p.Version,
        ["build"] = p.Build,
        ["pairingPresent"] = p.PairingPresent,
        ["lockdownPresent"] = p.LockdownPresent,
    };

    private static JsonObject BuildApple(SetupModel m)
    {
        // With no signing service the page gets only "enabled" and "phase", and none of the
        // account keys.
        if (m.Signing is not { } signing)
            return new JsonObject { ["enabled"] = false, ["phase"] = "signedOut" };

        var account = signing.Snapshot;
        // May be null. Then "expires", "lastRenewedAt" and "lastError" are all null.
        var record = m.SignatureRecord;

        // Only each phone number's id and last two digits are passed on. The page sends that id
        // back as "phoneId" in "appleSendSms".
        var phones = new JsonArray();
        foreach (var p in account.PhoneNumbers)
            phones.Add(new JsonObject { ["id"] = p.Id, ["lastTwoDigits"] = p.LastTwoDigits });
        var teams = new JsonArray();
        foreach (var t in account.TeamChoices)
            teams.Add(new JsonObject { ["id"] = t.Id, ["name"] = t.Name, ["free"] = t.IsFree });

        // Dates use the round-trip "o" format, an ISO 8601 string with a time-zone offset.
        // "daysLeft" is taken from the model rather than worked out from "expires".
        return new JsonObject
        {
            ["enabled"] = signing.SigningAvailable,
            ["phase"] = account.Phase switch
            {
                AppleAccountPhase.SigningIn => "signingIn",
                AppleAccountPhase.TwoFactor => "twoFactor",
                AppleAccountPhase.ChoosingTeam => "choosingTeam",
                AppleAccountPhase.SignedIn => "signedIn",
                AppleAccountPhase.Working => "working",
                _ => "signedOut",
            },
            ["signedIn"] = m.SignedIn,
            ["appleId"] = account.AppleId,
            ["teamName"] = account.TeamName,
            ["teamFree"] = account.TeamIsFree,
            ["message"] = account.Message,
            ["error"] = account.Error,
            ["twoFactorMethod"] = account.TwoFactorMethod switch
            {
                TwoFactorMethod.TrustedDevice => "trustedDevice",
                TwoFactorMethod.Sms => "sms",
                _ => null,
            },
            ["phoneNumbers"] = phones,
            ["teams"] = teams,
            ["daysLeft"] = m.DaysUntilExpiry,
            ["expires"] = record?.ProfileExpires?.ToString("o"),
            ["lastRenewedAt"] = record?.LastRenewedAt?.ToString("o"),
            ["lastError"] = record?.LastError,
        };
    }

    private static JsonObject BuildUpdate(Core.Update.UpdateService? u)
    {
        // With no update service, only "enabled": false is sent, and the page gets no phase or
        // version keys.
        if (u is null) return new JsonObject { ["enabled"] = false };
        return new JsonObject
        {
            ["enabled"] = true,
            ["current"] = u.Current.ToString(3),
            ["phase"] = u.Phase switch
            {
                Core.Update.UpdatePhase.Checking => "checking",
                Core.Update.UpdatePhase.UpToDate => "upToDate",
                Core.Update.UpdatePhase.Downloading => "downloading",
                Core.Update.UpdatePhase.Ready => "ready",
                Core.Update.UpdatePhase.Failed => "failed",
                _ => "idle",
            },
            ["version"] = u.Latest?.Version.ToString(3),
            ["notes"] = u.Latest?.Notes,
            ["progress"] = u.Progress,
            ["error"] = u.Error,
            ["checkedAt"] = u.LastChecked?.ToString("O"),
        };
    }

    /// Whether Apple's device support is available, and what to tell the user
    /// when it is not.
    private JsonObject BuildAppleSupport()
    {
        // When no status has been set, the null-conditional gives a null availability, which falls
        // to "running". Headline and detail become empty strings, and the action label and URL
        // become null.
        var s = _appleSupport;
        return new JsonObject
        {
            ["availability"] = s?.Availability switch
            {
                Platform.AppleDeviceSupport.Availability.InstalledNotRunning => "installedNotRunning",
                Platform.AppleDeviceSupport.Availability.NotInstalled => "notInstalled",
                _ => "running",
            },
            ["headline"] = s?.Headline ?? string.Empty,
            ["detail"] = s?.Detail ?? string.Empty,
            ["actionLabel"] = s?.ActionLabel,
            ["actionUrl"] = s?.ActionUrl,
        };
    }

    // ------------------------------------------------------------------ commands

    /// <summary>
    /// One message from the page. Failures are reported back to the page
    /// whenever the message carries an id.
    /// </summary>
    public async Task HandleMessageAsync(string raw)
    {
        // Starts at -1 so that a failure before the id is read, such as malformed JSON that makes
        // Parse throw, sends no reply.
        var id = -1L;
        try
        {
            // Valid JSON that is not an object, such as an array or a bare string, is dropped
            // without a reply.
            if (JsonNode.Parse(raw) is not JsonObject msg) return;
            // A missing id leaves -1, so the command runs but nothing replies. A non-numeric id
            // throws, and that failure is not replied to either, because id is still -1.
            id = msg["id"]?.GetValue<long>() ?? -1;
            var cmd = msg["cmd"]?.GetValue<string>() ?? string.Empty;
            // A missing or non-object payload becomes an empty object, so Str, Num and Bool see
            // every key as absent.
            var payload = msg["payload"] as JsonObject ?? new JsonObject();

            var result = await DispatchAsync(cmd, payload).ConfigureAwait(false);
            // Reaches this line only if dispatch returned. For background commands that means the
            // work was started, not that it succeeded.
            if (id >= 0) Reply(id, ok: true, result, error: null);
        }
        catch (Exception e)
        {
            // The page receives the exception's message, for example the "Unknown command" text or
            // a wrong-typed payload value from Str, Num or Bool.
            if (id >= 0) Reply(id, ok: false, result: null, error: e.Message);
        }
    }

    private async Task<JsonNode?> DispatchAsync(string command, JsonObject p)
    {
        var model = _model;
        switch (command)
        {
            case "hello":
                // The snapshot is posted before the "invokeResult" for this same message.
                PushSnapshot();
                return null;

            case "go":
                // The model decides whether the jump is allowed. A refused or unparsable step
                // still replies with success.
                if (ParseStep(Str(p, "step")) is { } step) model.TryJump(step);
                return null;
            case "advance": model.Advance(); return null;
            case "back": model.Back(); return null;

            case "revealDeveloperMode":
                // Returns at once. A failure is logged by InBackground and never reaches this
                // command's reply.
                InBackground("Developer Mode reveal", model.RevealDeveloperModeAsync());
                return null;

            case "install":
                // "stayHere" true means the install stays on this step rather than showing Finish. If
                // it is missing, Finish is shown.
                InBackground("install", model.InstallAsync(showFinish: !Bool(p, "stayHere")));
                return null;
            case "update": InBackground("update", model.UpdateAsync()); return null;
            // A request from the page is passed as automatic: false.
            case "renew": InBackground("renew", model.RenewAsync(automatic: false)); return null;
            case "refreshPhone": InBackground("phone status", model.RefreshPhoneStatusAsync()); return null;

            case "appleSignIn":
                // Every Apple command is ignored, with a success reply, when there is no signing
                // service. Missing strings are sent as empty strings rather than null.
                if (model.Signing is { } s1)
                    InBackground("Apple ID sign-in", s1.SignInAsync(Str(p, "appleId") ?? "", Str(p, "password") ?? ""));
                return null;
            case "appleSubmitCode":
                if (model.Signing is { } s2)
                    InBackground("Apple ID code", s2.SubmitCodeAsync(Str(p, "code") ?? ""));
                return null;
            case "appleResendCode":
                if (model.Signing is { } s3) InBackground("Apple ID new code", s3.ResendCodeAsync());
                return null;
            case "appleSendSms":
                // A missing phoneId reads as 0, and the cast drops any fraction, so 2.9 becomes 2.
                if (model.Signing is { } s4) InBackground("Apple ID SMS", s4.SendSmsAsync((int)Num(p, "phoneId")));
                return null;
            case "appleChooseTeam":
                if (model.Signing is { } s5) InBackground("Apple ID team", s5.ChooseTeamAsync(Str(p, "teamId") ?? ""));
                return null;
            // Runs synchronously, unlike the other Apple commands.
            case "appleCancel": model.Signing?.Cancel(); return null;

            case "appleSignOut":
                // Signing out is refused while an install or renewal is running.
                if (!model.Installing && !model.Renewing) model.Signing?.SignOut();
                return null;

            case "appleCopyDetails":
                // The report is built from the signing log with the argument 60.
                var report = SigningDiagnostics.Report(Core.Storage.AppPaths.SigningLogFile, 60);
                // Dispatcher.Invoke runs the clipboard write on the WPF UI thread, which clipboard
                // access needs, and blocks until it is done.
                System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(report));
                return null;

            case "appleShowLog":
                ShowSigningLog();
                return null;

            case "checkForUpdates":
                if (model.Updates is { } u) InBackground("Check for updates", u.CheckAsync());
                return null;

            case "installUpdate":
                // Raises the event only in the Ready phase. In any other phase the request is
                // dropped and still replies with success.
                if (model.Updates is { Phase: Core.Update.UpdatePhase.Ready }) InstallUpdateRequested?.Invoke();
                return null;

            case "openExternal":
                // The "is var" pattern always matches, so the whitespace test alone filters out
                // missing or blank URLs.
                if (Str(p, "url") is var url && !string.IsNullOrWhiteSpace(url)) OpenExternal(url);
                return null;

            case "quit":
                // Awaited, so the reply is sent only after the quit callback completes.
                if (_requestQuit is not null) await _requestQuit().ConfigureAwait(false);
                return null;

            default:
                // The exception is caught in HandleMessageAsync and becomes an error reply that
                // names the command.
                throw new InvalidOperationException($"Unknown command '{command}'.");
        }
    }

    /// Two schemes and two sentinels and nothing else. The bridge refuses to
    /// be a general URL opener: a page must not be able to launch arbitrary
    /// commands.
    private static void OpenExternal(string url)
    {
        // Sentinels are compared as exact strings. The fallback calls this method again, so the
        // Store listing goes through the same checks below.
        if (url == Platform.AppleDeviceSupport.OpenAppleAppAction)
        {
            // Falls back to the Store listing when Apple Devices can't be opened.
            if (!Platform.AppleDeviceSupport.OpenAppleApp())
                OpenExternal(Platform.AppleDeviceSupport.StoreListing);
            return;
        }
        if (url == "services.msc")
        {
            // Launch failures are swallowed, and the page is not told.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("services.msc") { UseShellExecute = true }); }
            catch { }
            return;
        }
        // Relative or unparsable strings are dropped without any action.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        var scheme = uri.Scheme;
        if (scheme != Uri.UriSchemeHttps && scheme != "ms-windows-store") return;
        // Opens through the shell so the registered handler takes the URI. Any launch error is
        // swallowed.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.ToString()) { UseShellExecute = true }); }
        catch { }
    }

    /// Selects the signing log in Explorer, or opens its folder when there is
    /// no log yet.
    private static void ShowSigningLog()
    {
        var log = Core.Storage.AppPaths.SigningLogFile;
        try
        {
            // Explorer's /select switch opens the folder with the file highlighted. The path is
            // quoted so that spaces survive.
            if (File.Exists(log))
                System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{log}\"");
            else
            {
                // Creating a directory that already exists does nothing, so the folder is always
                // present before the shell opens it.
                Directory.CreateDirectory(Core.Storage.AppPaths.LocalDir);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Core.Storage.AppPaths.LocalDir) { UseShellExecute = true });
            }
        }
        catch { }
    }

    /// <summary>
    /// Does not wait for the task. The continuation runs only when the task faults, so cancellation
    /// and success are not logged. It runs on the default scheduler, so logging does not need the
    /// UI thread.
    /// </summary>
    private static void InBackground(string what, Task task)
    {
        // An exception thrown into a background task would otherwise vanish,
        // so any failure is logged.
        task.ContinueWith(
            t => App.Log(what + " failed", t.Exception!.GetBaseException()),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    /// <summary>
    /// A missing key or a JSON null gives null, 0 or false. A value of the wrong JSON type makes
    /// GetValue throw, and that becomes an error reply. For example, "step": 3 fails in Str.
    /// </summary>
    private static string? Str(JsonObject o, string key) => o.TryGetPropertyValue(key, out var v) && v is not null ? v.GetValue<string>() : null;
    private static double Num(JsonObject o, string key) => o.TryGetPropertyValue(key, out var v) && v is not null ? v.GetValue<double>() : 0;
    private static bool Bool(JsonObject o, string key) => o.TryGetPropertyValue(key, out var v) && v is not null && v.GetValue<bool>();

    /// <summary>
    /// Used for every outgoing string, both snapshots and replies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
    };
}
