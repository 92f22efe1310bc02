namespace Elsewhere.Core.AppleId.Anisette;

/// <summary>
/// What a request to Apple needs to come from this machine: the anisette headers (X-Apple-I-MD, X-Apple-I-MD-M,
/// X-Mme-Device-Id, ...), fresh for each request.
/// </summary>
public interface IAnisetteProvider
{
    /// <summary>The headers for one request, by header name. GsaClient also sends them inside its plist's cpd.</summary>
    Task<IReadOnlyDictionary<string, string>> HeadersAsync(CancellationToken ct);
}
