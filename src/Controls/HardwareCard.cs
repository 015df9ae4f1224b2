/*
 * Turns the lines from HardwareInfo.FormatRichLines into a stack of rich text blocks, one
 * paragraph each. Brushes are picked using themeSource's theme at build time, so a later theme
 * change needs a fresh Build. Resolve looks a key up in the matching theme dictionary, then in
 * that dictionary's merged dictionaries, then in the application root, and otherwise returns gray.
 */
using TorraRen.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace TorraRen.Controls;

// The hardware report as coloured runs, one rich text block per line. Runs with a brush key are
// resolved against the theme of the given element; runs without a key inherit the card's text brush.
public static class HardwareCard
{
    public static StackPanel Build(
        RigInfo rig,
        FrameworkElement themeSource,
        string baseTextKey = "AblOnCardBrush",
        bool compact = false)
    {
        var panel = new StackPanel { Spacing = compact ? 10 : 12 };
        var mono = (FontFamily)Application.Current.Resources["AblFontMedium"];
        var baseBrush = Resolve(baseTextKey, themeSource);
        var lines = HardwareInfo.FormatRichLines(rig);
        for (var i = 0; i < lines.Count; i++)
        {
            // Only when there are exactly four lines does the fourth get extra top margin: 15
            // units, or 12 when compact. Any other count keeps uniform spacing.
            var lastOfFour = lines.Count == 4 && i == 3;
            var block = new RichTextBlock
            {
                FontFamily = mono,
                FontSize = compact ? 13 : 16,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left,
                Foreground = baseBrush,
            };
            var paragraph = new Paragraph { LineHeight = compact ? 15.5 : 19.4 };
            foreach (var r in lines[i])
            {
                var inline = new Run { Text = r.Text };
                if (r.Bold) inline.FontWeight = FontWeights.Medium;
                if (r.BrushKey != null) inline.Foreground = Resolve(r.BrushKey, themeSource);
                paragraph.Inlines.Add(inline);
            }
            if (lastOfFour) block.Margin = new Thickness(0, compact ? 12 : 15, 0, 0);
            block.Blocks.Add(paragraph);
            panel.Children.Add(block);
        }
        return panel;
    }

    private static Brush Resolve(string key, FrameworkElement fe)
    {
        // Any theme other than Light maps to the "Default" dictionary key.
        var variant = fe.ActualTheme == ElementTheme.Light ? "Light" : "Default";
        var res = Application.Current.Resources;
        if (res.ThemeDictionaries.TryGetValue(variant, out var td) && td is ResourceDictionary dict)
        {
            if (dict.TryGetValue(key, out var v) && v is Brush b) return b;
            foreach (var merged in dict.MergedDictionaries)
                if (merged.TryGetValue(key, out var mv) && mv is Brush mb) return mb;
        }
        if (res.TryGetValue(key, out var root) && root is Brush rb) return rb;
        // An unknown key or a non-brush value yields gray rather than throwing.
        return new SolidColorBrush(Colors.Gray);
    }
}
