using System.Text;

namespace Elsewhere.Core.AppleId.Secrets;

/// <summary>
/// The Apple ID password, kept in the secret store under one name per Apple ID (ignoring case), so renewals
/// can sign in again without asking.
/// </summary>
public sealed class AppleIdPasswordStore(ISecretStore store)
{
    public void Save(string appleId, string password) => store.Write(Target(appleId), Encoding.UTF8.GetBytes(password));

    /// <summary>The saved password; empty unless the status is Found.</summary>
    public (SecretStatus status, string password) Read(string appleId)
    {
        var (status, secret) = store.Read(Target(appleId));
        return status == SecretStatus.Found ? (status, Encoding.UTF8.GetString(secret)) : (status, string.Empty);
    }

    public void Delete(string appleId) => store.Delete(Target(appleId));

    private static string Target(string appleId) => "Elsewhere/AppleId/" + appleId.Trim().ToLowerInvariant();
}
