using Elsewhere.Core.AppleId;
using Elsewhere.Core.AppleId.Signing;
using Elsewhere.Core.Setup;
using Elsewhere.Tests.AppleId;
using Elsewhere.Tests.Device;

namespace Elsewhere.Tests.Signing;

/// <summary>The direct route end to end: Apple's stand-in provisions, AppResigner signs, the phone stand-in installs.</summary>
public sealed class DirectInstallTests
{
    [Fact]
    public async Task An_install_signs_the_bundled_app_for_the_phone_and_it_lands_there()
    {
        using var apple = new AppleStandIn();
        using var root = new TrustedRoot(File.ReadAllBytes(Path.Combine(apple.StateDir, "portal", "ca", "root.cer")));
        using (StubProcess.Start("ipa/make_ipa.py", Path.Combine(apple.Dir, "bundled.ipa"))) { }
        using var phone = SimulatedPhone.Create("--paired", "--developer-mode");
        await using var backend = phone.Backend();
        SetupModel? model = null;
        var service = new AppleSigningService(apple.Dependencies(install: (udid, ipa, bundleId, ct) => model!.InstallSignedAppAsync(udid, ipa, bundleId, ct)));
        await service.SignInAsync("ann@example.com", "correct horse");
        await using var setup = model = new SetupModel(backend, phone.Installer(), Path.Combine(apple.Dir, "bundled.ipa"), delay: (_, ct) => Task.Delay(20, ct));
        model.AttachSigning(service);
        await model.StartAsync();

        await model.InstallAsync();

        Assert.Equal(SetupStep.Finish, model.Step);
        var installed = Path.Combine(phone.Dir, "apps", "com.elsewhere.ios.beta.ANNTEAM001", "app.ipa");
        var report = SignatureVerifier.Verify(installed, phone.Udid, DateTimeOffset.UtcNow, requireAppleChain: true);
        Assert.True(report.Passed, string.Join("; ", report.Failures.Select(f => f.What)));
    }
}
