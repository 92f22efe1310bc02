namespace Elsewhere.Core.Install;

public static class Plist
{
    public static IReadOnlyDictionary<string, object?> ReadDictionary(byte[] data) => throw new NotImplementedException();
}

public static class PlistWriter
{
    public static byte[] Write(IReadOnlyDictionary<string, object?> root) => throw new NotImplementedException();
}
