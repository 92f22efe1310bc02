using System.Security.Cryptography;

namespace Elsewhere.Core.AppleId.Secrets;

public sealed class SigningKeyStore(ISecretStore store, string certsDir)
{
    public SigningIdentity? IdentityFor(byte[] certDer, string appleId) => throw new NotImplementedException();
    public (string target, RSA key) CreateKey(string appleId) => throw new NotImplementedException();
    public void Delete(string target) => throw new NotImplementedException();
    public void DeleteAll(string appleId) => throw new NotImplementedException();
}

public static class CertificateSigningRequest
{
    public static string CreatePem(RSA key, string machineName) => throw new NotImplementedException();
}
