using System.Security.Cryptography.X509Certificates;

namespace Elsewhere.Core.AppleId.Secrets;

/// <summary>A development certificate together with its private key.</summary>
public sealed class SigningIdentity(X509Certificate2 certificate)
{
    /// <summary>The certificate, carrying its private key.</summary>
    public X509Certificate2 Certificate { get; } = certificate;

    /// <summary>The certificate's SHA-1 thumbprint in upper-case hex.</summary>
    public string Fingerprint => Certificate.Thumbprint;
}
