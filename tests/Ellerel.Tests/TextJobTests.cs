/*
 * Checks that each builder feature of the core Document reaches the PDF, DOCX, HTML and, where it
 * applies, XLSX output. Each test builds a document with Document.Create, renders it through the
 * Formats helpers and inspects the result. PDF output is read for geometry and fonts through
 * PdfPig, DOCX mostly by searching serialized markup, and HTML by substrings. PDF coordinates are
 * in points with y growing upward from the bottom edge, so distances from the top are page height
 * minus Top. The aliases resolve clashes between Ellerel.Core names and the OpenXml Wordprocessing
 * types.
 */
using DocumentFormat.OpenXml.Wordprocessing;
using Ellerel.Core;
using UglyToad.PdfPig.Annotations;
using static Ellerel.Tests.Formats;
using Document = Ellerel.Core.Document;
using PageSize = Ellerel.Core.PageSize;
using TextAlignment = Ellerel.Core.TextAlignment;
using TextDirection = Ellerel.Core.TextDirection;

namespace Ellerel.Tests;

public class TextJobTests
{
    [Fact]
    public void PageSetup_LandscapeA4WithMargin_SizesThePageAndPlacesTheContent()
    {
        var document = Document.Create(d => d.PageSize(PageSize.A4).Orientation(PageOrientation.LANDSCAPE).Margin(50)
            .Paragraph(p => p.Text("Corner")));

        using (var pdf = Pdf(document))
        {
            var page = pdf.GetPage(1);
            // A4 is 595 × 842 pt, and landscape swaps the two sides.
            Assert.Equal((842, 595), (page.Width, page.Height));
            var corner = Word(page, "Corner").BoundingBox;
            Assert.Equal(50, corner.Left, 1);
            // The distance from the top edge is 595 - Top; the 5 pt band allows the glyph box to
            // start a little below the top of the line.
            Assert.InRange(595 - corner.Top, 50, 55);
        }

        var sectionProperties = DocxBody(document);
        // DOCX measures in twentieths of a point: 842 × 20 = 16840, 595 × 20 = 11900 and the 50 pt
        // margin gives 1000.
        Assert.Contains("<w:pgSz w:w=\"16840\" w:h=\"11900\" w:orient=\"landscape\" />", sectionProperties);
        Assert.Contains("<w:pgMar w:top=\"1000\" w:right=\"1000\" w:bottom=\"1000\" w:left=\"1000\" />", sectionProperties);
    }

