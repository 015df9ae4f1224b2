/*
 * Turns a markdown string into WinUI elements appended to a host panel. Render walks the input
 * line by line and sorts each line into one kind: fence, blank, table, divider, quote, checklist,
 * heading, bullet, numbered item or plain text. Each kind either appends a standalone element or
 * adds a Paragraph to the current prose RichTextBlock. Plain lines accumulate until a blank line
 * or a block line flushes them as one paragraph. AddInlines then parses the text of every
 * paragraph, table cell and quote line into styled runs, recursing for nested bold, italic and
 * strike.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using TorraRen.Controls;

namespace TorraRen.Services;

/// <summary>
/// Converts the model's markdown into WinUI elements instead of dumping the raw
/// characters into the text box. Code comes out inside <see cref="CodeBlockView"/>,
/// and everything else goes through a RichTextBlock with real bold/italic/strike/link runs.
///
/// This is deliberately a fixed subset of CommonMark: bullets, checklists, numbered
/// lists, headings, quotes, pipe tables, dividers, and a handful of inline forms.
/// </summary>
public static class MarkdownRenderer
{
    /// <summary>
    /// Looked up from application resources on every access, so the font is read when a code run is
    /// built rather than when the class loads.
    /// </summary>
    private static FontFamily Mono =>
        (FontFamily)Application.Current.Resources["NekoFont"];

    public static void Render(Panel host, string markdown)
    {
        // Rendering replaces the host's contents entirely; a null or empty input leaves the panel
        // empty.
        host.Children.Clear();
        if (string.IsNullOrEmpty(markdown)) return;

        // CRLF and lone CR are normalised to LF before splitting, so "a\r\nb\rc" yields three
        // lines.
        string[] lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        // Plain lines waiting to become one paragraph; emptied by FlushParagraph.
        var para = new List<string>();
        RichTextBlock? rtb = null; // the one currently collecting paragraph blocks

        // Creates the prose RichTextBlock lazily and adds it to the host at that moment, so it
        // sits after any element appended earlier. Setting rtb to null forces the next prose into
        // a fresh RichTextBlock below the latest code block, table, divider or quote, which keeps
        // document order.
        RichTextBlock Prose()
        {
            if (rtb == null)
            {
                rtb = new RichTextBlock { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
                host.Children.Add(rtb);
            }
            return rtb;
        }

        // Consecutive plain lines are joined with spaces, so a paragraph typed over three lines
        // shows as one wrapped paragraph.
        void FlushParagraph()
        {
            if (para.Count == 0) return;
            var p = new Paragraph { Margin = new Thickness(0, 0, 0, 8) };
            // Single newlines inside a paragraph are just spaces in CommonMark.
            AddInlines(p.Inlines, string.Join(" ", para));
            Prose().Blocks.Add(p);
            para.Clear();
        }

        for (int i = 0; i < lines.Length; i++)
        {
            string l = lines[i];

            // ---------------------------------------------------------- fenced code
            if (l.TrimStart().StartsWith("```", System.StringComparison.Ordinal))
            {
                // Pending paragraph text must be emitted before the code block, and rtb is dropped
                // so later prose lands below it.
                FlushParagraph();
                rtb = null;
                // Anything after the backticks, such as "```csharp", becomes the language tag; it
                // is empty if nothing follows.
                string lang = l.TrimStart().Substring(3).Trim();
                var code = new List<string>();
                // Skips the opening fence and collects lines up to the next fence line. The loop
                // leaves i on the closing fence, and the for increment then steps past it. Without
                // a closing fence, everything to the end of the input becomes code.
                i++;
                while (i < lines.Length && !lines[i].TrimStart().StartsWith("```", System.StringComparison.Ordinal)) code.Add(lines[i++]);
                host.Children.Add(new CodeBlockView { CodeLanguage = lang, Code = string.Join("\n", code) });
                continue;
            }

            // A blank line ends the current paragraph; several blanks in a row add nothing more.
            if (l.Trim().Length == 0) { FlushParagraph(); continue; }

            // ----------------------------------------------------------------- table
            if (i + 1 < lines.Length && IsTableRow(l) && IsTableSeparator(lines[i + 1]))
            {
                // A table needs a pipe-framed header line followed immediately by a separator line
                // such as "|---|:-:|".
                FlushParagraph();
                rtb = null;
                var header = SplitRow(l);
                var body = new List<List<string>>();
                // Skips the header and separator, then takes pipe-framed rows until one fails.
                // Example: header at 5, separator at 6, rows at 7 and 8. The while loop stops with
                // i at 9, i-- makes it 8, and the for increment resumes at 9, the first non-row
                // line.
                i += 2;
                while (i < lines.Length && IsTableRow(lines[i])) body.Add(SplitRow(lines[i++]));
                i--;
                host.Children.Add(RenderTable(header, body));
                continue;
            }

            // --------------------------------------------------------------- divider
            if (Regex.IsMatch(l.Trim(), @"^(-{3,}|\*{3,}|_{3,})$"))
            {
                // Three or more of the same -, * or _ with nothing else on the trimmed line
                // becomes a 1-pixel rule. "- - -" does not match here and is later taken as a
                // bullet whose text is "- -".
                FlushParagraph();
                rtb = null;
                host.Children.Add(new Border
                {
                    Height = 1,
                    Margin = new Thickness(0, 10, 0, 10),
                    Background = Divider,
                });
                continue;
            }

            // ------------------------------------------------------------ block quote
            var bq = Regex.Match(l, @"^\s*>\s?(.*)$");
            // Consecutive lines starting with > (after optional indentation) merge into one quote.
            // Each line loses the marker and one following space, and the first line without a
            // marker ends the quote.
            if (bq.Success)
            {
                FlushParagraph();
                rtb = null;
                var content = new List<string> { bq.Groups[1].Value };
                while (i + 1 < lines.Length && Regex.IsMatch(lines[i + 1], @"^\s*>\s?"))
                    content.Add(Regex.Match(lines[++i], @"^\s*>\s?(.*)$").Groups[1].Value);
                host.Children.Add(RenderQuote(content));
                continue;
            }

            // ------------------------------------------------------------- checklist
            var check = Regex.Match(l, @"^\s*[-*+]\s+\[([ xX])\]\s+(.*)$");
            // Tested before the bullet rule, which would also match "- [x] task" and show the
            // brackets literally. Any mark other than a space, meaning x or X, counts as done.
            if (check.Success)
            {
                // Unlike the block elements above, checklist items, headings and list items keep
                // rtb, so they join the surrounding prose RichTextBlock.
                FlushParagraph();
                var p = new Paragraph { Margin = new Thickness(16, 0, 0, 4) };
                bool done = check.Groups[1].Value != " ";
                p.Inlines.Add(new Run { Text = done ? "☑  " : "☐  " });
                AddInlines(p.Inlines, check.Groups[2].Value);
                Prose().Blocks.Add(p);
                continue;
            }

            // -------------------------------------------------------------- heading
            var h = Regex.Match(l, @"^(#{1,3})\s+(.*)$");
            // Only one to three # followed by whitespace count; "#### x" or "#x" falls through and
            // becomes paragraph text.
            if (h.Success)
            {
                FlushParagraph();
                int level = h.Groups[1].Value.Length;
                // Levels 1, 2 and 3 map to font sizes 22, 19 and 17; level 1 also gets a larger
                // top margin.
                double size = level switch { 1 => 22, 2 => 19, _ => 17 };
                var p = new Paragraph { Margin = new Thickness(0, level == 1 ? 4 : 2, 0, 6) };
                var s = new Span { FontWeight = FontWeights.Medium, FontSize = size };
                AddInlines(s.Inlines, h.Groups[2].Value);
                p.Inlines.Add(s);
                Prose().Blocks.Add(p);
                continue;
            }

            // ------------------------------------------------------------ bullet list
            var bullet = Regex.Match(l, @"^\s*[-*+]\s+(.*)$");
            // Indentation is not tracked, so nested bullets render at the same 16-pixel indent as
            // top-level ones.
            if (bullet.Success)
            {
                FlushParagraph();
                var p = new Paragraph { Margin = new Thickness(16, 0, 0, 4) };
                p.Inlines.Add(new Run { Text = "•  " });
                AddInlines(p.Inlines, bullet.Groups[1].Value);
                Prose().Blocks.Add(p);
                continue;
            }

            // ---------------------------------------------------------- numbered list
            var num = Regex.Match(l, @"^\s*(\d+)\.\s+(.*)$");
            if (num.Success)
            {
                FlushParagraph();
                var p = new Paragraph { Margin = new Thickness(16, 0, 0, 4) };
                // The number is shown as written, so a list typed as "1." three times shows 1 each
                // time rather than being renumbered.
                p.Inlines.Add(new Run { Text = num.Groups[1].Value + ".  " });
                AddInlines(p.Inlines, num.Groups[2].Value);
                Prose().Blocks.Add(p);
                continue;
            }

            // A line that no rule above claims joins the pending paragraph.
            para.Add(l);
        }

        // Emits a paragraph still pending at the end of the input.
        FlushParagraph();
    }

    // ------------------------------------------------------------------ inlines

    /// <summary>
    /// Recognised inline constructs, scanned left to right:
    /// `code`, **bold**, *italic* / _italic_, ~~strike~~, [text](url).
    /// Everything else is a plain run.
    /// </summary>
    private static void AddInlines(InlineCollection inlines, string text)
    {
        // Each pass finds the earliest opening delimiter among the five kinds, emits the plain
        // text before it as a Run, then handles that construct and moves i past it. Example: "a
        // **b** c" gives Run "a ", Bold("b"), then Run " c" once no delimiter remains.
        int i = 0;
        while (i < text.Length)
        {
            int code = text.IndexOf('`', i);
            int bold = text.IndexOf("**", i, System.StringComparison.Ordinal);
            int italic = FindItalic(text, i);
            int link = text.IndexOf('[', i);
            int strike = text.IndexOf("~~", i, System.StringComparison.Ordinal);

            int next = Nearest(code, bold, italic, link, strike);
            if (next < 0)
            {
                inlines.Add(new Run { Text = text.Substring(i) });
                return;
            }
            if (next > i) inlines.Add(new Run { Text = text.Substring(i, next - i) });

            if (next == link)
            {
                // The pattern takes the bracket text, then a target without spaces or ')', and
                // allows trailing text such as a title before the closing parenthesis. Only an
                // absolute URI becomes a Hyperlink, so a relative target like "[a](b)" takes the
                // fallback path.
                var m = Regex.Match(text.Substring(link), @"^\[([^\]]*)\]\(([^)\s]+)[^)]*\)");
                if (!m.Success || !System.Uri.TryCreate(m.Groups[2].Value, System.UriKind.Absolute, out var uri))
                {
                    // Not a real link - emit the bracket literally and move on.
                    inlines.Add(new Run { Text = "[" });
                    i = link + 1;
                    continue;
                }
                var h = new Hyperlink { NavigateUri = uri };
                h.Inlines.Add(new Run { Text = m.Groups[1].Value });
                inlines.Add(h);
                // m.Length counts from the bracket, so i lands just past the closing parenthesis.
                i = link + m.Length;
            }
            else if (next == strike)
            {
                // Strike content is parsed again, so "~~**x**~~" nests a Bold inside the
                // strikethrough Span. An unmatched opener turns the rest of the text into one
                // plain Run and ends parsing.
                int end = text.IndexOf("~~", strike + 2, System.StringComparison.Ordinal);
                if (end < 0) { inlines.Add(new Run { Text = text.Substring(strike) }); return; }
                var s = new Span { TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough };
                AddInlines(s.Inlines, text.Substring(strike + 2, end - strike - 2));
                inlines.Add(s);
                i = end + 2;
            }
            else if (next == code)
            {
                // Code spans are not parsed further: "`**x**`" shows the asterisks in the
                // monospace font and the fixed blue brush.
                int end = text.IndexOf('`', code + 1);
                if (end < 0) { inlines.Add(new Run { Text = text.Substring(code) }); return; }
                inlines.Add(new Run
                {
                    Text = text.Substring(code + 1, end - code - 1),
                    FontFamily = Mono,
                    Foreground = CodeBrush,
                });
                i = end + 1;
            }
            else if (next == bold)
            {
                // Bold content is parsed recursively, which is how "**a *b* c**" yields an Italic
                // inside the Bold.
                int end = text.IndexOf("**", bold + 2, System.StringComparison.Ordinal);
                if (end < 0) { inlines.Add(new Run { Text = text.Substring(bold) }); return; }
                var b = new Bold();
                AddInlines(b.Inlines, text.Substring(bold + 2, end - bold - 2));
                inlines.Add(b);
                i = end + 2;
            }
            else
            {
                // italic: a lone * or _
                char mark = text[italic];
                // The closer must be the same character as the opener, so "*a_b*" italicises "a_b"
                // and the inner underscore, having no partner, stays literal.
                int end = text.IndexOf(mark, italic + 1);
                if (end < 0) { inlines.Add(new Run { Text = text.Substring(italic) }); return; }
                var it = new Italic();
                AddInlines(it.Inlines, text.Substring(italic + 1, end - italic - 1));
                inlines.Add(it);
                i = end + 1;
            }
        }
    }

    /// <summary>
    /// The first position at or after <paramref name="pos"/> that opens italic text,
    /// skipping over the ** of a bold pair. -1 if there isn't one.
    /// </summary>
    private static int FindItalic(string text, int pos)
    {
        // An underscore counts anywhere, even inside a word. A '*' with another '*' on either side
        // is treated as part of a bold pair: in "**x**" every star is skipped and the result is
        // -1.
        for (int i = pos; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '_') return i;
            if (c == '*')
            {
                if (i + 1 < text.Length && text[i + 1] == '*') continue;  // bold opener
                if (i > 0 && text[i - 1] == '*') continue;                 // bold closer
                return i;
            }
        }
        return -1;
    }

    private static int Nearest(params int[] candidates)
    {
        // Returns the smallest non-negative candidate, or -1 when every search failed, which
        // AddInlines reads as the rest being plain text. Candidates cannot tie, since each kind
        // starts at a different character and an italic '*' never has a neighbouring '*'.
        int best = -1;
        foreach (int c in candidates)
        {
            if (c < 0) continue;
            // The earliest delimiter wins.
            if (best < 0 || c < best) best = c;
        }
        return best;
    }

    // ------------------------------------------------------------------- tables

    private static bool IsTableRow(string line)
    {
        // At least two characters are required, so a lone "|" is rejected and SplitRow can always
        // strip both ends.
        string t = line.Trim();
        return t.Length > 1 && t[0] == '|' && t[^1] == '|';
    }

    /// <summary>
    /// At least one dash must appear among pipes, spaces and colons, so "| |" is not a separator
    /// while "|:--|--:|" is.
    /// </summary>
    private static bool IsTableSeparator(string line) =>
        Regex.IsMatch(line.Trim(), @"^\|[\s:|-]*-[\s:|-]*\|$");

    private static List<string> SplitRow(string line)
    {
        string t = line.Trim();
        // Drops the outer pipes before splitting: "| a | b |" gives the cells "a" and "b".
        t = t.Substring(1, t.Length - 2);
        var cells = new List<string>();
        foreach (string c in t.Split('|')) cells.Add(c.Trim());
        return cells;
    }

    private static UIElement RenderTable(List<string> headers, List<List<string>> rows)
    {
        var grid = new Grid
        {
            Margin = new Thickness(0, 8, 0, 8),
            BorderBrush = Divider,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // The header fixes the column count, and every column takes an equal star share of the
        // width.
        for (int c = 0; c < headers.Count; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int r = 0; r < rows.Count; r++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        void Add(string text, bool isHeader, int row, int col, bool last, bool bottom)
        {
            var cell = MakeCell(text, isHeader, last, bottom);
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, col);
            grid.Children.Add(cell);
        }

        // The header row gets a bottom rule only when body rows follow, since the grid's own
        // border closes the table.
        for (int c = 0; c < headers.Count; c++)
            Add(headers[c], true, 0, c, c == headers.Count - 1, rows.Count > 0);

        // Short rows are padded with empty cells and cells beyond the header's count are dropped;
        // only the last body row omits the bottom rule.
        for (int r = 0; r < rows.Count; r++)
            for (int c = 0; c < headers.Count; c++)
                Add(c < rows[r].Count ? rows[r][c] : "", false, r + 1, c, c == headers.Count - 1, r < rows.Count - 1);

        return grid;
    }

    // A rule between columns and rows, never against the outer edge - the Grid
    // already draws the frame around the table.
    private static Border MakeCell(string text, bool isHeader, bool last, bool bottom)
    {
        var rt = new RichTextBlock { TextWrapping = TextWrapping.Wrap };
        var p = new Paragraph();
        if (isHeader)
        {
            var b = new Bold();
            AddInlines(b.Inlines, text);
            p.Inlines.Add(b);
        }
        else
        {
            AddInlines(p.Inlines, text);
        }
        rt.Blocks.Add(p);

        // Rules are added only on the right and bottom of a cell, so a cell in the last column of
        // the last row has no border of its own.
        return new Border
        {
            Padding = new Thickness(12, 8, 12, 8),
            BorderBrush = Divider,
            BorderThickness = new Thickness(0, 0, last ? 0 : 1, bottom ? 1 : 0),
            Child = rt,
        };
    }

    // ------------------------------------------------------------------- quotes

    private static UIElement RenderQuote(List<string> lines)
    {
        // Each quoted line becomes its own paragraph, so line breaks inside a quote are kept
        // rather than joined with spaces as in prose.
        var rtb = new RichTextBlock { TextWrapping = TextWrapping.Wrap };
        foreach (string l in lines)
        {
            var p = new Paragraph { Margin = new Thickness(0, 0, 0, 4) };
            AddInlines(p.Inlines, l);
            rtb.Blocks.Add(p);
        }
        // The 3-pixel left border is the only quote marker.
        return new Border
        {
            Margin = new Thickness(0, 6, 0, 6),
            Padding = new Thickness(16, 8, 16, 8),
            BorderBrush = Divider,
            BorderThickness = new Thickness(3, 0, 0, 0),
            Child = rtb,
        };
    }

    // --------------------------------------------------------------- resources

    private static SolidColorBrush Divider =>
        (SolidColorBrush)Application.Current.Resources["AblDividerBrush"];

    /// <summary>
    /// Created once and shared by every inline code run, unlike Divider and Mono, which read
    /// resources on each use.
    /// </summary>
    private static readonly SolidColorBrush CodeBrush =
        new SolidColorBrush(Windows.UI.Color.FromArgb(255, 45, 114, 246));
}
