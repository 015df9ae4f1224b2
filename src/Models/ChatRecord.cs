namespace TorraRen.Models;

/// <summary>A persisted chat row — messages themselves are loaded per-chat, not all at once.</summary>
public sealed class ChatRecord : ObservableObject
{
    /// <summary>0 for an unsaved draft (not yet present in the DB).</summary>
    public long Id { get; set; }

    private string _title = "";
    /// <summary>
    /// Only Title notifies; the other properties change without raising, so bound views won't
    /// refresh on their own.
    /// </summary>
    public string Title { get => _title; set => Set(ref _title, value); }
    public string ModelId { get; set; } = "";
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    public bool IsPinned { get; set; }
    /// <summary>
    /// IsCouncil and CouncilOn are separate flags; one must not be derived from the other.
    /// </summary>
    public bool IsCouncil { get; set; }
    public bool CouncilOn { get; set; }
    public bool HasReasoning { get; set; }
}
