using System.Windows;
using Elsewhere.App.Bridge;
using Elsewhere.Core.Setup;
using Elsewhere.Core.Storage;
using Microsoft.Web.WebView2.Core;

namespace Elsewhere.App;

/// <summary>
/// The window: the page from the program's folder in WebView2, joined to the model through
/// <see cref="HostBridge"/>.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow(SetupModel model, Func<Task> requestQuit)
    {
        InitializeComponent();
        Bridge = new HostBridge(model, Post, requestQuit);
        // The model raises Changed for its own steps and for the signing and update services.
        model.Changed += Bridge.PushSnapshot;
        Loaded += async (_, _) => await ShowPageAsync();
        Closed += (_, _) => model.Changed -= Bridge.PushSnapshot;
    }

    public HostBridge Bridge { get; }

    /// <summary>Brings the window to the front, for a second launch of the program.</summary>
    public void BringForward()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
    }

    private async Task ShowPageAsync()
    {
        try
        {
            // WebView2 keeps its profile beside the program unless told otherwise, and the
            // program's folder is not writable once installed.
            await Web.EnsureCoreWebView2Async(
                await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppPaths.LocalDir, "WebView2")));
            Web.CoreWebView2.WebMessageReceived += OnWebMessage;
            Web.CoreWebView2.Navigate(new Uri(Path.Combine(AppContext.BaseDirectory, "page", "index.html")).AbsoluteUri);
        }
        catch (Exception ex)
        {
            // Without the WebView2 runtime there is nothing to show the page in.
            App.Log("could not show the page", ex);
            MessageBox.Show(this, "Elsewhere needs the Microsoft Edge WebView2 Runtime. " + ex.Message, "Elsewhere",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // The page sends each message as a JSON string.
        _ = Bridge.HandleMessageAsync(e.TryGetWebMessageAsString());
    }

    /// <summary>
    /// HostBridge posts from any thread; WebView2 takes messages only on the UI thread. Posts made
    /// while the page is not there yet, or after the window has gone, are dropped.
    /// </summary>
    private void Post(string json) =>
        Dispatcher.InvokeAsync(() =>
        {
            try { Web.CoreWebView2?.PostWebMessageAsString(json); }
            catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { }
        });
}
