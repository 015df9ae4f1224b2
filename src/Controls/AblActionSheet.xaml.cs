/*
 * Builds a modal sheet with a header and then a divider and a button for each item, and hands it
 * to AblDialogHost with the pending result task. All exits share one TaskCompletionSource: a row
 * click yields that item's Id, while Escape or the cancel callback given to the host yields null.
 * TrySetResult makes the first of these win and ignores the rest.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using TorraRen.Controls.Dialogs;
namespace TorraRen.Controls;
public sealed partial class AblActionSheet : UserControl
{
    /// <summary>
    /// Completed once with the chosen Id or null; the task is what ShowAsync's caller awaits.
    /// </summary>
    private readonly TaskCompletionSource<string?> _result = new();
    private AblActionSheet()
    {
        InitializeComponent();
    }
    public readonly record struct Item(string Id, string Label, bool Destructive = false);
    public static Task<string?> ShowAsync(XamlRoot root, string header, params IEnumerable<Item> items)
    {
        AblActionSheet sheet = new();
        sheet.Rows.Children.Add(new TextBlock
        {
            Text = header,
            Style = (Style)Application.Current.Resources["AblMenuHeader"],
            TextWrapping = TextWrapping.NoWrap,
            MaxLines = 1
        });
        foreach (Item item in items)
        {
            sheet.Rows.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Style = (Style)Application.Current.Resources["AblMenuDivider"]
            });
            Button button = new()
            {
                Style = (Style)Application.Current.Resources["AblMenuRowButton"],
                Content = new TextBlock
                {
                    Text = item.Label,
                    Style = (Style)Application.Current.Resources[item.Destructive ? "AblMenuRowDestructiveText" : "AblMenuRowText"]
                }
            };
            // Each click handler captures its own item, so each button reports its own Id.
            button.Click += (_, _) => sheet._result.TrySetResult(item.Id);
            sheet.Rows.Children.Add(button);
        }
        // Focusing once loaded lets keyboard input such as Escape reach the sheet.
        sheet.Loaded += (_, _) => sheet.Focus(FocusState.Programmatic);
        return AblDialogHost.ShowAsync(root, sheet, sheet._result.Task, () => sheet._result.TrySetResult(null));
    }
    private void Root_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Escape)
        {
            return;
        }
        // Escape cancels like the host callback, and Handled stops the key from routing further.
        _result.TrySetResult(null);
        e.Handled = true;
    }
}
