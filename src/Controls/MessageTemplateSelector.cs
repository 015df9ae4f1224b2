/*
 * Maps each item to one of three settable templates, checking the error flag before the user flag
 * and falling back to Assistant; both selector overloads apply the same rule.
 */
using TorraRen.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TorraRen.Controls;

/// <summary>
/// Picks DataTemplates by message kind (user / assistant / error).
/// </summary>
public sealed class MessageTemplateSelector : DataTemplateSelector
{
    public DataTemplate? User { get; set; }
    public DataTemplate? Assistant { get; set; }
    public DataTemplate? Error { get; set; }

    protected override DataTemplate SelectTemplateCore(object item)
    {
        if (item is not MessageRecord m) return Assistant!;
        // A user message flagged as an error still gets Error, or Assistant when Error is unset.
        if (m.IsError) return Error ?? Assistant!;
        if (!m.IsUser) return Assistant!;
        return User!;
    }

    /// <summary>
    /// Ignores the container.
    /// </summary>
    protected override DataTemplate SelectTemplateCore(object item, DependencyObject container) => SelectTemplateCore(item);
}
