/*
 * Finds model files under a folder that the caller does not already track. Untracked walks the
 * folder tree for .gguf files and drops tracked paths, projector files and files it cannot open.
 * It checks each remaining file's first bytes against Magic, reports mismatches through onInvalid
 * and returns the rest as sorted full paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorraRen.Services;

public static class ModelFolderScan
{
    private static readonly byte[] Magic = { 0x47, 0x47, 0x55, 0x46 };

    /// <summary>
    /// The sharing flags let this open a file that another process is writing or deleting; open
    /// errors propagate to the caller.
    /// </summary>
    public static bool HasGgufMagic(string path)
    {
        using var fs = new System.IO.FileStream(path, System.IO.FileMode.Open,
            System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete);
        return HasGgufMagic(fs);
    }

    /// <summary>
    /// Read may return fewer bytes than asked, so it loops until the buffer is full; a file shorter
    /// than Magic returns false.
    /// </summary>
    private static bool HasGgufMagic(System.IO.Stream s)
    {
        var buf = new byte[Magic.Length];
        int got = 0;
        while (got < buf.Length)
        {
            int n = s.Read(buf, got, buf.Length - got);
            if (n == 0) return false;
            got += n;
        }
        return buf.AsSpan().SequenceEqual(Magic);
    }

    public static List<string> Untracked(string modelsDir, IEnumerable<string> trackedFullPaths,
        Action<string>? onInvalid = null)
    {
        // Both sides go through GetFullPath and are compared case-insensitively, so differently
        // spelled or cased paths to the same file still match.
        var tracked = new HashSet<string>(
            trackedFullPaths.Select(System.IO.Path.GetFullPath),
            StringComparer.OrdinalIgnoreCase);

        var found = new List<string>();
        // A missing folder yields an empty list rather than an exception.
        if (!System.IO.Directory.Exists(modelsDir)) return found;

        // Inaccessible subfolders are skipped rather than ending the walk; hidden and
        // system files are left out.
        var opts = new System.IO.EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System,
        };

        foreach (string cand in System.IO.Directory.EnumerateFiles(modelsDir, "*.gguf", opts))
        {
            string full = System.IO.Path.GetFullPath(cand);
            if (tracked.Contains(full)) continue;
            if (System.IO.Path.GetFileName(full).Contains("mmproj", StringComparison.OrdinalIgnoreCase))
                continue; // a projector, not a model

            bool valid;
            try
            {
                using var fs = new System.IO.FileStream(full, System.IO.FileMode.Open,
                    System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                valid = HasGgufMagic(fs);
            }
            catch (System.IO.IOException)
            {
                continue; // mid-copy, locked, or vanished mid-scan
            }
            catch (UnauthorizedAccessException)
            {
                continue; // read ACL denied
            }

            // Only files that opened but lacked the signature reach onInvalid; files skipped for
            // locks or access are reported nowhere.
            if (!valid)
            {
                onInvalid?.Invoke(full);
                continue;
            }

            found.Add(full);
        }

        // Sorted case-insensitively so the result does not depend on enumeration order.
        found.Sort(StringComparer.OrdinalIgnoreCase);
        return found;
    }
}