    [Fact]
    public void StyledRuns_ReachEveryFormat_AndLongTextWrapsInsideTheContentWidth()
    {
        // Forty repeats of four words give 160 words, far more than one line holds.
        var longText = string.Join(" ", Enumerable.Repeat("wrapping words go on", 40));
        var document = Document.Create(d => d.PageSize(PageSize.A4).Margin(40)
            .DefaultTextStyle(new TextStyle(FontSize: 11)).DefaultParagraphStyle(new ParagraphStyle(SpacingAfter: 6))
            .Paragraph(p => p.Text("Bold", new TextStyle(FontWeight: FontWeight.BOLD))
                    .Span(" Italic", new TextStyle(Italic: true, Color: "#CC0000", Underline: true))
                    .Span(" Gone", new TextStyle(Strikethrough: true))
                    .Span("up", new TextStyle(Script: TextScript.SUPERSCRIPT))
                    .Span(" Wide", new TextStyle(LetterSpacing: 2, FontFamily: "Liberation Mono", FontSize: 14)),
                new ParagraphStyle(SpacingBefore: 12, IndentLeft: 20, LineSpacing: 1.5f))
            .Paragraph(p => p.Text("Middle", new TextStyle(Alignment: TextAlignment.CENTER)))
            .Paragraph(p => p.Text(longText)));

        using (var pdf = Pdf(document))
        {
            var page = pdf.GetPage(1);
            // PDF font names carry the weight and style cut, so the first letter of each styled
            // word names its font.
            Assert.Contains("Bold", Word(page, "Bold").Letters[0].FontName);
            Assert.Contains("Italic", Word(page, "Italic").Letters[0].FontName);
            // The capital W occurs only in " Wide", so it is the letter set in the monospaced
            // family.
            Assert.Contains("Mono", page.Letters.First(l => l.Value == "W").FontName);
            // The 40 pt margin plus the 20 pt IndentLeft puts the first word at 60.
            Assert.Equal(60, Word(page, "Bold").BoundingBox.Left, 1);
            // Both margins are 40, so a centred word sits at half the page width, 297.5.
            Assert.Equal(595 / 2.0, Word(page, "Middle").BoundingBox.Centroid.X, 0);
            var wrapped = page.GetWords().Where(w => w.Text == "wrapping").ToList();
            // More than three distinct rounded bottoms means the long paragraph took at least four
            // lines.
            Assert.True(wrapped.Select(w => Math.Round(w.BoundingBox.Bottom)).Distinct().Count() > 3);
            // The right edge stays within 595 - 40 = 555, plus half a point of tolerance.
            Assert.All(page.GetWords(), w => Assert.InRange(w.BoundingBox.Right, 40, 555.5));
        }

        var body = DocxBody(document);
        // DOCX values worked from the styles: 2 pt letter spacing gives 40 twips, 14 pt gives sz
        // 28 in half points, the 11 pt default gives 22, SpacingBefore 12 gives 240, IndentLeft 20
        // gives 400 and SpacingAfter 6 gives 120; Liberation Mono is written as Courier New.
        foreach (var markup in new[] { "<w:b />", "<w:i />", "<w:color w:val=\"CC0000\" />", "<w:u w:val=\"single\" />", "<w:strike />",
                     "<w:vertAlign w:val=\"superscript\" />", "<w:spacing w:val=\"40\" />", "<w:sz w:val=\"28\" />",
                     "w:ascii=\"Courier New\"", "<w:spacing w:before=\"240\"", "<w:ind w:left=\"400\"", "w:after=\"120\"", "<w:sz w:val=\"22\" />", "<w:jc w:val=\"center\" />" })
            Assert.Contains(markup, body);

        var html = Html(document);
        // HTML keeps points: bold becomes weight 700, superscript becomes a sup element and the
        // family name is quoted.
        foreach (var css in new[] { "font-weight:700", "font-style:italic", "color:#CC0000", "text-decoration:underline", "line-through",
                     "<sup>up</sup>", "letter-spacing:2pt", "\"Liberation Mono\"", "margin-left:20pt", "text-align:center" })
            Assert.Contains(css, html);

        using var xlsx = Xlsx(document);
        var fonts = xlsx.WorkbookPart!.WorkbookStylesPart!.Stylesheet!.Fonts!.OuterXml;
        // For XLSX, only the presence of a bold font in the stylesheet is checked.
        Assert.Contains("<x:b />", fonts);
    }

    [Fact]
    public void Links_BecomeUriAnnotationsRelationshipsAndAnchors()
    {
        var document = Document.Create(d => d.PageSize(PageSize.A4)
            .Paragraph(p => p.Text("Visit ").SpanLink("Example", "https://example.com/").Span(" now")));

        using (var pdf = Pdf(document))
        {
            var page = pdf.GetPage(1);
            // Exactly one link annotation must exist, and its action must be a URI action.
            var link = Assert.Single(page.GetAnnotations(), a => a.Type == AnnotationType.Link);
            Assert.Equal("https://example.com/", ((UglyToad.PdfPig.Actions.UriAction)link.Action!).Uri);
            var word = Word(page, "Example").BoundingBox;
            // The centre of "Example" must fall inside the annotation rectangle, so the link
            // covers the linked span.
            Assert.InRange(word.Centroid.X, link.Rectangle.Left, link.Rectangle.Right);
            Assert.InRange(word.Centroid.Y, link.Rectangle.Bottom, link.Rectangle.Top);
        }

        using (var docx = Docx(document))
        {
            // The hyperlink element holds only the link span's text, not the text around it.
            var relationship = Assert.Single(docx.MainDocumentPart!.HyperlinkRelationships);
            Assert.Equal("https://example.com/", relationship.Uri.ToString());
            Assert.Equal("Example", docx.MainDocumentPart.Document!.Body!.Descendants<Hyperlink>().Single().InnerText);
        }

        using (var xlsx = Xlsx(document))
            Assert.Equal("https://example.com/", Assert.Single(xlsx.WorkbookPart!.WorksheetParts.First().HyperlinkRelationships).Uri.ToString());

        Assert.Contains("<a href=\"https://example.com/\"", Html(document));
    }

