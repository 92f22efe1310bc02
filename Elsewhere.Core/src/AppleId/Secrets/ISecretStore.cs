namespace Elsewhere.Core.AppleId.Secrets;

/// <summary>
/// Keeps small secrets (the Apple ID password, signing keys) under a name, protected for this
/// Windows user. The program hands in its own store.
/// </summary>
public interface ISecretStore
{
    void Write(string target, byte[] secret);

    /// <summary>The secret under <paramref name="target"/>; empty unless the status is Found.</summary>
    (SecretStatus Status, byte[] Secret) Read(string target);

    /// <summary>Removes the secret; nothing happens when there is none.</summary>
    void Delete(string target);
}

public enum SecretStatus { Found, Absent, Unreadable }
