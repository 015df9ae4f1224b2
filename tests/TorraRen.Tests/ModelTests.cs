/*
 * Exercises the model library: copying a GGUF file into the models folder with progress and
 * cancellation, naming, renaming, reloading and removing entries, and scanning the folder for
 * changes. It also covers the folder watcher's debounce and the estimators that read a GGUF header
 * to size the context window, the KV cache, total RAM and attachment tokens. The App.Models tests
 * share the app data root that TestData points at a temp folder, so they run in the "AppData"
 * collection, and each test cleans up the files it adds.
 */
using TorraRen.Services;
using Xunit;

namespace TorraRen.Tests;

/// <summary>
/// xUnit never runs classes of one collection in parallel, which keeps these tests from racing on
/// App.Models and the shared data folders.
/// </summary>
[Collection("AppData")]
public class ModelTests
{
    /// <summary>
    /// Source files live in a downloads folder outside AppPaths.ModelsDir, so each added model is a
    /// real copy and removing it can leave the source in place.
    /// </summary>
    private static readonly string Downloads = Directory.CreateDirectory(Path.Combine(TestData.Home, "downloads")).FullName;

    /// <summary>Reports on the copying thread, so a test can cancel at an exact point.</summary>
    private sealed class SyncProgress(Action<CopyProgress> report) : IProgress<CopyProgress>
    {
        public void Report(CopyProgress value) => report(value);
    }

    [Fact]
    public async Task AddedModelIsCopiedEstimatedRenamedAndRemoved()
    {
        var source = GgufWriter.WriteTinyLlama(Path.Combine(Downloads, "Tiny-Llama-Q4_K_M.gguf"));
        Assert.True(ModelFolderScan.HasGgufMagic(source));
        var reports = new List<CopyProgress>();
        // The tiny file fits in one copy chunk, so exactly one progress report is expected, and it
        // shows the whole file at 100 percent.
        var model = await App.Models.AddModelAsync(source, new SyncProgress(reports.Add), CancellationToken.None);
        // Adding the same source a second time does not fail or overwrite; it makes a second entry
        // with a numbered file name.
        var again = await App.Models.AddModelAsync(source, null, CancellationToken.None);

        long size = new FileInfo(source).Length;
        var last = Assert.Single(reports);
        Assert.Equal((size, size, 100.0), (last.Copied, last.Total, last.Percent));
        // The header's file type (F32) wins over the name's Q4; a second copy gets a free name.
        Assert.Equal(("Tiny Llama · F32", "Tiny-Llama-Q4_K_M.gguf", size, 256),
            (model.DisplayName, model.FileName, model.SizeBytes, model.NCtxTrain));
        Assert.Equal("Tiny-Llama-Q4_K_M (1).gguf", again.FileName);
        // Comparing the bytes shows the copy is exact and that GetModelPath resolves the stored
        // FileName to the copied file.
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(App.Models.GetModelPath(model)));

        // The Models list's estimates come from the copied file's header.
        var info = GgufMetadata.ReadHeader(App.Models.GetModelPath(model))!;
        // The last field is KV bytes per token, here 2 x 2 layers x 4 KV heads x head dim 8 x 2
        // bytes = 256; the trained window of 256 sits below MinCtx, and MinCtx is what comes back.
        Assert.Equal(new ContextEstimate(ContextEstimator.MinCtx, 256, 8192, 256), ContextEstimator.FromInfo(info, 8192));
        Assert.Equal(2 + 400 + 780, HardwareEstimator.EstimateModelRamMb(info, 8192));

        // A blank or whitespace-only name is ignored and the old display name kept; the next call
        // shows that other names are trimmed.
        App.Models.Rename(model, "  ");
        Assert.Equal("Tiny Llama · F32", model.DisplayName);
        App.Models.Rename(model, " Pocket ");
        // Load rereads the stored list from disk, so finding "Pocket" afterwards shows the rename
        // was saved and not merely held in memory.
        App.Models.Load();
        var reloaded = App.Models.FindById(model.Id)!;
        Assert.Equal("Pocket", reloaded.DisplayName);

