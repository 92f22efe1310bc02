using System.Text.Json;
using Elsewhere.Core.Models;

namespace Elsewhere.Core.Daemon;

/// <summary>Events from the daemon, parsed from its stdout lines.</summary>
public abstract record DaemonEvent
{
    public sealed record Ready(int Pid) : DaemonEvent;

    public sealed record Device(DeviceInfo Info) : DaemonEvent;

    /// <summary>The backend has exited, with its exit code and the tail of its stderr.</summary>
    public sealed record BackendExited(int? ExitCode, string StderrTail) : DaemonEvent;

    /// <summary>One line from the daemon's stderr.</summary>
    public sealed record Log(string Line) : DaemonEvent;
}

/// <summary>One line read off the daemon's stdout, parsed.</summary>
public abstract record DaemonMessage
{
    /// <summary>The answer to a request, matched to the request by <paramref name="Id"/>.</summary>
    public sealed record Response(
        long? Id,
        bool Ok,
        JsonElement Result,
        DeviceErrorCode ErrorCode,
        string? ErrorMessage) : DaemonMessage;

    public sealed record Event(DaemonEvent Value) : DaemonMessage;

    /// <summary>A line the protocol does not recognise, with the reason.</summary>
    public sealed record Unrecognised(string Line, string Reason) : DaemonMessage;
}

