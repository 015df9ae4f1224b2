/*
 * Builds the chat history sidebar. Refresh reads every chat from App.Db, gives blank titles a
 * fallback, applies the optional search filter and rebuilds the list as a pinned section followed
 * by date-labelled sections. Row clicks, the per-row action sheet and the header buttons are
 * raised as events for the host. Pin and rename are the exceptions: they write to App.Db and call
 * Refresh directly. The search handlers keep _searchText up to date, and Refresh reads it on every
 * rebuild.
 */
using TorraRen.Models;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace TorraRen.Controls;

public sealed partial class HistoryDrawer : UserControl
{
    /// <summary>
    /// These events let the host act on navigation and deletion. Each one is raised only if
    /// something has subscribed, so an unhandled button simply does nothing.
    /// </summary>
    public event Action? NewChatRequested;
    public event Action<ChatRecord>? ChatSelected;
    public event Action<ChatRecord>? DeleteRequested;
    public event Action? ModelsRequested;
    public event Action? SettingsRequested;
    public event Action? CloseRequested;
    private string _searchText = "";  // "" = search not active (or empty box); >0 chars = filtering

    // Solid brushes for the search box text and placeholder, recoloured from the theme.
    private readonly SolidColorBrush _searchInk = new(Colors.Black);
    private readonly SolidColorBrush _searchPlaceholder = new(Colors.Gray);

    public HistoryDrawer()
    {
        InitializeComponent();
        ApplySearchInk();   // first letters etc. use the theme's ink, not the platform grey
        // A theme switch re-reads the themed colours. They are copied into the control's own two
        // brushes rather than assigned as the theme brushes themselves.
        ActualThemeChanged += (_, _) => ApplySearchInk();
    }

    private void ApplySearchInk()
    {
        // These casts assume the themed resources are solid brushes. ThemedBrush's gray fallback
        // is also a solid brush, so a missing key still produces a colour.
        _searchInk.Color = ((SolidColorBrush)ThemedBrush("AblOnCardBrush")).Color;
        _searchPlaceholder.Color = ((SolidColorBrush)ThemedBrush("AblMutedOnCardBrush")).Color;

        SearchInput.Foreground = _searchInk;
        // The TextBox template reads its text foregrounds from these resources. Keep placeholder text muted too.
        foreach (var k in new[] { "TextControlForeground", "TextControlForegroundPointerOver", "TextControlForegroundFocused" })
            SearchInput.Resources[k] = _searchInk;
        foreach (var k in new[] { "TextControlPlaceholderForeground", "TextControlPlaceholderForegroundPointerOver", "TextControlPlaceholderForegroundFocused" })
            SearchInput.Resources[k] = _searchPlaceholder;
    }

    /// <summary>
    /// Looks up a brush by key for the current theme: the "Light" theme dictionary when ActualTheme
    /// is Light, otherwise "Default". The search order is that dictionary, then its merged
    /// dictionaries in order, then the application's top-level resources, then a new gray brush, so
    /// the result is never null.
    /// </summary>
    private Brush ThemedBrush(string key)
    {
        var theme = ActualTheme == ElementTheme.Light ? "Light" : "Default";
        if (Application.Current.Resources.ThemeDictionaries.TryGetValue(theme, out var t) &&
            t is ResourceDictionary td)
        {
            if (td.TryGetValue(key, out var v) && v is Brush b) return b;
            foreach (var m in td.MergedDictionaries)
                if (m.TryGetValue(key, out var mv) && mv is Brush mb) return mb;
        }
        if (Application.Current.Resources.TryGetValue(key, out var a) && a is Brush ab) return ab;
        return new SolidColorBrush(Colors.Gray);
    }

    // New/search belong to the CHATS section: always reachable even when the list is empty.
    private void NewChat_Click(object sender, RoutedEventArgs e) => NewChatRequested?.Invoke();