        // Both copies are removed so later tests and scans start from an unchanged list.
        App.Models.RemoveModel(reloaded);
        App.Models.RemoveModel(App.Models.FindById(again.Id)!);
        Assert.False(File.Exists(App.Models.GetModelPath(model)));
        App.Models.Load();
        Assert.Null(App.Models.FindById(model.Id));
        // Removing deletes only the copy in the models folder, never the file it was added from.
        Assert.True(File.Exists(source));
    }

    [Fact]
    public async Task CancelledCopyLeavesNothingBehind()
    {
        var source = Path.Combine(Downloads, "Big-Q8_0.gguf");
        // Three MiB of zeros is enough for three copy chunks; the content is never read as a model
        // before the copy is cancelled.
        File.WriteAllBytes(source, new byte[3 * 1024 * 1024]);
        int before = App.Models.Models.Count;
        using var cts = new CancellationTokenSource();
        var reports = new List<CopyProgress>();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => App.Models.AddModelAsync(
            source, new SyncProgress(p => { reports.Add(p); cts.Cancel(); }), cts.Token));

        var first = Assert.Single(reports);
        // Copying goes in 1 MiB chunks, with one report after each: 1,048,576 of 3,145,728 bytes
        // is 33.33 percent.
        Assert.Equal((1024L * 1024, 3L * 1024 * 1024), (first.Copied, first.Total));
        Assert.Equal(100.0 / 3, first.Percent, 6);
        // A cancelled copy deletes its partial target and adds no entry to the list.
        Assert.False(File.Exists(Path.Combine(AppPaths.ModelsDir, "Big-Q8_0.gguf")));
        Assert.Equal(before, App.Models.Models.Count);
    }

    [Fact]
    public void ScanFollowsTheFolder()
    {
        // Placed in a subfolder, so the scan has to recurse, and the entry's FileName keeps the
        // relative path "sub/…".
        var real = GgufWriter.WriteTinyLlama(Path.Combine(AppPaths.ModelsDir, "sub", "Scan-Me-Q5_K_M.gguf"));
        // A valid GGUF with "mmproj" in its name is left out of the model list even though its
        // header reads fine.
        var projector = GgufWriter.WriteTinyLlama(Path.Combine(AppPaths.ModelsDir, "Scan-Me-mmproj-F16.gguf"));
        var bogus = Path.Combine(AppPaths.ModelsDir, "bogus.gguf");
        // The bogus file has a .gguf extension but no GGUF magic, so the scan skips it and writes
        // it to models.log.
        File.WriteAllText(bogus, "not a model");
        var log = Path.Combine(AppPaths.Root, "models.log");
        try
        {
            // ScanFolder returns true only when the list changed.
            Assert.True(App.Models.ScanFolder());
            var entry = App.Models.Models.Single(m => m.FileName == Path.Combine("sub", "Scan-Me-Q5_K_M.gguf"));
            Assert.Equal(("Scan Me · F32", 256, new FileInfo(real).Length), (entry.DisplayName, entry.NCtxTrain, entry.SizeBytes));
            Assert.DoesNotContain(App.Models.Models, m => m.FileName.Contains("mmproj") || m.FileName.Contains("bogus"));

            // Nothing new: no change, and the bad file is not logged again.
            Assert.False(App.Models.ScanFolder());
            // Two scans, yet only one log line for the bad file, so a file already reported is not
            // logged again.
            Assert.Single(File.ReadAllLines(log), l => l.Contains("not a GGUF file") && l.EndsWith(bogus));

            File.Delete(real);
            // Once a file disappears, the scan drops its entry and saves the list, which Load
            // confirms.
            Assert.True(App.Models.ScanFolder());
            Assert.Null(App.Models.FindById(entry.Id));
            App.Models.Load();
            Assert.Null(App.Models.FindById(entry.Id));
        }
        finally
        {
            // The real model file was already deleted inside the try; only the two extra files
            // need removing here.
            File.Delete(bogus);
            File.Delete(projector);
        }
    }

    [Fact]
    public void NamesDropTheQuantTagButKeepItsShortForm()
    {
        // A K-quant suffix is cut from the name and shortened to "Q4", and the path's folders are
        // dropped.
        Assert.Equal("Llama 3.1 8B Instruct · Q4", ModelManager.CleanDisplayName("/m/Llama-3.1-8B-Instruct-Q4_K_M.gguf"));
        // Header file type 7 gives "Q8", which beats the "Q4_0" in the name.
        Assert.Equal("Mistral 7B · Q8", ModelManager.CleanDisplayName("Mistral_7B.Q4_0.gguf", new GgufInfo(3, "llama", 1, 0, 0, FileType: 7)));
        // A name made up only of a quant tag keeps that tag as the name.
        Assert.Equal("Q4_K_M · Q4", ModelManager.CleanDisplayName("Q4_K_M.gguf"));
        // File type 99 is not known and the name has no quant tag, so no suffix is added;
        // underscores and the en dash turn into spaces.
        Assert.Equal("my model v2", ModelManager.CleanDisplayName("my_model–v2.gguf", new GgufInfo(3, "x", 1, 0, 0, FileType: 99)));
        // "Q9_X" is still cut from the name, but it has no short form, so the name is left with no
        // suffix.
        Assert.Equal("Model", ModelManager.CleanDisplayName("Model-Q9_X.gguf"));

        // Canonical keys are lower-case, with separators turned into single spaces and the quant
        // tag removed, so differently named files of one model can be matched.
        Assert.Equal("llama 3 8b", ModelManager.CanonicalKey("Llama-3_8B.Q4_K_M"));
        Assert.Equal("model", ModelManager.CanonicalKey("Model – Q4_K_M"));
        Assert.Equal("", ModelManager.CanonicalKey(null));
    }
}

