using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace TorraRen.Controls;

// Appearance sub-view: clicking a theme tile updates the shared settings,
// saves them and raises ThemeChanged with the chosen mode.
public sealed partial class AppearanceView
{
    public event Action BackRequested;
    public event Action<string> ThemeChanged;

    public AppearanceView()
    {
        InitializeComponent();
        // Runs after InitializeComponent, which creates LightCheck and DarkCheck; before it they
        // would be null.
        Sync();
    }

    // Mark the current choice.
    public void Sync()
    {
        string mode = App.Settings.Theme;
        // Any theme other than exactly "light" or "dark" leaves both ticks hidden.
        LightCheck.Visibility = mode == "light" ? Visibility.Visible : Visibility.Collapsed;
        DarkCheck.Visibility  = mode == "dark"  ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke();

    // The centring host fills; the padding column scrolls. 13px gutter.
    private void Scroll_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Keeping the host at least the viewport height lets the column centre vertically; taller
        // content still scrolls.
        CentreHost.MinHeight = e.NewSize.Height;
        AppearanceColumn.Margin = new Thickness(13);
    }

    private void Light_Click(object sender, RoutedEventArgs e) => Apply("light");
    private void Dark_Click(object sender, RoutedEventArgs e)  => Apply("dark");

    private void Apply(string mode)
    {
        App.Settings.Theme = mode;
        App.Settings.Save();
        Sync();                 // mark it before the host has a chance to
                                // re-sync from settings and disagree
        ThemeChanged?.Invoke(mode);
    }
}
