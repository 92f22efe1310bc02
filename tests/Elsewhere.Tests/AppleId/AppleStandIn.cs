using Elsewhere.Core.AppleId;
using Elsewhere.Core.AppleId.Anisette;
using Elsewhere.Core.AppleId.Secrets;
using Elsewhere.Core.AppleId.Signing;

namespace Elsewhere.Tests.AppleId;

/// <summary>
/// The Apple stand-in (stubs/apple/server.py) started for one test, with the example accounts
/// file and its own state folder, and the AppleSigningDependencies the program would build against it.
/// </summary>
public sealed class AppleStandIn : IDisposable
{
    private readonly StubProcess _server;

    public AppleStandIn()
    {
        Dir = Directory.CreateTempSubdirectory("elsewhere-apple-").FullName;
        StateDir = Path.Combine(Dir, "state");
        _server = StubProcess.Start(Path.Combine("apple", "server.py"), "--accounts",
            Path.Combine(StubProcess.Root, "stubs", "apple", "accounts.json"), "--state", StateDir, "--port", "0");
        BaseUri = new Uri("http://127.0.0.1:" + _server.FirstLine.Split(' ')[1]);
        Http = new HttpClient(new AppleHostRedirect(BaseUri)) { Timeout = TimeSpan.FromSeconds(60) };
        Anisette = new AnisetteRouter([new Uri(BaseUri, "/anisette")], Http, Path.Combine(Dir, "anisette"));
    }

    public string Dir { get; }
    public string StateDir { get; }
    public Uri BaseUri { get; }
    public HttpClient Http { get; }
    public AnisetteRouter Anisette { get; }
    public MemorySecrets Secrets { get; } = new();

    /// <summary>The last code the stand-in issued for the Apple ID, as the phone would show it.</summary>
    public string Code(string appleId) => File.ReadAllText(Path.Combine(StateDir, "codes", appleId.ToLowerInvariant() + ".txt")).Trim();

    /// <summary>
    /// The service's dependencies: the accounts file and signing folder under this stand-in's folder, and a
    /// request budget whose clock jumps over its waits, so pacing never holds a test up.
    /// </summary>
    public AppleSigningDependencies Dependencies(IAnisetteProvider? anisette = null,
        Func<string, string, string, CancellationToken, Task>? install = null, HttpClient? http = null)
    {
        var now = DateTimeOffset.UtcNow;
        var budget = new GsaRequestBudget(() => now, (wait, _) => { now += wait; return Task.CompletedTask; });
        return new AppleSigningDependencies(http ?? Http, anisette ?? Anisette, Secrets,
            new AppleAccountStore(Path.Combine(Dir, "account", "account.json")), Path.Combine(Dir, "signing"),
            Path.Combine(Dir, "bundled.ipa"), new AppResigner(), install ?? ((_, _, _, _) => Task.CompletedTask),
            () => DateTimeOffset.UtcNow, "TEST-PC", budget);
    }

    public void Dispose()
    {
        _server.Dispose();
        Http.Dispose();
        try { Directory.Delete(Dir, recursive: true); } catch (IOException) { }
    }

    /// <summary>An ISecretStore in memory.</summary>
    public sealed class MemorySecrets : ISecretStore
    {
        public Dictionary<string, byte[]> Items { get; } = new();
        public void Write(string target, byte[] secret) { lock (Items) Items[target] = secret; }
        public (SecretStatus Status, byte[] Secret) Read(string target)
        {
            lock (Items) return Items.TryGetValue(target, out var s) ? (SecretStatus.Found, s) : (SecretStatus.Absent, []);
        }
        public void Delete(string target) { lock (Items) Items.Remove(target); }
    }
}
