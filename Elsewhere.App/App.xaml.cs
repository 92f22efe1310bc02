using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using Elsewhere.App.Platform;
using Elsewhere.Core.AppleId;
using Elsewhere.Core.AppleId.Anisette;
using Elsewhere.Core.AppleId.Sideloader;
using Elsewhere.Core.AppleId.Signing;
using Elsewhere.Core.Daemon;
using Elsewhere.Core.Install;
using Elsewhere.Core.Setup;
using Elsewhere.Core.Storage;
using Elsewhere.Core.Update;

namespace Elsewhere.App;

/// <summary>
/// The program: one instance per user session, one window, and the composition root that builds
/// the core's classes from the settings file and joins them.
/// </summary>
public partial class App : Application
{
    private const string InstanceName = "Elsewhere.App";
    private static readonly object LogGate = new();

    private SetupModel? _model;
    private SideloaderClient? _helper;

    /// <summary>
    /// One timestamped line in the program's log under <see cref="AppPaths.LogDir"/>, with the
    /// error when there is one. Never throws: a log that cannot be written is skipped.
    /// </summary>
    public static void Log(string message, Exception? error)
    {
        try
        {
            lock (LogGate)
            {
                Directory.CreateDirectory(AppPaths.LogDir);
                File.AppendAllText(Path.Combine(AppPaths.LogDir, "elsewhere.log"),
                    $"{DateTimeOffset.Now:O}  {message}{(error is null ? string.Empty : ": " + error)}{Environment.NewLine}");
            }
        }
        catch { }
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A second launch only brings the running window forward.
        if (!SingleInstance.TryAcquire(InstanceName))
        {
            SingleInstance.SignalExisting(InstanceName);
            Shutdown();
            return;
        }
        AppPaths.EnsureCreated();
        // schtasks can take seconds; the window does not wait for it.
        _ = Task.Run(AppleSigningHost.RemoveLegacyRenewalTask);

        MainWindow window;
        UpdateService updates;
        try
        {
            (_model, updates) = Compose(AppSettings.Load(AppContext.BaseDirectory));
            window = new MainWindow(_model, () => Dispatcher.InvokeAsync(Shutdown).Task);
        }
        catch (Exception ex)
        {
            Log("could not start", ex);
            MessageBox.Show(ex.Message, "Elsewhere could not start", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        window.Bridge.InstallUpdateRequested += () => Dispatcher.InvokeAsync(() => RunInstaller(updates.InstallerPath));
        MainWindow = window;
        SingleInstance.ListenForActivation(InstanceName, window.BringForward);
        window.Show();

        try
        {
            InBackground("update check", updates.CheckAsync());
            window.Bridge.SetAppleSupport(await AppleDeviceSupport.CheckAsync());
            window.Bridge.PushSnapshot();
            await _model.StartAsync();
        }
        catch (Exception ex)
        {
            Log("start failed", ex);
        }
    }

    /// <summary>
    /// The composition root: the device backend and tools, the setup model with the bundled .ipa,
    /// Apple signing when this build has it, and the program's own updates.
    /// </summary>
    private (SetupModel, UpdateService) Compose(AppSettings s)
    {
        var daemon = new PythonDaemonController(s.Backend, s.BackendArguments);
        var installer = new PhoneInstaller(new InstallerPaths(s.DeviceTools, s.Backend, s.BackendArguments), new ProcessToolRunner());
        var model = new SetupModel(daemon, installer, s.BundledIpa, log: Log);

        // One client for Apple, the anisette sources and the update feed. With a stand-in named in
        // the settings, Apple's hosts are sent to it; every other host is left alone.
        var http = s.AppleStandIn is { } standIn
            ? new HttpClient(new AppleHostRedirect(new Uri(standIn)))
            : new HttpClient();

        if (AppleSigningHost.Enabled)
        {
            var helper = _helper = s.SigningHelper is { } path && File.Exists(path)
                ? new SideloaderClient(path, s.SigningHelperArguments, AppleSigningHost.SigningLog)
                : null;
            model.AttachSigning(new AppleSigningService(new AppleSigningDependencies(
                http,
                new AnisetteRouter(s.AnisetteSources, http, AppPaths.AnisetteDir),
                new ProtectedSecretStore(),
                new AppleAccountStore(),
                AppPaths.SigningDir,
                s.BundledIpa,
                new AppResigner(),
                model.InstallSignedAppAsync,
                () => DateTimeOffset.UtcNow,
                Environment.MachineName,
                Log: Log,
                SigningLog: AppleSigningHost.SigningLog,
                EnvironmentDetail: helper is null ? null : helper.EnvironmentAsync,
                Sideloader: helper)));
        }

        var updates = new UpdateService(http, UpdateKeys.FeedUrl,
            typeof(App).Assembly.GetName().Version ?? new Version(0, 0), UpdateKeys.PublicKeySpki,
            Path.Combine(AppPaths.LocalDir, "Updates"));
        model.AttachUpdates(updates);
        updates.CleanUpOld();
        return (model, updates);
    }

    /// <summary>Starts the downloaded installer and leaves, so it can replace this build.</summary>
    private void RunInstaller(string? installer)
    {
        if (installer is null || !File.Exists(installer)) return;
        try
        {
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log("could not start the installer", ex);
            return;
        }
        Shutdown();
    }

    /// <summary>Logs the failure of work that nobody awaits.</summary>
    private static void InBackground(string what, Task task) =>
        task.ContinueWith(t => Log(what + " failed", t.Exception!.GetBaseException()),
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);

    /// <summary>Stops the backend and the signing helper and gives up the single-instance claim.</summary>
    protected override void OnExit(ExitEventArgs e)
    {
        if (_model is { } model)
        {
            // The core awaits without the UI thread, so waiting here cannot deadlock; the bound
            // keeps a stuck backend from holding the exit.
            try { model.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5)); }
            catch (Exception ex) { Log("shutdown failed", ex); }
        }
        _helper?.Dispose();
        SingleInstance.Release();
        base.OnExit(e);
    }
}
