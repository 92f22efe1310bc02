using System.Net;
using System.Security.Cryptography;
using Elsewhere.Core.Update;

namespace Elsewhere.Tests.Update;

public sealed class UpdateServiceTests : IDisposable
{
    private static readonly Uri Feed = new("https://updates.test/latest.json");
    private static readonly Uri InstallerUrl = new("https://updates.test/Elsewhere-Setup.exe");
    private static readonly byte[] Installer = RandomNumberGenerator.GetBytes(200_000);

    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string _dir = Directory.CreateTempSubdirectory("elsewhere-update-").FullName;

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>Serves a feed and an installer from memory.</summary>
    private sealed class Server(string feed, byte[] installer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = request.RequestUri == Feed ? new StringContent(feed) : new ByteArrayContent(installer),
            });
    }

    private UpdateService Service(string version, byte[]? served = null, ECDsa? signer = null)
    {
        var info = new UpdateInfo(Version.Parse(version), InstallerUrl, Convert.ToHexString(SHA256.HashData(Installer)),
            Installer.Length, "Fixes.", null);
        var http = new HttpClient(new Server(UpdateManifest.Sign(info, signer ?? _key), served ?? Installer));
        return new UpdateService(http, Feed, new Version(1, 2), _key.ExportSubjectPublicKeyInfo(), _dir);
    }

    [Fact]
    public async Task A_newer_build_is_downloaded_and_ready()
    {
        var service = Service("1.3");
        var progress = new List<double>();
        service.Changed += () => { if (service.Phase == UpdatePhase.Downloading) progress.Add(service.Progress); };

        Assert.True(await service.CheckAsync());

        Assert.Equal(UpdatePhase.Ready, service.Phase);
        Assert.Equal(Path.Combine(_dir, "Elsewhere-Setup-1.3.0.0.exe"), service.InstallerPath);
        Assert.Equal(Installer, File.ReadAllBytes(service.InstallerPath!));
        Assert.Equal(1.0, progress[^1]);
        Assert.Equal(progress.Order(), progress);
        Assert.Single(Directory.GetFiles(_dir));
    }

    public static TheoryData<byte[]> NotThePromisedFile => new()
    {
        Installer.Select(b => (byte)~b).ToArray(), // the right size, the wrong bytes
        Installer.Concat(Installer).ToArray(),     // more than the feed promised
    };

    [Theory]
    [MemberData(nameof(NotThePromisedFile))]
    public async Task A_download_that_is_not_the_promised_file_fails_and_leaves_nothing(byte[] served)
    {
        var service = Service("1.3", served);

        Assert.False(await service.CheckAsync());

        Assert.Equal(UpdatePhase.Failed, service.Phase);
        Assert.Null(service.InstallerPath);
        Assert.Empty(Directory.GetFiles(_dir));
    }

    [Fact]
    public async Task The_running_version_is_up_to_date()
    {
        var service = Service("1.2.0");
        Assert.False(await service.CheckAsync());
        Assert.Equal(UpdatePhase.UpToDate, service.Phase);
    }

    [Fact]
    public async Task A_manifest_signed_by_another_key_is_not_trusted()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var service = Service("1.3", signer: other);

        Assert.False(await service.CheckAsync());

        Assert.Equal(UpdatePhase.Failed, service.Phase);
        Assert.Contains("does not trust", service.Error);
        Assert.Empty(Directory.GetFiles(_dir));
    }

    [Fact]
    public void CleanUpOld_removes_older_installers_and_keeps_a_newer_one()
    {
        foreach (var name in new[] { "Elsewhere-Setup-1.1.0.0.exe", "Elsewhere-Setup-1.2.0.0.exe.download", "Elsewhere-Setup-1.3.0.0.exe", "notes.txt" })
            File.WriteAllText(Path.Combine(_dir, name), "x");

        Service("1.3").CleanUpOld();

        Assert.Equal(["Elsewhere-Setup-1.3.0.0.exe", "notes.txt"], Directory.GetFiles(_dir).Select(Path.GetFileName).Order());
    }
}
