using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Elsewhere.Core.AppleId.Secrets;

/// <summary>
/// The private keys behind this PC's development certificates. Each key is kept through the secret store under
/// its own target; beside it, in <c>certsDir</c>, one folder per Apple ID holds each key's public half, so a
/// certificate Apple lists can be paired with the key this store made for it.
/// </summary>
public sealed class SigningKeyStore(ISecretStore store, string certsDir)
{
    private const string TargetPrefix = "Elsewhere/SigningKey/";

    /// <summary>
    /// The certificate with its private key, when the key behind it was made here for this Apple ID;
    /// otherwise null, as it is for bytes that are no certificate or a key the secret store can't give back.
    /// </summary>
    public SigningIdentity? IdentityFor(byte[] certDer, string appleId)
    {
        X509Certificate2 certificate;
        try { certificate = X509CertificateLoader.LoadCertificate(certDer); }
        catch (CryptographicException) { return null; }

        var publicKey = certificate.PublicKey.ExportSubjectPublicKeyInfo();
        var dir = AccountDir(appleId);
        if (!Directory.Exists(dir)) return null;
        foreach (var file in Directory.EnumerateFiles(dir, "*.pub"))
        {
            if (!File.ReadAllBytes(file).AsSpan().SequenceEqual(publicKey)) continue;
            var (status, secret) = store.Read(TargetPrefix + Path.GetFileNameWithoutExtension(file));
            if (status != SecretStatus.Found) return null;
            // Not disposed here: the certificate carries this key from now on.
            var key = RSA.Create();
            key.ImportPkcs8PrivateKey(secret, out _);
            return new SigningIdentity(certificate.CopyWithPrivateKey(key));
        }
        return null;
    }

    /// <summary>A new 2048-bit RSA key for the Apple ID, stored before it is returned; the caller disposes it.</summary>
    public (string target, RSA key) CreateKey(string appleId)
    {
        var id = Guid.NewGuid().ToString("N");
        var key = RSA.Create(2048);
        store.Write(TargetPrefix + id, key.ExportPkcs8PrivateKey());
        var dir = AccountDir(appleId);
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, id + ".pub"), key.ExportSubjectPublicKeyInfo());
        return (TargetPrefix + id, key);
    }

    /// <summary>Forgets one key, under whichever Apple ID it was made for.</summary>
    public void Delete(string target)
    {
        store.Delete(target);
        if (!Directory.Exists(certsDir)) return;
        foreach (var file in Directory.EnumerateFiles(certsDir, target[TargetPrefix.Length..] + ".pub", SearchOption.AllDirectories))
            File.Delete(file);
    }

    /// <summary>Forgets every key this store made for the Apple ID (sign-out).</summary>
    public void DeleteAll(string appleId)
    {
        var dir = AccountDir(appleId);
        if (!Directory.Exists(dir)) return;
        foreach (var file in Directory.EnumerateFiles(dir, "*.pub"))
            store.Delete(TargetPrefix + Path.GetFileNameWithoutExtension(file));
        Directory.Delete(dir, recursive: true);
    }

    /// <summary>The Apple ID's folder, named by a hash of the ID ignoring case, so any address makes a valid name.</summary>
    private string AccountDir(string appleId)
        => Path.Combine(certsDir, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(appleId.Trim().ToLowerInvariant())))[..16]);
}

/// <summary>The PKCS #10 request Apple's developer services issue a certificate from.</summary>
public static class CertificateSigningRequest
{
    /// <summary>A PEM request for the key, signed with it (SHA-256), naming this machine.</summary>
    public static string CreatePem(RSA key, string machineName)
    {
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(machineName);
        return new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSigningRequestPem();
    }
}
