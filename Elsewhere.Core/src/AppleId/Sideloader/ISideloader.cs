namespace Elsewhere.Core.AppleId.Sideloader;

/// <summary>
/// A signing helper program that signs in to Apple and signs the app itself. The service only hands it the
/// Apple ID, the codes the person types and the unpacked app.
/// </summary>
public interface ISideloader
{
    /// <summary>Whether the helper program is there to run.</summary>
    bool Available { get; }

    /// <summary>The Apple ID the helper is signed in to, trimmed and lower-cased; null when none.</summary>
    string? SignedInEmail { get; }

    /// <summary>Picks up the helper's saved session for this Apple ID; throws SideloaderException when there is none to use.</summary>
    Task ResumeAsync(string appleId, CancellationToken ct = default);

    /// <summary>Signs in with the password; the reply says whether a code was sent instead.</summary>
    Task<SideloaderLogin> LoginAsync(string appleId, string password, CancellationToken ct = default);

    /// <summary>Hands the helper the code for its open login.</summary>
    Task<SideloaderLogin> SubmitCodeAsync(string code, CancellationToken ct = default);

    /// <summary>Asks for a new code the way the last one was sent.</summary>
    Task ResendCodeAsync(CancellationToken ct = default);

    /// <summary>Signs the unpacked app for this iPhone; the reply names the folder it signed and the team.</summary>
    Task<SideloaderSigned> SignAsync(string appDir, string udid, string deviceName, CancellationToken ct = default);

    /// <summary>Drops the helper's login; with <paramref name="erase"/> its saved session goes too.</summary>
    void Reset(bool erase);
}

/// <summary>
/// A login or code reply: signed in, or a code is on its way (by text when <see cref="Sms"/>, to the number ending
/// <see cref="PhoneEnding"/>). <see cref="LastError"/> is set when Apple refused the code just submitted.
/// </summary>
public sealed record SideloaderLogin(bool SignedIn, bool Sms, string? PhoneEnding, string? LastError);

/// <summary>The signed app's folder and the team it was signed for, when the helper names one.</summary>
public sealed record SideloaderSigned(string AppDir, string? TeamId);