    [Fact]
    public void Headings_BuildThePdfOutlineDocxOutlineLevelsAndHtmlAnchors()
    {
        var document = Document.Create(d => d.PageSize(PageSize.A4)
            .Paragraph(p => p.Text("Chapter One")).Heading(1)
            .Paragraph(p => p.Text("Part A")).Heading(2)
            .PageBreak()
            .Paragraph(p => p.Text("Chapter Two")).Heading(1));

        using (var pdf = Pdf(document))
        {
            // "Part A" is level 2 under a level 1 heading, so it becomes that bookmark's child.
            // The page break puts "Chapter Two" on page 2; PdfPig numbers pages from 1.
            Assert.True(pdf.TryGetBookmarks(out var bookmarks));
            Assert.Equal(["Chapter One", "Chapter Two"], bookmarks.Roots.Select(b => b.Title));
            Assert.Equal("Part A", Assert.Single(bookmarks.Roots[0].Children).Title);
            Assert.Equal(2, ((UglyToad.PdfPig.Outline.DocumentBookmarkNode)bookmarks.Roots[1]).PageNumber);
        }

        var body = DocxBody(document);
        // Heading level n becomes outlineLvl n - 1, so levels 1 and 2 give 0 and 1.
        Assert.Contains("<w:outlineLvl w:val=\"0\" />", body);
        Assert.Contains("<w:outlineLvl w:val=\"1\" />", body);

        var html = Html(document);
        // Anchor ids are built from the heading text in lower case with hyphens for spaces, so
        // "Chapter One" gives "chapter-one".
        Assert.Contains("<h1 class=\"pp-h1\" id=\"chapter-one\" dir=\"auto\">", html);
        Assert.Contains("<h2 class=\"pp-h1\" id=\"part-a\" dir=\"auto\">", html);
    }

    /// <summary>
    /// A 300 × 200 pt page with a 20 pt margin fills after a few fillers. KeepWithNext applies to
    /// the heading, the block added just before it, and Body is kept together.
    /// </summary>
    private static Document KeepDocument(int fillers, bool keep) => Document.Create(d =>
    {
        d.PageSize(new PageSize(300, 200)).Margin(20);
        for (var i = 0; i < fillers; i++) d.Paragraph(p => p.Text($"Filler {i}"));
        d.Paragraph(p => p.Text("Heading")).Heading(1);
        if (keep) d.KeepWithNext();
        d.Paragraph(p => p.Text("Body")).KeepTogether();
    });

    private static (int Heading, int Body) PagesOf(Document document)
    {
        using var pdf = Pdf(document);
        // Returns the 1-based number of the first page whose words include the given one.
        int PageOf(string word) => pdf.GetPages().First(p => p.GetWords().Any(w => w.Text == word)).Number;
        return (PageOf("Heading"), PageOf("Body"));
    }

    [Fact]
    public void KeepWithNext_MovesAHeadingThatWouldEndAPageOverWithItsParagraph()
    {
        // The filler count is found by trial: the smallest count from 1 to 30 where, without the
        // keep, the heading ends page 1 and Body starts page 2. First throws if no count in that
        // range gives this split.
        var fillers = Enumerable.Range(1, 30).First(n => PagesOf(KeepDocument(n, keep: false)) == (1, 2));

        // With the keep, the heading moves to page 2 together with Body.
        Assert.Equal((2, 2), PagesOf(KeepDocument(fillers, keep: true)));
        var body = DocxBody(KeepDocument(fillers, keep: true));
        // KeepWithNext is written as keepNext, and KeepTogether as keepLines.
        Assert.Contains("<w:keepNext />", body);
        Assert.Contains("<w:keepLines />", body);
        // Only a list's last item keeps with the next block.
        var list = DocxBody(Document.Create(d => d.List(l => l.Item("One").Item("Two")).KeepWithNext().Paragraph(p => p.Text("After"))));
        // Splitting on the marker gives one piece more than its count, so 2 pieces means exactly
        // one keepNext.
        Assert.Equal(2, list.Split("<w:keepNext />").Length);
    }

