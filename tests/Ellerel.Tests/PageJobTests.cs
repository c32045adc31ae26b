/*
 * End-to-end tests that build Documents through the fluent builder and check each rendering: PDF
 * through PdfPig word, path and image positions, DOCX and XLSX through their Open XML parts, and
 * HTML through its raw markup. They cover tables, images, header and footer bands, sections,
 * watermarks and page backgrounds. Most tests render one document to several formats, so the same
 * content is checked in each. Throwing asserts pin which builder arguments are refused and with
 * which exception type. BandDocument and BackgroundDocument build documents shared by tests, and
 * Latin1 turns PDF bytes into text for regex checks.
 */
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Ellerel.Core;
using UglyToad.PdfPig.Tokens;
using static Ellerel.Tests.Formats;
using Color = Ellerel.Core.Color;
using Document = Ellerel.Core.Document;
using PageSize = Ellerel.Core.PageSize;
using TableRow = DocumentFormat.OpenXml.Wordprocessing.TableRow;
using TextAlignment = Ellerel.Core.TextAlignment;

namespace Ellerel.Tests;

public class PageJobTests
{
    [Fact]
    public void Table_ColumnsSpansNestedTablesAndCellStyles_ReachEveryFormat()
    {
        var styled = new CellStyle(Padding: new Thickness(6), Border: new CellBorder(1, 1, 1, 1, "#000000"), BackgroundColor: "#EEEEEE", HorizontalAlignment: TextAlignment.RIGHT);
        // A4 is 595 points wide, so margin 40 leaves a table from 40 to 555, 515 points wide. The
        // fixed column takes 115, and the other 400 split 2:1 into about 266.67 and 133.33, so the
        // columns start at 40, 155 and about 421.67.
        var document = Document.Create(d => d.PageSize(PageSize.A4).Margin(40).MinRowHeight(30)
            .Table(t => t.Columns(c => c.FixedColumn(115).RelativeColumn(2).RelativeColumn())
                .Header(r => r.Cell("H1").Cell("H2").Cell("H3"))
                .Row(r => r.Cell("wide", columnSpan: 2).Cell("styled", styled))
                .Row(r => r.Cell("tall", rowSpan: 2).Cell("a").Cell("b"))
                .Row(r => r.Cell("c").Cell("d"))
                .Row(r => r.Cell("outer").Cell(n => n.Columns(2).Row(i => i.Cell("in1").Cell("in2"))).Cell("e"))
                .Footer(r => r.Cell("F1").Cell("F2").Cell("F3"))));

        using (var pdf = Pdf(document))
        {
            var page = pdf.GetPage(1);
            // Each header word starts 4 points inside its column, so subtracting 4 recovers the
            // column edges; 421.67 rounds to 422.
            Assert.Equal([40, 155, 422], new[] { "H1", "H2", "H3" }.Select(h => Math.Round(Word(page, h).BoundingBox.Left - 4)));
            // Right-aligned with padding 6, the word ends 6 points short of the content edge at
            // 555, to the nearest point.
            Assert.Equal(555 - 6, Word(page, "styled").BoundingBox.Right, 0);
            Assert.True(Word(page, "in2").BoundingBox.Left > Word(page, "in1").BoundingBox.Right);
            // PDF y grows upward, so the footer row lying below the last body row means its Top is
            // smaller than that row's Bottom.
            Assert.True(Word(page, "F1").BoundingBox.Top < Word(page, "outer").BoundingBox.Bottom);
            // The header row is 30 high from MinRowHeight, so the header and first body baselines
            // lie 30 apart, within half a point.
            Assert.Equal(30, Word(page, "H1").Letters[0].StartBaseLine.Y - Word(page, "wide").Letters[0].StartBaseLine.Y, 0.5);
        }

        using (var docx = Docx(document))
        {
            var body = docx.MainDocumentPart!.Document!.Body!;
            var outer = body.Elements<DocumentFormat.OpenXml.Wordprocessing.Table>().Single();
            // The first row carries the marker that repeats it as the table header.
            Assert.NotNull(outer.Elements<TableRow>().First().TableRowProperties!.GetFirstChild<TableHeader>());
            // Only the "wide" cell spans columns, so there is exactly one gridSpan, and its value
            // is 2.
            Assert.Equal(2, outer.Descendants<GridSpan>().Single().Val!.Value);
            // The rowSpan 2 cell yields one vMerge that starts the merge and one on the cell below
            // that continues it.
            Assert.Equal(2, outer.Descendants<VerticalMerge>().Count());
            // Exactly one cell holds a table, and the outer table is the body's only top-level
            // table.
            Assert.Single(outer.Descendants<DocumentFormat.OpenXml.Wordprocessing.TableCell>(), c => c.Elements<DocumentFormat.OpenXml.Wordprocessing.Table>().Any());
            var xml = outer.OuterXml;
            Assert.Contains("w:fill=\"EEEEEE\"", xml);
            Assert.Contains("<w:tcBorders>", xml);
            Assert.Contains("<w:jc w:val=\"right\" />", xml);
        }
        // The cells that continue a merge hold an empty paragraph, not the merged content again.
        var merged = DocxBody(Document.Create(d => d.Table(t => t.Columns(3)
            .Row(r => r.Cell(n => n.Columns(1).Row(i => i.Cell("in3")), rowSpan: 2).Cell(p => p.Text("tall").Span("er"), rowSpan: 2).Cell("x"))
            .Row(r => r.Cell("y")))));
        // Both cells span two rows, so the second row holds two continuation cells, each ending in
        // an empty paragraph; two matches split the XML into 3 pieces.
        Assert.Equal(3, merged.Split("<w:vMerge /></w:tcPr><w:p />").Length);
        // The text comes as the spans "tall" and "er", so ">tall<" matches the first run; a single
        // copy splits into 2 pieces.
        Assert.Equal(2, merged.Split(">tall<").Length);

        var sheet = XlsxSheet(document);
        // The header takes row 1, so the colspan cell is in row 2; the pattern lets its end column
        // be any of B to D.
        Assert.Matches("<x:mergeCell ref=\"A2:[B-D]2\" />", sheet);
        // The rowSpan cell covers rows 3 and 4 of column A.
        Assert.Contains("<x:mergeCell ref=\"A3:A4\" />", sheet);

        var html = Html(document);
        Assert.Contains("<thead>", html);
        Assert.Contains("<tfoot>", html);
        Assert.Contains("<td colspan=\"2\">", html);
        Assert.Contains("<td rowspan=\"2\">", html);
        // The nested table sits directly inside a plain td.
        Assert.Matches("<td><table>", html);
        Assert.Contains("background-color:#EEEEEE;text-align:right", html);
    }

