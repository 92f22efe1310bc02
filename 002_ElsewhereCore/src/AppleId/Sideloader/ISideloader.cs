namespace Elsewhere.Core.AppleId.Sideloader;

public interface ISideloader
{
    bool Available { get; }
    string? SignedInEmail { get; }
    Task ResumeAsync(string appleId, CancellationToken ct = default);
    Task<SideloaderLogin> LoginAsync(string appleId, string password, CancellationToken ct = default);
    Task<SideloaderLogin> SubmitCodeAsync(string code, CancellationToken ct = default);
    Task ResendCodeAsync(CancellationToken ct = default);
    Task<SideloaderSigned> SignAsync(string appDir, string udid, string deviceName, CancellationToken ct = default);
    void Reset(bool erase);
}

public sealed record SideloaderLogin(bool SignedIn, bool Sms, string? PhoneEnding, string? LastError);

public sealed record SideloaderSigned(string AppDir, string? TeamId);

public sealed class SideloaderException(string message, string? kind = null) : Exception(message)
{
    public string? Kind { get; } = kind;
    public string CustomerMessage => throw new NotImplementedException();
}

public sealed class SideloaderClient : ISideloader
{
    public static bool ResumeFallsBackToPassword(string? kind) => throw new NotImplementedException();
    public bool Available => throw new NotImplementedException();
    public string? SignedInEmail => throw new NotImplementedException();
    public Task ResumeAsync(string appleId, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<SideloaderLogin> LoginAsync(string appleId, string password, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<SideloaderLogin> SubmitCodeAsync(string code, CancellationToken ct = default) => throw new NotImplementedException();
    public Task ResendCodeAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public Task<SideloaderSigned> SignAsync(string appDir, string udid, string deviceName, CancellationToken ct = default) => throw new NotImplementedException();
    public void Reset(bool erase) => throw new NotImplementedException();
}
