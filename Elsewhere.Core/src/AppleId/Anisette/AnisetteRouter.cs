using System.Text.Json;

namespace Elsewhere.Core.AppleId.Anisette;

/// <summary>
/// Anisette from the sources in the settings file, one at a time: the current source answers until it
/// cannot be reached or sends data that is no use, then the next one does. This machine's own identity
/// (its device id and local user id) is kept in <c>identity.json</c> under the folder given, so Apple sees
/// the same machine whichever source answers.
/// </summary>
public sealed class AnisetteRouter(IReadOnlyList<Uri> sources, HttpClient http, string identityDir) : IAnisetteProvider
{
    private readonly object _gate = new();
    private int _current;

    /// <summary>The source now in use.</summary>
    public Uri Source { get { lock (_gate) return sources[_current]; } }

    /// <summary>How many sources there are to try.</summary>
    public int Count => sources.Count;

    /// <summary>Moves on to the next source, after the last back to the first.</summary>
    public void NextSource()
    {
        lock (_gate) _current = (_current + 1) % sources.Count;
    }

    /// <summary>Forgets this machine's identity (on sign-out); the next request makes a new one.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            var file = IdentityFile;
            if (File.Exists(file)) File.Delete(file);
        }
    }

    public async Task<IReadOnlyDictionary<string, string>> HeadersAsync(CancellationToken ct)
    {
        int start;
        lock (_gate) start = _current;
        Exception? last = null;
        AnisetteException? unusable = null;
        for (var i = 0; i < sources.Count; i++)
        {
            var index = (start + i) % sources.Count;
            var source = sources[index];
            Dictionary<string, string> headers;
            try
            {
                using var response = await http.GetAsync(source, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    last = new HttpRequestException($"{source} answered HTTP {(int)response.StatusCode}");
                    continue;
                }
                var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                headers = Parse(json, source);
            }
            catch (AnisetteException ex) { unusable = ex; continue; }
            catch (HttpRequestException ex) { last = ex; continue; }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested) { last = ex; continue; }

            // The machine's own identity replaces whatever the source sent for it.
            var (deviceId, localUser) = Identity();
            headers["X-Mme-Device-Id"] = deviceId;
            headers["X-Apple-I-MD-LU"] = localUser;
            headers["X-Apple-I-SRL-NO"] = "0";
            headers["X-Apple-I-Client-Time"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
            headers["X-Apple-I-TimeZone"] = "UTC";
            headers["X-Apple-Locale"] = "en_US";
            lock (_gate) _current = index;
            return headers;
        }
        throw unusable ?? (Exception)new AnisetteUnavailableException(last);
    }

    private static Dictionary<string, string> Parse(string json, Uri source)
    {
        Dictionary<string, string> headers;
        try
        {
            using var doc = JsonDocument.Parse(json);
            headers = doc.RootElement.EnumerateObject()
                .Where(p => p.Value.ValueKind == JsonValueKind.String)
                .ToDictionary(p => p.Name, p => p.Value.GetString()!, StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException) { throw new AnisetteException(source, "its answer is not JSON"); }
        catch (InvalidOperationException) { throw new AnisetteException(source, "its answer is not a JSON object"); }
        foreach (var needed in new[] { "X-Apple-I-MD", "X-Apple-I-MD-M" })
            if (!headers.ContainsKey(needed)) throw new AnisetteException(source, "its answer has no " + needed);
        return headers;
    }

    private string IdentityFile => Path.Combine(identityDir, "identity.json");

    private (string DeviceId, string LocalUser) Identity()
    {
        lock (_gate)
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(IdentityFile));
                return (doc.RootElement.GetProperty("deviceId").GetString()!, doc.RootElement.GetProperty("localUser").GetString()!);
            }
            catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException)
            {
                // Missing or unreadable: this machine gets a new identity.
                var deviceId = Guid.NewGuid().ToString().ToUpperInvariant();
                var localUser = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Guid.NewGuid().ToByteArray()));
                Directory.CreateDirectory(identityDir);
                Storage.AtomicFile.WriteAllText(IdentityFile, JsonSerializer.Serialize(new { deviceId, localUser }));
                return (deviceId, localUser);
            }
        }
    }
}
