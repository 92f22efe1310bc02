using Elsewhere.Core.Models;

namespace Elsewhere.Core.Daemon;

/// <summary>The device backend as the setup model drives it.</summary>
public interface IDaemonController
{
    /// <summary>Raised for what the backend reports on its own: ready, device changes, exits, log lines.</summary>
    event Action<DaemonEvent>? Event;

    Task StartAsync(CancellationToken ct = default);

    Task<DeviceInfo?> StatusAsync(CancellationToken ct = default);

    Task RevealDeveloperModeAsync(CancellationToken ct = default);

    Task PairAsync(CancellationToken ct = default);

    Task<InstalledApp?> AppInfoAsync(string baseBundleId, CancellationToken ct = default);

    Task ShutdownAsync(CancellationToken ct = default);
}