    [Fact]
    public void LongTable_RepeatsItsHeaderRowOnEveryPage_AndStaysApartFromTheTableBefore()
    {
        // On A5, 120 rows force the second table across several pages, and the first table sits
        // above it on page one.
        var document = Document.Create(d => d.PageSize(PageSize.A5)
            .Table(t => t.Columns(1).Header(r => r.Cell("Before")).Row(r => r.Cell("x")))
            .Table(t =>
            {
                t.Columns(2).Header(r => r.Cell("Name").Cell("Value"));
                for (var i = 0; i < 120; i++) t.Row(r => r.Cell($"row{i}").Cell("v"));
            }));

        using var pdf = Pdf(document);
        Assert.True(pdf.NumberOfPages > 2);
        // Page one is skipped because "Before" is above "Name" there. On each later page the
        // repeated header must be the topmost line, compared by baseline.
        foreach (var page in pdf.GetPages().Skip(1))
        {
            var top = page.GetWords().Max(w => w.Letters[0].StartBaseLine.Y);
            Assert.Equal(top, Word(page, "Name").Letters[0].StartBaseLine.Y);
        }
        // Counting row words over all pages shows that no row is dropped or printed twice at a
        // page break.
        Assert.Equal(120, pdf.GetPages().Sum(p => p.GetWords().Count(w => w.Text.StartsWith("row"))));

        using var docx = Docx(document);
        var tables = docx.MainDocumentPart!.Document!.Body!.Elements<DocumentFormat.OpenXml.Wordprocessing.Table>().ToList();
        Assert.Equal(2, tables.Count);
        // A paragraph sits between the two tables in the DOCX body, so they are not adjacent
        // siblings.
        Assert.IsType<DocumentFormat.OpenXml.Wordprocessing.Paragraph>(tables[1].PreviousSibling());
        // InnerText joins the cell texts, so the header row reads "NameValue" and its first 4
        // characters are compared.
        Assert.Equal("Name", tables[1].Elements<TableRow>().First(r => r.TableRowProperties?.GetFirstChild<TableHeader>() is not null).InnerText[..4]);
    }

