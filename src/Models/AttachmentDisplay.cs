using System;
using System.IO;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace TorraRen.Models;

internal static class AttachmentDisplay
{
    /// <summary>Human-readable byte count ("", "1.5 MB", "512 KB", "900 B") for an
    /// attachment's stored size; empty when the size is unknown.</summary>
    public static string FormatSize(long bytes)
    {
        if (bytes <= 0) return "";
        // Thresholds are strict: exactly 1048576 bytes shows "1024 KB", and exactly 1024 shows
        // "1024 B".
        if (bytes > 1024 * 1024) return FormattableString.Invariant($"{bytes / (1024.0 * 1024):0.0} MB");
        if (bytes > 1024) return FormattableString.Invariant($"{bytes / 1024.0:0} KB");
        return FormattableString.Invariant($"{bytes} B");
    }

    /// <summary>Thumbnail for an image attachment that still points at its original file.
    /// Null when this isn't an image, the source file's gone, or the file
    /// can't be loaded.</summary>
    public static ImageSource? Thumbnail(bool isImage, string path)
    {
        // File.Exists runs first so a moved or deleted original yields null instead of a broken
        // image.
        if (!isImage || string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        try
        {
            // Relative paths throw in the Uri constructor and fall to the null catch.
            return new BitmapImage(new Uri(path, UriKind.Absolute));
        }
        catch
        {
            return null;
        }
    }

    public static string FileType(string filename)
    {
        var ext = Path.GetExtension(filename).TrimStart('.').ToUpperInvariant();
        // Extensionless names and trailing dots both show "FILE".
        return ext.Length == 0 ? "FILE" : ext;
    }
}