    private void ToggleDrawer_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// Swaps the title row for the search box and empties it. Any change of text goes through
    /// OnSearchTextChanged, which resets the filter and refreshes.
    /// </summary>
    private void Search_Click(object sender, RoutedEventArgs e)
    {
        TitleState.Visibility = Visibility.Collapsed;
        SearchInputArea.Visibility = Visibility.Visible;
        SearchInput.Text = "";
        SearchInput.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Clears _searchText here as well as the box, so the Refresh below shows the full list without
    /// depending on TextChanged having run first.
    /// </summary>
    private void OnSearchClose(object sender, RoutedEventArgs e)
    {
        SearchInput.Text = "";
        _searchText = "";
        SearchInputArea.Visibility = Visibility.Collapsed;
        TitleState.Visibility = Visibility.Visible;
        Refresh();
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // The text is trimmed, so a box holding only spaces counts as no search. For example, "
        // foo " filters on "foo".
        _searchText = (SearchInput.Text ?? "").Trim();
        Refresh();
    }

    private void Models_Click(object sender, RoutedEventArgs e) => ModelsRequested?.Invoke();

    private void Settings_Click(object sender, RoutedEventArgs e) => SettingsRequested?.Invoke();

    // One date-grouped list: PINNED first, then TODAY / YESTERDAY / dated groups.
    public void Refresh()
    {
        // The whole list is rebuilt from the database on every call, and no row controls are
        // reused.
        ListHost.Children.Clear();
        var all = App.Db.GetChats();
        foreach (var c in all)
            if (string.IsNullOrWhiteSpace(c.Title))
                c.Title = "New chat";
        if (_searchText.Length > 0)
        {
            // Matches against the displayed title, with think tags removed, ignoring case under
            // the current culture.
            all = [.. all.Where(c => StripThinkFromTitle(c.Title).Contains(_searchText, StringComparison.CurrentCultureIgnoreCase))];
        }
        var pinned = all.Where(c => c.IsPinned).ToList();
        if (pinned.Count > 0)
        {
            ListHost.Children.Add(BuildHeader("PINNED", first: true));
            foreach (var c in pinned) ListHost.Children.Add(BuildRow(c));
        }

        // groups keeps labels in first-seen order, and byLabel finds an existing group. Sections
        // therefore follow the order GetChats returns, and chats sharing a label land in one
        // section even if they are not adjacent.
        var groups = new List<(string Label, List<ChatRecord> Chats)>();
        var byLabel = new Dictionary<string, List<ChatRecord>>();
        foreach (var c in all.Where(c => !c.IsPinned))
        {
            var label = DateLabel(c.UpdatedAt);
            if (!byLabel.TryGetValue(label, out var g))
            {
                g = []; byLabel[label] = g; groups.Add((label, g));
            }
            g.Add(c);
        }
        foreach (var (label, chats) in groups)
        {
            // first is true only when no pinned section came before. That gives the top header a
            // 20 top margin instead of 60.
            ListHost.Children.Add(BuildHeader(label, first: ListHost.Children.Count == 0));
            foreach (var c in chats) ListHost.Children.Add(BuildRow(c));
        }
        // The empty notice appears only while searching. With no chats and no search, the list
        // stays blank.
        if (ListHost.Children.Count == 0 && _searchText.Length > 0)
            ListHost.Children.Add(new TextBlock { Text = "NO CHATS MATCH", Style = RowStyle("AblSidebarSectionHeader"), Margin = new Thickness(22, 20, 0, 0) });
    }

    private TextBlock BuildHeader(string label, bool first)
        => new() { Text = label, Style = RowStyle("AblSidebarSectionHeader"), Margin = new Thickness(10, first ? 20 : 60, 0, 8) };

    private static Style GutterGlyph() => (Style)Application.Current.Resources["AblSidebarGutterGlyph"];

    // Row layout: a fixed 32px gutter for markers, the title button, and a menu button
    // that is shown on hover/keyboard focus.
    private Border BuildRow(ChatRecord chat)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleGrid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
        var titleText = new TextBlock
        {
            Text = StripThinkFromTitle(chat.Title),
            Style = RowStyle("AblOnCardText"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        titleGrid.Children.Add(titleText);

        // The whole title area is a single stretched button, so a click anywhere beside the gutter
        // and menu opens the chat.
        var openBtn = new Button { Style = RowStyle("AblIconButton"), Padding = new Thickness(0, 10, 0, 10), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Content = titleGrid };
        openBtn.Click += (_, _) => ChatSelected?.Invoke(chat);
        Grid.SetColumn(openBtn, 1);

        var moreBtn = new Button
        {
            Style = RowStyle("AblIconButton"),
            Padding = new Thickness(8),
            Opacity = 0,                                 // shown on hover/keyboard focus
            VerticalAlignment = VerticalAlignment.Center,
            Content = new ContentControl { Template = (ControlTemplate)Application.Current.Resources["AblMoreHorizontalIcon"], IsTabStop = false },
        };
        Grid.SetColumn(moreBtn, 2);

        // menuOpen keeps the menu button visible while its action sheet is up, even if the pointer
        // leaves or focus moves. The finally block hides it again once the sheet closes, whatever
        // was picked.
        var menuOpen = false;
        moreBtn.Click += async (_, _) => { menuOpen = true; try { await ShowRowMenuAsync(chat); } finally { menuOpen = false; moreBtn.Opacity = 0; } };
        grid.PointerEntered += (_, _) => moreBtn.Opacity = 1;
        grid.PointerExited += (_, _) => { if (!menuOpen) moreBtn.Opacity = 0; };
        moreBtn.GotFocus += (_, _) => moreBtn.Opacity = 1;
        moreBtn.LostFocus += (_, _) => { if (!menuOpen) moreBtn.Opacity = 0; };

        grid.Children.Add(openBtn);
        grid.Children.Add(moreBtn);

        // Gutter marker: 'R' for a reasoning chat, 'C' for a council chat; both
        // together show 'R' with a small raised 'C'. Never intercepts clicks.
        if (chat.HasReasoning || chat.IsCouncil)
        {
            var gutter = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            gutter.Children.Add(new TextBlock { Text = chat.HasReasoning ? "R" : "C", FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.Medium, Style = GutterGlyph(), Opacity = 0.7 });
            if (chat.HasReasoning && chat.IsCouncil)
            {
                gutter.Children.Add(new TextBlock
                {
                    Text = "C",
                    FontSize = 7,
                    FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                    Style = GutterGlyph(),
                    Opacity = 0.7,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(1, -1, 0, 0),
                });
            }
            Grid.SetColumn(gutter, 0);
            grid.Children.Add(gutter);
        }

        // The rule spans all three columns and is added last, so it is drawn above the other
        // children of the row.
        var rule = new Microsoft.UI.Xaml.Shapes.Rectangle { Style = RowStyle("AblSidebarItemRule") };
        Grid.SetColumnSpan(rule, 3);
        grid.Children.Add(rule);

        var row = new Border { Style = RowStyle("AblSidebarItem") };
        row.Child = grid;
        return row;
    }

    private async Task ShowRowMenuAsync(ChatRecord chat)
    {
        // pick is the key of the chosen item. Any value other than the three keys falls through
        // the switch and changes nothing.
        var pick = await AblActionSheet.ShowAsync(XamlRoot, StripThinkFromTitle(chat.Title),
        [
            new AblActionSheet.Item("pin", chat.IsPinned ? "UNPIN" : "PIN"),
            new AblActionSheet.Item("rename", "RENAME"),
            new AblActionSheet.Item("delete", "DELETE", Destructive: true),
        ]);

        switch (pick)
        {
            case "pin":
                // Toggles from the record's current flag, then rebuilds so the chat moves into or
                // out of the PINNED section.
                App.Db.SetPinned(chat.Id, !chat.IsPinned);
                Refresh();
                break;
            case "rename":
                await RenameChatAsync(chat);
                break;
            case "delete":
                // Removal is left to the host. This control neither deletes nor refreshes here.
                DeleteRequested?.Invoke(chat);
                break;
        }
    }

    // Titles can carry <think> tags; remove them, collapse whitespace, and fall back
    // to a readable title if nothing remains.
    private static string StripThinkFromTitle(string? title)
    {
        if (title is null) return "";
        // Titles without "<think" are returned untouched, so their whitespace is not collapsed.
        if (title.IndexOf("<think", StringComparison.OrdinalIgnoreCase) < 0) return title;
        // Only the tags themselves are removed, not the text between them. For example,
        // "<think>Plan</think>  Trip" becomes "Plan  Trip", and then "Plan Trip".
        var s = System.Text.RegularExpressions.Regex.Replace(title,
            "</?think>", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        s = System.Text.RegularExpressions.Regex.Replace(s, "\\s+", " ").Trim();
        return s.Length > 0 ? s : "New chat";
    }

    // Themed input dialog, prefilled with the current title.
    private async Task RenameChatAsync(ChatRecord chat)
    {
        // The dialog is prefilled with the stored title, not the stripped one.
        var newName = await Dialogs.AblInputDialog.ShowAsync(XamlRoot, "Rename chat", chat.Title ?? "", "SAVE", 60, false);
        // A null result leaves the chat unchanged. Any other string, including an empty one, is
        // saved, and Refresh then shows an empty title as "New chat".
        if (newName == null) return;
        App.Db.RenameChat(chat.Id, newName);
        Refresh();
    }

    // TODAY / YESTERDAY / older-date section label.
    private static string DateLabel(long unixSeconds)
    {
        // UpdatedAt is in Unix seconds. It is converted to the local calendar date, so grouping
        // follows the machine's time zone.
        var d = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime.Date;
        var today = DateTime.Now.Date;
        if (d == today) return "TODAY";
        if (d == today.AddDays(-1)) return "YESTERDAY";
        // Every date other than today and yesterday, future ones included, gets a day without a
        // leading zero, an abbreviated invariant-culture month and a four-digit year, all
        // upper-cased.
        return d.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture).ToUpperInvariant();
    }

    /// <summary>
    /// The cast is unchecked, so the key must name a Style in the application resources.
    /// </summary>
    private static Style RowStyle(string key) => (Style)Application.Current.Resources[key];
}