    [Fact]
    public void Images_AreEmbeddedAtTheirFittedSizeInEveryFormat_AndNonImagesAreRefused()
    {
        // A4's 595-point width minus two margins of 50 leaves a 495-point content width.
        var document = Document.Create(d => d.PageSize(PageSize.A4).Margin(50)
            .Image(Images.Png(), ImageFit.ORIGINAL)
            .Image(Images.Jpeg(), ImageFit.WIDTH)
            .Image(Images.Png(), width: 40, alignment: TextAlignment.CENTER)
            .Image(Images.Gif(), ImageFit.ORIGINAL));

        using (var pdf = Pdf(document))
        {
            var images = pdf.GetPages().SelectMany(p => p.GetImages()).ToList();
            Assert.Equal(4, images.Count);
            // ORIGINAL draws the 80 by 40 pixel PNG at 80 by 40 points.
            Assert.Equal((80, 40), (images[0].Bounds.Width, images[0].Bounds.Height));
            // WIDTH scales the 60 by 30 JPEG to the 495-point content width, and the height keeps
            // the 2:1 ratio: 495 / 2 = 247.5.
            Assert.Equal((495, 247.5), (images[1].Bounds.Width, images[1].Bounds.Height));
            // The JPEG is stored under the DCTDecode filter, so it stays JPEG data inside the PDF.
            Assert.Contains(images[1].ImageDictionary.Data, e => e.Key == "Filter" && e.Value.ToString()!.Contains("DCTDecode"));
            // Centred at width 40, the image's centre lies at 595 / 2 = 297.5.
            Assert.Equal(297.5, images[2].Bounds.Centroid.X, 1);
            Assert.Equal(40, images[2].Bounds.Width, 1);
            Assert.Equal((20, 20), (images[3].Bounds.Width, images[3].Bounds.Height));
            // PdfPig can turn the GIF's stored image back into PNG.
            Assert.True(images[3].TryGetPng(out _));
        }

        using (var docx = Docx(document))
        {
            Assert.Equal(4, docx.MainDocumentPart!.ImageParts.Count());
            // There are only two PNG inputs, so three PNG parts mean one input of another type is
            // stored as PNG.
            Assert.Equal(3, docx.MainDocumentPart.ImageParts.Count(p => p.ContentType == "image/png"));
        }

        using (var xlsx = Xlsx(document))
            Assert.Equal(4, xlsx.WorkbookPart!.WorksheetParts.First().DrawingsPart!.ImageParts.Count());

        var html = Html(document);
        // As in DOCX, three PNG data URIs and one JPEG come from two PNG inputs, one JPEG input
        // and one GIF input.
        Assert.Equal(3, Regex.Matches(html, "<img [^>]*src=\"data:image/png;base64,").Count);
        Assert.Single(Regex.Matches(html, "<img [^>]*src=\"data:image/jpeg;base64,"));

        // Bytes in no known image format are refused while the document is built.
        Assert.Throws<NotSupportedException>(() => Document.Create(d => d.Image("not an image"u8.ToArray())));
    }

