/*
 * Hosts the app's main window: it sizes and centres the window on launch, draws a custom title bar
 * with a DPI-scaled drag strip and theme-matched caption buttons, and switches between the chat,
 * models, settings, appearance and hardware pages by toggling visibility so that each Show method
 * leaves exactly one page visible. The constructor wires drawer and page events to these Show
 * methods and to the chat actions. `_modelsReturnToSettings` records whether the Models page was
 * opened from Settings, so its back button returns there. At startup the window shows the Models
 * page when no models exist; otherwise it opens the first stored chat or a new draft, and keeps
 * that navigation as a task that a file import waits on. In-window overlays host a model picker
 * and an attach sheet, and closing the window hides it to the tray when a tray exists.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;
using System.Runtime.InteropServices;
using TorraRen.Controls;
using TorraRen.Models;

namespace TorraRen;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Set on the first Activated event so the taskbar icon is loaded and sent to the window only
    /// once, however often the window is reactivated.
    /// </summary>
    private bool _iconSet;
    /// <summary>
    /// True only when the Models page was reached from Settings. The drawer, NewChat and
    /// ImportModelFile clear it, so their Back goes to the chat.
    /// </summary>
    private bool _modelsReturnToSettings;
    /// <summary>
    /// Set synchronously before any await, so a second Loaded event cannot start a second hardware
    /// intro.
    /// </summary>
    private bool _hwIntroChecked;
    /// <summary>
    /// In device-independent units; UpdateDragRectangles scales it by DPI, and SetTaskbarIcon also
    /// uses it as the big icon's pixel size.
    /// </summary>
    private const int TitleBarHeight = 32;
    /// <summary>
    /// Launch size in device-independent units, converted to physical pixels in SizeAndCenter.
    /// </summary>
    private const int LaunchWidth = 1280, LaunchHeight = 800;

    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint hinst, string lpszName, uint uType, int cx, int cy, uint fuLoad);
    [DllImport("user32.dll")] private static extern nint SendMessage(nint hWnd, uint msg, nint wParam, nint lParam);
    /// <summary>
    /// Standard Win32 values: the set-icon message, the icon image type, and the flag that loads
    /// the image from a file path.
    /// </summary>
    private const uint WM_SETICON = 0x80, IMAGE_ICON = 1, LR_LOADFROMFILE = 0x10;
    private const int ICON_SMALL = 0, ICON_BIG = 1;

    // Fluent model picker: list of downloaded models above the pills row
    private void ShowModelPicker()
    {
        // Rows and pills are rebuilt from scratch each time the picker opens, so it reflects the
        // current model list.
        ModelPickerList.Children.Clear();
        ModelPickerList.RowDefinitions.Clear();
        var models = App.Models.Models;
        if (models.Count == 0)
        {
            var none = new TextBlock { Text = "No models installed", Style = (Style)Application.Current.Resources["AblOnCardText"],
                Margin = new Thickness(0, 4, 0, 4) };
            ModelPickerList.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The empty-state text spans two columns.
            Grid.SetColumnSpan(none, 2);
            ModelPickerList.Children.Add(none);
        }
        else
        {
            // Capping at four rows means fewer than four models give a single column with one row
            // per model.
            int perCol = Math.Min(models.Count, 4);
            for (int r = 0; r < perCol; r++)
                ModelPickerList.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Compared against each model's Id to give the active model the selected pill style.
            string? current = ChatPage.CurrentModelId;
            for (int i = 0; i < models.Count; i++)
            {
                var m = models[i];
                var pill = new Button
                {
                    Style = (Style)Application.Current.Resources[m.Id == current ? "AblModelPillSelected" : "AblModelPill"],
                    Tag = m.Id, Content = m.DisplayName, UseLayoutRounding = true
                };
                pill.Click += ModelPickerRow_Click;
                // Pills fill column 0 top to bottom, up to four rows, then the next column from row
                // 0. For example, with 6 models perCol is 4, so models 4 and 5 land in column 1,
                // rows 0 and 1; a ninth model starts column 2.
                if (i / perCol >= ModelPickerList.ColumnDefinitions.Count)
                    ModelPickerList.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(pill, i / perCol);
                Grid.SetRow(pill, i % perCol);
                ModelPickerList.Children.Add(pill);
            }
        }
        // Shifts the card right by the open pane's width so it is not covered by the drawer; the
        // bottom margin keeps it above the pills row.
        ModelPickerCard.Margin = new Thickness(Split.IsPaneOpen ? Split.OpenPaneLength : 0, 24, 0, 49);
        ModelPickerOverlay.Visibility = Visibility.Visible;
    }

    private void ModelPickerRow_Click(object sender, RoutedEventArgs e)
    {
        // The pill's Tag carries the model id. The overlay closes whether or not a model was
        // applied.
        if (sender is Button b && b.Tag is string id) ChatPage.ApplyPickedModel(id);
        ModelPickerOverlay.Visibility = Visibility.Collapsed;
    }

    private void ModelPickerBackdrop_Tapped(object sender, TappedRoutedEventArgs e)
    {
        ModelPickerOverlay.Visibility = Visibility.Collapsed;
    }

    // MARK: attach / model dialogs (fluent, inside the window only)

    private void ShowAttachSheet() => AttachOverlay.Visibility = Visibility.Visible;

    private void AttachBackdrop_Tapped(object sender, TappedRoutedEventArgs e)
    {
        AttachOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Marking the tap handled stops it routing to parent elements, so a tap on the card itself is
    /// not treated as a tap outside it.
    /// </summary>
    private void AttachCard_Tapped(object sender, TappedRoutedEventArgs e) => e.Handled = true;

    private void AttachFiles_Click(object sender, RoutedEventArgs e) => PickAfterSheet(documents: true);
    private void AttachImage_Click(object sender, RoutedEventArgs e) => PickAfterSheet(documents: false);

    private void PickAfterSheet(bool documents)
    {
        AttachOverlay.Visibility = Visibility.Collapsed;
        // The sheet is collapsed first and the picker runs on a later dispatcher pass. Any
        // exception from the picker is caught inside the queued lambda so it does not escape the
        // async callback.
        DispatcherQueue.TryEnqueue(async () =>
        {
            try { if (documents) await ChatPage.PickDocuments(); else await ChatPage.PickImages(); }
            catch (Exception) { }
        });
    }

    private void ModelPickerCard_Tapped(object sender, TappedRoutedEventArgs e) => e.Handled = true;

    /// <summary>
    /// Starts completed, so ImportModelFile's await returns at once unless startup began opening a
    /// chat.
    /// </summary>
    private System.Threading.Tasks.Task _startupNavigation = System.Threading.Tasks.Task.CompletedTask;

    public MainWindow()
    {
        // Sizing, icons, title bar and theme are set before events are wired.
        // UpdateCaptionButtonColors then runs with the theme already applied.
        InitializeComponent();
        SizeAndCenter();
        SetTitleIcon();
        SetUpTitleBar();
        ApplyThemeFromSettings();
        AppWindow.Closing += OnAppWindowClosing;

        if (Content is FrameworkElement root)
        {
            // Caption buttons belong to the AppWindow title bar and are not styled by XAML, so
            // their colours are reapplied whenever the resolved theme changes.
            root.ActualThemeChanged += (s, _) =>
                UpdateCaptionButtonColors(((FrameworkElement)s).ActualTheme);
            UpdateCaptionButtonColors(root.ActualTheme);
        }

        Drawer.NewChatRequested += () => NewChat();
        Drawer.ChatSelected += OpenChat;
        Drawer.DeleteRequested += DeleteChat;
        // Opened from the drawer, the Models page's Back returns to the chat rather than to
        // Settings.
        Drawer.ModelsRequested += () => { _modelsReturnToSettings = false; ShowModels(); Split.IsPaneOpen = false; };
        Drawer.SettingsRequested += () => { ShowSettings(); Split.IsPaneOpen = false; };
        Drawer.CloseRequested += () => Split.IsPaneOpen = false;
        ChatPage.ModelPickerRequested += ShowModelPicker;
        ChatPage.AttachRequested += ShowAttachSheet;
        Drawer.Refresh();

        ChatPage.BurgerRequested += () => Split.IsPaneOpen = !Split.IsPaneOpen;
        ChatPage.NewChatRequested += () => NewChat();
        // Refreshing the drawer when a draft becomes a stored chat makes the new chat appear in
        // the list.
        ChatPage.ChatMaterialised += Drawer.Refresh;
        ChatPage.ChatChanged += () => Drawer.Refresh();
        ModelsPage.BackRequested += () =>
        {
            if (_modelsReturnToSettings) ShowSettings();
            else ShowChat();
        };
        ModelsPage.ModelsChanged += () => ChatPage.RefreshModelHeader();
        SettingsPage.CloseRequested += ShowChat;
        SettingsPage.AppearanceRequested += ShowAppearance;
        SettingsPage.ModelsRequested += () =>
        {
            _modelsReturnToSettings = true;
            ShowModels();
        };
        SettingsPage.HardwareRequested += ShowHardware;
        AppearancePage.BackRequested += ShowSettings;
        AppearancePage.ThemeChanged += ApplyTheme;
        HardwarePage.BackRequested += ShowSettings;

        // keyboard: Ctrl+, opens Settings, Ctrl+Q quits
        if (Content is UIElement uiRoot)
        {
            // 188 is the OEM comma key, which VirtualKey has no named member for
            var acSettings = new KeyboardAccelerator { Key = (VirtualKey)188, Modifiers = VirtualKeyModifiers.Control };
            acSettings.Invoked += (_, e) => { e.Handled = true; OpenSettings(); };
            var acQuit = new KeyboardAccelerator { Key = VirtualKey.Q, Modifiers = VirtualKeyModifiers.Control };
            acQuit.Invoked += (_, e) => { e.Handled = true; App.QuitApp(); };
            uiRoot.KeyboardAccelerators.Add(acSettings);
            uiRoot.KeyboardAccelerators.Add(acQuit);
            // Hidden placement keeps the shortcuts out of tooltips while they still work.
            uiRoot.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        }

        // With no models installed, startup lands on the Models page. Otherwise it opens the first
        // chat from the store, or a new draft if there are none.
        if (App.Models.Models.Count == 0)
        {
            ShowModels();
        }
        else
        {
            var chats = App.Db.GetChats();
            if (chats.Count > 0) _startupNavigation = OpenChatAsync(chats[0]);
            else NewChat();
        }

        // Hardware intro prompt — fluent card in the window, once.
        if (Content is FrameworkElement root2)
            root2.Loaded += async (_, _) => await MaybeShowHardwareIntroAsync();
    }

    private async Task MaybeShowHardwareIntroAsync()
    {
        if (_hwIntroChecked) return;
        _hwIntroChecked = true;
        if (App.Settings.HardwareIntroShown) return;

        // Hardware probing runs on a thread-pool thread so the UI stays responsive.
        var info = await Task.Run(TorraRen.Services.HardwareInfo.Read);
        // The setting is saved before the dialog appears, so the intro is not repeated on a later
        // launch even if this dialog is never dismissed.
        App.Settings.HardwareIntroShown = true;
        App.Settings.Save();

        var row = new StackPanel { Spacing = 12 };
        row.Children.Add(TorraRen.Controls.HardwareCard.Build(info, (FrameworkElement)Content, "AblOnCardBrush", false));
        row.Children.Add(new TextBlock
        {
            Text = "You can always check this info again in Settings → Hardware.",
            TextWrapping = TextWrapping.Wrap,
            FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["AblFontMedium"],
            FontSize = 13,
            Opacity = 0.7,
        });
        await TorraRen.Controls.Dialogs.AblContentDialog.ShowAsync(Content.XamlRoot, "Your rig", row, "UNDERSTAND", null);
    }

    // X hides to the tray instead of quitting (when tray is available).
    private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // App.IsQuitting marks an explicit quit, such as Ctrl+Q, which closes the window for real.
        if (App.IsQuitting) return;            // explicit quit -> let it close
        if (App.Tray is null) return;           // no tray -> X quits as before
        // Cancelling the close and hiding the window keeps the app running in the tray.
        args.Cancel = true;
        sender.Hide();
        App.ShowBackgroundNoticeOnce();
    }

    private void SizeAndCenter()
    {
        // Always open at the app's natural target size, capped to 90% of the
        // work area, then center on that display.
        double scale = GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96.0;
        // A DPI of zero would make every size zero or divide by zero, so scale falls back to 1.
        if (scale <= 0) scale = 1;
        var display = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
        // Work-area size in device-independent units. For example, 1920x1040 pixels at scale 1.5
        // is 1280x693.
        double workW = display.WorkArea.Width / scale, workH = display.WorkArea.Height / scale;
        // For that example, width is min(1280, 1152) = 1152 units, or 1728 pixels; height is
        // min(800, 624) = 624 units, or 936 pixels.
        int w = (int)Math.Round(Math.Min(LaunchWidth, workW * 0.9) * scale);
        int h = (int)Math.Round(Math.Min(LaunchHeight, workH * 0.9) * scale);
        AppWindow.Resize(new SizeInt32(w, h));

        // Centring uses physical pixels and the display's work-area origin, so secondary monitors
        // and taskbar offsets are respected. In the example, x = X + (1920 - 1728) / 2 = X + 96.
        int x = display.WorkArea.X + (display.WorkArea.Width - w) / 2;
        int y = display.WorkArea.Y + (display.WorkArea.Height - h) / 2;
        AppWindow.Move(new PointInt32(x, y));

        // Set the taskbar icon once, on first activation.
        Activated += (_, _) =>
        {
            if (_iconSet) return;
            _iconSet = true;
            SetTaskbarIcon();
        };
    }

    private void SetTaskbarIcon()
    {
        var ico = Path.Combine(AppContext.BaseDirectory, "Assets", "abliteration.ico");
        // A missing icon file leaves the default window icon in place.
        if (!File.Exists(ico)) return;
        var hwnd = WindowNative.GetWindowHandle(this);
        // Two sizes are loaded: a 32-pixel icon for ICON_BIG (taskbar and Alt+Tab) and a 16-pixel
        // icon for ICON_SMALL. A zero handle means loading failed, and that size is skipped.
        var big = LoadImage(IntPtr.Zero, ico, IMAGE_ICON, TitleBarHeight, TitleBarHeight, LR_LOADFROMFILE);
        var small = LoadImage(IntPtr.Zero, ico, IMAGE_ICON, 16, 16, LR_LOADFROMFILE);
        if (big != IntPtr.Zero) SendMessage(hwnd, WM_SETICON, ICON_BIG, big);
        if (small != IntPtr.Zero) SendMessage(hwnd, WM_SETICON, ICON_SMALL, small);
    }

    private void SetTitleIcon()
    {
        try
        {
            var ico = Path.Combine(AppContext.BaseDirectory, "Assets", "abliteration.ico");
            if (File.Exists(ico)) AppWindow.SetIcon(ico);
        }
        catch { }
    }

    private void ApplyThemeFromSettings()
    {
        ApplyTheme(App.Settings.Theme);
    }

    private void ApplyTheme(string mode)
    {
        if (Content is FrameworkElement root)
        {
            // Any value other than "light" or "dark" maps to Default, which follows the system
            // theme.
            root.RequestedTheme = mode switch
            {
                "light" => ElementTheme.Light,
                "dark"  => ElementTheme.Dark,
                _       => ElementTheme.Default,
            };
        }
    }

    private void SetUpTitleBar()
    {
        // Without AppWindow title bar customization, the Window-level extension is used instead,
        // and no drag rectangles or caption colours are set here.
        if (!AppWindowTitleBar.IsCustomizationSupported())
        {
            ExtendsContentIntoTitleBar = true;
            return;
        }

        var tb = AppWindow.TitleBar;
        tb.ExtendsContentIntoTitleBar = true;
        tb.PreferredHeightOption = TitleBarHeightOption.Standard;
        // Transparent backgrounds let the app content drawn under the title bar show through.
        var clear = Windows.UI.Color.FromArgb(0, 0, 0, 0);
        tb.BackgroundColor = clear;
        tb.InactiveBackgroundColor = clear;

        UpdateDragRectangles();

        // Drag rectangles are in physical pixels, so they are recomputed when the window's size,
        // position or visibility changes; a move to another monitor can change the DPI.
        AppWindow.Changed += (_, args) =>
        {
            if (args.DidSizeChange || args.DidPositionChange || args.DidVisibilityChange)
                UpdateDragRectangles();
        };
    }

    private void UpdateDragRectangles()
    {
        var aw = AppWindow;
        if (aw == null || !AppWindowTitleBar.IsCustomizationSupported()) return;

        var tb = aw.TitleBar;
        if (tb == null) return;

        double dpi = GetDpiForWindow(WindowNative.GetWindowHandle(this));
        double scale = dpi / 96.0;
        if (scale <= 0) scale = 1;

        // At 150% scaling, the 32-unit bar is 48 pixels tall.
        int height = (int)Math.Round(TitleBarHeight * scale);
        int leftPad = tb.LeftInset;

        // The strip runs between the insets the system reserves for its own elements, the caption
        // buttons among them. For a 1728-pixel window with a right inset of 138, the width is
        // 1590.
        int width = aw.Size.Width - tb.LeftInset - tb.RightInset;
        // This guards the moment before the window has a size, when SetDragRectangles would get an
        // empty rectangle.
        if (width <= 0 || height <= 0) return;

        tb.SetDragRectangles(new[] { new RectInt32(leftPad, 0, width, height) });
    }

    private void UpdateCaptionButtonColors(ElementTheme theme)
    {
        // Builds a grey of equal R, G and B with the given alpha.
        Windows.UI.Color Rgb(byte alpha, byte v) => Windows.UI.Color.FromArgb(alpha, v, v, v);

        var tb = AppWindow?.TitleBar;
        if (tb == null) return;

        // Every theme except Dark uses black glyphs; in Dark they are white.
        bool isLight = theme != ElementTheme.Dark;
        byte fg = isLight ? (byte)0 : (byte)255;
        byte hbg = isLight ? (byte)0 : (byte)255;
        const byte alpha = 255;

        tb.ButtonForegroundColor = Rgb(alpha, fg);
        // Alpha 153 gives about 60% opacity for glyphs while the window is inactive.
        tb.ButtonInactiveForegroundColor = Rgb(153, fg);
        tb.ButtonBackgroundColor = Windows.UI.Color.FromArgb(0, 0, 0, 0);
        tb.ButtonInactiveBackgroundColor = Windows.UI.Color.FromArgb(0, 0, 0, 0);
        tb.ButtonHoverForegroundColor = Rgb(alpha, fg);
        // Hover and pressed backgrounds are the glyph colour at alpha 26 and 51, roughly 10% and
        // 20%, so they tint without hiding the glyph.
        tb.ButtonHoverBackgroundColor = Rgb(26, hbg);
        tb.ButtonPressedForegroundColor = Rgb(alpha, fg);
        tb.ButtonPressedBackgroundColor = Rgb(51, hbg);
    }

    private void ShowChat()
    {
        ChatPage.Visibility = Visibility.Visible;
        ModelsPage.Visibility = Visibility.Collapsed;
        SettingsPage.Visibility = Visibility.Collapsed;
        AppearancePage.Visibility = Visibility.Collapsed;
        HardwarePage.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Public entry for changes to the models folder: it updates both the model list and the chat
    /// header.
    /// </summary>
    public void OnModelsFolderChanged()
    {
        ModelsPage.Refresh();
        ChatPage.RefreshModelHeader();
    }

    // "Add to TorraRen" (right-click a .gguf) — hand the file to Add model,
    // once the Models page is loaded.
    public async void ImportModelFile(string path)
    {
        // Waits for startup's chat opening to finish. Otherwise its trailing ShowChat could hide
        // the Models page shown below; any failure in that startup step is ignored here.
        try { await _startupNavigation; } catch { /* ignore */ }
        _modelsReturnToSettings = false;
        Split.IsPaneOpen = false;
        ShowModels();
        // If the Models page has not loaded yet, a one-shot Loaded handler removes itself before
        // importing, so the file is handed over exactly once.
        if (ModelsPage.IsLoaded) { ModelsPage.ImportFileAsync(path); return; }
        ModelsPage.Loaded += OnModelsLoadedOnce;
        void OnModelsLoadedOnce(object sender, RoutedEventArgs e)
        {
            ModelsPage.Loaded -= OnModelsLoadedOnce;
            ModelsPage.ImportFileAsync(path);
        }
    }

    private void ShowModels()
    {
        // Refreshed before being shown, so the list reflects models added or removed since the
        // last visit.
        ModelsPage.Refresh();
        ChatPage.Visibility = Visibility.Collapsed;
        ModelsPage.Visibility = Visibility.Visible;
        SettingsPage.Visibility = Visibility.Collapsed;
        AppearancePage.Visibility = Visibility.Collapsed;
        HardwarePage.Visibility = Visibility.Collapsed;
    }

    private void ShowSettings()
    {
        ChatPage.Visibility = Visibility.Collapsed;
        ModelsPage.Visibility = Visibility.Collapsed;
        SettingsPage.Visibility = Visibility.Visible;
        AppearancePage.Visibility = Visibility.Collapsed;
        HardwarePage.Visibility = Visibility.Collapsed;
    }

    private void ShowAppearance()
    {
        // Synced before being shown, so the page reflects the current appearance settings.
        AppearancePage.Sync();
        ChatPage.Visibility = Visibility.Collapsed;
        ModelsPage.Visibility = Visibility.Collapsed;
        SettingsPage.Visibility = Visibility.Collapsed;
        AppearancePage.Visibility = Visibility.Visible;
        HardwarePage.Visibility = Visibility.Collapsed;
    }

    private void ShowHardware()
    {
        // Hardware data is refreshed each time the page is opened.
        HardwarePage.Refresh();
        ChatPage.Visibility = Visibility.Collapsed;
        ModelsPage.Visibility = Visibility.Collapsed;
        SettingsPage.Visibility = Visibility.Collapsed;
        AppearancePage.Visibility = Visibility.Collapsed;
        HardwarePage.Visibility = Visibility.Visible;
    }

    // MARK: navigation

    public void StartNewChat() => NewChat();

    public void OpenSettings()
    {
        Split.IsPaneOpen = false;
        ShowSettings();
    }

    private async void NewChat()
    {
        if (App.Models.Models.Count == 0)
        {
            Split.IsPaneOpen = false;
            _modelsReturnToSettings = false;
            ShowModels();
            // With no models, a draft could not be given a model, so the user is sent to the
            // Models page with an explanation instead.
            await ShowMessageAsync("Add a model first", "You have no models installed. Add a .gguf on the Models screen, then start a chat.");
            return;
        }
        // A new draft uses the model currently loaded by the chat service, or the first installed
        // model if none is loaded.
        string modelId = App.Chat.LoadedModelId ?? App.Models.Models[0].Id;
        ChatPage.StartNewDraft(modelId);
        ShowChat();
        Drawer.Refresh();
        Split.IsPaneOpen = false;
    }

    private async void OpenChat(ChatRecord chat)
    {
        await OpenChatAsync(chat);
    }

    private async Task OpenChatAsync(ChatRecord chat)
    {
        // The chat page must finish loading the chat before the view switches, so the page is not
        // shown with stale content.
        await ChatPage.OpenChatAsync(chat.Id);
        ShowChat();
        Split.IsPaneOpen = false;
    }

    private async void DeleteChat(ChatRecord chat)
    {
        // Nothing is deleted unless the confirm dialog returns true.
        if (!await Controls.Dialogs.AblConfirmDialog.ShowAsync(Content.XamlRoot,
            "Delete chat?", "\"" + chat.Title + "\" and its messages will be permanently deleted.",
            "DELETE", "CANCEL", true)) return;
        App.Db.DeleteChat(chat.Id);
        // The open chat becomes a new draft with its model, so nothing more is written to it.
        if (ChatPage.CurrentChatId == chat.Id) ChatPage.StartNewDraft(ChatPage.CurrentModelId);
        // Refreshing the drawer removes the deleted chat from the list.
        Drawer.Refresh();
    }

    /// <summary>
    /// Reuses the confirm dialog with a single OK button; its result is not used.
    /// </summary>
    private Task ShowMessageAsync(string title, string message) =>
        Controls.Dialogs.AblConfirmDialog.ShowAsync(Content.XamlRoot, title, message, "OK", null, false);
}