    [Fact]
    public void PageBreakAndLine_AddAPageAndDrawTheRule()
    {
        var document = Document.Create(d => d.PageSize(PageSize.A4)
            .Paragraph(p => p.Text("Before")).Line(2, "#0000FF").PageBreak().Paragraph(p => p.Text("After")));

        using (var pdf = Pdf(document))
        {
            Assert.Equal(2, pdf.NumberOfPages);
            // The rule is the single filled path on page 1. Its fill is blue as RGB fractions, and
            // its height equals the 2 pt width.
            var rule = Assert.Single(pdf.GetPage(1).Paths, path => path.IsFilled);
            Assert.Equal((0d, 0d, 1d), rule.FillColor!.ToRGBValues());
            Assert.Equal(2, rule.GetBoundingRectangle()!.Value.Height, 2);
            // Page 2 holds only the paragraph after the break.
            Assert.Equal("After", Text(pdf.GetPage(2)));
        }

        var body = DocxBody(document);
        // DOCX writes the rule as a single bottom border in the rule's colour, and the break as a
        // page-type w:br.
        Assert.Contains("<w:bottom w:val=\"single\" w:color=\"0000FF\"", body);
        Assert.Contains("<w:br w:type=\"page\" />", body);
        var html = Html(document);
        Assert.Contains("<hr class=", html);
        Assert.Contains("border-top:2pt solid #0000FF", html);
        Assert.Contains("class=\"pp-break\"", html);
    }

    [Fact]
    public void Lists_NumberEachFormatStartAndBulletAndIndentNestedLevels()
    {
        // Covers an ordered list starting at 3 with a nested lower-alpha list, three more number
        // formats and a custom bullet.
        var document = Document.Create(d => d.PageSize(PageSize.A4).Margin(40)
            .List(l => l.Kind(ListKind.ORDERED).Start(3).Item("three")
                .Item("four", c => c.Kind(ListKind.ORDERED).Format(ListNumberFormat.LOWER_ALPHA).Item("nested")))
            .List(l => l.Kind(ListKind.ORDERED).Format(ListNumberFormat.UPPER_ROMAN).Item("roman"))
            .List(l => l.Kind(ListKind.ORDERED).Format(ListNumberFormat.UPPER_ALPHA).Item("upper"))
            .List(l => l.Kind(ListKind.ORDERED).Format(ListNumberFormat.LOWER_ROMAN).Item("lower"))
            .List(l => l.Bullet("→").Item("arrow")));

        using (var pdf = Pdf(document))
        {
            var page = pdf.GetPage(1);
            foreach (var (label, item) in new[] { ("3.", "three"), ("4.", "four"), ("a.", "nested"), ("I.", "roman"), ("A.", "upper"), ("i.", "lower"), ("→", "arrow") })
            {
                // Each label must share its item's baseline within 2 pt, and the item must start 1
                // to 30 pt right of the label's right edge.
                Assert.InRange(Word(page, item).Letters[0].StartBaseLine.Y - Word(page, label).Letters[0].StartBaseLine.Y, -2, 2);
                Assert.InRange(Word(page, item).BoundingBox.Left - Word(page, label).BoundingBox.Right, 1, 30);
            }
            // The nested item starts more than 10 pt right of its parent item.
            Assert.True(Word(page, "nested").BoundingBox.Left > Word(page, "four").BoundingBox.Left + 10);
        }

        using (var docx = Docx(document))
        {
            var numbering = docx.MainDocumentPart!.NumberingDefinitionsPart!.Numbering!.OuterXml;
            // Start values and formats become start and numFmt entries in the numbering part; the
            // custom bullet becomes the level text.
            foreach (var markup in new[] { "<w:start w:val=\"3\" />", "<w:numFmt w:val=\"lowerLetter\" />", "<w:numFmt w:val=\"upperRoman\" />",
                         "<w:numFmt w:val=\"upperLetter\" />", "<w:numFmt w:val=\"lowerRoman\" />", "<w:lvlText w:val=\"→\" />" })
                Assert.Contains(markup, numbering);
        }

        var html = Html(document);
        Assert.Contains("<ol start=\"3\">", html);
        Assert.Contains("list-style-type:lower-alpha", html);
        // The custom bullet becomes a CSS string marker with a trailing space.
        Assert.Contains("list-style-type:\"→ \"", html);
    }

