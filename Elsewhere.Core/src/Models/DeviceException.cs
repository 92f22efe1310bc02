namespace Elsewhere.Core.Models;

/// <summary>
/// Stable error codes emitted by the backend envelope.
/// The wire strings must never be localized or reworded.
/// </summary>
public static class DeviceErrorCodes
{
    /// <summary>
    /// Any unrecognized or null code maps to Unknown, so a newer backend adding a code does not
    /// throw here.
    /// </summary>
    public static DeviceErrorCode Parse(string? wire) => wire switch
    {
        "no_device" => DeviceErrorCode.NoDevice,
        "not_paired" => DeviceErrorCode.NotPaired,
        "developer_mode_off" => DeviceErrorCode.DeveloperModeOff,
        "tunnel_needs_root" => DeviceErrorCode.TunnelNeedsRoot,
        "ddi_not_mounted" => DeviceErrorCode.DdiNotMounted,
        "mount_failed" => DeviceErrorCode.MountFailed,
        "set_failed" => DeviceErrorCode.SetFailed,
        "session_failed" => DeviceErrorCode.SessionFailed,
        "devicectl_failed" => DeviceErrorCode.DeviceCtlFailed,
        "bad_request" => DeviceErrorCode.BadRequest,
        "internal_error" => DeviceErrorCode.InternalError,
        "backend_exited" => DeviceErrorCode.BackendExited,
        "reveal_failed" => DeviceErrorCode.RevealFailed,
        _ => DeviceErrorCode.Unknown,
    };

    /// <summary>
    /// The inverse of Parse for every known code. Unknown maps to "unknown", which Parse maps back
    /// to Unknown, so a round trip is stable. A new code has to be added to both switches or it
    /// comes back as Unknown.
    /// </summary>
    public static string ToWire(this DeviceErrorCode code) => code switch
    {
        DeviceErrorCode.NoDevice => "no_device",
        DeviceErrorCode.NotPaired => "not_paired",
        DeviceErrorCode.DeveloperModeOff => "developer_mode_off",
        DeviceErrorCode.TunnelNeedsRoot => "tunnel_needs_root",
        DeviceErrorCode.DdiNotMounted => "ddi_not_mounted",
        DeviceErrorCode.MountFailed => "mount_failed",
        DeviceErrorCode.SetFailed => "set_failed",
        DeviceErrorCode.SessionFailed => "session_failed",
        DeviceErrorCode.DeviceCtlFailed => "devicectl_failed",
        DeviceErrorCode.BadRequest => "bad_request",
        DeviceErrorCode.InternalError => "internal_error",
        DeviceErrorCode.BackendExited => "backend_exited",
        DeviceErrorCode.RevealFailed => "reveal_failed",
        _ => "unknown",
    };
}

/// <summary>
/// A failure reported by the backend or synthesized when the backend cannot be
/// reached, exited unexpectedly, or produced unusable output.
/// </summary>
public sealed class DeviceException : Exception
{
    /// <summary>
    /// The message is the friendly text that is shown; raw backend output goes only into
    /// diagnostics, which may be null when nothing was captured.
    /// </summary>
    public DeviceException(DeviceErrorCode code, string message, string? diagnostics = null)
        : base(message)
    {
        Code = code;
        Diagnostics = diagnostics;
    }

    /// <summary>
    /// Set once at construction, so callers can branch on the code rather than matching message
    /// text.
    /// </summary>
    public DeviceErrorCode Code { get; }

    /// <summary>
    /// Traceback or stderr captured from the backend, when one was produced.
    /// Never shown in friendly UI copy; exposed so the UI can offer a copyable
    /// details disclosure.
    /// </summary>
    public string? Diagnostics { get; }
}
