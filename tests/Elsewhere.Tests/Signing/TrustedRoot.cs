using System.Security.Cryptography.X509Certificates;

namespace Elsewhere.Tests.Signing;

/// <summary>
/// A root certificate this user trusts for one test, as a PC trusts Apple's roots; taken out of the user's root
/// store again on Dispose.
/// </summary>
public sealed class TrustedRoot : IDisposable
{
    private readonly X509Certificate2 _root;

    public TrustedRoot(byte[] der)
    {
        _root = X509CertificateLoader.LoadCertificate(der);
        Change(store => store.Add(_root));
    }

    public void Dispose() => Change(store => store.Remove(_root));

    private static void Change(Action<X509Store> change)
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        change(store);
    }
}
