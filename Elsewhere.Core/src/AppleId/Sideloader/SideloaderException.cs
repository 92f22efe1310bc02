namespace Elsewhere.Core.AppleId.Sideloader;

/// <summary>
/// A refusal from the signing helper, with the helper's kind of failure (<c>session_expired</c>, <c>no_session</c>,
/// <c>bad_credentials</c>, …) when it names one.
/// </summary>
public sealed class SideloaderException(string message, string? kind = null) : Exception(message)
{
    public string? Kind { get; } = kind;

    /// <summary>
    /// What to tell the person: the kinds that ask them to act get a fixed sentence saying what to do; any other
    /// failure shows the helper's own message.
    /// </summary>
    public string CustomerMessage => Kind switch
    {
        "bad_credentials" => "Apple didn't accept that Apple ID or password. Check them and try again.",
        "no_session" or "session_expired" => "Apple ended the sign-in session. Sign in to your Apple ID again.",
        "helper_exited" => "Elsewhere's signing helper stopped. Try again; if it keeps happening, reinstall Elsewhere.",
        _ => Message,
    };
}
