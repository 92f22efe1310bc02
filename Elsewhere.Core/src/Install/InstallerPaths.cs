namespace Elsewhere.Core.Install;

/// <summary>
/// Where the client finds its bundled companion programs at run time: the libimobiledevice
/// diagnostic tools, and the program that installs (and removes) apps on an attached device.
/// </summary>
public sealed record InstallerPaths(
    string IdeviceTools,
    string BackendExecutable,
    IReadOnlyList<string> BackendPrefixArgs);