public class ModelFolderWatcherTests
{
    [Fact]
    public async Task OnlyGgufChangesRaiseChangedOnceSettled()
    {
        var dir = Directory.CreateDirectory(Path.Combine(TestData.Home, "watched")).FullName;
        int raised = 0;
        var changed = new TaskCompletionSource();
        using var watcher = new ModelFolderWatcher(dir);
        // The event may fire on a watcher thread, so the count is kept with Interlocked and the
        // test wakes through a TaskCompletionSource.
        watcher.Changed += () => { Interlocked.Increment(ref raised); changed.TrySetResult(); };

        File.WriteAllText(Path.Combine(dir, "notes.txt"), "x");
        File.WriteAllText(Path.Combine(dir, "manifest.json"), "[]");
        // Changes to non-GGUF files raise nothing, even after 1.5 seconds.
        await Task.Delay(1500);
        Assert.Equal(0, raised);

        // Three quick writes come out as a single Changed event once writing settles; the extra
        // wait below would catch a second, late event.
        for (int i = 0; i < 3; i++) File.WriteAllText(Path.Combine(dir, $"m{i}.gguf"), "GGUF");
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await Task.Delay(1000);
        Assert.Equal(1, raised);
    }
}

public class EstimatorTests
{
    private static readonly string Dir = Directory.CreateDirectory(Path.Combine(TestData.Home, "estimates")).FullName;

    /// <summary>Llama 3.1 8B's shape: 32 layers, 8 KV heads of 128, a 4000 MB file.</summary>
    private static GgufInfo Llama8B(int trained) =>
        new(3, "llama", trained, 4096, 32, NHead: 32, NHeadKv: 8, RopeDim: 128, FileSizeMb: 4000);

    [Fact]
    public void HeaderFieldsAreReadAndOtherFilesRejected()
    {
        var path = GgufWriter.WriteTinyLlama(Path.Combine(Dir, "Tiny.gguf"), chatTemplate: "{{ bos }}");
        var info = GgufMetadata.ReadHeader(path)!;
        Assert.Equal((3u, "llama", 256, 32, 2), (info.Version, info.Architecture, info.NCtxTrain, info.NEmbd, info.NLayers));
        // HeadDim is 8 because the embedding of 32 is split across 4 heads.
        Assert.Equal((4, 4, 8, 0), (info.NHead!.Value, info.EffectiveHeadKv!.Value, info.HeadDim!.Value, info.FileType!.Value));
        Assert.Equal(("{{ bos }}", "Tiny.gguf", false), (info.EmbeddedChatTemplate, info.FileName, info.IsMoE));

        var bytes = File.ReadAllBytes(path);
        var version1 = (byte[])bytes.Clone();
        // The version sits in the four bytes just after the "GGUF" magic; a version of 1 is
        // rejected.
        BitConverter.GetBytes(1u).CopyTo(version1, 4);
        // Valid magic and version 3 followed by zeroed counts, so the header has no trained
        // context length and is rejected.
        var noContext = "GGUF"u8.ToArray().Concat(BitConverter.GetBytes(3u)).Concat(new byte[16]).ToArray();
        foreach (var (name, content) in new[]
        {
            ("text.gguf", "hello world"u8.ToArray()), ("v1.gguf", version1), ("noctx.gguf", noContext), ("cut.gguf", bytes[..300]),
        })
        {
            File.WriteAllBytes(Path.Combine(Dir, name), content);
            // Every bad file gives null, not an exception, as does the missing file below.
            Assert.Null(GgufMetadata.ReadHeader(Path.Combine(Dir, name)));
        }
        Assert.Null(GgufMetadata.ReadHeader(Path.Combine(Dir, "missing.gguf")));
    }

    /// <summary>
    /// First case: 5180 is the 4000 MB file plus the 400 + 780 extras, leaving 2560 MB; at 128 KiB
    /// per token that is 20480 tokens, snapped down to the 16384 step.
    /// </summary>
    [Theory]
    [InlineData(5180 + 2560, 131072, 16384)]   // 20480 tokens fit: snapped down the ladder
    [InlineData(1_000_000, 32768, 32768)]      // the trained window caps it
    [InlineData(1_000_000, 0, 131072)]         // unknown trained window: the 128K cap
    [InlineData(5000, 131072, 4096)]           // less free RAM than the model: MinCtx
    public void ContextIsAsMuchAsFreeRamAllowsOnTheLadder(long freeMb, int trained, int expected)
    {
        var estimate = ContextEstimator.FromInfo(Llama8B(trained), (ulong)freeMb);
        Assert.Equal(new ContextEstimate(expected, trained, (ulong)freeMb, 131072), estimate);
    }

