using Elsewhere.Core.AppleId.Secrets;

namespace Elsewhere.Core.AppleId.Signing;

public sealed class AppResigner
{
    public bool SignerAvailable => throw new NotImplementedException();

    public Task<string> ResignAsync(string bundledIpa, string stageDir, byte[] profileBytes, SigningIdentity identity,
        string udid, DateTimeOffset now, bool requireAppleChain, CancellationToken ct, string bundleId)
        => throw new NotImplementedException();

    public static string FindApp(string unpackedDir) => throw new NotImplementedException();

    public static void Repack(string ipa, string unpackedDir) => throw new NotImplementedException();
}
