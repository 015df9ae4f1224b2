/*
 * Shows a modal confirm prompt that resolves to true for confirm and false for cancel. ShowAsync
 * builds a fresh instance, fills in the title, body and buttons, then hands the dialog and the
 * task of its private completion source to AblDialogHost, which keeps the popup open until that
 * task completes. Button clicks and the Enter and Escape keys all settle the same source, and
 * TrySetResult means only the first answer counts. No dismiss callback is passed, so tapping the
 * scrim outside the dialog does nothing.
 */
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace TorraRen.Controls.Dialogs
{
    public sealed partial class AblConfirmDialog : UserControl
    {
        /// <summary>
        /// Single-use: once it is set the host closes the popup, so each ShowAsync call creates its
        /// own instance.
        /// </summary>
        private readonly TaskCompletionSource<bool> _result = new();

        private AblConfirmDialog()
        {
            InitializeComponent();
        }

        public static Task<bool> ShowAsync(XamlRoot root, string title, string body,
            string confirmText = "OK", string? cancelText = "CANCEL", bool destructive = false)
        {
            var dialog = new AblConfirmDialog();
            dialog.TitleText.Text = title.ToUpperInvariant();
            dialog.BodyText.Text = body;
            dialog.BodyText.Visibility = string.IsNullOrEmpty(body) ? Visibility.Collapsed : Visibility.Visible;
            dialog.ConfirmButton.Content = confirmText.ToUpperInvariant();
            // A null cancelText hides the cancel button, leaving one visible choice, though Escape
            // still settles false.
            if (cancelText is null)
            {
                dialog.CancelButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                dialog.CancelButton.Content = cancelText.ToUpperInvariant();
            }
            if (destructive)
            {
                dialog.ConfirmButton.Background = (Brush)Application.Current.Resources["AblCriticalBrush"];
                dialog.ConfirmButton.Foreground = (Brush)Application.Current.Resources["AblOnCriticalBrush"];
            }
            dialog.Loaded += (_, _) => dialog.ConfirmButton.Focus(FocusState.Programmatic);

            return AblDialogHost.ShowAsync(root, dialog, dialog._result.Task);
        }

        private void Confirm_Click(object sender, RoutedEventArgs e) => _result.TrySetResult(true);

        private void Cancel_Click(object sender, RoutedEventArgs e) => _result.TrySetResult(false);

        private void Root_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Enter)
            {
                _result.TrySetResult(true);
                e.Handled = true;
            }
            else if (e.Key == VirtualKey.Escape)
            {
                _result.TrySetResult(false);
                e.Handled = true;
            }
        }
    }
}
