using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using TorraRen.Controls.Dialogs;
using TorraRen.Models;
using TorraRen.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using WinRT.Interop;

namespace TorraRen.Controls;

/// <summary>Models screen: the model list, adding models with a copy overlay, and per-row actions.</summary>
public sealed partial class ModelsView : UserControl
{
    /// <summary>The copy loop's cancellation source. Non-null while a copy is running; the Cancel button uses it.</summary>
    private CancellationTokenSource _copyCts;

    public ModelsView()
    {
        InitializeComponent();
        Refresh();          // One-time load — not on every show (Refresh rescans GGUF headers on disk).
    }

    /// <summary>List of models bound in XAML.</summary>
    public ObservableCollection<ModelInfo> Models { get; } = new();

    /// <summary>Fires after something changed the model list (add / remove), so the hub can refresh its picker/title.</summary>
    public event Action ModelsChanged;

    /// <summary>Asks the hub to navigate back (see the Back_Click handler).</summary>
    public event Action BackRequested;

    /// <summary>
    /// Reload the model list and each row's hardware estimates from the GGUF headers on disk.
    /// </summary>
    public void Refresh()
    {
        // The same ModelInfo instances from App.Models are cleared and re-added. Their estimate
        // fields are overwritten in place on every refresh.
        Models.Clear();
        ulong freeRam = SystemInfo.FreeRamMb();
        RigInfo rig = HardwareInfo.Read();
        bool migrated = false;
        foreach (var m in App.Models.Models)
        {
            // A null header means it could not be read, and every estimate below is zeroed.
            GgufInfo gguf = GgufMetadata.ReadHeader(App.Models.GetModelPath(m));
            m.Architecture = gguf?.Architecture ?? "";
            if (gguf != null)
            {
                m.TokPerSec = (int)Math.Round(HardwareEstimator.EstimateTokPerSec(gguf, rig));
                // The GPU is named only when the rig is usable for inference and a GPU name
                // exists; otherwise the CPU name is shown.
                m.TokPerSecHw = rig.IsUsableForInference && rig.GpuName != null ? rig.GpuName : rig.CpuShortName;
                m.ActiveParamsB = gguf.ActiveParamsB;
                m.TotalParamsB = HardwareEstimator.EstimateTotalParamsB(gguf, gguf.FileName);
                m.IsMoE = gguf.IsMoE;
            }
            else
            {
                m.TokPerSec = 0;
                m.TokPerSecHw = "";
                m.ActiveParamsB = 0;
                m.TotalParamsB = 0;
                m.IsMoE = false;
            }
            // This runs even when the header is null.
            m.Context = ContextEstimator.FromInfo(gguf, freeRam);
            // Backfill NCtxTrain from the header when the stored value differs.
            if (gguf != null && gguf.NCtxTrain > 0 && gguf.NCtxTrain != m.NCtxTrain)
            {
                m.NCtxTrain = gguf.NCtxTrain;
                // Saving once after the loop avoids a write per changed model.
                migrated = true;
            }
            Models.Add(m);
        }

        // Persist any backfills.
        if (migrated)
            App.Models.Save();

        // This runs after the whole list is built, because only then is the last index known.
        // Recomputing it each time also clears a stale flag when the former last row is removed.
        for (int i = 0; i < Models.Count; i++)
            Models[i].IsLastRow = i == Models.Count - 1;
        bool empty = Models.Count == 0;
        // Exactly one of the hint and the list card is visible.
        EmptyHint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        ListCard.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Header BACK button: ask the hub to go back (no-op if no handler subscribed).</summary>
    private void Back_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke();

    // ========================================================================
    // ADD MODEL — shared by the Add model button, drag-and-drop, and cold-start.
    // ========================================================================

    /// <summary>Vertically centres the count block by giving the host Grid the ScrollViewer's viewport height.</summary>
    private void Scroll_SizeChanged(object sender, SizeChangedEventArgs e)
        => CentreHost.MinHeight = e.NewSize.Height;

    private async void AddModel_Click(object sender, RoutedEventArgs e)
    {
        string action = await AblActionSheet.ShowAsync(XamlRoot, "ADD MODEL",
            new AblActionSheet.Item("choose", "CHOOSE FILE…"));
        // Any result other than "choose" does nothing.
        if (action == "choose")
            await ChooseFileAsync();
    }

    private async Task ChooseFileAsync()
    {
        try
        {
            var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.Downloads };
            picker.FileTypeFilter.Add(".gguf");
            // A desktop WinUI 3 picker must be tied to the window handle before it is shown.
            InitializeWithWindow.Initialize(picker, App.Hwnd);
            var file = await picker.PickSingleFileAsync();
            if (file != null)
                await AddModelFlowAsync(file.Path);
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Could not open the file picker", ex.Message);
        }
    }

