using System.IO.Compression;
using Elsewhere.Core.AppleId;
using Elsewhere.Core.AppleId.Sideloader;
using Elsewhere.Core.AppleId.Signing;
using Elsewhere.Core.Setup;
using Elsewhere.Tests.AppleId;
using Elsewhere.Tests.Device;

namespace Elsewhere.Tests.Sideloader;

/// <summary>
/// The signing helper route of AppleSigningService over the stand-in helper (stubs/sideloader), which reads the
/// example accounts file of the Apple stand-in.
/// </summary>
public sealed class SideloaderTests : IDisposable
{
    private const string Dev = "dev@example.com", DevPassword = "device pass";

    private readonly string _dir = Directory.CreateTempSubdirectory("elsewhere-helper-").FullName;
    private readonly List<SideloaderClient> _helpers = [];

    public void Dispose()
    {
        foreach (var helper in _helpers) helper.Dispose();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private string Ipa
    {
        get
        {
            var ipa = Path.Combine(_dir, "Elsewhere.ipa");
            if (File.Exists(ipa)) return ipa;
            using var make = System.Diagnostics.Process.Start("python3", [Path.Combine(StubProcess.Root, "stubs", "ipa", "make_ipa.py"), ipa]);
            Assert.True(make.WaitForExit(60_000) && make.ExitCode == 0, "make_ipa.py failed");
            return ipa;
        }
    }

    private string Code(string appleId) => File.ReadAllText(Path.Combine(_dir, "state", "codes", appleId + ".txt")).Trim();

    private SideloaderClient Helper(params string[] extra)
    {
        var helper = new SideloaderClient(Path.Combine(StubProcess.Root, "stubs", "sideloader", "helper.py"),
            ["--accounts", Path.Combine(StubProcess.Root, "stubs", "apple", "accounts.json"), "--state", Path.Combine(_dir, "state"), .. extra]);
        _helpers.Add(helper);
        return helper;
    }

    private AppleSigningService Service(ISideloader helper, Func<string, string, string, CancellationToken, Task>? install = null)
        => new(new AppleSigningDependencies(new HttpClient(), null!, new AppleStandIn.MemorySecrets(),
            new AppleAccountStore(Path.Combine(_dir, "account.json")), Path.Combine(_dir, "signing"), Ipa, new AppResigner(),
            install ?? ((_, _, _, _) => Task.CompletedTask), () => DateTimeOffset.UtcNow, "PC", Sideloader: helper));

    private async Task<AppleSigningService> SignedInAsync(ISideloader helper, Func<string, string, string, CancellationToken, Task>? install = null)
    {
        var service = Service(helper, install);
        await service.SignInAsync(Dev, DevPassword);
        Assert.Equal(AppleAccountPhase.TwoFactor, service.Snapshot.Phase);
        await service.SubmitCodeAsync(Code(Dev));
        Assert.Equal(AppleAccountPhase.SignedIn, service.Snapshot.Phase);
        return service;
    }

    [Fact]
    public async Task Sign_in_with_a_code_then_an_install_signs_through_the_helper_and_lands_on_the_phone()
    {
        using var phone = SimulatedPhone.Create("--paired", "--developer-mode");
        await using var backend = phone.Backend();
        SetupModel? model = null;
        var service = await SignedInAsync(Helper(), (udid, ipa, bundleId, ct) => model!.InstallSignedAppAsync(udid, ipa, bundleId, ct));
        await using var setup = model = new SetupModel(backend, phone.Installer(), Ipa, delay: (_, ct) => Task.Delay(20, ct));
        model.AttachSigning(service);
        await model.StartAsync();

        await model.InstallAsync();

        Assert.Equal(SetupStep.Finish, model.Step);
        var record = service.Snapshot.Phones[phone.Udid];
        Assert.Equal("com.elsewhere.ios.beta", record.BundleId);
        Assert.InRange(record.ProfileExpires!.Value - DateTimeOffset.UtcNow, TimeSpan.FromDays(6.9), TimeSpan.FromDays(7));
        // What landed is the app the helper signed: its profile names this phone and the account's team.
        using var installed = ZipFile.OpenRead(Path.Combine(phone.Dir, "apps", "com.elsewhere.ios.beta", "app.ipa"));
        using var stream = new MemoryStream();
        installed.GetEntry("Payload/Elsewhere.app/embedded.mobileprovision")!.Open().CopyTo(stream);
        var profile = ProvisioningProfile.Parse(stream.ToArray());
        Assert.True(profile.Covers(phone.Udid));
        Assert.Equal("DEVTEAM001", profile.TeamId);
    }

    [Fact]
    public async Task An_expired_session_signs_in_again_once_and_goes_on()
    {
        var installs = 0;
        var service = await SignedInAsync(Helper("--expire-once"), (_, _, _, _) => { installs++; return Task.CompletedTask; });

        var outcome = await service.RenewAsync("UDID-1", "Dee's iPhone", RenewalTrigger.Manual);

        Assert.True(outcome.Renewed, outcome.Message);
        Assert.Equal(1, installs);
        Assert.Equal("DEVTEAM001", service.Snapshot.TeamName);
    }

    [Fact]
    public async Task A_saved_session_is_resumed_without_the_password()
    {
        await SignedInAsync(Helper());

        // The next run of the program: a fresh helper process, and no saved password at all.
        var outcome = await Service(Helper()).RenewAsync("UDID-1", "Dee's iPhone", RenewalTrigger.Manual);

        Assert.True(outcome.Renewed, outcome.Message);
    }

    [Fact]
    public async Task A_wrong_code_keeps_the_code_screen_with_its_error_and_a_new_code_signs_in()
    {
        var service = Service(Helper());
        await service.SignInAsync("sms@example.com", "text pass");
        Assert.Equal(AppleAccountPhase.TwoFactor, service.Snapshot.Phase);
        Assert.Contains("ending in 42", service.Snapshot.Message);

        var code = Code("sms@example.com");
        await service.SubmitCodeAsync((code[0] == '1' ? '2' : '1') + code[1..]);

        Assert.Equal(AppleAccountPhase.TwoFactor, service.Snapshot.Phase);
        Assert.Contains("didn't accept that code", service.Snapshot.Error);
        Assert.Contains("ending in 42", service.Snapshot.Message);

        await service.ResendCodeAsync();
        Assert.NotEqual(code, Code("sms@example.com"));
        await service.SubmitCodeAsync(Code("sms@example.com"));
        Assert.Equal(AppleAccountPhase.SignedIn, service.Snapshot.Phase);
    }

    [Fact]
    public async Task A_wrong_password_shows_the_helpers_refusal()
    {
        var service = Service(Helper());
        await service.SignInAsync(Dev, "not it");

        Assert.Equal(AppleAccountPhase.SignedOut, service.Snapshot.Phase);
        Assert.Contains("didn't accept that Apple ID or password", service.Snapshot.Error);
    }

    [Fact]
    public async Task Signing_out_erases_the_saved_session()
    {
        var helper = Helper();
        (await SignedInAsync(helper)).SignOut();

        Assert.Null(helper.SignedInEmail);
        var refused = await Assert.ThrowsAsync<SideloaderException>(() => helper.ResumeAsync(Dev));
        Assert.Equal("no_session", refused.Kind);
    }

    [Theory]
    [InlineData("no_session", true)]
    [InlineData("session_expired", true)]
    [InlineData("bad_credentials", false)]
    [InlineData(null, false)]
    public void Only_a_missing_or_lapsed_session_falls_back_to_the_password(string? kind, bool fallsBack)
        => Assert.Equal(fallsBack, SideloaderClient.ResumeFallsBackToPassword(kind));
}
