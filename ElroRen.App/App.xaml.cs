/*
 * Runs the app as a single instance: a later launch forwards its arguments to the first one
 * through SingleInstance.Activated and shuts itself down. The primary instance builds the
 * services, the root view model, the main window and the tray, then shows the window, initializes
 * the root model and handles any deep link passed on the command line. Tray callbacks and payment
 * confirmations come back through this class. Quit sets ShouldReallyExit before hiding the window,
 * then disposes the tray, diagnostics, IPC and the instance lock, and shuts down.
 */
using System.Windows;
using ElroRen.App.Ipc;
using ElroRen.App.Services;
using ElroRen.App.Telemetry;
using ElroRen.App.ViewModels;
using ElroRen.Core.Api;
using ElroRen.Core.Security;

namespace ElroRen.App;

/// <summary>
/// Start: one instance (a later launch hands its arguments here and exits), the services, the main
/// window and the tray. Closing the window hides it; the tray's «Выход» ends the app.
/// </summary>
public partial class App : Application
{
    private SingleInstance? _instance;
    private AppServices? _services;
    private RootViewModel? _root;
    private TrayIconController? _tray;

    public static new App Current => (App)Application.Current;

    /// <summary>Set on exit through the tray: closing the window no longer means hiding it.</summary>
    public bool ShouldReallyExit { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The name "ElroRen" is what a later process uses to find this one and hand over only its
        // e.Args.
        _instance = new SingleInstance("ElroRen");
        if (!_instance.IsPrimaryInstance)
        {
            _instance.SignalFirstInstance(e.Args);
            Shutdown();
            return;
        }

        var store = new SecureStore();
        // auth is declared before the API client because the client needs a token getter and
        // AuthService needs the client; the lambda reads auth only when it is called, so any
        // request made before the next line is assigned carries a null token.
        AuthService? auth = null;
        var api = ElroRenApiClient.Create(new DeviceIdentity(store), () => auth?.Token);
        auth = new AuthService(store, api);
        var ipc = new IpcClient();
        // Starts the background connect-and-read loop; its events arrive off the UI thread.
        ipc.Start();
        var diagnostics = new DiagnosticsService(api, ipc);
        diagnostics.Start();
        _services = new AppServices
        {
            Auth = auth, Settings = new SettingsStore(), Toasts = new ToastCenter(), Ipc = ipc, Api = api,
            Diagnostics = diagnostics, Update = new UpdateService(api),
        };
        _root = new RootViewModel(_services);
        _root.Renew.PaymentConfirmed += OnPaymentConfirmed;
        MainWindow = new MainWindow { DataContext = _root };
        _tray = new TrayIconController(_root.Home, _services.Settings, ShowWindow, Quit, IsWindowOnScreen, ShowRenew);
        // The window work is moved onto the UI dispatcher; the deep-link task is started without
        // being awaited.
        _instance.Activated += args => Dispatcher.InvokeAsync(() =>
        {
            ShowWindow();
            _ = HandleDeepLinkAsync(args);
        });

        MainWindow.Show();
        // The window appears first, and the startup deep link is handled only after
        // InitializeAsync has finished.
        await _root.InitializeAsync();
        await HandleDeepLinkAsync(e.Args);
    }

    private Task HandleDeepLinkAsync(string[] args) =>
        args.FirstOrDefault(a => a.Contains("://")) is { } link ? _root!.HandleDeepLinkAsync(link) : Task.CompletedTask;

    public void OnWindowHiddenToTray() => _tray?.ShowHiddenHintOnce();

    /// <summary>
    /// A visible but minimized window counts as off screen, so payment notices go to the tray
    /// instead.
    /// </summary>
    private bool IsWindowOnScreen() => MainWindow.IsVisible && MainWindow.WindowState != WindowState.Minimized;

    /// <summary>Brings the window back (tray click, «Открыть», balloon, a second launch).</summary>
    private void ShowWindow()
    {
        MainWindow.Show();
        // Show alone does not restore a minimized window.
        if (MainWindow.WindowState == WindowState.Minimized) MainWindow.WindowState = WindowState.Normal;
        MainWindow.Activate();
        // The subscription refresh runs in the background without being awaited.
        _ = _root!.Home.RefreshSubscriptionIfStaleAsync();
    }

    private void ShowRenew()
    {
        ShowWindow();
        _root!.Home.OpenRenew();
    }

    private void OnPaymentConfirmed(string text)
    {
        if (IsWindowOnScreen()) _services!.Toasts.Show(new Toast(text, ToastKind.Success));
        else _tray?.NotifyIfHidden(text);
    }

    private async void Quit()
    {
        ShouldReallyExit = true;
        MainWindow.Hide();
        _tray?.Dispose();
        // Diagnostics was built on top of the IPC client, so it is disposed before it; Shutdown
        // runs only after both awaits.
        await _services!.Diagnostics.DisposeAsync();
        await _services.Ipc.DisposeAsync();
        _instance?.Dispose();
        Shutdown();
    }
}
