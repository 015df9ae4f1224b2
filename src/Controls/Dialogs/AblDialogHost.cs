/*
 * Presents any dialog element inside a full-window scrim in a popup and returns the dialog's own
 * result once that task completes. The caller owns the result task; this method only waits on it.
 * The finally block closes the popup and detaches the scrim whether the task succeeds or throws.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace TorraRen.Controls.Dialogs
{
    internal static class AblDialogHost
    {
        public static async Task<T> ShowAsync<T>(
            XamlRoot root, FrameworkElement dialog, Task<T> result, Action? onDismiss = null)
        {
            // Sized from root.Size at show time and given the window content's actual theme, or
            // Default when the root content is not a FrameworkElement.
            var scrim = new Grid
            {
                Width = root.Size.Width,
                Height = root.Size.Height,
                Background = (Brush)Application.Current.Resources["AblScrimBrush"],
                RequestedTheme = (root.Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default
            };
            scrim.Children.Add(dialog);

            if (onDismiss != null)
            {
                // Keep taps on the dialog itself from reaching the scrim beneath it.
                dialog.Tapped += (_, e) => e.Handled = true;
                scrim.Tapped += (_, _) => onDismiss();
            }

            var popup = new Popup { XamlRoot = root, Child = scrim, IsOpen = true };
            try
            {
                return await result;
            }
            finally
            {
                popup.IsOpen = false;
                popup.Child = null;
            }
        }
    }
}