    [Fact]
    public void Row_PutsAFixedAndARelativeItemSideBySide()
    {
        var document = Document.Create(d => d.PageSize(PageSize.A4).Margin(50)
            .Row(r => r.FixedItem(120, p => p.Text("Fixed")).RelativeItem(p => p.Text("Rest")))
            .Row(r => r.FixedItem(120, p => p.Image(Images.Png())).RelativeItem(p => p.Text("x"))));

        using (var pdf = Pdf(document))
        {
            var page = pdf.GetPage(1);
            // Both items share a baseline within 1 pt.
            Assert.Equal(Word(page, "Fixed").Letters[0].StartBaseLine.Y, Word(page, "Rest").Letters[0].StartBaseLine.Y, 1);
            // The relative item starts at the 50 pt margin plus the 120 pt fixed width, which is
            // 170, with no gap between the items.
            Assert.Equal(170, Word(page, "Rest").BoundingBox.Left, 1);
        }

        // An image in a fixed item becomes a drawing in DOCX.
        Assert.Contains("<w:drawing>", DocxBody(document));
    }

    [Fact]
    public void TableOfContents_ListsEachHeadingUpToMaxLevelWithItsPage()
    {
        var document = Document.Create(d => d.PageSize(PageSize.A4)
            .TableOfContents(maxLevel: 1)
            .Paragraph(p => p.Text("Alpha")).Heading(1)
            .Paragraph(p => p.Text("Deeper")).Heading(2)
            .PageBreak()
            .Paragraph(p => p.Text("Beta")).Heading(1));

        using var pdf = Pdf(document);
        var lines = pdf.GetPage(1).Text;
        // The pattern allows no spaces: a title, a leader of at least three dots, then its page
        // number. "Deeper" is level 2, above maxLevel 1, so it must be absent.
        Assert.Matches(@"Alpha\.{3,}1Beta\.{3,}2", lines);
        Assert.DoesNotMatch(@"Deeper\.", lines);
        // An outline that starts deeper still lists the shallower headings after it.
        var html = Html(Document.Create(d => d.TableOfContents().Paragraph(p => p.Text("Intro")).Heading(2).Paragraph(p => p.Text("Gamma")).Heading(1)));
        // TableOfContents with no argument lists the level 1 heading "Gamma" as a link to its
        // anchor.
        Assert.Contains("<li><a href=\"#gamma\">Gamma</a></li>", html);
    }

    [Fact]
    public void Footnote_NumbersItsMarkerAndSetsTheNoteAtTheFootOfTheSamePage()
    {
        var document = Document.Create(d => d.PageSize(PageSize.A4)
            .Paragraph(p => p.Text("Claim").Footnote("Source of the claim").Span(" made."))
            .Paragraph(p => p.Text("Body").Footnote(n => n.Text("See ").SpanLink("the site", "https://example.org/fn")))
            .PageBreak().Paragraph(p => p.Text("Next"))
            .Table(t => t.Columns(2).Row(r => r.Cell(p => p.Text("Cell").Footnote("In a cell")).Cell("x")))
            .List(l => l.Item(p => p.Text("Item").Footnote("In an item")))
            .Row(r => r.FixedItem(100, p => p.Text("Item").Footnote("In a row item")).RelativeItem(p => p.Text("y"))));

        using (var pdf = Pdf(document))
        {
            var page = pdf.GetPage(1);
            // The first "1" on the page is the marker of the first footnote, and it is set smaller
            // than the body text.
            var marker = page.Letters.First(l => l.Value == "1");
            Assert.True(marker.PointSize < Word(page, "Claim").Letters[0].PointSize);
            // PDF y runs upward, so a bottom below 842 / 4 = 210.5 pt puts the note in the lowest
            // quarter of the page.
            Assert.True(Word(page, "Source").BoundingBox.Bottom < 842 / 4.0);
        }

        using (var docx = Docx(document))
        {
            Assert.Contains("Source of the claim", docx.MainDocumentPart!.FootnotesPart!.Footnotes!.InnerText);
            // The five notes are numbered 1 to 5 in document order, across paragraphs, a table
            // cell, a list item and a row item.
            Assert.Equal([1, 2, 3, 4, 5], docx.MainDocumentPart.Document!.Body!.Descendants<FootnoteReference>().Select(r => r.Id!.Value));
            var link = docx.MainDocumentPart.FootnotesPart.Footnotes!.Descendants<Hyperlink>().Single();
            // The footnote's link is resolved through the footnotes part's own relationships.
            Assert.Equal("https://example.org/fn", docx.MainDocumentPart.FootnotesPart.HyperlinkRelationships.Single(r => r.Id == link.Id).Uri.ToString());
        }

        Assert.Matches("<aside class=\"pp-fn1\"[^>]*>\\s*<ol[^>]*>\\s*<li id=\"pp-fn-1\">Source of the claim", Html(document));
    }

