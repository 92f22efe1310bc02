using Elsewhere.Core.AppleId.Anisette;

namespace Elsewhere.Core.AppleId;

public sealed class DeveloperPortalClient(HttpClient http, IAnisetteProvider anisette, GsaSession session, PortalOptions? options)
{
    public Task<IReadOnlyList<PortalTeam>> TeamsAsync(CancellationToken ct) => throw new NotImplementedException();
    public Task RegisterDeviceAsync(string teamId, string udid, string name, CancellationToken ct) => throw new NotImplementedException();
    public Task<IReadOnlyList<PortalDevice>> DevicesAsync(string teamId, CancellationToken ct) => throw new NotImplementedException();
    public Task<IReadOnlyList<PortalCertificate>> CertificatesAsync(string teamId, CancellationToken ct) => throw new NotImplementedException();
    public Task<PortalCertificate?> SubmitCsrAsync(string teamId, string csrPem, string machineName, string machineId, CancellationToken ct) => throw new NotImplementedException();
    public Task<IReadOnlyList<PortalAppId>> AppIdsAsync(string teamId, CancellationToken ct) => throw new NotImplementedException();
    public Task AddAppIdAsync(string teamId, string name, string bundleId, CancellationToken ct) => throw new NotImplementedException();
    public Task<byte[]> ProvisioningProfileAsync(string teamId, string appIdId, CancellationToken ct) => throw new NotImplementedException();
}

public sealed record PortalOptions;

public sealed class PortalException : Exception
{
    public int Code => throw new NotImplementedException();
    public string AppleMessage => throw new NotImplementedException();
    public bool IsCertificateLimit => throw new NotImplementedException();
    public bool IsAppIdLimit => throw new NotImplementedException();
}