    /// <summary>
    /// A fixed creation date makes the RenderDate text predictable, and two page breaks give three
    /// pages.
    /// </summary>
    private static Document BandDocument() => Document.Create(d => d.PageSize(PageSize.A5).Margin(30)
        .Metadata(new DocumentMetadata(CreationDate: new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero)))
        .Header(h => h.Paragraph(p => p.Text("Made ").RenderDate("yyyy-MM-dd")))
        .Footer(f => f.PageXofY())
        .FirstPageHeader(h => h.Text("Cover header"))
        .FirstPageFooter(f => f.Text("Cover footer"))
        .Paragraph(p => p.Text("Body says ").PageNumber().Span(" of ").TotalPages())
        .PageBreak().Paragraph(p => p.Text("Middle"))
        .Table(t => t.Columns(1).Row(r => r.Cell(n => n.Columns(1).Row(i => i.Cell(p => p.Text("Nested ").RenderDate("yyyy-MM-dd"))))))
        .PageBreak().Paragraph(p => p.Text("Last")));

    [Fact]
    public void HeadersAndFooters_FillTheirFieldsPerPageAndFirstPageBandsOnlyOnPageOne()
    {
        var document = BandDocument();

        using (var pdf = Pdf(document))
        {
            Assert.Equal(3, pdf.NumberOfPages);
            // Page one shows the first-page bands in place of the running ones, so "Made" from the
            // running header is absent.
            var first = Text(pdf.GetPage(1));
            Assert.Contains("Cover header", first);
            Assert.Contains("Cover footer", first);
            // The page number and page total are filled per page in the body as well.
            Assert.Contains("Body says 1 of 3", first);
            Assert.DoesNotContain("Made", first);
            var second = Text(pdf.GetPage(2));
            Assert.Contains("Made 2024-05-06", second);
            // PageXofY fills to "Page X of Y" in each running footer.
            Assert.Contains("Page 2 of 3", second);
            Assert.DoesNotContain("Cover", second);
        }

        using (var docx = Docx(document))
        {
            var footers = string.Concat(docx.MainDocumentPart!.FooterParts.Select(f => f.Footer!.OuterXml));
            // DOCX keeps page numbers as PAGE and NUMPAGES field codes, which the reading
            // application fills in when it lays out the pages.
            Assert.Contains(" PAGE ", footers);
            Assert.Contains(" NUMPAGES ", footers);
            // TotalPages in the body paragraph also becomes a NUMPAGES field.
            Assert.Contains(" NUMPAGES ", docx.MainDocumentPart.Document!.Body!.OuterXml);
            // A single titlePg element turns on the separate first-page header and footer.
            Assert.NotNull(docx.MainDocumentPart.Document.Body.Descendants<TitlePage>().SingleOrDefault());
            // The date inside the nested table is written out as text.
            Assert.Contains("Nested 2024-05-06", docx.MainDocumentPart.Document.Body.InnerText);
        }

        var sheet = XlsxSheet(document);
        // In XLSX header codes, &L aligns left, &P is the page number and &N the page count, with
        // & escaped as &amp; in the XML.
        Assert.Contains("<x:oddFooter>&amp;LPage &amp;P of &amp;N</x:oddFooter>", sheet);
        Assert.Contains("<x:oddHeader>&amp;LMade 2024-05-06</x:oddHeader>", sheet);
        Assert.Contains("<x:firstHeader>&amp;LCover header</x:firstHeader>", sheet);

        // A first-page header alone keeps the running footer on page one.
        using var coverOnly = Docx(Document.Create(d => d.PageSize(PageSize.A5).FirstPageHeader(h => h.Text("Cover"))
            .Footer(f => f.Text("Running footer")).Paragraph(p => p.Text("One"))));
        // With titlePg on, page one uses the first-type footer, so that footer must exist and hold
        // the running footer's text.
        var firstFooter = coverOnly.MainDocumentPart!.Document!.Body!.Descendants<FooterReference>().Single(r => r.Type! == HeaderFooterValues.First);
        Assert.Equal("Running footer", ((FooterPart)coverOnly.MainDocumentPart.GetPartById(firstFooter.Id!)).Footer!.InnerText);
    }

    [Fact]
    public void Band_HoldsATableARowAndAnImage()
    {
        // The header band mixes a table, a list, a row of a fixed and a relative item, and an
        // image, and it repeats on both pages.
        var document = Document.Create(d => d.PageSize(PageSize.A5)
            .Header(h => h.Table(t => t.Columns(2).Row(r => r.Cell("T1").Cell("T2"))).List(l => l.Item("alpha").Item("beta"))
                .Row(r => r.FixedItem(60, p => p.Text("R1")).RelativeItem(p => p.Text("R2")))
                .Image(Images.Png(), width: 30))
            .Paragraph(p => p.Text("One")).PageBreak().Paragraph(p => p.Text("Two")));

        using (var pdf = Pdf(document))
        {
            foreach (var page in pdf.GetPages())
            {
                // The filter keeps two-letter words starting with T or R, and they must come in
                // this order on every page.
                Assert.Equal(["T1", "T2", "R1", "R2"], page.GetWords().Select(w => w.Text).Where(w => w.Length == 2 && w[0] is 'T' or 'R'));
                // The header image is the only image on each page.
                Assert.Single(page.GetImages());
            }
        }

        using var docx = Docx(document);
        // Both pages share one DOCX header part.
        var header = Assert.Single(docx.MainDocumentPart!.HeaderParts);
        Assert.Equal(2, header.Header!.Elements<DocumentFormat.OpenXml.Wordprocessing.Table>().Count());
        Assert.Single(header.ImageParts);
        // InnerText puts no separator between list items, so they read as "alphabeta".
        Assert.Contains("alphabeta", header.Header.InnerText);
    }

    [Fact]
    public void Sections_EachKeepTheirOwnPageSettingsHeaderAndBackground()
    {
        // The page size is set once on the document. The second section turns the page landscape,
        // and only the first section has a background colour.
        var document = Document.Create(d => d.PageSize(PageSize.A4)
            .Section(s => s.Margin(30).Header(h => h.Text("Portrait header")).PageBackground(b => b.Color("#FFEEDD"))
                .Paragraph(p => p.Text("Upright")))
            .Section(s => s.Orientation(PageOrientation.LANDSCAPE).Margin(60).Header(h => h.Text("Landscape header"))
                .Paragraph(p => p.Text("Sideways"))));

        using (var pdf = Pdf(document))
        {
            var (one, two) = (pdf.GetPage(1), pdf.GetPage(2));
            // A4 is 595 by 842 points, and landscape swaps width and height.
            Assert.Equal((595, 842), (one.Width, one.Height));
            Assert.Equal((842, 595), (two.Width, two.Height));
            // Each section's own margin sets where its text starts: 30, then 60.
            Assert.Equal(30, Word(one, "Upright").BoundingBox.Left, 1);
            Assert.Equal(60, Word(two, "Sideways").BoundingBox.Left, 1);
            Assert.Contains("Portrait header", Text(one));
            Assert.Contains("Landscape header", Text(two));
            // The background colour gives a filled path on page one; page two, in the second
            // section, has no filled path at all.
            Assert.Contains(one.Paths, p => p.IsFilled);
            Assert.DoesNotContain(two.Paths, p => p.IsFilled);
        }

        using (var docx = Docx(document))
        {
            var sections = docx.MainDocumentPart!.Document!.Body!.Descendants<SectionProperties>().ToList();
            Assert.Equal(2, sections.Count);
            // Portrait leaves orient unset, while landscape sets it.
            Assert.Null(sections[0].GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.PageSize>()!.Orient);
            Assert.Equal(PageOrientationValues.Landscape, sections[1].GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.PageSize>()!.Orient!.Value);
        }

        using (var xlsx = Xlsx(document))
        {
            // Each section becomes its own worksheet, and the page setup holds its orientation.
            var sheets = xlsx.WorkbookPart!.WorksheetParts.Select(w => w.Worksheet.OuterXml).ToList();
            Assert.Equal(2, sheets.Count);
            Assert.Single(sheets, s => s.Contains("Upright") && s.Contains("orientation=\"portrait\""));
            Assert.Single(sheets, s => s.Contains("Sideways") && s.Contains("orientation=\"landscape\""));
        }

        // A section in a document that sets no page size throws while the document is built.
        Assert.Throws<InvalidOperationException>(() => Document.Create(d => d.Section(s => s.Paragraph(p => p.Text("x")))));
    }

    /// <summary>
    /// Latin1 maps each byte to one char, so raw PDF syntax survives for regex matching.
    /// </summary>
    private static string Latin1(byte[] bytes) => Encoding.Latin1.GetString(bytes);

    [Fact]
    public void TextWatermark_IsDrawnOnEveryPageAtItsOpacityAndRotation()
    {
        var document = Document.Create(d => d.PageSize(PageSize.A5)
            .Watermark(w => w.Text("DRAFT").Opacity(0.4f).Rotation(30))
            .Paragraph(p => p.Text("One")).PageBreak().Paragraph(p => p.Text("Two")));

        var bytes = document.Render(OutputFormat.PDF);
        // Reads /ca, the fill opacity, from the first ExtGState in the raw bytes; the invariant
        // culture makes parsing the decimal point independent of the machine's locale.
        var opacity = float.Parse(Regex.Match(Latin1(bytes), @"/Type /ExtGState /ca ([0-9.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        Assert.Equal(0.4, opacity, 0.005);
        using (var pdf = UglyToad.PdfPig.PdfDocument.Open(bytes))
        {
            foreach (var page in pdf.GetPages())
            {
                // The watermark's letters are picked out by a size above 30 points.
                var letters = page.Letters.Where(l => l.PointSize > 30).ToList();
                Assert.Equal("DRAFT", string.Concat(letters.Select(l => l.Value)));
                var baseline = letters[0];
                // The first letter's baseline gives the rotation: atan2 of its rise over its run,
                // in degrees, should be 30.
                var angle = Math.Atan2(baseline.EndBaseLine.Y - baseline.StartBaseLine.Y, baseline.EndBaseLine.X - baseline.StartBaseLine.X) * 180 / Math.PI;
                Assert.Equal(30, angle, 0.5);
            }
        }

        using (var docx = Docx(document))
            Assert.All(docx.MainDocumentPart!.HeaderParts, h => Assert.Contains("string=\"DRAFT\"", h.Header!.OuterXml));
        // CSS y points down, so a positive rotate turns clockwise, and the PDF's counter-clockwise
        // 30 becomes -30deg.
        Assert.Contains("transform:rotate(-30deg);opacity:0.4", Html(document));
    }

    [Fact]
    public void ImageWatermark_IsDrawnOnEveryPage_AndTextOptionsOnItAreRefused()
    {
        var document = Document.Create(d => d.PageSize(PageSize.A5)
            .Watermark(w => w.Image(Images.Png()).Opacity(0.5f))
            .Paragraph(p => p.Text("One")).PageBreak().Paragraph(p => p.Text("Two")));

        using (var pdf = Pdf(document))
            Assert.All(pdf.GetPages(), page => Assert.Single(page.GetImages()));
        using (var docx = Docx(document))
            Assert.All(docx.MainDocumentPart!.HeaderParts, h => Assert.Single(h.ImageParts));
        Assert.Contains("<div class=\"pp-watermark\" aria-hidden=\"true\"><img", Html(document));

        // Rotation is refused on an image watermark.
        Assert.Throws<InvalidOperationException>(() => Document.Create(d => d.Watermark(w => w.Image(Images.Png()).Rotation(10))));
        // A watermark takes exactly one of text or image, so giving both is refused, and so is
        // giving neither with only an opacity.
        Assert.Throws<InvalidOperationException>(() => Document.Create(d => d.Watermark(w => w.Text("A").Image(Images.Png()))));
        Assert.Throws<InvalidOperationException>(() => Document.Create(d => d.Watermark(w => w.Opacity(0.5f))));
        // An opacity of 0 is out of range, and text containing a line break is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => Document.Create(d => d.Watermark(w => w.Text("A").Opacity(0))));
        Assert.Throws<ArgumentException>(() => Document.Create(d => d.Watermark(w => w.Text("two\nlines"))));
    }

    /// <summary>
    /// The document has two pages, so each assertion below checks that the background repeats.
    /// </summary>
    private static Document BackgroundDocument(Action<PageBackgroundBuilder> background) => Document.Create(d => d.PageSize(PageSize.A5)
        .PageBackground(background).Paragraph(p => p.Text("One")).PageBreak().Paragraph(p => p.Text("Two")));

    [Fact]
    public void PageBackground_ColourGradientAndImage_AreDrawnOnEveryPage()
    {
        var colour = BackgroundDocument(b => b.Color("#FFEEDD"));
        using (var pdf = Pdf(colour))
            Assert.All(pdf.GetPages(), page => Assert.Contains(page.Paths, p => p.IsFilled && Math.Abs(p.FillColor!.ToRGBValues().g - 238 / 255.0) < 0.002 && Math.Abs(p.FillColor.ToRGBValues().b - 221 / 255.0) < 0.002));
        using (var docx = Docx(colour))
            Assert.All(docx.MainDocumentPart!.HeaderParts, h => Assert.Contains("fillcolor=\"#FFEEDD\"", h.Header!.OuterXml));
        Assert.Contains("background:#FFEEDD", Html(colour));
        using (var xlsx = Xlsx(colour))
            Assert.Contains("<x:fgColor rgb=\"FFFFEEDD\" />", xlsx.WorkbookPart!.WorkbookStylesPart!.Stylesheet!.OuterXml);

        var gradient = BackgroundDocument(b => b.LinearGradient(90, "#FFFFFF", "#0000FF"));
        var bytes = Latin1(gradient.Render(OutputFormat.PDF));
        // There is one shading paint operator per page, so two pages give two matches.
        Assert.Equal(2, Regex.Matches(bytes, @"/Sh\w+ sh").Count);
        using (var docx = Docx(gradient))
            Assert.All(docx.MainDocumentPart!.HeaderParts, h => Assert.Contains("type=\"gradient\"", h.Header!.OuterXml));
        Assert.Contains("linear-gradient(", Html(gradient));

        // Each fit mode is rendered and checked in turn.
        foreach (var fit in Enum.GetValues<PageBackgroundFit>())
        {
            var image = BackgroundDocument(b => b.Image(Images.Png(), fit));
            using var pdf = Pdf(image);
            Assert.All(pdf.GetPages(), page => Assert.NotEmpty(page.GetImages()));
            if (fit == PageBackgroundFit.STRETCH)
                Assert.Equal((420, 595), (pdf.GetPage(1).GetImages().Single().Bounds.Width, pdf.GetPage(1).GetImages().Single().Bounds.Height));
            using var docx = Docx(image);
            Assert.All(docx.MainDocumentPart!.HeaderParts, h => Assert.Single(h.ImageParts));
            Assert.Contains("background:url(\"data:image/png;base64,", Html(image));
        }
    }

    [Fact]
    public void TableImageAndGradientArguments_AreRefused()
    {
        // Columns must number at least one, and a column builder that adds none is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => Document.Create(d => d.Table(t => t.Columns(0))));
        Assert.Throws<InvalidOperationException>(() => Document.Create(d => d.Table(t => t.Columns(_ => { }))));
        // Rows before any column definition are refused, and so is a span of 0.
        Assert.Throws<InvalidOperationException>(() => Document.Create(d => d.Table(t => t.Row(r => r.Cell("x")))));
        Assert.Throws<ArgumentOutOfRangeException>(() => Document.Create(d => d.Table(t => t.Columns(2).Row(r => r.Cell("x", columnSpan: 0)))));
        Assert.Throws<ArgumentOutOfRangeException>(() => Document.Create(d => d.Table(t => t.Columns(2).Row(r => r.Cell("x", rowSpan: 0)))));
        // Three cells in a row of a two-column table throw once rendering is included.
        Assert.Throws<InvalidOperationException>(() => Document.Create(d => d.PageSize(PageSize.A4).Table(t => t.Columns(2).Row(r => r.Cell("a").Cell("b").Cell("c")))).Render(OutputFormat.PDF));

        Assert.Throws<ArgumentException>(() => Document.Create(d => d.Image([])));
        Assert.Throws<ArgumentOutOfRangeException>(() => Document.Create(d => d.Image(Images.Png(), width: 0)));
        Assert.Throws<ArgumentOutOfRangeException>(() => Document.Create(d => d.Image(Images.Png(), height: -1)));
        // JUSTIFY is refused for an image, while CENTER is accepted above.
        Assert.Throws<ArgumentException>(() => Document.Create(d => d.Image(Images.Png(), alignment: TextAlignment.JUSTIFY)));

        // Gradient stops must rise in offset, at least two are needed, and each offset must lie in
        // 0 to 1: 0.8 before 0.2, a single stop and 1.5 each throw.
        Assert.Throws<ArgumentException>(() => Document.Create(d => d.PageBackground(b => b.LinearGradient(0, new GradientStop(0.8f, "#000000"), new GradientStop(0.2f, "#FFFFFF")))));
        Assert.Throws<ArgumentException>(() => Document.Create(d => d.PageBackground(b => b.LinearGradient(0, new GradientStop(0, "#000000")))));
        Assert.Throws<ArgumentOutOfRangeException>(() => Document.Create(d => d.PageBackground(b => b.LinearGradient(0, new GradientStop(0, "#000000"), new GradientStop(1.5f, "#FFFFFF")))));
    }
}
