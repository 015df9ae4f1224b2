/*
 * Holds one model entry that System.Text.Json writes with snake_case keys, alongside view-only
 * state marked JsonIgnore that a list row binds to. Setters routed through Set also raise change
 * notifications for the computed properties that read them, so dependent text and visibility
 * refresh together. ContextTooltip builds multi-paragraph help text from the Context estimate,
 * TokPerSec and parameter counts, using ModelSize to turn raw parameter counts into short labels.
 */
using System;
using System.Text;
using System.Text.Json.Serialization;
using TorraRen.Services;
using Microsoft.UI.Xaml;

namespace TorraRen.Models;

/// <summary>
/// A model entry persisted in models.json; JSON keys are snake_case.
/// </summary>
public sealed class ModelInfo : ObservableObject
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("file_name")]
    public string FileName { get; set; } = "";

    private string _displayName = "";
    [JsonPropertyName("display_name")]
    public string DisplayName
    {
        get => _displayName;
        // Initial is derived from DisplayName, so its notification follows only when Set returns
        // true.
        set { if (Set(ref _displayName, value)) Raise(nameof(Initial)); }
    }

    [JsonPropertyName("size_bytes")]
    public long SizeBytes { get; set; }

    [JsonPropertyName("added_at")]
    public long AddedAt { get; set; }

    [JsonPropertyName("n_ctx_train")]
    public int NCtxTrain { get; set; }

    [JsonPropertyName("context_size")]
    public int? ContextSizeManual { get; set; }

    [JsonPropertyName("context_mode")]
    public string ContextMode { get; set; } = "auto";

    [JsonPropertyName("chat_template")]
    public string? ChatTemplate { get; set; }

    // ---- view state (not persisted) ----

    private bool _isLastRow;
    [JsonIgnore]
    public bool IsLastRow
    {
        get => _isLastRow;
        // DividerVisibility reads _isLastRow, so it is re-raised whenever IsLastRow changes.
        set { if (Set(ref _isLastRow, value)) Raise(nameof(DividerVisibility)); }
    }

    [JsonIgnore]
    public Visibility DividerVisibility => _isLastRow ? Visibility.Collapsed : Visibility.Visible;

    [JsonIgnore] public string SizeDisplay
    {
        get
        {
            double size = SizeBytes;
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int unitIdx = 0;
            // Divides by 1024 until the value drops below 1024 or the TB unit is reached, e.g.
            // 1536 bytes becomes "1.5 KB" and 5,368,709,120 bytes becomes "5 GB"; the invariant
            // format prints at most one decimal and drops a trailing zero.
            while (size >= 1024 && unitIdx < units.Length - 1) { size /= 1024; unitIdx++; }
            return FormattableString.Invariant($"{size:0.#} {units[unitIdx]}");
        }
    }

    /// <summary>
    /// Empty or whitespace-only names show "?"; otherwise the first character of the trimmed name
    /// is upper-cased.
    /// </summary>
    [JsonIgnore] public string Initial => string.IsNullOrWhiteSpace(DisplayName) ? "?" : DisplayName.Trim()[..1].ToUpperInvariant();
    [JsonIgnore] public string Subtitle => $"{SizeDisplay}  ·  GGUF";

    [JsonIgnore] public string Architecture { get; set; } = "";
    [JsonIgnore] public string TokPerSecHw { get; set; } = "";

    private ContextEstimate? _context;
    [JsonIgnore]
    public ContextEstimate? Context
    {
        get => _context;
        // Context does not go through Set, so every assignment raises all four dependent
        // properties, even when the value is unchanged.
        set { _context = value; Raise(nameof(SubtitleWithContext)); Raise(nameof(HasContextInfo)); Raise(nameof(ContextInfoVisibility)); Raise(nameof(ContextTooltip)); }
    }

    [JsonIgnore] public string SubtitleWithContext
    {
        get
        {
            if (_context is null) return Subtitle;
            var actualK = ContextEstimator.Short(_context.ActualCtx);
            // A non-positive TrainedCtx means the trained size is unknown, so the "(of … max)"
            // part is left out.
            if (_context.TrainedCtx <= 0)
                return $"{Subtitle}  ·  Context: {actualK}";
            var maxK = ContextEstimator.Short(_context.TrainedCtx);
            return $"{Subtitle}  ·  Context: {actualK} (of {maxK} max)";
        }
    }

    [JsonIgnore] public bool HasContextInfo => _context is not null;
    [JsonIgnore] public Visibility ContextInfoVisibility => _context is null ? Visibility.Collapsed : Visibility.Visible;

    [JsonIgnore] public int TokPerSec { get; set; }

    [JsonIgnore] public double ActiveParamsB { get; set; }
    [JsonIgnore] public double TotalParamsB { get; set; }
    [JsonIgnore] public bool IsMoE { get; set; }

    [JsonIgnore] public string ContextTooltip
    {
        get
        {
            if (_context is null) return "";
            var usable = _context.ActualCtx;
            var trained = _context.TrainedCtx;
            var words = HardwareEstimator.TokensToWords(usable, LanguageProfile.English);
            // Assumes 0.75 words per token and 500 words per page, e.g. 8192 tokens → 6144 words →
            // 12.288 → 12 pages.
            var usablePages = (int)Math.Round(usable * 0.75 / 500.0);
            var trainedPages = (int)Math.Round(trained * 0.75 / 500.0);
            // The full capacity counts as reachable only when the trained size is larger than what
            // currently fits.
            var canUnlock = trained > usable;

            var sb = new StringBuilder();
            sb.AppendLine(FormattableString.Invariant($"Working memory: {usable:N0} tokens"));
            // When TrainedCtx is zero or negative, the usable size is shown as the full capacity.
            sb.AppendLine(FormattableString.Invariant($"Model's full capacity: {(trained > 0 ? trained : usable):N0} tokens") +
                          (canUnlock ? " (needs more RAM to unlock)" : ""));
            sb.AppendLine();
            sb.AppendLine(FormattableString.Invariant($"≈ {usablePages:N0} pages  ·  ≈ {words:N0} English words"));
            sb.Append("Fits 5-15 Q&A exchanges before older messages get forgotten");

            // This paragraph is added only when the trained size is known.
            if (trained > 0)
            {
                sb.AppendLine();
                sb.AppendLine();
                sb.Append(FormattableString.Invariant($"Full model capacity: {trained:N0} tokens (~{trainedPages:N0} pages of text at once)"));
                if (canUnlock)
                    sb.Append(FormattableString.Invariant($"\nCurrently limited by RAM: you have {_context.FreeRamGb:0.0} GB free — close apps to reach higher"));
            }

            // A TokPerSec of zero or less leaves out the speed paragraph entirely.
            if (TokPerSec > 0)
            {
                sb.AppendLine();
                sb.AppendLine();
                var speed = TokPerSec > 60 ? "~60+ tok/s" : FormattableString.Invariant($"~{TokPerSec} tok/s");
                sb.Append("Expected speed: " + speed + (TokPerSecHw.Length > 0 ? " on your " + TokPerSecHw : ""));
                // Speed is capped at 60 before the 0.75 conversion, so any faster model reads 45
                // words per second, e.g. 20 tok/s gives 15.
                var wps = (int)Math.Round(Math.Min(TokPerSec, 60) * 0.75);
                // Above 60 is "very fast", below 5 is "slow"; everything from 5 through 60 reads
                // as "instant responses".
                var feel = TokPerSec > 60 ? "very fast" : TokPerSec < 5 ? "slow, consider smaller model" : "instant responses";
                // The 60+ cap is a measurement ceiling, not a speed ceiling — say "+".
                var wpsLabel = TokPerSec > 60 ? FormattableString.Invariant($"~{wps}+ words per second") : FormattableString.Invariant($"~{wps} words per second");
                sb.Append($"\n({wpsLabel} — {feel})");
            }

            // MoE is checked first: its active size is tiny (so no small-model warning below),
            // but genuine depth still tracks the TOTAL size — without this line the reader is
            // told the opposite of what the routing means for quality.
            if (IsMoE && TotalParamsB > 0 && ActiveParamsB > 0)
            {
                // Both counts go through ModelSize.Canonical, so 46.7 total and 12.9 active read
                // "40B" and "13B".
                var totalL = ModelSize.Canonical(TotalParamsB);
                var activeL = ModelSize.Canonical(ActiveParamsB);
                sb.Append($"\n\n⚠ MoE model: {totalL} total, only ~{activeL} active per token — answers may be shallower than a dense {totalL} model. Speed matches ~{activeL} though.");
            }
            else if (ActiveParamsB > 0 && ActiveParamsB < 3)
            {
                // Reached by dense models, and by MoE models that lack either count, when the
                // known active size is under 3B; an unknown size of 0 skips it.
                sb.Append("\n\n⚠ Small model (<3B) — may hallucinate on factual questions");
            }

            return sb.ToString();
        }
    }
}

