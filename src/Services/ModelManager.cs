using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TorraRen.Models;

namespace TorraRen.Services;

/// <summary>
/// The set of available GGUF models — every real .gguf file in the Models folder.
/// Each model's parameters come from the GGUF header + quant in its filename, never a
/// hardcoded list. The manifest follows the folder: deleting or adding a .gguf file is the whole truth.
/// </summary>
public sealed class ModelManager
{
    private readonly List<ModelInfo> _models = new();
    public IReadOnlyList<ModelInfo> Models => _models;

    /// <summary>
    /// Rebuilds the in-memory list from the manifest; a missing, unreadable or null manifest leaves
    /// the list empty for the folder scan to refill.
    /// </summary>
    public void Load()
    {
        AppPaths.EnsureDirectories();
        _models.Clear();
        if (File.Exists(AppPaths.ManifestPath))
        {
            try
            {
                var json = File.ReadAllText(AppPaths.ManifestPath);
                var loaded = JsonSerializer.Deserialize<List<ModelInfo>>(json, JsonOpts);
                if (loaded is not null)
                    _models.AddRange(loaded);
            }
            catch
            {
                // Corrupt manifest — start fresh; the folder scan rebuilds it.
            }
        }

        // Backfill model facts for manifests saved before these fields existed.
        bool changed = false;
        foreach (var m in _models)
        {
            // Entries that already have a training context are skipped, so each header is read at
            // most once across loads.
            if (m.NCtxTrain > 0)
                continue;
            var info = GgufMetadata.ReadHeader(GetModelPath(m));
            if (info is not null && info.NCtxTrain > 0)
            {
                m.NCtxTrain = info.NCtxTrain;
                changed = true;
            }
        }
        // Writes the manifest only when a backfill actually changed something, so a normal load
        // leaves the file untouched.
        if (changed)
            Save();
    }

    public void Save()
    {
        AppPaths.EnsureDirectories();
        File.WriteAllText(AppPaths.ManifestPath, JsonSerializer.Serialize(_models, JsonOpts));
    }

    /// <summary>Paths with a copy in progress (AddModelAsync) — shared with the folder scan.</summary>
    private readonly HashSet<string> _inFlight = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>One skip-log line per bogus file per session — no spamming.</summary>
    private readonly HashSet<string> _loggedInvalid = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Scans the Models folder and makes the manifest match it exactly: new .gguf files get
    /// added BY THEIR REAL FILENAME, and entries whose file is gone are removed. Returns true
    /// if the manifest changed. A file being actively copied in is never pruned.
    /// </summary>
    public bool ScanFolder()
    {
        AppPaths.EnsureDirectories();

        // Tracked paths are captured before pruning, so a pruned entry's path still counts as
        // tracked during this scan.
        var tracked = new List<string>();
        foreach (var m in _models)
            tracked.Add(GetModelPath(m));

        // Prune entries whose backing file is gone — deleting a .gguf in Explorer is the intent.
        int removed = _models.RemoveAll(m =>
            !_inFlight.Contains(Path.GetFullPath(GetModelPath(m))) &&
            !File.Exists(GetModelPath(m)));

        int added = 0;
        foreach (var path in ModelFolderScan.Untracked(AppPaths.ModelsDir, tracked, LogInvalidFile))
        {
            // Untracked paths are compared as returned by the scan; a copy started by
            // AddModelAsync is skipped until its finally block clears the key.
            if (_inFlight.Contains(path))
                continue; // mid-copy; picked up on a later scan

            var fi = new FileInfo(path);
            var info = GgufMetadata.ReadHeader(path);
            _models.Add(new ModelInfo
            {
                Id = Guid.NewGuid().ToString("N"),
                DisplayName = CleanDisplayName(path, info),
                FileName = Path.GetRelativePath(AppPaths.ModelsDir, path),
                SizeBytes = fi.Length,
                AddedAt = new DateTimeOffset(fi.CreationTimeUtc).ToUnixTimeSeconds(),
                NCtxTrain = info?.NCtxTrain ?? 0,
            });
            added++;
        }

        bool changedAny = added > 0 || removed > 0;
        if (changedAny)
            Save();
        return changedAny;
    }

