using Elsewhere.Core.AppleId;
using Elsewhere.Core.AppleId.Secrets;

namespace Elsewhere.Tests.AppleId;

/// <summary>Provisioning against the Apple stand-in: Provisioner over a real DeveloperPortalClient and SigningKeyStore.</summary>
public sealed class ProvisionTests : IDisposable
{
    private const string AppleId = "ann@example.com";
    private const string Udid = "00008030-001A2B3C4D5E802E";
    private static readonly ProvisionRequest Request = new(AppleId, Udid, "Ann's iPhone (2)", "TEST-PC", null);

    private readonly AppleStandIn _apple = new();

    public void Dispose() => _apple.Dispose();

    /// <summary>A session from a real sign-in, and a Provisioner over the portal with keys kept in <paramref name="secrets"/>.</summary>
    private async Task<(Provisioner, SigningKeyStore)> ProvisionerAsync(ISecretStore secrets, string? certsDir = null)
    {
        var d = _apple.Dependencies();
        var outcome = await new GsaClient(d.Http, d.Anisette, d.Budget).AuthenticateAsync(AppleId, "correct horse", false, default);
        var keys = new SigningKeyStore(secrets, certsDir ?? Path.Combine(_apple.Dir, "certs-" + Guid.NewGuid().ToString("N")));
        return (new Provisioner(new DeveloperPortalClient(d.Http, d.Anisette, outcome.Session!, null), keys, () => DateTimeOffset.UtcNow), keys);
    }

    [Fact]
    public async Task Provisioning_registers_the_phone_and_gets_a_certificate_and_a_profile_covering_it()
    {
        var (provisioner, keys) = await ProvisionerAsync(_apple.Secrets);
        var first = await provisioner.ProvisionAsync(Request, mayCreateCertificate: true);

        Assert.True(first.CreatedCertificate);
        Assert.True(first.Identity.Certificate.HasPrivateKey);
        Assert.True(first.Profile.Covers(Udid));
        Assert.True(first.Profile.Trusts(first.Identity.Certificate.RawData));
        Assert.Equal("ANNTEAM001", first.Profile.TeamId);
        Assert.Equal("com.elsewhere.ios.beta.ANNTEAM001", first.Profile.BundleId);
        // The key was made for this Apple ID only.
        Assert.Null(keys.IdentityFor(first.Identity.Certificate.RawData, "bob@example.com"));

        // Run again: the phone is already on the team, the certificate and the App ID are reused.
        var again = await provisioner.ProvisionAsync(Request, mayCreateCertificate: false);
        Assert.False(again.CreatedCertificate);
        Assert.Equal(first.Identity.Fingerprint, again.Identity.Fingerprint);
        Assert.Equal(first.BundleId, again.BundleId);
    }

    [Fact]
    public async Task A_certificate_made_elsewhere_is_not_reused_and_the_limit_gives_its_message()
    {
        var (here, _) = await ProvisionerAsync(_apple.Secrets);
        var mine = await here.ProvisionAsync(Request, mayCreateCertificate: true);

        // Another PC's store sees that certificate listed, but holds no key for it (only one whose certificate
        // never appeared): it gets its own.
        var (elsewhere, keys) = await ProvisionerAsync(new AppleStandIn.MemorySecrets());
        keys.CreateKey(AppleId).key.Dispose();
        var theirs = await elsewhere.ProvisionAsync(Request, mayCreateCertificate: true);
        Assert.True(theirs.CreatedCertificate);
        Assert.NotEqual(mine.Identity.Fingerprint, theirs.Identity.Fingerprint);

        // A third one meets the team's certificate limit, and keeps no key from the refused request.
        var third = new AppleStandIn.MemorySecrets();
        var (limited, _) = await ProvisionerAsync(third);
        var ex = await Assert.ThrowsAsync<ProvisionException>(() => limited.ProvisionAsync(Request, mayCreateCertificate: true));
        Assert.Equal(ProvisionFailure.CertificateLimit, ex.Failure);
        Assert.Contains("most signing certificates Apple allows", ex.Message);
        Assert.Empty(third.Items);
    }

    [Fact]
    public async Task Sign_out_forgets_the_account_the_password_and_the_keys()
    {
        var service = new AppleSigningService(_apple.Dependencies());
        await service.SignInAsync(AppleId, "correct horse");
        Assert.Equal(AppleAccountPhase.SignedIn, service.Snapshot.Phase);
        var (provisioner, keys) = await ProvisionerAsync(_apple.Secrets, Path.Combine(_apple.Dir, "signing", "certs"));
        var result = await provisioner.ProvisionAsync(Request, mayCreateCertificate: true);

        service.SignOut();

        Assert.Equal(AppleAccountPhase.SignedOut, service.Snapshot.Phase);
        Assert.Null(_apple.Dependencies().Accounts.Load());
        Assert.Null(keys.IdentityFor(result.Identity.Certificate.RawData, AppleId));
        Assert.Empty(_apple.Secrets.Items);
    }
}
