using Elsewhere.Core.AppleId;
using Elsewhere.Core.AppleId.Secrets;
using Elsewhere.Core.AppleId.Sideloader;
using Elsewhere.Core.AppleId.Signing;

namespace Elsewhere.Tests.Sideloader;

/// <summary>The signing helper route of AppleSigningService, over the stand-in helper in stubs/sideloader.</summary>
public sealed class SideloaderTests : IDisposable
{
    private const string Accounts = """
        {"accounts": [
          {"appleId": "ann@example.com", "password": "ann-pw", "twoFactor": "device", "phones": [],
           "teams": [{"id": "ANNTEAM001", "name": "Ann Example", "free": true}]},
          {"appleId": "bob@example.com", "password": "bob-pw", "twoFactor": "sms",
           "phones": [{"id": 1, "number": "+1 (555) 010-0142"}], "teams": [{"id": "BOBTEAM001", "name": "Bob", "free": true}]}]}
        """;

    private readonly string _dir = Directory.CreateTempSubdirectory("sideloader-").FullName;
    private readonly List<SideloaderClient> _clients = [];

    public SideloaderTests() => File.WriteAllText(Path.Combine(_dir, "accounts.json"), Accounts);

    public void Dispose()
    {
        foreach (var client in _clients) client.Dispose();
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
        var client = new SideloaderClient(Path.Combine(StubProcess.Root, "stubs", "sideloader", "helper.py"),
            ["--accounts", Path.Combine(_dir, "accounts.json"), "--state", Path.Combine(_dir, "state"), .. extra]);
        _clients.Add(client);
        return client;
    }

    private AppleSigningService Service(ISideloader helper, ISecretStore? secrets = null,
        Func<string, string, string, CancellationToken, Task>? install = null)
        => new(new AppleSigningDependencies(new HttpClient(), null!, secrets ?? new MemorySecrets(),
            new AppleAccountStore(Path.Combine(_dir, "account.json")), Path.Combine(_dir, "signing"), Ipa, new AppResigner(),
            install ?? ((_, _, _, _) => Task.CompletedTask), () => DateTimeOffset.UtcNow, "PC", Sideloader: helper));

    private async Task<AppleSigningService> SignedInAnnAsync(ISideloader helper, ISecretStore? secrets = null,
        Func<string, string, string, CancellationToken, Task>? install = null)
    {
        var service = Service(helper, secrets, install);
        await service.SignInAsync("ann@example.com", "ann-pw");
        Assert.Equal(AppleAccountPhase.TwoFactor, service.Snapshot.Phase);
        await service.SubmitCodeAsync(Code("ann@example.com"));
        Assert.Equal(AppleAccountPhase.SignedIn, service.Snapshot.Phase);
        return service;
    }

    [Fact]
    public async Task ExpiredSessionSignsInAgainOnceAndGoesOn()
    {
        var installs = 0;
        var service = await SignedInAnnAsync(Helper("--expire-once"), install: (_, _, _, _) => { installs++; return Task.CompletedTask; });

        var outcome = await service.RenewAsync("UDID-1", "Ann's iPhone", RenewalTrigger.Manual);

        Assert.True(outcome.Renewed, outcome.Message);
        Assert.Equal(1, installs);
        Assert.Equal("ANNTEAM001", service.Snapshot.TeamName);
    }

    [Fact]
    public async Task SavedSessionIsResumedWithoutThePassword()
    {
        await SignedInAnnAsync(Helper());

        // Another run of the program: a fresh helper process, and no saved password at all.
        var service = Service(Helper());
        var outcome = await service.RenewAsync("UDID-1", "Ann's iPhone", RenewalTrigger.Manual);

        Assert.True(outcome.Renewed, outcome.Message);
    }

    [Fact]
    public async Task WrongCodeKeepsTheCodeScreenAndANewCodeSignsIn()
    {
        var service = Service(Helper());
        await service.SignInAsync("bob@example.com", "bob-pw");
        Assert.Equal(AppleAccountPhase.TwoFactor, service.Snapshot.Phase);
        Assert.Contains("ending in 42", service.Snapshot.Message);

        var code = Code("bob@example.com");
        await service.SubmitCodeAsync((code[0] == '1' ? '2' : '1') + code[1..]);

        Assert.Equal(AppleAccountPhase.TwoFactor, service.Snapshot.Phase);
        Assert.Contains("didn't accept that code", service.Snapshot.Error);
        Assert.Contains("ending in 42", service.Snapshot.Message);

        await service.ResendCodeAsync();
        await service.SubmitCodeAsync(Code("bob@example.com"));
        Assert.Equal(AppleAccountPhase.SignedIn, service.Snapshot.Phase);
    }

    [Fact]
    public async Task WrongPasswordShowsTheHelpersRefusal()
    {
        var service = Service(Helper());
        await service.SignInAsync("ann@example.com", "not-it");

        Assert.Equal(AppleAccountPhase.SignedOut, service.Snapshot.Phase);
        Assert.Contains("didn't accept that Apple ID or password", service.Snapshot.Error);
    }

    [Fact]
    public async Task SignOutErasesTheSavedSession()
    {
        var helper = Helper();
        (await SignedInAnnAsync(helper)).SignOut();

        Assert.Null(helper.SignedInEmail);
        var refused = await Assert.ThrowsAsync<SideloaderException>(() => helper.ResumeAsync("ann@example.com"));
        Assert.Equal("no_session", refused.Kind);
    }

    [Theory]
    [InlineData("no_session", true)]
    [InlineData("session_expired", true)]
    [InlineData("bad_credentials", false)]
    [InlineData(null, false)]
    public void OnlyAMissingOrLapsedSessionFallsBackToThePassword(string? kind, bool fallsBack)
        => Assert.Equal(fallsBack, SideloaderClient.ResumeFallsBackToPassword(kind));

    private sealed class MemorySecrets : ISecretStore
    {
        private readonly Dictionary<string, byte[]> _secrets = [];
        public void Write(string target, byte[] secret) => _secrets[target] = secret;
        public (SecretStatus Status, byte[] Secret) Read(string target)
            => _secrets.TryGetValue(target, out var s) ? (SecretStatus.Found, s) : (SecretStatus.Absent, []);
        public void Delete(string target) => _secrets.Remove(target);
    }
}
