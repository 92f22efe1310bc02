namespace Elsewhere.Core.Daemon;

/// <summary>A sideload app on the device, as the backend reports it.</summary>
public sealed record InstalledApp(string BundleId, string Version, string Build);
