namespace Elsewhere.Core.Models;

/// <summary>The backend's error codes; <see cref="DeviceErrorCodes"/> maps them to and from the wire.</summary>
public enum DeviceErrorCode
{
    Unknown,
    NoDevice,
    NotPaired,
    DeveloperModeOff,
    TunnelNeedsRoot,
    DdiNotMounted,
    MountFailed,
    SetFailed,
    SessionFailed,
    DeviceCtlFailed,
    BadRequest,
    InternalError,
    BackendExited,
    RevealFailed,
}