    /// <summary>
    /// Logs ONE line per bogus file to models.log in the app's own data folder.
    /// </summary>
    private void LogInvalidFile(string path)
    {
        // HashSet.Add returns false for a path already logged, which caps logging at one line per
        // path per session.
        if (!_loggedInvalid.Add(path))
            return;
        var line = $"{DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss}Z  skipped, not a GGUF file (bad magic bytes): {path}";
        try { File.AppendAllText(Path.Combine(AppPaths.Root, "models.log"), line + Environment.NewLine); }
        catch { /* logging only */ }
    }

    /// <summary>Full on-disk path of a model's GGUF file.</summary>
    public string GetModelPath(ModelInfo m) => Path.Combine(AppPaths.ModelsDir, m.FileName);

    public ModelInfo? FindById(string? id) =>
        string.IsNullOrEmpty(id) ? null : _models.Find(m => m.Id == id);

    /// <summary>
    /// Copies a GGUF (or any picked file) into the Models folder with byte-level progress.
    /// Produces a complete independent copy — never a shortcut, hard link, or move.
    /// </summary>
    public async Task<ModelInfo> AddModelAsync(
        string sourcePath, IProgress<CopyProgress>? progress, CancellationToken ct)
    {
        AppPaths.EnsureDirectories();
        // MakeUnique picks a free "name (n).gguf", and CreateNew below throws instead of
        // overwriting if that name is taken before the copy opens.
        var destPath = MakeUnique(Path.Combine(AppPaths.ModelsDir, Path.GetFileName(sourcePath)));
        var inFlightKey = Path.GetFullPath(destPath);
        // Registered before the file exists, so a concurrent ScanFolder neither adds the
        // half-written file nor prunes it.
        _inFlight.Add(inFlightKey);
        try
        {
            var source = new FileInfo(sourcePath);
            long total = source.Length;
            long copied = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var buffer = new byte[1024 * 1024];
            bool created = false;

            try
            {
                using var src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
                using var dst = new FileStream(destPath, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
                created = true;
                int read;
                while ((read = await src.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                    copied += read;
                    // Average MB/s since the start; the 1 ms floor avoids dividing by zero on the
                    // first chunk. For example, 512 MiB copied in 4 s reports 128.
                    var mbps = (copied / 1048576.0) / Math.Max(0.001, sw.Elapsed.TotalSeconds);
                    progress?.Report(new CopyProgress(copied, total, mbps));
                }
            }
            catch
            {
                // Also runs on cancellation, so the partial file is removed before the exception
                // propagates. A file this call did not create is left alone.
                if (created) TryDelete(destPath); // never leave a partial/corrupt copy in the library
                throw;
            }

            // Read after the streams are disposed, so the header is read from the finished file.
            var info = GgufMetadata.ReadHeader(destPath);

            var model = new ModelInfo
            {
                Id = Guid.NewGuid().ToString("N"),
                DisplayName = CleanDisplayName(destPath, info),
                FileName = Path.GetFileName(destPath),
                SizeBytes = total,
                AddedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                NCtxTrain = info?.NCtxTrain ?? 0,
            };
            _models.Add(model);
            Save();
            return model;
        }
        finally
        {
            // Cleared on success and on failure alike; a leaked key would stop the scan from ever
            // pruning or adding that path.
            _inFlight.Remove(inFlightKey);
        }
    }

    public void RemoveModel(ModelInfo model)
    {
        // The file is deleted before the entry is removed; a failed delete is swallowed, so the
        // entry still goes and a later scan can add the file back.
        TryDelete(GetModelPath(model));
        _models.Remove(model);
        Save();
    }

    public void Rename(ModelInfo model, string newName)
    {
        // A blank name keeps the old one, and Save still runs either way.
        model.DisplayName = string.IsNullOrWhiteSpace(newName) ? model.DisplayName : newName.Trim();
        Save();
    }

    // ── Naming ──

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// Quant tag: IQ/Q followed by digits and tag characters (Q4_K_M, IQ2_XS), or BF16/F16/F32,
    /// with an optional leading separator and ending at a separator or the end of the name.
    /// </summary>
    private static readonly Regex QuantRe = new(
        @"[-_.·\s]?(IQ[0-9]+[A-Z0-9_]*|Q[0-9]+[A-Z0-9_]*|BF16|F16|F32)(?=$|[-_.·\s])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Map en/em dashes to hyphens — every display transform shares one separator.</summary>
    private static string NormalizeSeparators(string s) =>
        s.Replace('–', '-').Replace('—', '-').Replace('‑', '-').Replace('‐', '-').Replace('\u00A0', ' ');

    /// <summary>
    /// Lowercase identity for dedup and preset matching: quant tags stripped and
    /// every separator run collapsed to a single space.
    /// </summary>
    public static string CanonicalKey(string? s)
    {
        if (string.IsNullOrEmpty(s))
            return "";
        // Separators are normalized before quant stripping, so an en-dash before the quant is
        // removed along with the tag.
        s = QuantRe.Replace(NormalizeSeparators(s), "");
        // For example, "Llama-3_8B.Q4_K_M" becomes "llama 3 8b" once the quant is stripped and
        // separator runs are collapsed.
        s = Regex.Replace(s, @"[-_.·\s]+", " ");
        return s.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Friendly display name: quant tag dropped, hyphens and underscores turned into spaces,
    /// and the quant kept as a suffix ("Usurper Abliterated EE2 v2 Preview · Q4") so the
    /// catalog distinguishes downloads.
    /// </summary>
    public static string CleanDisplayName(string path, GgufInfo? info = null)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var baseName = QuantRe.Replace(NormalizeSeparators(name), "")
            .Replace('-', ' ').Replace('_', ' ');
        baseName = Regex.Replace(baseName, @"\s+", " ").Trim();
        // A name that was only a quant tag, such as "Q4_K_M", would strip to nothing, so the raw
        // file name is kept instead.
        if (baseName.Length == 0)
            baseName = name;

        // The header file type takes precedence over the name; a header that can't be read falls
        // back to the filename tag.
        var quant = ShortQuantFromFileType(info?.FileType) ?? QuantFromName(name);
        // ShortQuant returns an empty string for an unmapped tag, and that empty string means no
        // suffix is added.
        return quant is { Length: > 0 } ? baseName + " · " + quant : baseName;
    }

    /// <summary>Short quant label ("Q4_K_M" -> "Q4") from a filename, or null.</summary>
    private static string? QuantFromName(string name)
    {
        var m = QuantRe.Match(NormalizeSeparators(name));
        return m.Success ? ShortQuant(m.Groups[1].Value) : null;
    }

    private static string ShortQuant(string q)
    {
        // The IQ prefixes are checked first; a "Q" prefix test could never match an "IQ" string
        // anyway, but this order keeps the families distinct.
        var u = q.ToUpperInvariant();
        if (u.StartsWith("IQ4")) return "IQ4";
        if (u.StartsWith("IQ3")) return "IQ3";
        if (u.StartsWith("IQ2")) return "IQ2";
        if (u.StartsWith("IQ1")) return "IQ1";
        if (u.StartsWith("Q2")) return "Q2";
        if (u.StartsWith("Q3")) return "Q3";
        if (u.StartsWith("Q4")) return "Q4";
        if (u.StartsWith("Q5")) return "Q5";
        if (u.StartsWith("Q6")) return "Q6";
        if (u.StartsWith("Q8")) return "Q8";
        if (u == "BF16" || u == "F16") return "F16";
        if (u == "F32") return "F32";
        return "";
    }

    /// <summary>Short quant label from the GGUF file-type id (llama.cpp ftype numbering), or null.</summary>
    private static string? ShortQuantFromFileType(int? ft) => ft switch
    {
        0 => "F32",
        1 or 32 => "F16",
        2 or 3 or 14 or 15 => "Q4",
        8 or 9 or 16 or 17 => "Q5",
        18 => "Q6",
        7 => "Q8",
        10 or 21 => "Q2",
        11 or 12 or 13 => "Q3",
        19 or 20 or 28 or 29 => "IQ2",
        22 or 23 or 26 or 27 => "IQ3",
        25 or 30 => "IQ4",
        24 or 31 => "IQ1",
        _ => null,
    };

    private static string MakeUnique(string path)
    {
        if (!File.Exists(path))
            return path;
        var dir = Path.GetDirectoryName(path)!;
        var baseName = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // Unbounded counter: "a.gguf" tries "a (1).gguf", then "a (2).gguf", and so on until a
        // free name is found.
        for (int i = 1; ; i++)
        {
            var candidate = Path.Combine(dir, $"{baseName} ({i}){ext}");
            if (!File.Exists(candidate))
                return candidate;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Best effort.
        }
    }
}
