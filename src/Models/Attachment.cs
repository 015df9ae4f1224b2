using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Text.Json.Serialization;
using UglyToad.PdfPig;

namespace TorraRen.Models;

/// <summary>
/// A file attached to a message. Images show a thumbnail; documents keep
/// their extracted text.
/// </summary>
public sealed class Attachment
{
    /// <summary>
    /// Persisted fields; everything marked JsonIgnore below is derived from these on each read and
    /// never stored.
    /// </summary>
    public long   Id               { get; set; }
    public long   MessageId        { get; set; }
    public string OriginalFilename { get; set; } = "";
    public string StoragePath      { get; set; } = "";
    public string MimeType         { get; set; } = "";
    public long   SizeBytes        { get; set; }
    public string ExtractedText    { get; set; } = "";
    public long   CreatedAt        { get; set; }

    // X:Bind helpers (display only - not serialized).
    [JsonIgnore] public bool          IsImage      => MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Segoe-style icon font code points: one glyph for images, another for any other file type.
    /// </summary>
    [JsonIgnore] public string        IconGlyph    => IsImage ? "\uEB9F" : "\uE8A5";
    [JsonIgnore] public string        SizeDisplay  => AttachmentDisplay.FormatSize(SizeBytes);
    [JsonIgnore] public Visibility    ImageVisibility  => IsImage ? Visibility.Visible : Visibility.Collapsed;
    [JsonIgnore] public Visibility    DocVisibility    => IsImage ? Visibility.Collapsed : Visibility.Visible;
    [JsonIgnore] public string        FileTypeLabel    => AttachmentDisplay.FileType(OriginalFilename);
    /// <summary>Thumbnail of the image attachment.</summary>
    [JsonIgnore] public Microsoft.UI.Xaml.Media.ImageSource? Thumbnail => AttachmentDisplay.Thumbnail(IsImage, StoragePath);

    /// How many tokens this attachment is estimated to occupy
    [JsonIgnore] public int ApproxTokens
        => (int)Services.HardwareEstimator.EstimateAttachmentTokens(StoragePath, ExtractedText);

    /// <summary>
    /// Formatted with the invariant culture so the size and the N0 token count group digits the
    /// same way on every locale.
    /// </summary>
    [JsonIgnore] public string ChipTooltip
        => FormattableString.Invariant($"{OriginalFilename}  ·  {SizeDisplay}  ·  ~{ApproxTokens:N0} tokens");
}
