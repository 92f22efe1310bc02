using Elsewhere.Core.AppleId.Anisette;

namespace Elsewhere.Core.AppleId;

public sealed partial class AppleSigningService
{
    /// <summary>
    /// The first password round. An Apple error that none of the known codes explains may be Apple refusing the
    /// anisette source's identity, so the next source is tried, each at most once; any other error, or the last
    /// source's, is thrown as it is.
    /// </summary>
    private async Task<GsaOutcome> AuthenticateTryingEachSourceAsync(string appleId, string password, CancellationToken ct)
    {
        var router = _dependencies.Anisette as AnisetteRouter;
        for (var tried = 1; ; tried++)
        {
            try
            {
                return await Gsa().AuthenticateAsync(appleId, password, rememberTrust: false, ct).ConfigureAwait(false);
            }
            catch (GsaException ex) when (ex.MightBeAnisetteIdentity && router is not null && tried < router.Count)
            {
                router.NextSource();
                Trace($"sign-in: {DescribeForLog(ex)}; trying the next anisette source ({router.Source.ToString().ToLowerInvariant()})");
            }
        }
    }
}
