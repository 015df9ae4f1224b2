using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace TorraRen.Models;

/// <summary>
/// Live-updating message for the UI. Raises change notifications for
/// <c>Content</c> and the visibilities derived from it as tokens arrive,
/// without swapping the item object.
/// </summary>
public sealed class MessageRecord : ObservableObject
{
    private long   _id;
    public long Id
    {
        get => _id;
        set { if (Set(ref _id, value)) Raise(nameof(SavedActionsVisibility)); }
    }

    /// Hidden until the row is persisted.
    [JsonIgnore] public Visibility SavedActionsVisibility
        => _id > 0 ? Visibility.Visible : Visibility.Collapsed;

    public long   ChatId     { get; set; }

    [JsonIgnore] public bool IsError { get; set; }

    private string _content = "";
    public string Content
    {
        get => _content;
        set
        {
            if (Set(ref _content, value))
            {
                Raise(nameof(LoadingCatVisibility));
                Raise(nameof(ActionsVisibility));
                Raise(nameof(BadgeVisibility));
                Raise(nameof(ContentVisibility));
                // Each visibility that reads _content is raised here, so a binding updates as
                // streamed tokens append, without replacing the item in its list.
                Raise(nameof(DisplayContent));
            }
        }
    }

    /// <summary>Content with <c>&lt;think&gt;</c> blocks and stray think tags
    /// removed, for display. <see cref="Content"/> keeps the full text.</summary>
    [JsonIgnore]
    public string DisplayContent =>
        _content.IndexOf("<think>", StringComparison.Ordinal) < 0
        && _content.IndexOf("</think>", StringComparison.Ordinal) < 0
        ? _content
        : System.Text.RegularExpressions.Regex.Replace(
              _content, @"<think>[\s\S]*?</think>", "",
              System.Text.RegularExpressions.RegexOptions.Singleline)
                .Replace("<think>", "").Replace("</think>", "");

    public long   CreatedAt  { get; set; }

    private bool _isStreaming;
    [JsonIgnore]
    public bool IsStreaming
    {
        get => _isStreaming;
        // Streaming ending shows the actions row and hides the loading indicator, so both are
        // raised.
        set { if (Set(ref _isStreaming, value)) { Raise(nameof(LoadingCatVisibility)); Raise(nameof(ActionsVisibility)); } }
    }

    [JsonIgnore]
    public Visibility LoadingCatVisibility
        => (IsAssistant && _isStreaming && _content.Length == 0 && _reasoning.Length == 0)
           ? Visibility.Visible : Visibility.Collapsed;

    [JsonIgnore]
    public Visibility ActionsVisibility
        => (IsAssistant && !_isStreaming && _content.Length > 0)
           ? Visibility.Visible : Visibility.Collapsed;

    // X:Bind helpers.
    [JsonIgnore] public Visibility AttachmentsVisibility
        => Attachments.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    [JsonIgnore] public Visibility ContentVisibility
        => !string.IsNullOrEmpty(_content) ? Visibility.Visible : Visibility.Collapsed;

    public string Role        { get; set; } = "user";
    [JsonIgnore]
    public bool IsUser      => Role == "user";
    [JsonIgnore]
    public bool IsAssistant => Role == "assistant";

    /// Model badge: shown on non-user messages that name a model and have content or reasoning.
    [JsonIgnore]
    public Visibility BadgeVisibility
        => (IsUser || string.IsNullOrEmpty(ModelName) || (_content.Length <= 0 && _reasoning.Length <= 0))
           ? Visibility.Collapsed : Visibility.Visible;

    public string  ModelName { get; set; } = "";

    [JsonIgnore] public List<Attachment> Attachments { get; set; } = new();
    [JsonIgnore] private string _reasoning = "";
    /// <summary>
    /// Model's chain-of-thought, shown in a collapsible block above the answer
    /// (the answer itself lives in <see cref="Content"/>).
    /// </summary>
    [JsonIgnore]
    public string Reasoning
    {
        get => _reasoning;
        // Reasoning arriving first must hide the loading indicator and show the badge even while
        // Content is still empty.
        set { if (Set(ref _reasoning, value)) { Raise(nameof(ReasoningVisibility)); Raise(nameof(LoadingCatVisibility)); Raise(nameof(BadgeVisibility)); } }
    }

    [JsonIgnore]
    public Visibility ReasoningVisibility
        => !string.IsNullOrWhiteSpace(_reasoning) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Time (in ms) spent reasoning, or <c>null</c> while not yet known.
    /// Drives the header text ("Thought for x seconds" vs "Thinking...").
    /// </summary>
    [JsonIgnore] private int?  _reasoningDurationMs;
    [JsonIgnore]
    public int? ReasoningDurationMs
    {
        get => _reasoningDurationMs;
        // Raises without an equality check, so setting the same value still refreshes the header.
        set { _reasoningDurationMs = value; Raise(nameof(ReasoningHeader)); }
    }

    [JsonIgnore] private bool _reasoningLive;   // live elapsed ticker vs plain "Thinking..."
    [JsonIgnore] private int  _reasoningElapsedMs;
    /// Live ticker while reasoning streams.
    public void SetReasoningLive(int ms)
    {
        _reasoningLive = true;
        _reasoningElapsedMs = ms;
        Raise(nameof(ReasoningHeader));
    }

    [JsonIgnore] public string ReasoningHeader
    {
        get
        {
            // A known duration wins over the live ticker. 1499 ms rounds to "Thought for 1
            // second", 1500 ms to 2 seconds; 0 ms shows just "Thought".
            if (_reasoningDurationMs is int ms)
            {
                if (ms == 0) return "Thought";
                int secs = (int)Math.Round(ms / 1000.0);
                return $"Thought for {secs} second{(secs == 1 ? "" : "s")}";
            }
            // Live elapsed time is floored to whole seconds: 2999 ms shows 2s.
            return _reasoningLive ? $"Thinking... ({_reasoningElapsedMs / 1000}s)" : $"Thinking...";
        }
    }

    [JsonIgnore] private bool _reasoningExpanded;
    [JsonIgnore]
    public bool ReasoningExpanded
    {
        get => _reasoningExpanded;
        set { if (Set(ref _reasoningExpanded, value)) { Raise(nameof(ReasoningContentVisibility)); Raise(nameof(ChevronGlyph)); Raise(nameof(ChevronAngle)); } }
    }

    /// Triangle glyph: ▼ when expanded, ▶ when collapsed.
    [JsonIgnore] public string ChevronGlyph => _reasoningExpanded ? "\u25BC" : "\u25B6";
    /// <summary>
    /// Rotation for a single glyph: 0 degrees when expanded, -90 when collapsed.
    /// </summary>
    [JsonIgnore] public double ChevronAngle => _reasoningExpanded ? 0 : -90;

    [JsonIgnore] public Visibility ReasoningContentVisibility
        => _reasoningExpanded ? Visibility.Visible : Visibility.Collapsed;
}
