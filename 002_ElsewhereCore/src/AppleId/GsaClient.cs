using Elsewhere.Core.AppleId.Anisette;

namespace Elsewhere.Core.AppleId;

public sealed class GsaClient(HttpClient http, IAnisetteProvider anisette, GsaRequestBudget? budget, Action<string>? signingLog = null)
{
    public Task<GsaOutcome> AuthenticateAsync(string appleId, string password, bool rememberTrust, CancellationToken ct) => throw new NotImplementedException();
    public Task<GsaSession> CompleteLoginAsync(PendingLogin login, CancellationToken ct) => throw new NotImplementedException();
    public Task RequestDeviceCodeAsync(TwoFactorContext context, CancellationToken ct) => throw new NotImplementedException();
    public Task<TrustedPhones> TrustedPhoneNumbersAsync(TwoFactorContext context, CancellationToken ct) => throw new NotImplementedException();
    public Task RequestSmsCodeAsync(int phoneId, TwoFactorContext context, CancellationToken ct) => throw new NotImplementedException();
    public Task SubmitSmsCodeAsync(string code, int phoneId, TwoFactorContext context, CancellationToken ct) => throw new NotImplementedException();
    public Task SubmitDeviceCodeAsync(string code, TwoFactorContext context, CancellationToken ct) => throw new NotImplementedException();
}
