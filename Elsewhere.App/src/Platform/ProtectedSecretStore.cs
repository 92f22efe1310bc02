using System.Security.Cryptography;
using System.Text;
using Elsewhere.Core.AppleId.Secrets;
using Elsewhere.Core.Storage;

namespace Elsewhere.App.Platform;

/// <summary>
/// The program's secret store: each secret sealed with Windows data protection for the current
/// user, one file per target under the local data folder.
/// </summary>
internal sealed class ProtectedSecretStore(string dir) : ISecretStore
{
    /// <summary>The store in <see cref="AppPaths.LocalDir"/>\Secrets.</summary>
    public ProtectedSecretStore() : this(Path.Combine(AppPaths.LocalDir, "Secrets")) { }

    /// <summary>
    /// A target name may hold characters a file name cannot, so the file is named by its hash.
    /// </summary>
    private string FileFor(string target) =>
        Path.Combine(dir, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(target))) + ".secret");

    public void Write(string target, byte[] secret) =>
        AtomicFile.WriteAllText(FileFor(target),
            Convert.ToBase64String(ProtectedData.Protect(secret, null, DataProtectionScope.CurrentUser)));

    /// <summary>A file that cannot be unsealed (another user, another machine, damaged) is Unreadable.</summary>
    public (SecretStatus Status, byte[] Secret) Read(string target)
    {
        var text = AtomicFile.ReadAllTextOrNull(FileFor(target));
        if (text is null) return (SecretStatus.Absent, []);
        try
        {
            return (SecretStatus.Found,
                ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return (SecretStatus.Unreadable, []);
        }
    }

    public void Delete(string target)
    {
        var file = FileFor(target);
        if (File.Exists(file)) File.Delete(file);
    }
}
