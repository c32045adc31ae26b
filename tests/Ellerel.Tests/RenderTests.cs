/*
 * Renders one short document to PDF, DOCX, XLSX and HTML and checks that the text pulled from each
 * output holds the words of Words in order. The document mixes a heading, a styled span, a table,
 * a list and a row, so every block kind has to carry its text through each renderer.
 */
using DocumentFormat.OpenXml.Packaging;
using Ellerel.Core;
using UglyToad.PdfPig;

namespace Ellerel.Tests;

public class RenderTests
{
    /// <summary>
    /// Listed in the order ShortDocument places them, because AssertInOrder requires this exact
    /// order.
    /// </summary>
    private static readonly string[] Words = ["Quarterly", "Revenue", "grew", "strongly", "Region", "North", "Apples", "Pears", "Left", "Right"];

    private static Document ShortDocument() => Document.Create(doc => doc
        .PageSize(PageSize.A4)
        .Paragraph(p => p.Text("Quarterly Revenue", new TextStyle(FontSize: 18, FontWeight: FontWeight.BOLD))).Heading(1)
        .Paragraph(p => p.Text("grew ").Span("strongly", new TextStyle(Italic: true, Color: "#CC0000")))
        .Table(t => t.Columns(2).Row(r => r.Cell("Region").Cell("North")))
        .List(l => l.Item("Apples").Item("Pears"))
        .Row(r => r.FixedItem(100, p => p.Text("Left")).RelativeItem(p => p.Text("Right"))));

    private static void AssertInOrder(string text)
    {
        var at = 0;
        foreach (var word in Words)
        {
            // The search starts just past the previous match, so a word that occurs only before it
            // counts as out of order; the comparison is ordinal.
            var found = text.IndexOf(word, at, StringComparison.Ordinal);
            Assert.True(found >= 0, $"'{word}' missing or out of order in: {text}");
            at = found + word.Length;
        }
    }

    [Fact]
    public void ShortDocument_RendersItsWordsInOrderToEachFormat()
    {
        var document = ShortDocument();

        using (var pdf = PdfDocument.Open(document.Render(OutputFormat.PDF)))
            AssertInOrder(string.Join(" ", pdf.GetPages().Select(page => string.Join(" ", page.GetWords().Select(w => w.Text)))));

        using (var docx = WordprocessingDocument.Open(new MemoryStream(document.Render(OutputFormat.DOCX)), false))
            AssertInOrder(docx.MainDocumentPart!.Document!.Body!.InnerText);

        using (var xlsx = SpreadsheetDocument.Open(new MemoryStream(document.Render(OutputFormat.XLSX)), false))
        {
            // A workbook may have no shared string part, which gives "" here.
            var shared = xlsx.WorkbookPart!.SharedStringTablePart?.SharedStringTable.InnerText ?? "";
            var sheets = string.Concat(xlsx.WorkbookPart.WorksheetParts.Select(w => w.Worksheet.InnerText));
            // Cell text can sit in the shared strings or inline in the sheets, so the longer of
            // the two is checked.
            AssertInOrder(shared.Length > sheets.Length ? shared : sheets);
        }

        // The raw HTML markup is searched; tags between words do no harm because only the order is
        // tested.
        AssertInOrder(System.Text.Encoding.UTF8.GetString(document.Render(OutputFormat.HTML)));
    }
}
