/*
 * Edits a model's display name, context size mode and chat template, and writes the choices back
 * in ApplyTo. The constructor reads the GGUF header and the free RAM once, builds the selectable
 * context sizes and preselects each control from the saved model. The slider stores an index into
 * those sizes, and UpdateManual turns that index into a KV cache estimate and a low-RAM warning.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using TorraRen.Models;
using TorraRen.Services;

namespace TorraRen.Controls.Dialogs;

public sealed partial class EditModelForm : UserControl
{
    /// <summary>
    /// Index 0 means no fixed template and is saved as null, while the other entries are stored as
    /// their exact text.
    /// </summary>
    private static readonly string[] TemplateOptions =
    {
        "Auto-detect", "ChatML", "Qwen", "Llama", "Mistral", "DeepSeek", "Gemma", "Phi",
        "GLM", "Kimi", "Command-R", "Yi", "InternLM", "Baichuan", "OLMo", "Falcon",
    };

    /// <summary>
    /// Matching is case-insensitive and starts at index 1, so null, empty or unrecognised names all
    /// give 0, and saving a model with an unknown template clears it.
    /// </summary>
    private static int TemplateIndex(string? t)
    {
        if (string.IsNullOrEmpty(t)) return 0;
        for (int i = 1; i < TemplateOptions.Length; i++)
            if (string.Equals(TemplateOptions[i], t, StringComparison.OrdinalIgnoreCase)) return i;
        return 0; // unknown -> auto
    }

    private readonly GgufInfo? _info;
    private readonly long _freeMb;
    private readonly string _cleanedName;
    private readonly string _originalName;
    /// <summary>
    /// Holds the selectable context sizes in ascending order, and the slider value indexes this
    /// list.
    /// </summary>
    private readonly List<int> _steps = new();

    public EditModelForm(ModelInfo model)
    {
        InitializeComponent();

        var path = App.Models.GetModelPath(model);
        _info = GgufMetadata.ReadHeader(path);
        _freeMb = (long)SystemInfo.FreeRamMb();

        // Falls back to 32768 when the header is missing or reports no training length.
        int train = _info?.NCtxTrain > 0 ? _info.NCtxTrain : 32768;
        int auto = (_info != null ? ContextEstimator.FromInfo(_info, (ulong)_freeMb).ActualCtx : 8192);

        // Power-of-2 steps from 2048 up to train
        for (int s = 2048; s <= Math.Min(train, ContextEstimator.MaxCtxCap); s *= 2) _steps.Add(s);
        // A model trained below 2048 tokens yields no loop steps, so 2048 is added to keep the
        // slider range valid.
        if (_steps.Count == 0) _steps.Add(2048);

        _cleanedName = ModelManager.CleanDisplayName(path, _info);
        _originalName = Path.GetFileNameWithoutExtension(model.FileName);
        AutoNameRadio.Content = "Auto-cleaned: " + _cleanedName;
        OrigNameRadio.Content = "Original filename: " + _originalName;
        NameBox.Text = model.DisplayName;
        AutoNameRadio.Checked += (_, _) => { NameBox.Text = _cleanedName; NameBox.IsReadOnly = true; };
        OrigNameRadio.Checked += (_, _) => { NameBox.Text = _originalName; NameBox.IsReadOnly = true; };
        CustomNameRadio.Checked += (_, _) => { NameBox.IsReadOnly = false; NameBox.Focus(FocusState.Programmatic); };
        // Exact ordinal matches pick a preset, and checking a radio fires its handler, which sets
        // the box's text and read-only state.
        if (string.Equals(model.DisplayName, _cleanedName, StringComparison.Ordinal)) AutoNameRadio.IsChecked = true;
        else if (string.Equals(model.DisplayName, _originalName, StringComparison.Ordinal)) OrigNameRadio.IsChecked = true;
        else CustomNameRadio.IsChecked = true;
        AutoInfo.Text = FormattableString.Invariant($"Current: {auto} tokens (uses ~{Kv(_info, auto)} MB extra RAM)");
        TrainedText.Text = FormattableString.Invariant($"Model was trained for up to {train} tokens");

        CtxSlider.Minimum = 0;
        CtxSlider.Maximum = _steps.Count - 1;

        CtxSlider.ValueChanged += (_, _) => UpdateManual();
        AutoRadio.Checked += (_, _) => SetMode(false);
        ManualRadio.Checked += (_, _) => SetMode(true);

        // Initialize slider to saved manual value or auto-size
        int initCtx = model.ContextSizeManual ?? auto;
        // Picks the first step not below the saved size, so 5000 selects 8192 from 2048, 4096 and
        // 8192. A size past the last step gives -1, which selects the last index.
        int initIdx = _steps.FindIndex(s => s >= initCtx);
        CtxSlider.Value = initIdx < 0 ? _steps.Count - 1 : initIdx;
        foreach (var t in TemplateOptions) TemplateCombo.Items.Add(t);
        TemplateCombo.SelectedIndex = TemplateIndex(model.ChatTemplate);

        // The mode is set last because setting the slider can already run UpdateManual and show
        // the warning, and SetMode(false) hides it again.
        if (model.ContextMode == "manual")
            ManualRadio.IsChecked = true;
        else
            AutoRadio.IsChecked = true;
    }

    private void UpdateManual()
    {
        int ctx = _steps[(int)CtxSlider.Value];
        long kv = Kv(_info, ctx);
        RamText.Text = FormattableString.Invariant($"{ctx} / {_steps[^1]}  —  uses ~{kv} MB extra RAM");

        // Adds the estimator's 1180 MB of fixed reserves on top of the file and KV cache. File
        // 4000 MB with KV 1024 MB needs 6204 MB, shown as ~6.1 GB.
        long need = (_info?.FileSizeMb ?? 0) + kv + HardwareEstimator.ComputeBufferMb + HardwareEstimator.BaselineOverheadMb;
        // Free RAM was read once at construction, and the warning only informs without stopping a
        // save.
        if (need > _freeMb)
        {
            WarnText.Text = FormattableString.Invariant($"Not enough free RAM (need ~{need / 1024.0:0.0} GB, have {_freeMb / 1024.0:0.0} GB) — may fail to load");
            WarnText.Visibility = Visibility.Visible;
        }
        else
            WarnText.Visibility = Visibility.Collapsed;
    }

    private void SetMode(bool manual)
    {
        CtxSlider.IsEnabled = manual;
        AutoInfo.Visibility = manual ? Visibility.Collapsed : Visibility.Visible;
        RamText.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
        TrainedText.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
        if (manual) UpdateManual();
        else WarnText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Estimates with F16 cache entries, returns 0 without header data and clamps negative
    /// estimates to 0.
    /// </summary>
    private static long Kv(GgufInfo? info, int ctx) => info == null ? 0 : Math.Max(0,
        HardwareEstimator.EstimateKvCacheMb(info, ctx, KvDtype.F16));

    public void ApplyTo(ModelInfo model)
    {
        bool manual = ManualRadio.IsChecked == true;
        var name = NameBox.Text.Trim();
        // A blank or whitespace-only name keeps the existing display name.
        if (name.Length > 0) model.DisplayName = name;
        model.ContextMode = manual ? "manual" : "auto";
        model.ContextSizeManual = manual ? _steps[(int)CtxSlider.Value] : null;
        model.ChatTemplate = TemplateCombo.SelectedIndex <= 0 ? null : (string)TemplateCombo.Items[TemplateCombo.SelectedIndex]!;
    }
}
