using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Elsewhere.Core.AppleId.Secrets;
using Elsewhere.Core.AppleId.Signing;
using Elsewhere.Core.Install;

namespace Elsewhere.Tests.Signing;

public sealed class AppResignerTests : IDisposable
{
    private const string Team = "ANNTEAM001", Udid = "00008101-000A1B2C3D4E5F60", BundleId = "com.elsewhere.ios.beta.ANNTEAM001";
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    private readonly string _dir = Directory.CreateTempSubdirectory("resign-").FullName;
    private readonly HttpListener _issuers = new();
    private TrustedRoot? _trusted;
    private readonly string _ipa;

    public AppResignerTests()
    {
        _ipa = Path.Combine(_dir, "bundled.ipa");
        using (StubProcess.Start("ipa/make_ipa.py", _ipa)) { }
    }

    public void Dispose()
    {
        if (_issuers.IsListening) _issuers.Close();
        _trusted?.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Signed_stand_in_app_passes_the_verifier_with_the_apple_chain_required(bool getTaskAllow)
    {
        var leaf = Identity(issuerFindable: true);
        var signed = await new AppResigner().ResignAsync(_ipa, Path.Combine(_dir, "stage"), Profile(leaf, getTaskAllow, Udid),
            new SigningIdentity(leaf), Udid, Now, requireAppleChain: true, CancellationToken.None, BundleId);

        var report = SignatureVerifier.Verify(signed, Udid, Now, requireAppleChain: true);
        Assert.True(report.Passed, string.Join("; ", report.Failures.Select(f => f.What)));
        using var zip = ZipFile.OpenRead(signed);
        using var info = new MemoryStream();
        zip.GetEntry("Payload/Elsewhere.app/Info.plist")!.Open().CopyTo(info);
        Assert.Equal(BundleId, Plist.ReadDictionary(info.ToArray())["CFBundleIdentifier"]);
    }

    [Theory]
    [InlineData(true, true, "profile covers this device UDID")]
    [InlineData(false, true, "leaf cert chains to the embedded WWDR intermediate")]
    [InlineData(true, false, "leaf cert chains to the embedded WWDR intermediate")]
    public async Task Signed_app_that_fails_a_check_is_refused_naming_it(bool issuerFindable, bool rootTrusted, string failed)
    {
        var leaf = Identity(issuerFindable, rootTrusted);
        var profile = Profile(leaf, getTaskAllow: true, issuerFindable && rootTrusted ? "00008101-0000000000000001" : Udid);
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => new AppResigner().ResignAsync(_ipa, Path.Combine(_dir, "stage"),
            profile, new SigningIdentity(leaf), Udid, Now, requireAppleChain: true, CancellationToken.None, BundleId));
        Assert.EndsWith(": " + failed, ex.Message);
    }

    // Root -> intermediate -> leaf with its private key. The leaf names where its issuer is published (served here over
    // http on 127.0.0.1), or nothing, when the issuer should not be findable. The root is trusted, as Apple's is, unless
    // the test says otherwise.
    private X509Certificate2 Identity(bool issuerFindable, bool rootTrusted = true)
    {
        var name = Guid.NewGuid().ToString("N");
        using var rootKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var root = Ca(new CertificateRequest($"CN=Test Root {name}", rootKey, HashAlgorithmName.SHA256)).CreateSelfSigned(Now.AddDays(-1), Now.AddYears(5));
        if (rootTrusted) _trusted = new TrustedRoot(root.RawData);
        using var midKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var mid = Ca(new CertificateRequest($"CN=Test Intermediate {name}", midKey, HashAlgorithmName.SHA256))
            .Create(root, Now.AddDays(-1), Now.AddYears(2), [1]).CopyWithPrivateKey(midKey);

        using var leafKey = RSA.Create(2048);
        var request = new CertificateRequest($"CN=Apple Development: Ann Example ({name[..10]}), OU={Team}", leafKey,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (issuerFindable)
            request.CertificateExtensions.Add(new X509AuthorityInformationAccessExtension(null, [Publish(mid.RawData)]));
        return request.Create(mid.SubjectName, X509SignatureGenerator.CreateForECDsa(midKey), Now.AddDays(-1), Now.AddYears(1), [2])
            .CopyWithPrivateKey(leafKey);

        static CertificateRequest Ca(CertificateRequest r)
        {
            r.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            r.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            return r;
        }
    }

    private string Publish(byte[] der)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _issuers.Prefixes.Add($"http://127.0.0.1:{port}/");
        _issuers.Start();
        _ = Task.Run(async () =>
        {
            while (_issuers.IsListening)
            {
                var context = await _issuers.GetContextAsync();
                context.Response.ContentType = "application/pkix-cert";
                await context.Response.OutputStream.WriteAsync(der);
                context.Response.Close();
            }
        });
        return $"http://127.0.0.1:{port}/certs/intermediate.cer";
    }

    // A profile as Apple sends it: the plist inside a CMS (signed here by the leaf; the signer of a profile is not checked).
    private static byte[] Profile(X509Certificate2 leaf, bool getTaskAllow, string device)
    {
        var plist = PlistWriter.Write(new Dictionary<string, object?>
        {
            ["Name"] = "Elsewhere " + device,
            ["TeamIdentifier"] = new List<object?> { Team },
            ["TeamName"] = "Ann Example",
            ["ExpirationDate"] = Now.AddDays(7),
            ["ProvisionedDevices"] = new List<object?> { device },
            ["DeveloperCertificates"] = new List<object?> { leaf.RawData },
            ["Entitlements"] = new Dictionary<string, object?>
            {
                ["application-identifier"] = Team + "." + BundleId,
                ["com.apple.developer.team-identifier"] = Team,
                ["get-task-allow"] = getTaskAllow,
                ["keychain-access-groups"] = new List<object?> { Team + ".*" },
            },
        });
        var cms = new SignedCms(new ContentInfo(plist));
        cms.ComputeSignature(new CmsSigner(leaf), silent: true);
        return cms.Encode();
    }
}