/// <summary>
/// The line-level wire format between the daemon and this core: one JSON object per
/// line, in each direction.
///
/// <para>Keys are snake_case on the wire, so this codec matches property names exactly
/// and case-sensitively.</para>
/// </summary>
public static class DaemonWireFormat
{
    /// <summary>
    /// Case-sensitive matching keeps snake_case keys distinct from differently cased names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = false
    };

    /// <summary>Serialises one request line — <c>{ "id", "cmd", …args }</c>.</summary>
    public static string Request(
        long id, string command, IReadOnlyDictionary<string, object?>? args = null)
    {
        var body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["id"] = id,
            ["cmd"] = command
        };
        if (args is not null)
        {
            foreach (var (key, value) in args)
            {
                // Arguments are written after id and cmd, so an argument named "id" or "cmd"
                // replaces them.
                body[key] = value;
            }
        }
        return JsonSerializer.Serialize(body, Options);
    }

    /// <summary>
    /// Parses one stdout line. A line that is not JSON at all, or is JSON the protocol
    /// does not recognise, becomes <see cref="DaemonMessage.Unrecognised"/>.
    /// </summary>
    public static DaemonMessage Parse(string line)
    {
        // Whitespace is trimmed before the byte order mark, so a mark preceded by spaces is still
        // removed.
        line = line.Trim().TrimStart('\uFEFF');
        if (line.Length == 0)
        {
            return new DaemonMessage.Unrecognised(line, "empty");
        }
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(line);
        }
        catch (JsonException error)
        {
            // Only JsonException is turned into a result; malformed JSON never escapes as an
            // exception.
            return new DaemonMessage.Unrecognised(line, error.Message);
        }
        // The document is disposed when this block exits, so any element kept past it must be
        // cloned first.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new DaemonMessage.Unrecognised(line, "not an object");
            }

            // An "event" key wins over "ok", so a line carrying both is read as an event.
            if (root.TryGetProperty("event", out var eventElement))
            {
                // GetString throws if event is a number, object or other non-string value, and
                // that exception is not caught here.
                return ParseEvent(line, eventElement.GetString(), root);
            }

            if (root.TryGetProperty("ok", out var okElement))
            {
                // A missing or non-numeric id gives a null Id rather than an unrecognised line;
                // GetInt64 still throws for a number with a fraction or outside the long range.
                var id = root.TryGetProperty("id", out var idElement)
                         && idElement.ValueKind == JsonValueKind.Number
                    ? idElement.GetInt64()
                    : (long?)null;

                // Only a JSON true counts as success; false, null, a string or any other value is
                // read as an error response.
                if (okElement.ValueKind == JsonValueKind.True)
                {
                    // Clone detaches the result from the document, which is disposed on return; a
                    // missing result stays a default element whose ValueKind is Undefined.
                    var result = root.TryGetProperty("result", out var resultElement)
                        ? resultElement.Clone()
                        : default;
                    return new DaemonMessage.Response(
                        id, true, result, DeviceErrorCode.Unknown, null);
                }

                // Error fields are optional: with no error object, or one lacking code or message,
                // the response reports Unknown and a null message.
                var code = DeviceErrorCode.Unknown;
                string? message = null;
                if (root.TryGetProperty("error", out var errorElement)
                    && errorElement.ValueKind == JsonValueKind.Object)
                {
                    if (errorElement.TryGetProperty("code", out var codeElement))
                    {
                        // GetString throws if code is present but neither a string nor null.
                        code = DeviceErrorCodes.Parse(codeElement.GetString());
                    }
                    if (errorElement.TryGetProperty("message", out var messageElement))
                    {
                        message = messageElement.GetString();
                    }
                }
                return new DaemonMessage.Response(id, false, default, code, message);
            }

            return new DaemonMessage.Unrecognised(line, "neither an event nor a response");
        }
    }

    private static DaemonMessage ParseEvent(string line, string? name, JsonElement root)
    {
        switch (name)
        {
            case "ready":
                // A missing or non-numeric pid is reported as 0.
                return new DaemonMessage.Event(new DaemonEvent.Ready(
                    root.TryGetProperty("pid", out var pidElement)
                    && pidElement.ValueKind == JsonValueKind.Number
                        ? pidElement.GetInt32()
                        : 0));

            case "device":
                // A missing or non-object device still yields a Device event, with a null Info
                // despite the non-nullable type.
                return new DaemonMessage.Event(new DaemonEvent.Device(
                    root.TryGetProperty("device", out var deviceElement)
                    && deviceElement.ValueKind == JsonValueKind.Object
                        ? ParseDevice(deviceElement)
                        : null!));

            case "spoof":
                return new DaemonMessage.Unrecognised(line, "spoof events are not used");

            default:
                return new DaemonMessage.Unrecognised(line, $"unknown event '{name}'");
        }
    }

    /// <summary>The <c>device</c> object.</summary>
    public static DeviceInfo ParseDevice(JsonElement device) => new()
    {
        Udid = GetString(device, "udid") ?? string.Empty,
        Name = GetString(device, "name") ?? "iPhone",
        ProductType = GetString(device, "product_type"),
        ProductVersion = GetString(device, "product_version"),
        Paired = GetBool(device, "paired") ?? false,
        RequiresTunnel = GetBool(device, "requires_tunnel") ?? false,
        SupportsRootlessTunnel = GetBool(device, "supports_rootless_tunnel") ?? false,
        DeveloperMode = GetBool(device, "developer_mode"),
        DdiMounted = GetBool(device, "ddi_mounted")
    };

    /// <summary>The <c>status</c> result — <c>{ running, device }</c>.</summary>
    public static DeviceInfo? ParseStatus(JsonElement result)
    {
        if (result.ValueKind != JsonValueKind.Object
            || !result.TryGetProperty("device", out var device)
            || device.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        return ParseDevice(device);
    }

    /// <summary>An app info result — <c>{ installed, bundle_id, version, build }</c>.</summary>
    public static InstalledApp? ParseAppInfo(JsonElement result)
    {
        // An app counts only when installed is JSON true and bundle_id is a string; otherwise
        // there is no app.
        if (result.ValueKind != JsonValueKind.Object
            || GetBool(result, "installed") != true
            || GetString(result, "bundle_id") is not { } bundleId)
        {
            return null;
        }
        return new InstalledApp(bundleId, GetString(result, "version"), GetString(result, "build"));
    }

    private static string? GetString(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Only JSON true and false map to a value; a present key of any other kind reads the same as a
    /// missing one.
    /// </summary>
    private static bool? GetBool(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null
            }
            : null;
}
