/*
 * Checks TextExtractor.ExtractAsync, which reads the text out of PDFs, Word documents and
 * plain-text files and returns null when there is nothing usable. The test files are built in
 * code, the PDF with PdfPig's builder and the .docx with the Open XML SDK, so their content is
 * known exactly.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using TorraRen.Services;
using PageSize = UglyToad.PdfPig.Content.PageSize;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace TorraRen.Tests;

public class TextExtractorTests
{
    private static readonly string Dir = Directory.CreateDirectory(Path.Combine(TestData.Home, "extract")).FullName;

    [Fact]
    public async Task DocumentsGiveTheirTextUpToTheCap()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(PageSize.A4).AddText("Quarterly report", 12, new PdfPoint(50, 700), font);
        builder.AddPage(PageSize.A4).AddText("Second page", 12, new PdfPoint(50, 700), font);
        var pdf = Path.Combine(Dir, "report.pdf");
        File.WriteAllBytes(pdf, builder.Build());
        // Text from both pages comes back, so extraction covers every page, not just the first.
        var pdfText = await TextExtractor.ExtractAsync(pdf, "application/pdf");
        Assert.Contains("Quarterly report", pdfText);
        Assert.Contains("Second page", pdfText);

        var docx = Path.Combine(Dir, "letter.docx");
        using (var doc = WordprocessingDocument.Create(docx, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new Document(new Body(
                new Paragraph(new Run(new Text("Dear team,"))), new Paragraph(new Run(new Text("Thanks.")))));
        // The generic MIME type does not stop the .docx from being read, and its paragraphs are
        // joined with a single newline.
        Assert.Equal("Dear team,\nThanks.", await TextExtractor.ExtractAsync(docx, "application/octet-stream"));

        var txt = Path.Combine(Dir, "long.txt");
        File.WriteAllText(txt, new string('a', 7999) + "bc" + new string('d', 1000));
        // The result is cut to 8000 characters: 7999 "a"s plus the "b", while the "c" and the "d"s
        // are dropped.
        Assert.Equal(new string('a', 7999) + "b", await TextExtractor.ExtractAsync(txt, "text/plain"));
    }

    [Fact]
    public async Task NothingUsefulGivesNull()
    {
        var bin = Path.Combine(Dir, "data.bin");
        File.WriteAllText(bin, "plain words");
        var blank = Path.Combine(Dir, "blank.md");
        File.WriteAllText(blank, " \n\t ");
        var broken = Path.Combine(Dir, "broken.pdf");
        File.WriteAllText(broken, "not a pdf");

        // A .bin file gives null even though it holds text and is passed a text MIME type.
        Assert.Null(await TextExtractor.ExtractAsync(bin, "text/plain"));
        // Text that is only whitespace gives null, not an empty string.
        Assert.Null(await TextExtractor.ExtractAsync(blank, "text/markdown"));
        // A file that is not really a PDF gives null instead of throwing, as does the missing file
        // below.
        Assert.Null(await TextExtractor.ExtractAsync(broken, "application/pdf"));
        Assert.Null(await TextExtractor.ExtractAsync(Path.Combine(Dir, "missing.txt"), "text/plain"));
    }
}
