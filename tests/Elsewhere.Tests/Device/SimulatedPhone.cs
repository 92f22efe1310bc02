using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Elsewhere.Core.Daemon;
using Elsewhere.Core.Install;

namespace Elsewhere.Tests.Device;

/// <summary>
/// One simulated iPhone (stubs/device/phone.py) in a temporary folder, with the real backend controller
/// and installer pointed at the device stand-ins over it.
/// </summary>
public sealed class SimulatedPhone : IDisposable
{
    /// <summary>python3's full path: the backend controller wants an executable that exists.</summary>
    public static string Python { get; } = (Environment.GetEnvironmentVariable("PATH") ?? "")
        .Split(Path.PathSeparator).Select(d => Path.Combine(d, OperatingSystem.IsWindows() ? "python.exe" : "python3"))
        .First(File.Exists);

    private static string Stub(string name) => Path.Combine(StubProcess.Root, "stubs", "device", name);

    private SimulatedPhone(string dir) => Dir = dir;

    /// <summary>The phone's folder.</summary>
    public string Dir { get; }

    public string Udid => State.GetProperty("udid").GetString()!;

    /// <summary>phone.json as it is now.</summary>
    public JsonElement State => JsonDocument.Parse(File.ReadAllBytes(Path.Combine(Dir, "phone.json"))).RootElement;

    /// <summary>
    /// A new phone; <paramref name="init"/> are phone.py's init options (--paired, --developer-mode,
    /// --ios V, --wait-for-trust, --disconnected, --udid U, --name N).
    /// </summary>
    public static SimulatedPhone Create(params string[] init)
    {
        var phone = new SimulatedPhone(Path.Combine(Path.GetTempPath(), "elsewhere-phone-" + Guid.NewGuid().ToString("N")));
        phone.Run(["init", .. init]);
        return phone;
    }

    /// <summary>Acts on the phone as a person would: "set connected=false", "trust", "developer-mode on".</summary>
    public void Run(params string[] command)
    {
        var psi = new ProcessStartInfo(Python) { RedirectStandardError = true, UseShellExecute = false };
        psi.ArgumentList.Add(Stub("phone.py"));
        psi.ArgumentList.Add(Dir);
        foreach (var c in command) psi.ArgumentList.Add(c);
        using var process = Process.Start(psi)!;
        var error = process.StandardError.ReadToEnd();
        if (!process.WaitForExit(60_000) || process.ExitCode != 0)
            throw new InvalidOperationException($"phone.py {string.Join(' ', command)}: {error}");
    }

    /// <summary>Where the backend and the tools are for this phone.</summary>
    public InstallerPaths Paths => new(
        Path.Combine(Dir, OperatingSystem.IsWindows() ? "idevice-tools.cmd" : "idevice-tools"),
        Python, [Stub("backend.py"), "--phone", Dir]);

    public PythonDaemonController Backend() => new(Python, Paths.BackendPrefixArgs);

    public PhoneInstaller Installer() => new(Paths, new ProcessToolRunner(), Path.Combine(Dir, "pc-temp"));

    /// <summary>A file in an installed app's container, e.g. "Documents/lockdown.plist".</summary>
    public string AppFile(string bundleId, string path) => Path.Combine(Dir, "apps", bundleId, "container", path);

    /// <summary>This PC's lockdown record for the phone, as the stand-in keeps it.</summary>
    public string PairRecord => Path.Combine(Dir, "pc", Udid + ".plist");

    /// <summary>A minimal .ipa: Payload/Elsewhere.app/Info.plist with the bundle id, version and build.</summary>
    public string WriteIpa(string bundleId, string version, string build)
    {
        var path = Path.Combine(Dir, "Elsewhere.ipa");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var entry = zip.CreateEntry("Payload/Elsewhere.app/Info.plist").Open();
        entry.Write(Encoding.UTF8.GetBytes(
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\"><dict>" +
            $"<key>CFBundleIdentifier</key><string>{bundleId}</string>" +
            $"<key>CFBundleShortVersionString</key><string>{version}</string>" +
            $"<key>CFBundleVersion</key><string>{build}</string></dict></plist>"));
        return path;
    }

    /// <summary>Waits for a condition the stand-ins bring about, with room for a loaded machine.</summary>
    public static async Task Until(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("timed out waiting for " + what);
            await Task.Delay(50);
        }
    }

    public void Dispose()
    {
        try { Directory.Delete(Dir, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
