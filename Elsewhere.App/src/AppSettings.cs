using System.Text.Json;

namespace Elsewhere.App;

/// <summary>
/// Where the bundled parts are, read from <c>elsewhere.settings.json</c> beside the program.
/// Relative paths are taken from the program's folder, so the shipped file names the bundle and a
/// developer's copy can name the stand-ins in stubs/ instead.
/// </summary>
internal sealed record AppSettings(
    string Backend,
    IReadOnlyList<string> BackendArguments,
    string DeviceTools,
    string BundledIpa,
    string? SigningHelper,
    IReadOnlyList<string> SigningHelperArguments,
    IReadOnlyList<Uri> AnisetteSources,
    string? AppleStandIn)
{
    public const string FileName = "elsewhere.settings.json";

    /// <summary>
    /// Reads the file in <paramref name="dir"/>. A missing key reads as empty; a missing or
    /// malformed file throws, because without it the program cannot find its parts.
    /// </summary>
    public static AppSettings Load(string dir)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, FileName)),
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var root = doc.RootElement;

        string? Str(string key) =>
            root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;
        string? PathOf(string key) => Str(key) is { } p ? Path.GetFullPath(Path.Combine(dir, p)) : null;
        IReadOnlyList<string> List(string key) =>
            root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array
                ? v.EnumerateArray().Select(e => e.GetString() ?? string.Empty).ToArray()
                : [];

        return new AppSettings(
            PathOf("backend") ?? string.Empty,
            List("backendArguments"),
            PathOf("deviceTools") ?? string.Empty,
            PathOf("bundledIpa") ?? string.Empty,
            PathOf("signingHelper"),
            List("signingHelperArguments"),
            List("anisetteSources").Select(u => new Uri(u)).ToArray(),
            Str("appleStandIn"));
    }
}
