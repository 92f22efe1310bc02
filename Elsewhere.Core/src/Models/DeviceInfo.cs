using System.Text.Json.Serialization;

namespace Elsewhere.Core.Models;

/// <summary>
/// One iPhone/iPad as reported by the backend.
/// </summary>
public sealed record DeviceInfo
{
    /// <summary>
    /// The JSON names below are the backend's wire format and must match it exactly.
    /// </summary>
    [JsonPropertyName("udid")]
    public string Udid { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("product_type")]
    public string? ProductType { get; init; }

    /// <summary>
    /// Null or empty until the phone is paired; DisplayLine and IsAtLeast174 both accept that.
    /// </summary>
    [JsonPropertyName("product_version")]
    public string? ProductVersion { get; init; }

    /// <summary>
    /// Defaults to false when the field is missing, which the wizard treats as needing trust.
    /// </summary>
    [JsonPropertyName("paired")]
    public bool Paired { get; init; }

    /// <summary>
    /// True when the backend reports that the device connection needs a tunnel.
    /// </summary>
    [JsonPropertyName("requires_tunnel")]
    public bool RequiresTunnel { get; init; }

    /// <summary>
    /// True when the backend reports that the tunnel can run without root privileges.
    /// </summary>
    [JsonPropertyName("supports_rootless_tunnel")]
    public bool SupportsRootlessTunnel { get; init; }

    /// <summary>
    /// Null means the backend could not read the flag, which the wizard shows as Unknown rather
    /// than Off.
    /// </summary>
    [JsonPropertyName("developer_mode")]
    public bool? DeveloperMode { get; init; }

    /// <summary>
    /// Null means the mount state was not reported, which is not the same as false.
    /// </summary>
    [JsonPropertyName("ddi_mounted")]
    public bool? DdiMounted { get; init; }

    /// <summary>
    /// Name, then version — the single line under the picker and next to
    /// "Phone connected". Falls back to the name alone when the version is not
    /// known yet, so the line never shows a dangling separator.
    /// </summary>
    [JsonIgnore]
    public string DisplayLine =>
        string.IsNullOrEmpty(ProductVersion) ? Name : $"{Name} · iOS {ProductVersion}";
}
