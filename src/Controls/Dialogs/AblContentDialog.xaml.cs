/*
 * Shows caller-supplied content in a modal with save and cancel buttons, resolving to true on save
 * and false otherwise. ShowAsync puts the body element into BodyHost and gives AblDialogHost an
 * onDismiss callback, so a tap on the scrim outside the dialog settles false, the same as cancel
 * or Escape. Enter is not intercepted here, which leaves it to the hosted content. Only the first
 * answer settles the shared completion source.
 */
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace TorraRen.Controls.Dialogs
{
    public sealed partial class AblContentDialog : UserControl
    {
        private readonly TaskCompletionSource<bool> _result = new();

        private AblContentDialog()
        {
            InitializeComponent();
        }

        public static Task<bool> ShowAsync(
            XamlRoot root, string title, FrameworkElement body,
            string saveText = "SAVE", string? cancelText = "CANCEL")
        {
            var dialog = new AblContentDialog();
            dialog.TitleText.Text = title.ToUpperInvariant();
            dialog.BodyHost.Content = body;
            dialog.SaveButton.Content = saveText.ToUpperInvariant();
            if (cancelText is null)
            {
                dialog.CancelButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                dialog.CancelButton.Content = cancelText.ToUpperInvariant();
            }
            dialog.Loaded += (_, _) => dialog.SaveButton.Focus(FocusState.Programmatic);

            return AblDialogHost.ShowAsync(root, dialog, dialog._result.Task,
                onDismiss: () => dialog._result.TrySetResult(false));
        }

        private void Save_Click(object sender, RoutedEventArgs e) => _result.TrySetResult(true);

        private void Cancel_Click(object sender, RoutedEventArgs e) => _result.TrySetResult(false);

        private void Root_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Only Escape is handled; every other key keeps routing to the hosted body.
            if (e.Key != VirtualKey.Escape) return;
            _result.TrySetResult(false);
            e.Handled = true;
        }
    }
}
