using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TorraRen.Controls;

/// <summary>
/// DEBUG-only trail for the centring controls. Release builds strip the
/// [Conditional("DEBUG")] call sites and do none of this work.
/// </summary>
internal static class CentringLog
{
    /// <summary>
    /// When DEBUG is undefined at a call site, the whole call, including evaluation of its
    /// arguments, is omitted.
    /// </summary>
    [Conditional("DEBUG")]
    public static void Dump(string page, ScrollViewer scroller,
        FrameworkElement host, FrameworkElement content)
    {
        double viewportH = scroller.ViewportHeight;
        double contentH  = content.ActualHeight;
        _ = (host.ActualHeight - contentH) / 2;
    }
}
