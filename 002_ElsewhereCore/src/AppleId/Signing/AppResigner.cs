using System.IO.Compression;
using Elsewhere.Core.AppleId.Secrets;

namespace Elsewhere.Core.AppleId.Signing;

public sealed class AppResigner
{
    public bool SignerAvailable => throw new NotImplementedException();

    public Task<string> ResignAsync(string bundledIpa, string stageDir, byte[] profileBytes, SigningIdentity identity,
        string udid, DateTimeOffset now, bool requireAppleChain, CancellationToken ct, string bundleId)
        => throw new NotImplementedException();

    /// <summary>The app folder (<c>Payload/*.app</c>) of an unpacked .ipa.</summary>
    /// <exception cref="DirectoryNotFoundException">The package holds no app.</exception>
    public static string FindApp(string unpackedDir)
    {
        var payload = Path.Combine(unpackedDir, "Payload");
        var app = Directory.Exists(payload) ? Directory.EnumerateDirectories(payload, "*.app").Order(StringComparer.Ordinal).FirstOrDefault() : null;
        return app ?? throw new DirectoryNotFoundException("The app package holds no Payload/*.app folder.");
    }

    /// <summary>Replaces <paramref name="ipa"/> with a zip of the unpacked folder, whose Payload sits at the root.</summary>
    public static void Repack(string ipa, string unpackedDir)
    {
        File.Delete(ipa);
        ZipFile.CreateFromDirectory(unpackedDir, ipa, CompressionLevel.Optimal, includeBaseDirectory: false);
    }
}
