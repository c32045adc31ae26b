/*
 * Test helpers that render a Document and reopen the bytes with the reader for that format: PdfPig
 * for PDF, the Open XML SDK for DOCX and XLSX, and UTF-8 decoding for HTML. Tests call these
 * helpers to assert on the output the way a reader of the file sees it. The DOCX and XLSX openers
 * wrap the bytes in a MemoryStream and open the package read-only, and the caller disposes what
 * they return. Images supplies small encoded pictures to put into documents.
 */
using DocumentFormat.OpenXml.Packaging;
using Ellerel.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Ellerel.Tests;

/// <summary>Opens each format a document renders to, the way a reader of the file sees it.</summary>
internal static class Formats
{
    /// <summary>
    /// Options are passed on only when given, so the null case goes through the Render overload
    /// that takes no options.
    /// </summary>
    public static PdfDocument Pdf(Document document, PdfRenderOptions? options = null) =>
        PdfDocument.Open(options is null ? document.Render(OutputFormat.PDF) : document.Render(OutputFormat.PDF, options));

    public static WordprocessingDocument Docx(Document document) =>
        WordprocessingDocument.Open(new MemoryStream(document.Render(OutputFormat.DOCX)), false);

    public static SpreadsheetDocument Xlsx(Document document) =>
        SpreadsheetDocument.Open(new MemoryStream(document.Render(OutputFormat.XLSX)), false);

    public static string Html(Document document) => System.Text.Encoding.UTF8.GetString(document.Render(OutputFormat.HTML));

    /// <summary>The body XML of the DOCX.</summary>
    public static string DocxBody(Document document)
    {
        // The package is disposed on return, so only the XML string leaves this method.
        using var docx = Docx(document);
        return docx.MainDocumentPart!.Document!.Body!.OuterXml;
    }

    /// <summary>The first sheet's XML of the XLSX.</summary>
    public static string XlsxSheet(Document document)
    {
        using var xlsx = Xlsx(document);
        // Takes the first worksheet part in package order, which matters once a document yields
        // several sheets.
        return xlsx.WorkbookPart!.WorksheetParts.First().Worksheet.OuterXml;
    }

    /// <summary>
    /// First throws when no word on the page has exactly this text; when the text repeats, the
    /// first word PdfPig reports wins.
    /// </summary>
    public static Word Word(Page page, string text) => page.GetWords().First(w => w.Text == text);

    /// <summary>
    /// Words are joined with single spaces whatever their position, so assertions can look for
    /// phrases that run across lines.
    /// </summary>
    public static string Text(Page page) => string.Join(" ", page.GetWords().Select(w => w.Text));
}

/// <summary>Small images made on the spot, one per format.</summary>
internal static class Images
{
    public static byte[] Make(int width, int height, SixLabors.ImageSharp.Formats.IImageEncoder encoder)
    {
        // Every pixel gets one solid colour, so the bytes stay small and only the size and the
        // encoder differ between calls.
        using var image = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgb24>(width, height, new(200, 60, 30));
        using var stream = new MemoryStream();
        image.Save(stream, encoder);
        return stream.ToArray();
    }

    public static byte[] Png(int width = 80, int height = 40) => Make(width, height, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
    public static byte[] Jpeg(int width = 60, int height = 30) => Make(width, height, new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder());
    public static byte[] Gif(int width = 20, int height = 20) => Make(width, height, new SixLabors.ImageSharp.Formats.Gif.GifEncoder());
}
