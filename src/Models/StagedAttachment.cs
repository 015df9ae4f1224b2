/*
 * Holds a file staged for the next message and rates how much of the model's context it would
 * take. Setting ExtractedText recomputes a cached token estimate. Changing ExtractedText or NCtx
 * raises notifications for every warning-derived property, so a bound chip updates in place.
 * WarnLevel compares that estimate with NCtx and drives the chip's border, icon and tooltip.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;

namespace TorraRen.Models;

public sealed class StagedAttachment : ObservableObject
{
    /// Fixed amber and red warning colours.
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush AmberBrush =
        new(Windows.UI.Color.FromArgb(255, 255, 167, 38));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush RedBrush =
        new(Windows.UI.Color.FromArgb(255, 239, 83, 80));
    public string FilePath     { get; set; } = "";
    public string OriginalFilename { get; set; } = "";
    public string MimeType     { get; set; } = "";
    public long   SizeBytes    { get; set; }

    private string _extractedText = "";
    private int _approxTokens;
    public string ExtractedText
    {
        get => _extractedText;
        set
        {
            if (Set(ref _extractedText, value))
            {
                // The estimate is cached rather than computed on read, and it uses FilePath as it
                // is at this moment. Set FilePath before ExtractedText. Setting the same text
                // again leaves the cached value unchanged.
                _approxTokens = (int)Services.HardwareEstimator.EstimateAttachmentTokens(FilePath, value);
                RaiseWarning();
            }
        }
    }
    public bool   Extracted    { get; set; }
    /// The conversation's effective context size; 0 while unknown.
    private int _nCtx;
    public int NCtx
    {
        get => _nCtx;
        set { if (Set(ref _nCtx, value)) RaiseWarning(); }
    }

    /// <summary>
    /// Raises each property that reads the token estimate or the context size. ChipBorderBrush also
    /// depends on DefaultBorderBrush, whose setter raises it separately.
    /// </summary>
    private void RaiseWarning()
    {
        Raise(nameof(ApproxTokens));
        Raise(nameof(WarnLevel));
        Raise(nameof(ChipBorderBrush));
        Raise(nameof(ChipTooltip));
        Raise(nameof(WarnIconVisibility));
        Raise(nameof(WarnIconBrush));
    }
    public int ApproxTokens => _approxTokens;

    /// 0 = ok (or unknown - no context size to compare against yet) .
    /// 1 = this attachment alone is over half the context .
    /// 2 = this attachment alone is over 90% of the context.
    public int WarnLevel => _nCtx <= 0 ? 0 : (ApproxTokens > _nCtx * 0.9 ? 2 : (ApproxTokens > _nCtx * 0.5 ? 1 : 0));

    /// The chip's border: amber/red instead of the default border when this
    /// attachment is oversized.
    public Microsoft.UI.Xaml.Media.Brush? ChipBorderBrush =>
        WarnLevel == 2 ? RedBrush : WarnLevel == 1 ? AmberBrush : _defaultBorder;

    /// <summary>
    /// Example with NCtx 8000: 3000 tokens is level 0, 5000 is level 1 (over 4000) and 7500 is
    /// level 2 (over 7200).
    /// </summary>
    public Visibility WarnIconVisibility => WarnLevel > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Returns amber at level 0 too, but the icon is collapsed then.
    /// </summary>
    public Microsoft.UI.Xaml.Media.Brush? WarnIconBrush => WarnLevel == 2 ? RedBrush : AmberBrush;

    private Microsoft.UI.Xaml.Media.Brush? _defaultBorder;
    public Microsoft.UI.Xaml.Media.Brush? DefaultBorderBrush
    {
        get => _defaultBorder;
        // ChipBorderBrush falls back to this brush at level 0, so it is raised again here.
        set { if (Set(ref _defaultBorder, value)) Raise(nameof(ChipBorderBrush)); }
    }

    // X:Bind helpers (display only).
    public bool          IsImage      => MimeType.StartsWith("image/", System.StringComparison.OrdinalIgnoreCase);
    public string        IconGlyph    => IsImage ? "\uEB9F" : "\uE8A5";
    public string        SizeDisplay     => AttachmentDisplay.FormatSize(SizeBytes);

    public string ChipTooltip
    {
        get
        {
            // The percentage is truncated: 5000 of 8000 gives 62. With NCtx at zero or below, no
            // percentage is appended and WarnLevel is 0, so only the base text is returned.
            int pct = _nCtx > 0 ? (int)(ApproxTokens * 100.0 / _nCtx) : 0;
            string basePart = System.FormattableString.Invariant($"{OriginalFilename}  ·  {SizeDisplay}  ·  ~{ApproxTokens:N0} tokens");
            if (_nCtx > 0) basePart += System.FormattableString.Invariant($" ({pct}% of context)");
            if (WarnLevel == 2) return basePart + "  ⚠ Exceeds context — some content will be truncated";
            if (WarnLevel == 1) return basePart + "  ⚠ Model may forget earlier messages";
            return basePart;
        }
    }
    public Visibility    ImageVisibility => IsImage ? Visibility.Visible : Visibility.Collapsed;
    public Visibility    DocVisibility    => IsImage ? Visibility.Collapsed : Visibility.Visible;
    public string        FileTypeLabel    => AttachmentDisplay.FileType(OriginalFilename);
    /// <summary>Thumbnail of the staged image, as for Attachment.Thumbnail.</summary>
    public Microsoft.UI.Xaml.Media.ImageSource? Thumbnail => AttachmentDisplay.Thumbnail(IsImage, FilePath);
}
