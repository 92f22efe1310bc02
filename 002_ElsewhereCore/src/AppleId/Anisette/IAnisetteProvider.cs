namespace Elsewhere.Core.AppleId.Anisette;

public interface IAnisetteProvider
{
}

public sealed class AnisetteRouter : IAnisetteProvider
{
    public AnisetteSource Source => throw new NotImplementedException();

    public void Reset() => throw new NotImplementedException();
}

public enum AnisetteSource { Local }

public sealed class AnisetteException : Exception
{
    public string UserFacingMessage => throw new NotImplementedException();
}

public sealed class AnisetteUnavailableException : Exception
{
    public string UserFacingMessage => throw new NotImplementedException();
}