    [Fact]
    public void ContextFallsBackWithoutKvDimensions()
    {
        // With no header, the context is chosen from free RAM alone: 8192 at 6144 MB and 4096 at
        // 3072 MB, with zero trained window and zero bytes per token.
        Assert.Equal(new ContextEstimate(8192, 0, 6144, 0), ContextEstimator.FromInfo(null!, 6144));
        Assert.Equal(4096, ContextEstimator.FromInfo(null!, 3072).ActualCtx);
        // With zero layers there is no per-token size, and the low free RAM picks 2048.
        Assert.Equal(new ContextEstimate(2048, 256, 3000, 0), ContextEstimator.FromInfo(new GgufInfo(3, "x", 256, 32, 0), 3000));
        // Embedding size only: 2 x layers x embd x 4 bytes per token (1 MB here).
        Assert.Equal(new ContextEstimate(8192, 131072, 1180 + 9000, 1 << 20), ContextEstimator.FromInfo(new GgufInfo(3, "x", 131072, 4096, 32), 1180 + 9000));
        Assert.Equal(new ContextEstimate(4096, 131072, 1_000_000, 0), ContextEstimator.FromInfo(new GgufInfo(3, "x", 131072, 0, 32), 1_000_000));
    }

    [Fact]
    public void KvCacheFollowsLayersHeadsAndDtype()
    {
        var llama = Llama8B(131072);
        Assert.Equal(4096, HardwareEstimator.EstimateKvCacheMb(llama, 32768));
        // Q8_0 and Q4_0 scale the F16 figure of 4096 MB by 34/64 and 18/64, giving 2176 and 1152.
        Assert.Equal(2176, HardwareEstimator.EstimateKvCacheMb(llama, 32768, KvDtype.Q8_0));
        Assert.Equal(1152, HardwareEstimator.EstimateKvCacheMb(llama, 32768, KvDtype.Q4_0));
        Assert.Equal(4000 + 4096 + 400 + 780, HardwareEstimator.EstimateModelRamMb(llama, 32768));

        // No KV heads or rope size: all heads, embd / heads each (Llama 2 7B).
        Assert.Equal(2048, HardwareEstimator.EstimateKvCacheMb(new GgufInfo(3, "llama", 4096, 4096, 32, NHead: 32), 4096));

        var unknown = new GgufInfo(3, "x", 4096, 0, 32, FileSizeMb: 4000);
        // With no embedding size and no head data, the cache cannot be sized and -1 comes back.
        Assert.Equal(-1, HardwareEstimator.EstimateKvCacheMb(unknown, 4096));
        // When the cache is unknown, the RAM total puts 800 in its place rather than adding the
        // -1.
        Assert.Equal(4000 + 800 + 400 + 780, HardwareEstimator.EstimateModelRamMb(unknown, 4096));
    }

    [Fact]
    public void AttachmentTokensFollowTextTypeScriptAndFileSize()
    {
        string File_(string name, string text)
        {
            var p = Path.Combine(Dir, name);
            File.WriteAllText(p, text);
            return p;
        }

        // Plain text is read from the file itself, at 3.9 characters a token.
        Assert.Equal(100, HardwareEstimator.EstimateAttachmentTokens(File_("a.txt", new string('a', 390)), ""));
        // When the file is missing, the text passed in is used instead.
        Assert.Equal(100, HardwareEstimator.EstimateAttachmentTokens(Path.Combine(Dir, "gone.json"), new string('{', 240)));
        // Cyrillic text counts as more tokens: 390 characters give 180 tokens, not 100.
        Assert.Equal(180, HardwareEstimator.EstimateAttachmentTokens(File_("ru.md", new string('я', 390)), ""));
        // Both this file and the PDF below come to one token per 8 bytes of file size.
        Assert.Equal(100, HardwareEstimator.EstimateAttachmentTokens(File_("b.bin", new string('b', 800)), ""));
        // A PDF whose text is short for its size counts by size.
        Assert.Equal(1000, HardwareEstimator.EstimateAttachmentTokens(File_("scan.pdf", new string('p', 8000)), "hi"));
        // A missing file with no text counts as zero tokens.
        Assert.Equal(0, HardwareEstimator.EstimateAttachmentTokens(Path.Combine(Dir, "gone.png"), ""));
    }
}