    [Fact]
    public void CustomFont_IsEmbeddedAsASubsetAndItsWeightCutIsPicked()
    {
        // The fonts are read from fixed system paths, so these files must exist where the tests
        // run.
        var regular = File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
        var bold = File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf");
        var document = Document.Create(d => d.PageSize(PageSize.A4)
            .RegisterFont("Brand", regular).RegisterFontVariant("Brand", FontWeight.BOLD, bold)
            .Paragraph(p => p.Text("Plain", new TextStyle(FontFamily: "Brand")).Span(" Heavy", new TextStyle(FontFamily: "Brand", FontWeight: FontWeight.BOLD))));

        var bytes = document.Render(OutputFormat.PDF);
        // A PDF under a quarter of the regular font file's size shows that only the used glyphs
        // were embedded.
        Assert.True(bytes.Length < regular.Length / 4);
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(bytes);
        var page = pdf.GetPage(1);
        // Subset font names carry a tag prefix, so only the end of the name is compared.
        Assert.EndsWith("DejaVuSans", Word(page, "Plain").Letters[0].FontName);
        Assert.EndsWith("DejaVuSans-Bold", Word(page, "Heavy").Letters[0].FontName);
    }

    [Fact]
    public void Hyphenation_BreaksALongGermanWordInANarrowCellAtAPatternPoint()
    {
        const string word = "Donaudampfschifffahrtsgesellschaftskapitän";
        var document = Document.Create(d => d.PageSize(PageSize.A4).Hyphenation("de")
            .Table(t => t.Columns(c => c.FixedColumn(70).RelativeColumn()).Row(r => r.Cell(word).Cell("x"))));

        using var pdf = Pdf(document);
        var pieces = pdf.GetPage(1).GetWords().Select(w => w.Text).Where(w => w != "x").ToList();
        Assert.True(pieces.Count > 1);
        // Every piece but the last ends with a hyphen, and removing the hyphens gives back the
        // whole word.
        Assert.All(pieces.SkipLast(1), piece => Assert.EndsWith("-", piece));
        Assert.Equal(word, string.Concat(pieces.Select(p => p.TrimEnd('-'))));
        var breaks = Ellerel.Layout.Hyphenator.Get("de").BreakPositions(word);
        var at = 0;
        foreach (var piece in pieces.SkipLast(1))
            Assert.Contains(at += piece.Length - 1, breaks);
    }

    [Fact]
    public void RightToLeftParagraph_IsRightAlignedInVisualOrderInPdfAndMarkedInDocxAndHtml()
    {
        var document = Document.Create(d => d.PageSize(PageSize.A4).Margin(50)
            .Paragraph(p => p.Text("שלום עולם"), new ParagraphStyle(Direction: TextDirection.RIGHT_TO_LEFT)));

        using (var pdf = Pdf(document))
        {
            var words = pdf.GetPage(1).GetWords().OrderBy(w => w.BoundingBox.Left).ToList();
            // The right edge of the text sits at 595 - 50 = 545.
            Assert.Equal(545, words[^1].BoundingBox.Right, 1);
            // In visual order, the rightmost letter is the first letter of the text and the
            // leftmost is the last.
            Assert.Equal("ש", words[^1].Letters.MaxBy(l => l.GlyphRectangle.Left)!.Value);
            Assert.Equal("ם", words[0].Letters.MinBy(l => l.GlyphRectangle.Left)!.Value);
        }

        // Split words keep their level: a German tail stays right of the Hebrew word after it, and
        // a Hebrew word's hyphen stands on its left.
        var rtl = new ParagraphStyle(Direction: TextDirection.RIGHT_TO_LEFT);
        var split = Document.Create(d => d.PageSize(PageSize.A4).Hyphenation("de")
            .Table(t => t.Columns(c => c.FixedColumn(150).RelativeColumn()).Row(r => r.Cell(p => p.Style(rtl).Text("Donaudampfschifffahrtsgesellschaftskapitän שלום")).Cell("x")))
            .Table(t => t.Columns(c => c.FixedColumn(60).RelativeColumn()).Row(r => r.Cell(p => p.Style(rtl).Text("שלוםשלום\u00ADעולםעולם")).Cell("x"))));
        using (var pdf = Pdf(split))
        {
            var words = pdf.GetPage(1).GetWords().ToList();
            // Word text comes out in left-to-right visual order, so the Hebrew word appears
            // reversed.
            Assert.True(words.Single(w => w.Text == "schaftskapitän").BoundingBox.Left > words.Single(w => w.Text == "םולש").BoundingBox.Right);
            // The reversed text beginning with "-" shows the hyphen drawn on the left of the
            // Hebrew piece.
            Assert.Contains(words, w => w.Text == "-םולשםולש");
        }

        Assert.Contains("<w:bidi />", DocxBody(document));
        Assert.Contains("<p dir=\"rtl\">", Html(document));
        // A paragraph with no set direction gets dir="auto", and its Hebrew letters are written as
        // numeric character references.
        Assert.Contains("<p dir=\"auto\">&#1513;", Html(Document.Create(d => d.Paragraph(p => p.Text("שלום עולם, then Latin")))));
    }

