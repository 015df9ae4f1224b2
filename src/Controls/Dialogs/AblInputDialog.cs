/*
 * Prompts for one text value and returns it as a task that settles to the trimmed text, or to
 * null. ShowAsync builds and configures the control, then passes it and its pending result task to
 * AblDialogHost.ShowAsync. Save, Cancel, Escape and Enter all settle the same
 * TaskCompletionSource. Because each uses TrySetResult, only the first of these counts and later
 * ones are ignored. Blank or whitespace-only input yields null, the same as cancelling.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace TorraRen.Controls.Dialogs;

public sealed partial class AblInputDialog : UserControl
{
    /// <summary>
    /// Settled exactly once, with the trimmed text or null; its Task is what the caller ends up
    /// awaiting.
    /// </summary>
    readonly TaskCompletionSource<string?> _result = new();
    bool _multiline;

    AblInputDialog()
    {
        InitializeComponent();
    }

    public static Task<string?> ShowAsync(
        XamlRoot root,
        string title,
        string? initialText,
        string saveText = "SAVE",
        int maxLength = 0,
        bool multiline = false)
    {
        var dialog = new AblInputDialog();
        dialog.TitleText.Text = title.ToUpperInvariant();
        dialog.SaveButton.Content = saveText.ToUpperInvariant();
        dialog._multiline = multiline;
        // Zero or a negative value leaves the TextBox's own MaxLength as it is.
        if (maxLength > 0) dialog.Input.MaxLength = maxLength;
        if (multiline)
        {
            dialog.Input.AcceptsReturn = true;
            dialog.Input.TextWrapping = TextWrapping.Wrap;
            dialog.Input.MinHeight = 84;
            dialog.Input.MaxHeight = 264;
            dialog.Input.VerticalContentAlignment = VerticalAlignment.Top;
            dialog.Input.Padding = new Thickness(16, 10, 16, 10);
            dialog.FieldFrame.MinHeight = 84;
            Microsoft.UI.Xaml.Controls.ScrollViewer.SetVerticalScrollBarVisibility(
                dialog.Input, Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto);
        }
        dialog.Input.Text = initialText ?? "";
        // Repeats the Input_TextChanged rule so the button state is right before any edit happens.
        dialog.SaveButton.IsEnabled = !string.IsNullOrWhiteSpace(dialog.Input.Text);

        dialog.Loaded += (_, _) =>
        {
            dialog.Input.Focus(FocusState.Programmatic);
            // Multiline input puts the caret at the end, while single-line input selects
            // everything so typing replaces it.
            if (multiline)
                dialog.Input.SelectionStart = dialog.Input.Text.Length;
            else
                dialog.Input.SelectAll();
        };

        return AblDialogHost.ShowAsync(root, dialog, dialog._result.Task);
    }

    void Input_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e) =>
        SaveButton.IsEnabled = !string.IsNullOrWhiteSpace(Input.Text);

    void Save_Click(object sender, RoutedEventArgs e) => Commit();
    void Cancel_Click(object sender, RoutedEventArgs e) => _result.TrySetResult(null);

    void Commit()
    {
        var value = (Input.Text ?? "").Trim();
        // For example, "  abc " becomes "abc", while "   " trims to empty and returns null.
        _result.TrySetResult(value.Length == 0 ? null : value);
    }

    void Root_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Escape)
        {
            _result.TrySetResult(null);
            e.Handled = true;
        }
        else if (e.Key == VirtualKey.Enter)
        {
            // in multiline mode plain enter inserts a newline; ctrl+enter commits
            bool ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
                    .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
            // Plain Enter in multiline mode leaves e.Handled false and the result unsettled.
            if (_multiline && !ctrl) return;
            Commit();
            e.Handled = true;
        }
    }
}
