namespace Elsewhere.Core.AppleId.Anisette;

/// <summary>An anisette source answered, but with data that can't sign a request to Apple.</summary>
public sealed class AnisetteException(Uri source, string detail)
    : Exception($"The anisette source {source} can't be used: {detail}.")
{
    public string UserFacingMessage =>
        $"The sign-in helper service at {source.Host} isn't working right now ({detail}). Try again later; if it keeps happening, press Copy Details and send it to us.";
}

/// <summary>No anisette source could be reached.</summary>
public sealed class AnisetteUnavailableException(Exception? inner)
    : Exception("No anisette source could be reached.", inner)
{
    public string UserFacingMessage =>
        "Elsewhere couldn't reach the service it needs to sign in to Apple. Check your internet connection and try again.";
}
