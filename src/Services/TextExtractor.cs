using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;

namespace TorraRen.Services;

/// <summary>
/// Extracts plain text from an attachment so a model without vision can still
/// "look" at it: images via the Windows OCR engine,
/// PDFs via PdfPig, DOCX via OpenXml, plain text / markdown read directly.
/// </summary>
public static class TextExtractor
{
    /// <summary>Per-file text cap so one big attachment can't flood the context window.</summary>
    private const int PerFileCharLimit = 8000;

    /// <summary>Null when there's nothing useful to send (non-text binary, empty OCR result, read error).</summary>
    public static async Task<string?> ExtractAsync(string filePath, string mimeType)
    {
        try
        {
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            string? text;
            // Images are picked by MIME type; every other branch goes by file extension, so a
            // mislabelled image with a .pdf name is still parsed as PDF.
            if (mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                text = await OcrAsync(filePath);
            else if (ext == ".pdf")
                text = await Task.Run(() => ExtractPdf(filePath));
            else if (ext == ".docx")
                text = await Task.Run(() => ExtractDocx(filePath));
            else if (ext == ".txt" || ext == ".md")
                text = await File.ReadAllTextAsync(filePath);
            else
                return null;

            // Whitespace-only output counts as nothing to send, so callers never get an empty
            // string.
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Cuts to exactly 8000 characters, which may split a word or surrogate pair.
            return text.Length > PerFileCharLimit ? text[..PerFileCharLimit] : text;
        }
        catch (Exception)
        {
            // Any failure, including OCR, PDF or DOCX parse errors, becomes null rather than
            // reaching the caller.
            return null;
        }
    }

    /// <summary>Whether the Windows OCR engine can be created for the user's languages or English.</summary>
    public static bool IsOcrAvailable =>
        OcrEngine.TryCreateFromUserProfileLanguages() is not null
        || OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("en-US")) is not null
        || OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("en")) is not null;

    private static async Task<string?> OcrAsync(string path)
    {
        // Same fallback order as IsOcrAvailable, so the two agree on whether OCR works.
        var engine = OcrEngine.TryCreateFromUserProfileLanguages()
                     ?? OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("en-US"))
                     ?? OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("en"));
        if (engine is null) return null;

        var file = await StorageFile.GetFileFromPathAsync(path);
        using IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.Read);
        var decoder = await BitmapDecoder.CreateAsync(stream);

        // Screenshots/receipts can be enormous; the OCR engine caps dimensions,
        // so downscale anything past MaxImageDimension instead of failing.
        var maxDim = OcrEngine.MaxImageDimension;
        SoftwareBitmap bitmap;
        if (decoder.PixelWidth > maxDim || decoder.PixelHeight > maxDim)
        {
            // Scales by the longer side to keep aspect ratio; a 10000x5000 image with a max of
            // 4000 becomes 4000x2000.
            var scale = (double)maxDim / Math.Max(decoder.PixelWidth, decoder.PixelHeight);
            var transform = new BitmapTransform
            {
                ScaledWidth = (uint)(decoder.PixelWidth * scale),
                ScaledHeight = (uint)(decoder.PixelHeight * scale),
                InterpolationMode = BitmapInterpolationMode.Fant,
            };
            // EXIF orientation is applied only on this scaled path; the unscaled branch decodes
            // pixels as stored.
            bitmap = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
        }
        else
        {
            bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        }

        try
        {
            var result = await engine.RecognizeAsync(bitmap);
            // An empty result becomes "", which ExtractAsync then turns into null.
            return result?.Text ?? "";
        }
        finally
        {
            bitmap.Dispose();
        }
    }

    private static string ExtractPdf(string path)
    {
        using var document = PdfDocument.Open(path);
        var sb = new StringBuilder();
        foreach (var page in document.GetPages())
        {
            sb.AppendLine(page.Text);
            // Stops parsing further pages once past the cap; the final trim to exactly the limit
            // happens in ExtractAsync.
            if (sb.Length > PerFileCharLimit) break;
        }
        return sb.ToString();
    }

    private static string ExtractDocx(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        var body = doc.MainDocumentPart?.Document?.Body;
        if (body is null) return "";

        // Paragraph-per-line keeps list/heading structure that one flat InnerText would lose.
        return string.Join("\n", body.Descendants<Paragraph>().Select(p => p.InnerText));
    }
}
