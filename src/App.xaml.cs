using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using H.NotifyIcon.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Windows.ApplicationModel.Activation;
using WinRT.Interop;
using TorraRen.Services;

namespace TorraRen;

/// <summary>
/// The application: one instance, the services every view reaches through these statics, the
/// activations (launch, links, "Add to TorraRen" on a .gguf), the tray and quitting. The statics
/// work before any window exists; ShowMainWindow and ShowToast do nothing until there is one.
/// </summary>
public partial class App : Application
{
    public static ModelManager Models { get; } = new();
    public static Database Db { get; } = new();
    public static AppSettings Settings { get; } = AppSettings.Load();
    public static ChatEngine Chat { get; } = new();
    public static RigBridgeService? Bridge { get; private set; }

    /// <summary>Null when no tray icon could be created; MainWindow's X then quits.</summary>
    public static TrayIconWithContextMenu? Tray { get; private set; }

    /// <summary>The main window's handle, for the file pickers.</summary>
    public static nint Hwnd { get; private set; }

    public static bool IsQuitting { get; private set; }

    private static MainWindow? _window;
    private static ModelFolderWatcher? _watcher;
    private static bool _backgroundNoticeShown;

    private const string DisplayName = "TorraRen";
    private static string IconPath => Path.Combine(AppContext.BaseDirectory, "Assets", "abliteration.ico");

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint hinst, string lpszName, uint uType, int cx, int cy, uint fuLoad);

    public App()
    {
        InitializeComponent();
    }

    [STAThread]
    private static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        // An unpackaged app registers for notification clicks before reading its activation.
        try
        {
            AppNotificationManager.Default.NotificationInvoked += (_, _) => ShowMainWindow();
            AppNotificationManager.Default.Register();
        }
        catch { /* toasts are optional */ }
        var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
        var main = AppInstance.FindOrRegisterForKey("main");
        if (!main.IsCurrent)
        {
            // A second launch hands its activation to the running instance and exits.
            Task.Run(() => main.RedirectActivationToAsync(activation).AsTask()).Wait();
            return;
        }
        // Raised off the UI thread for each redirected launch.
        main.Activated += (_, e) => OnUi(_ => HandleActivation(e));

        Application.Start(callback =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
    }

    protected override async void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        Db.Initialize();
        Models.Load();
        Models.ScanFolder();
        RegisterActivations();
        // Before the window: SettingsView reads the bridge's status once, when it is made.
        Bridge = new RigBridgeService();
        await Bridge.StartAsync();

        _window = new MainWindow();
        Hwnd = WindowNative.GetWindowHandle(_window);
        // A close that MainWindow let through (explicit quit, or no tray) ends the app.
        _window.Closed += (_, _) => { _window = null; QuitApp(); };
        Tray = CreateTray();

        _watcher = new ModelFolderWatcher(AppPaths.ModelsDir);
        _watcher.Changed += () => OnUi(w => { if (Models.ScanFolder()) w.OnModelsFolderChanged(); });

        HandleActivation(AppInstance.GetCurrent().GetActivatedEventArgs());
    }

    /// <summary>
    /// A link goes to ProtocolActivationHandler, a file to the Models page, and a plain launch
    /// opens the window unless it carries StartupService.TrayArgument.
    /// </summary>
    private static void HandleActivation(AppActivationArguments args)
    {
        switch (args.Data)
        {
            case IProtocolActivatedEventArgs protocol:
                ProtocolActivationHandler.Dispatch(protocol.Uri);
                break;
            case IFileActivatedEventArgs file when file.Files.Count > 0:
                ShowMainWindow();
                _window?.ImportModelFile(file.Files[0].Path);
                break;
            default:
                string commandLine = (args.Data as ILaunchActivatedEventArgs)?.Arguments ?? "";
                var request = LaunchArguments.Parse(commandLine);
                if (request.Uri is not null)
                {
                    ProtocolActivationHandler.Dispatch(request.Uri);
                    break;
                }
                if (!LaunchArguments.Split(commandLine).Contains(StartupService.TrayArgument) || Tray is null)
                    ShowMainWindow();
                if (request.ModelFile is not null)
                    _window?.ImportModelFile(request.ModelFile);
                break;
        }
    }

    /// <summary>
    /// "The registration step": this unpackaged exe registers its link schemes and the
    /// "Add to TorraRen" verb on .gguf files at every start, so a moved exe stays registered.
    /// </summary>
    private static void RegisterActivations()
    {
        try
        {
            string exe = Environment.ProcessPath ?? "";
            foreach (var scheme in ProtocolActivationHandler.Schemes)
                ActivationRegistrationManager.RegisterForProtocolActivation(scheme, IconPath, DisplayName, exe);
            ActivationRegistrationManager.RegisterForFileTypeActivation(
                new[] { ".gguf" }, IconPath, DisplayName, new[] { "Add to " + DisplayName }, exe);
        }
        catch { /* the app still runs; only the links and the verb are missing */ }
    }

    private static TrayIconWithContextMenu? CreateTray()
    {
        try
        {
            // Windows binds a tray icon's id to the exe's path, so the id comes from that path.
            var tray = new TrayIconWithContextMenu(TrayIcon.CreateUniqueGuidFromString(Environment.ProcessPath ?? DisplayName))
            {
                Icon = LoadImage(0, IconPath, 1, 16, 16, 0x10), // IMAGE_ICON, LR_LOADFROMFILE
                ToolTip = DisplayName,
                ContextMenu = new PopupMenu
                {
                    Items =
                    {
                        new PopupMenuItem("Open", (_, _) => ShowMainWindow()),
                        new PopupMenuItem("New chat", (_, _) => OnUi(w => { w.StartNewChat(); ShowMainWindow(); })),
                        new PopupMenuItem("Settings", (_, _) => OnUi(w => { w.OpenSettings(); ShowMainWindow(); })),
                        new PopupMenuSeparator(),
                        new PopupMenuItem("Quit", (_, _) => OnUi(_ => QuitApp())),
                    },
                },
            };
            tray.MessageWindow.MouseEventReceived += (_, e) =>
            {
                if (e.MouseEvent == MouseEvent.IconLeftDoubleClick) ShowMainWindow();
            };
            // The base Create runs here, on the UI thread, so a refused icon lands in the catch.
            ((TrayIcon)tray).Create();
            return tray;
        }
        catch
        {
            return null;
        }
    }

    private static void OnUi(Action<MainWindow> action)
    {
        var window = _window;
        window?.DispatcherQueue.TryEnqueue(() => action(window));
    }

    public static void ShowMainWindow() => OnUi(w =>
    {
        w.AppWindow.Show();
        if (w.AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        w.Activate();
    });

    /// <summary>A Windows app notification; safe from any thread.</summary>
    public static void ShowToast(string text) => OnUi(_ =>
    {
        try { AppNotificationManager.Default.Show(new AppNotificationBuilder().AddText(text).BuildNotification()); }
        catch { /* notifications turned off */ }
    });

    /// <summary>Once per run, the first time X hides the window to the tray.</summary>
    public static void ShowBackgroundNoticeOnce()
    {
        if (_backgroundNoticeShown) return;
        _backgroundNoticeShown = true;
        ShowToast(DisplayName + " is still running in the tray. Right-click its icon to quit.");
    }

    /// <summary>Tray removed, bridge stopped, model released, window closed, then exit.</summary>
    public static void QuitApp()
    {
        if (IsQuitting) return;
        IsQuitting = true;
        Tray?.Dispose();
        Tray = null;
        _watcher?.Dispose();
        try { Bridge?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5)); } catch { }
        Chat.Dispose();
        _window?.Close();
        try { AppNotificationManager.Default.Unregister(); } catch { }
        Current?.Exit();
    }
}
