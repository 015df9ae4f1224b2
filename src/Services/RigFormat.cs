using System;
using System.Text.RegularExpressions;

namespace TorraRen.Services;

/// <summary>Formats rig/hardware values to the whole-number form site users expect
/// ("9 GB", "v579") rather than storage precision ("8.7 GiB", "v579.0").</summary>
public static partial class RigFormat
{
    /// <summary>Megabytes rounded to whole gigabytes; 0 when size is unknown.</summary>
    public static int ToWholeGb(long megabytes)
        => megabytes > 0 ? (int)Math.Round(megabytes / 1024.0, MidpointRounding.AwayFromZero) : 0;

    /// <summary>Leading numeric part of a version string: "579.0" → "579", "2.1.0" → "2.1".
    /// Null when the string doesn't start with a digit.</summary>
    public static string? NumericVersion(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return null;
        var match = LeadingNumber().Match(version.Trim());
        if (!match.Success) return null;

        // drop trailing ".0" parts so 2.1.0 reads "2.1"
        var parts = match.Value.Split('.');
        // Walks back from the last part but keeps at least one, so "0.0" reads "0" and "579.0"
        // reads "579"; a non-zero middle part stops the walk, so "1.0.2" stays whole.
        var end = parts.Length;
        while (end > 1 && int.TryParse(parts[end - 1], out var p) && p == 0) end--;
        return string.Join('.', parts, 0, end);
    }

    /// <summary>
    /// Anchored at the start and only dot-separated digit runs, so "2.1-beta" yields "2.1" and "v2"
    /// fails to match.
    /// </summary>
    [GeneratedRegex(@"^\d+(\.\d+)*")]
    private static partial Regex LeadingNumber();
}