/// <summary>
/// Raw parameter counts land inside tooltips (7.06B, 31.9B) where every label
/// on the same row says "7B" or "30B" — snap to the conventional size token
/// the vendor used, with tolerance for counts that genuinely fall between.
/// </summary>
internal static class ModelSize
{
    public static string Canonical(double b)
    {
        if (b <= 0) return "";
        // Tiny lane stays fractional ("0.4B") rather than snapping to "1B".
        if (b < 0.7) return FormattableString.Invariant($"{b:0.#}B");
        // Bounds are checked in ascending order and the first match wins, e.g. 7.06 → "7B" (under
        // 8.6) and 31.9 → "30B" (under 35).
        if (b < 1.5) return "1B";
        if (b < 2.6) return "2B";
        if (b < 3.6) return "3B";
        if (b < 5.6) return "5B";
        if (b < 8.6) return "7B";
        if (b < 11) return "9B";
        if (b < 15) return "13B";
        if (b < 24) return "20B";
        if (b < 35) return "30B";
        if (b < 50) return "40B";
        if (b < 80) return "70B";
        if (b < 120) return "100B";
        // From 120 upward the count is rounded to a whole number, e.g. 235.4 → "235B".
        return FormattableString.Invariant($"{Math.Round(b)}B");
    }
}