    [Fact]
    public void Metadata_ReachesPdfInfoAndXmpCorePropertiesAndHtmlHead()
    {
        // Created is fixed in UTC, and the modified date is set 31 days later.
        var created = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero);
        var document = Document.Create(d => d.PageSize(PageSize.A4)
            .Metadata(new DocumentMetadata("Annual Report", "Ann Author", "Finance", created, created.AddDays(31)))
            .Paragraph(p => p.Text("Body")));

        using (var pdf = Pdf(document))
        {
            var info = pdf.Information;
            Assert.Equal(("Annual Report", "Ann Author", "Finance"), (info.Title, info.Author, info.Subject));
            // The dates must match both in the Info dictionary and, as ISO text, in the XMP
            // packet.
            Assert.Equal(created, info.GetCreatedDateTimeOffset());
            Assert.Equal(created.AddDays(31), info.GetModifiedDateTimeOffset());
            Assert.True(pdf.TryGetXmpMetadata(out var xmp));
            var xml = xmp.GetXDocument().ToString();
            Assert.Contains("Annual Report", xml);
            Assert.Contains("2024-05-06T07:08:09", xml);
        }

        using (var docx = Docx(document))
        {
            var core = docx.PackageProperties;
            Assert.Equal(("Annual Report", "Ann Author", "Finance"), (core.Title, core.Creator, core.Subject));
            // Compared in UTC, so the local time zone has no effect on the result.
            Assert.Equal(created.UtcDateTime, core.Created!.Value.ToUniversalTime());
        }

        using (var xlsx = Xlsx(document))
            Assert.Equal(("Annual Report", "Ann Author"), (xlsx.PackageProperties.Title, xlsx.PackageProperties.Creator));

        var html = Html(document);
        Assert.Contains("<title>Annual Report</title>", html);
        Assert.Contains("<meta name=\"author\" content=\"Ann Author\" />", html);
        // The subject is written to the description meta tag.
        Assert.Contains("<meta name=\"description\" content=\"Finance\" />", html);
    }

    [Fact]
    public void BuilderArguments_OutOfRangeOrMisplacedAreRefused()
    {
        // Heading levels start at 1.
        Assert.Throws<ArgumentOutOfRangeException>(() => Document.Create(d => d.Paragraph(p => p.Text("x")).Heading(0)));
        // Heading and KeepWithNext act on the block added just before them, so they throw when no
        // such block exists or when the previous block is a page break.
        Assert.Throws<InvalidOperationException>(() => Document.Create(d => d.Heading(1)));
        Assert.Throws<InvalidOperationException>(() => Document.Create(d => d.KeepWithNext()));
        Assert.Throws<InvalidOperationException>(() => Document.Create(d => d.PageBreak().Heading(1, "Title")));
        // A list start of -1, a line width of 0 and a maxLevel of 0 all fall outside the accepted
        // ranges.
        Assert.Throws<ArgumentOutOfRangeException>(() => Document.Create(d => d.List(l => l.Start(-1))));
        Assert.Throws<ArgumentOutOfRangeException>(() => Document.Create(d => d.Line(width: 0)));
        Assert.Throws<ArgumentOutOfRangeException>(() => Document.Create(d => d.TableOfContents(maxLevel: 0)));
    }
}