    /// <summary>Accept the drop (copy semantics) and show its caption text.</summary>
    private void Root_DragOver(object sender, DragEventArgs e)
    {
        if (!e.DataView.Contains(StandardDataFormats.StorageItems))
            return;
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.Handled = true;
        if (e.DragUIOverride != null)
        {
            e.DragUIOverride.Caption = "Add model";
            e.DragUIOverride.IsCaptionVisible = true;
        }
    }

    private async void Root_Drop(object sender, DragEventArgs e)
    {
        if (!e.DataView.Contains(StandardDataFormats.StorageItems))
            return;

        // The deferral keeps the drag data readable across the awaits below, including the whole
        // copy flow. It is completed in finally so the drag source is released on every path,
        // including the early return.
        var deferral = e.GetDeferral();
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            foreach (var item in items)
            {
                // Only the extension is checked here. AddModelFlowAsync checks the GGUF magic
                // bytes before anything is copied.
                if (item is StorageFile f && f.Path.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase))
                {
                    await AddModelFlowAsync(f.Path);
                    // Returning still runs the finally block, so the deferral is completed.
                    return;     // First .gguf wins — multiple drops don't spawn multiple copy prompts
                }
            }
            // Reached when no dropped item is a .gguf file, including when the drop holds no files
            // at all.
            await ShowNotGgufAsync();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Could not add that file", ex.Message);
        }
        finally
        {
            deferral.Complete();
        }
    }

    private Task ShowNotGgufAsync() => ShowMessageAsync(
        "Not a GGUF model",
        "This file is not a valid GGUF model. Abliteration only supports GGUF format.");

    /// <summary>
    /// Entry point for files handed to the app from outside. Only refreshes the list when the
    /// file already lives in the models folder; refuses while another copy is running.
    /// </summary>
    public async Task ImportFileAsync(string path)
    {
        try
        {
            // GetFullPath resolves relative paths and ".." segments before the prefix comparison.
            string src = Path.GetFullPath(path);
            // The trailing separator keeps a sibling folder from matching the prefix test. For
            // example, a "Models2" folder would otherwise pass as being inside "Models".
            string dir = Path.GetFullPath(AppPaths.ModelsDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (src.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
            {
                // The file is already in the models folder, so there is nothing to copy; a rescan
                // picks it up.
                Refresh();
                return;
            }
            // _copyCts is non-null only between the start of a copy and its finally block, so it
            // serves as the "copy running" flag.
            if (_copyCts != null)
            {
                await ShowMessageAsync("A model is already being added",
                    "Wait for the current copy to finish, then open the file again.");
                return;
            }
            await AddModelFlowAsync(src);
        }
        catch (Exception)
        {
            // Cold-start path — must never take the window down.
        }
    }

    /// <summary>
    /// Magic-check, then the RAM fit check, then the copy under the progress overlay.
    /// </summary>
    private async Task AddModelFlowAsync(string sourcePath)
    {
        bool isGguf;
        try
        {
            // Only IO and access errors are shown here. Any other exception propagates to the
            // caller.
            isGguf = Services.ModelFolderScan.HasGgufMagic(sourcePath);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            await ShowMessageAsync("Could not add that file", ex.Message);
            return;
        }

        if (isGguf)
        {
            // Pre-copy RAM check — asks for confirmation when the model looks too big for this PC.
            // Runs before the copy starts, so a too-big model need not be copied at all.
            if (!await CheckModelFitsAsync(sourcePath))
                return;

            // One copy at a time: the overlay, its Cancel button and _copyCts serve a single copy.
            if (_copyCts != null)
            {
                await ShowMessageAsync("A model is already being added",
                    "Wait for the current copy to finish, then add the file again.");
                return;
            }
            // This is created before the overlay is shown, so the Cancel button always has a token
            // to cancel.
            _copyCts = new CancellationTokenSource();
            CopyBar.Value = 0;
            CopyPct.Text = "0%";
            CopySpeed.Text = "";
            CopySizes.Text = "";
            CopyOverlay.Visibility = Visibility.Visible;
            // Progress<T> posts to the context it was created on, here the UI thread, so the
            // callback can touch controls directly.
            var progress = new Progress<CopyProgress>(p =>
            {
                CopyBar.Value = p.Percent;
                // Invariant culture keeps "." as the decimal separator in every locale. For
                // example, 42.56 becomes "42.6%".
                CopyPct.Text = string.Format(CultureInfo.InvariantCulture, "{0:0.#}%", p.Percent);
                CopySpeed.Text = string.Format(CultureInfo.InvariantCulture, "{0:0.#} MB/s", p.MbPerSec);
                CopySizes.Text = Bytes(p.Copied) + " / " + Bytes(p.Total);
            });
            try
            {
                await App.Models.AddModelAsync(sourcePath, progress, _copyCts.Token);
                // The list is rebuilt before the hub is notified.
                Refresh();
                ModelsChanged?.Invoke();
            }
            catch (OperationCanceledException) { }   // Cancelled by the user
            catch (Exception ex) { await ShowMessageAsync("Add model failed", ex.Message); }
            finally
            {
                CopyOverlay.Visibility = Visibility.Collapsed;
                // The null-conditional guards the dispose. Resetting to null re-enables
                // ImportFileAsync and makes Cancel a no-op.
                _copyCts?.Dispose();
                _copyCts = null;
            }
        }
        else
        {
            await ShowNotGgufAsync();
        }
    }

    /// <summary>Cancels the copy in progress.</summary>
    private void CancelCopy_Click(object sender, RoutedEventArgs e) => _copyCts?.Cancel();

    /// <summary>
    /// Decide whether this model can run on THIS PC, judged by physical RAM.
    /// <list type="bullet">
    ///   <item>needed &gt; free and needed &gt; total RAM + 10% → "bigger than your RAM" confirm.</item>
    ///   <item>needed &gt; free but fits total RAM → "free up RAM" confirm.</item>
    ///   <item>fits, but &lt;= 2000 MB free left over → "Tight fit" confirm.</item>
    ///   <item>otherwise → no prompt at all.</item>
    /// </list>
    /// Any exception just falls through to <c>true</c> so copying never aborts on a failed read.
    /// <para>
    /// When the .gguf header can't be read we fall back to a file-size-only estimate: file size
    /// + 20% + 400 MB overhead + 780 MB.
    /// </para>
    /// </summary>
    private async Task<bool> CheckModelFitsAsync(string sourcePath)
    {
        try
        {
            // Full estimate when the header parses; file-size-only fallback otherwise (e.g. a
            // headerless or partially corrupt gguf).
            var info = GgufMetadata.ReadHeader(sourcePath);
            long needed;
            if (info != null)
            {
                // The estimate assumes an 8192-token context with an F16 KV cache.
                needed = HardwareEstimator.EstimateModelRamMb(info, 8192, KvDtype.F16);
            }
            else
            {
                // Integer division truncates to whole megabytes. For example, a 4096 MB file needs
                // 4096 + 819 + 400 + 780 = 6095 MB.
                long fileMb = new FileInfo(sourcePath).Length / 1048576;
                needed = fileMb + (long)(fileMb * 0.2) + HardwareEstimator.ComputeBufferMb + HardwareEstimator.BaselineOverheadMb;
            }

            long freeRam = (long)SystemInfo.FreeRamMb();
            long totalRam = (long)SystemInfo.TotalRamMb();
            string name = ModelManager.CleanDisplayName(sourcePath, info);
            string neededGb = (needed / 1024.0).ToString("F1", CultureInfo.InvariantCulture);
            string freeGb = (freeRam / 1024.0).ToString("F1", CultureInfo.InvariantCulture);
            string totalGb = (totalRam / 1024.0).ToString("F1", CultureInfo.InvariantCulture);

            // A model that fits free RAM skips both swap warnings.
            if (needed > freeRam)
            {
                // Larger than total RAM + 10%: the model can only run by constant swapping.
                if (needed > totalRam * 1.1)
                    return await ConfirmAddAsync(
                        "This model is bigger than your RAM",
                        $"{name} needs about {neededGb} GB, but your PC only has {totalGb} GB total. Windows will " +
                        "constantly swap the model between RAM and SSD, making it 10-100x slower than normal. " +
                        "Each response may take minutes. Not recommended.");

                // Fits the PC's total RAM, but not what is free right now.
                return await ConfirmAddAsync(
                    "This model fits your PC, but you need to free up RAM",
                    $"{name} needs about {neededGb} GB. You have {freeGb} GB free right now, but your PC has " +
                    $"{totalGb} GB total. Windows will swap other apps to disk to make room — first load will " +
                    "take longer and other apps will slow down. Close some apps for best performance.");
            }

            // Fits in free RAM: only prompt when it leaves little headroom.
            if (freeRam - needed <= 2000)
                return await ConfirmAddAsync(
                    "Tight fit",
                    $"{name} needs about {neededGb} GB. You have {freeGb} GB free. Should work, but leaves little " +
                    "room for other apps.");
            return true; // fits comfortably — no prompt
        }
        catch { return true; } // never gate a copy on a failed read
    }

    private Task<bool> ConfirmAddAsync(string title, string body)
        => AblConfirmDialog.ShowAsync(XamlRoot, title, body, "ADD ANYWAY", "CANCEL");

    /// <summary>Per-row ⋯ button press: resolve the row's ModelInfo from the button's DataContext.</summary>
    private async void More_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button inherits that row's ModelInfo as its DataContext from the item
        // template.
        if (sender is not FrameworkElement fe || fe.DataContext is not ModelInfo model) return;
        string action = await AblActionSheet.ShowAsync(XamlRoot, model.DisplayName,
            new AblActionSheet.Item("rename", "RENAME"),
            new AblActionSheet.Item("edit", "EDIT"),
            new AblActionSheet.Item("delete", "DELETE", Destructive: true));
        switch (action)
        {
            case "rename": await RenameAsync(model); break;
            case "edit": await EditModelAsync(model); break;
            case "delete": await RemoveAsync(model); break;
        }
    }

    /// <summary>Edit a model's settings (saved immediately on Save).</summary>
    private async Task EditModelAsync(ModelInfo model)
    {
        var form = new EditModelForm(model);
        // Cancelling leaves the model untouched and skips the save.
        if (!await AblContentDialog.ShowAsync(XamlRoot, "Edit model", form, "SAVE", "CANCEL"))
            return;
        form.ApplyTo(model);
        App.Models.Save();
        Refresh();
        ModelsChanged?.Invoke();
    }

    private async Task RemoveAsync(ModelInfo model)
    {
        string body = "This deletes the local copy of \"" + model.DisplayName + "\" from your Abliteration" +
                      " models folder only. Your original .gguf file (in Downloads or wherever you" +
                      " got it) is NOT touched.";

        if (!await AblConfirmDialog.ShowAsync(XamlRoot, "Remove model?", body, "REMOVE", "CANCEL", destructive: true))
            return;

        // The model is removed before Refresh, so the rescan no longer lists it.
        App.Models.RemoveModel(model);
        Refresh();

        ModelsChanged?.Invoke();
    }

    /// <summary>
    /// Rename the model's display name.
    /// </summary>
    private async Task RenameAsync(ModelInfo model)
    {
        string name = await AblInputDialog.ShowAsync(XamlRoot, "Rename model", model.DisplayName, "SAVE");
        // A null name leaves the model unchanged and raises no event.
        if (name != null)
        {
            App.Models.Rename(model, name);
            ModelsChanged?.Invoke();
        }
    }

    /// <summary>One-button info dialog; callers can await the dismissal.</summary>
    private Task ShowMessageAsync(string title, string message)
        => AblConfirmDialog.ShowAsync(XamlRoot, title, message, "OK");

    /// <summary>"1.2 GB" style formatting for the copy overlay's running totals.</summary>
    private static string Bytes(long b)
    {
        double v = b;
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        // Division stops at TB, so larger values show as thousands of TB. For example, 1610612736
        // bytes becomes "1.5 GB" and 1024 becomes "1 KB".
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return string.Format(CultureInfo.InvariantCulture, "{0:0.#} {1}", v, u[i]);
    }

}
