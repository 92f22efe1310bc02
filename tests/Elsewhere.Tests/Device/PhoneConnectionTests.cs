using System.Collections.Concurrent;
using System.Diagnostics;
using Elsewhere.Core.Daemon;
using Elsewhere.Core.Install;
using Elsewhere.Core.Models;
using Elsewhere.Core.Setup;

namespace Elsewhere.Tests.Device;

/// <summary>The setup model over the real backend controller and installer, driving the device stand-ins.</summary>
public sealed class PhoneConnectionTests
{
    /// <summary>
    /// The bundle id with the team suffix, i.e. BundleId + ".ANNTEAM001".
    /// </summary>
    private const string Variant = PhoneStatusParser.BundleId + ".ANNTEAM001";

    private static SetupModel Model(SimulatedPhone phone, PythonDaemonController backend)
        => new(backend, phone.Installer(), bundledIpa: null, delay: (_, ct) => Task.Delay(20, ct));

    [Fact]
    public async Task Connect_asks_for_trust_once_then_completes_and_advances()
    {
        using var phone = SimulatedPhone.Create("--wait-for-trust");
        await using var backend = phone.Backend();
        await using var model = Model(phone, backend);
        model.Go(SetupStep.Connect);
        await model.StartAsync();

        await SimulatedPhone.Until(() => phone.State.GetProperty("trust_prompt").GetBoolean(), "the Trust prompt");
        Assert.Equal(ConnectionState.NeedsTrust, model.Connection);
        // A further report from the same untrusting phone must not ask again.
        phone.Run("set", "name=Ann's iPhone");
        await SimulatedPhone.Until(() => model.Device?.Name == "Ann's iPhone", "the renamed phone");
        phone.Run("trust");

        await SimulatedPhone.Until(() => model.Step == SetupStep.DeveloperMode, "Connect to advance");
        Assert.Equal(ConnectionState.Ready, model.Connection);
        // A count of 1 proves the rename report asked for no second Trust prompt.
        Assert.Equal(1, phone.State.GetProperty("trust_prompts").GetInt32());
    }

    [Fact]
    public async Task Connection_reads_what_the_backend_reports()
    {
        using var phone = SimulatedPhone.Create("--paired", "--ios", "16.7");
        await using var backend = phone.Backend();
        await using var model = Model(phone, backend);
        await model.StartAsync();
        Assert.Equal(ConnectionState.NeedsUpdate, model.Connection);
    }

    [Fact]
    public async Task Developer_mode_is_revealed_and_turning_it_on_completes_the_step()
    {
        using var phone = SimulatedPhone.Create("--paired");
        await using var backend = phone.Backend();
        await using var model = Model(phone, backend);
        await model.StartAsync();
        model.Go(SetupStep.DeveloperMode);

        await SimulatedPhone.Until(() => model.Reveal == RevealState.Revealed, "the reveal");
        Assert.Equal(DeveloperModeState.Off, model.DeveloperMode);
        // Only possible once the switch is shown.
        phone.Run("developer-mode", "on");

        await SimulatedPhone.Until(() => model.Step == SetupStep.AppleId, "Developer Mode to advance");
        Assert.Equal(DeveloperModeState.On, model.DeveloperMode);
    }

    [Fact]
    public async Task Backend_errors_carry_their_codes()
    {
        using var phone = SimulatedPhone.Create("--wait-for-trust");
        await using var backend = phone.Backend();
        await backend.StartAsync();
        var error = await Assert.ThrowsAsync<DeviceException>(() => backend.RevealDeveloperModeAsync());
        // The phone still waits for trust, so the backend reports NotPaired.
        Assert.Equal(DeviceErrorCode.NotPaired, error.Code);
    }

    [Fact]
    public async Task Install_puts_the_app_and_both_pairing_files_on_the_phone_and_a_refresh_reports_them()
    {
        using var phone = SimulatedPhone.Create("--paired", "--developer-mode");
        await using var backend = phone.Backend();
        await using var model = Model(phone, backend);
        await model.StartAsync();

        await model.InstallSignedAppAsync(phone.Udid, phone.WriteIpa(Variant, "1.2", "7"), Variant, CancellationToken.None);

        // lockdown.plist must be byte-for-byte the phone's pair record.
        Assert.Equal(File.ReadAllBytes(phone.PairRecord), File.ReadAllBytes(phone.AppFile(Variant, "Documents/lockdown.plist")));
        Assert.Equal(PairingFileKind.RpPairing, PairingFormat.ClassifyFile(phone.AppFile(Variant, "Documents/pairing.mobiledevicepairing")));
        await model.RefreshPhoneStatusAsync();
        Assert.Equal(new PhoneStatus(true, Variant, "1.2", "7", PairingPresent: true, LockdownPresent: true), model.Phone);
    }

    [Theory]
    [InlineData("iOS refused to install Elsewhere because Developer Mode is off.", "--paired")]
    [InlineData("Your iPhone isn't connected.", "--paired --developer-mode --disconnected")]
    public async Task A_refused_install_says_why(string reason, string init)
    {
        // The init string is split on spaces into separate arguments.
        using var phone = SimulatedPhone.Create(init.Split(' '));
        await using var backend = phone.Backend();
        await using var model = Model(phone, backend);

        var failure = await Assert.ThrowsAsync<InstallFailure>(() => model.InstallSignedAppAsync(
            phone.Udid, phone.WriteIpa(PhoneStatusParser.BundleId, "1.0", "1"), PhoneStatusParser.BundleId, CancellationToken.None));
        // Both refusals must be reported at the app-install step.
        Assert.Equal(InstallStep.InstallingApp, failure.Step);
        Assert.StartsWith(reason, failure.Message);
    }

    [Fact]
    public async Task A_killed_backend_is_restarted_three_times_in_two_minutes_and_no_more()
    {
        using var phone = SimulatedPhone.Create("--paired", "--developer-mode");
        await using var backend = phone.Backend();
        var pids = new ConcurrentQueue<int>();
        backend.Event += e => { if (e is DaemonEvent.Ready ready) pids.Enqueue(ready.Pid); };
        await using var model = Model(phone, backend);
        await model.StartAsync();

        // Four runs are one start plus three restarts. After the fourth kill, no fifth run may
        // start.
        for (var run = 1; run <= 4; run++)
        {
            // Each kill waits for that run's Ready and a reported device, so it always hits a
            // running backend.
            await SimulatedPhone.Until(() => pids.Count == run && model.Device is not null, $"backend run {run}");
            Process.GetProcessById(pids.Last()).Kill();
        }

        await SimulatedPhone.Until(() => model.BackendProblem is not null, "the model to give up");
        Assert.False(model.BackendRunning);
        // Exactly four pids means there was no fifth start.
        Assert.Equal(4, pids.Count);
    }
}
