namespace Elsewhere.Core.AppleId;

public sealed partial class AppleSigningService
{
    private Task<GsaOutcome> AuthenticateTryingEachSourceAsync(string appleId, string password, CancellationToken ct)
        => throw new NotImplementedException();
}
