using Microsoft.UI.Xaml;
using TorraRen.Services;

namespace TorraRen;

public partial class App : Application
{
    public static ModelManager Models { get; } = new();
    public static Database Db { get; } = new();
    public static AppSettings Settings { get; } = AppSettings.Load();
    public static ChatEngine Chat { get; } = new();
    public static RigBridgeService? Bridge { get; private set; }
    public static object? Tray { get; private set; }
    public static nint Hwnd { get; private set; }
    public static bool IsQuitting { get; private set; }

    public App() { InitializeComponent(); }

    public static void QuitApp() { }
    public static void ShowBackgroundNoticeOnce() { }
    public static void ShowMainWindow() { }
    public static void ShowToast(string text) { }

    [STAThread]
    private static void Main(string[] args) { }
}
