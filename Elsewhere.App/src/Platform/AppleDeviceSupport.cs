using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Elsewhere.App.Platform;

/// <summary>
/// Whether this PC can talk to an Apple device over USB. Apple's device drivers are not
/// redistributable, so Elsewhere needs Apple Devices from the Microsoft Store or iTunes installed.
/// </summary>
public static class AppleDeviceSupport
{
    public const int UsbmuxPort = 27015;
    private const string LegacyServiceName = "Apple Mobile Device Service";

    public const string StoreListing = "https://apps.microsoft.com/detail/9np83lwlpz9k";

    public const string OpenAppleAppAction = "open-apple-devices";
    private const string PackageRepository =
        @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
    private static readonly (string Prefix, string AppId)[] AppleApps =
    {
        ("AppleInc.AppleDevices_", "App"),
        ("AppleInc.iTunes_", "iTunes"),
    };

    private static readonly string[] ApplePackagePrefixes =
    {
        "AppleInc.AppleDevices_",
        "AppleInc.iTunes_",
    };

    public enum Availability
    {
        /// <summary>usbmuxd answers on the loopback port — Apple device support is installed and running.</summary>
        Running,
        /// <summary>installed, but nothing is answering yet</summary>
        InstalledNotRunning,
        NotInstalled,
    }

    public sealed record Status(
        Availability Availability,
        string Headline,
        string Detail,
        string? ActionLabel,
        string? ActionUrl)
    {
        public bool CanTalkToPhone => Availability == Availability.Running;
    }

    public static async Task<Status> CheckAsync(CancellationToken ct = default)
    {
        // The port probe comes first because only a live usbmuxd listener means Running. The
        // package and service checks below only choose which install or start hint to show.
        if (await PortAnswersAsync(ct).ConfigureAwait(false))
            return new Status(Availability.Running, "Apple device support is running",
                $"Listening on 127.0.0.1:{UsbmuxPort}.", null, null);

        bool packageFound = HasApplePackage();
        bool legacyFound = TryGetLegacyService(out var serviceStatus);
        // A stopped legacy service takes precedence over a found package, so iTunes installs get
        // the Services hint rather than the open-app hint.
        if (legacyFound && serviceStatus != ServiceControllerStatus.Running)
        {
            return new Status(Availability.InstalledNotRunning, "Apple Mobile Device Service is stopped",
                "iTunes installed the service but it is not running. Starting it needs " +
                "administrator rights: open Services, find Apple Mobile Device Service and start it.",
                "Open Services", "services.msc");
        }
        if (packageFound || legacyFound)
        {
            return new Status(Availability.InstalledNotRunning, "Apple Devices isn’t running",
                "Elsewhere talks to your iPhone through Apple Devices. Open it once — you can " +
                "close its window afterwards — then plug your iPhone in.",
                "Open Apple Devices", OpenAppleAppAction);
        }
        return new Status(Availability.NotInstalled, "Apple device support is missing",
            "Windows cannot talk to an iPhone on its own. Install Apple Devices from the " +
            "Microsoft Store (or iTunes from apple.com), open it once, then plug the phone in. " +
            "Elsewhere cannot bundle Apple's drivers — they are not redistributable.",
            "Get Apple Devices", StoreListing);
    }

    /// <summary>
    /// Opens the installed Apple Devices/iTunes packaged app. Its window is deliberately
    /// user-visible on this first-run path.
    /// </summary>
    public static bool OpenAppleApp()
    {
        try
        {
            using var packages = Registry.CurrentUser.OpenSubKey(PackageRepository);
            string[] names = packages?.GetSubKeyNames() ?? Array.Empty<string>();
            // Apple Devices is tried before iTunes, and the first match launches and returns.
            foreach (var (prefix, appId) in AppleApps)
            {
                // Only full package names containing "__" are parsed. The last name in
                // case-insensitive order wins, so one app is launched even when several installs
                // share a prefix.
                string? packageName = names
                    .Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && n.Contains("__"))
                    .OrderByDescending(n => n, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
                if (packageName is null) continue;
                string identityName = packageName[..packageName.IndexOf('_')];
                string packageFamilyName = $"{identityName}_{packageName[(packageName.LastIndexOf("__", StringComparison.Ordinal) + 2)..]}";
                // "shell:AppsFolder\Family!AppId" lets Explorer start a packaged app that has no
                // plain executable path.
                Process.Start(new ProcessStartInfo("explorer.exe",
                    $@"shell:AppsFolder\{packageFamilyName}!{appId}") { UseShellExecute = false });
                return true;
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException or System.Security.SecurityException
            or UnauthorizedAccessException)
        {
            // fall back to the status page's URL/docs action
        }
        // False means nothing was launched, so the caller has to offer the status action instead.
        return false;
    }

    private static async Task<bool> PortAnswersAsync(CancellationToken ct)
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 600 ms cap keeps a silent port from stalling the check. Because the source is
            // linked, cancelling the caller's token also ends the connect.
            timeout.CancelAfter(TimeSpan.FromMilliseconds(600));
            // A refused connection, a timeout and a cancellation all land in the catch and report
            // false.
            await client.ConnectAsync("127.0.0.1", UsbmuxPort, timeout.Token).ConfigureAwait(false);
            return client.Connected;
        }
        catch { return false; }
    }

    private static bool TryGetLegacyService(out ServiceControllerStatus? status)
    {
        status = null;
        try
        {
            // The service is looked up by display name. Reading Status for a service that isn't
            // there throws, which maps to false with a null status.
            using var service = new System.ServiceProcess.ServiceController(LegacyServiceName);
            status = service.Status;
            return true;
        }
        catch { return false; }
    }

    private static bool HasApplePackage()
    {
        try
        {
            // A running Apple device process counts as installed even without a package entry.
            if (Process.GetProcessesByName("AppleMobileDeviceProcess").Length > 0) return true;
            if (Process.GetProcessesByName("AppleMobileDeviceService").Length > 0) return true;
        }
        catch
        {
            // Process enumeration is flaky in edge cases; fall through to registry.
        }

        // Packaged Apple Devices/iTunes installs show up in the per-user package repository.
        try
        {
            using var packages = Registry.CurrentUser.OpenSubKey(PackageRepository);
            if (packages != null &&
                packages.GetSubKeyNames().Any(name => ApplePackagePrefixes.Any(prefix =>
                    name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))))
            {
                return true;
            }
        }
        catch
        {
            // Ignore and try filesystem fallback.
        }

        try
        {
            // This is the last fallback: the Mobile Device Support folder under Common Files.
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                "Apple", "Mobile Device Support");
            return Directory.Exists(root);
        }
        catch { return false; }
    }
}
