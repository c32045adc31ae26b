/*
 * Turns a layout tree into one UTF-8 HTML document. Render first builds lookups shared by every
 * section: image boxes by element, anchor ids for headings, and footnote numbers per section
 * group. It then writes each section into one body writer as a page div holding an optional
 * watermark, one header band, the blocks and that section's footnotes, and one footer band. While
 * doing so, each section adds CSS page rules to a list and styled blocks add rules to the style
 * registry. Assemble runs last because the head it writes needs all of those collected rules, and
 * it wraps the finished body in a pp-doc div.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Ellerel.Abstractions;
using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Renderers.Html;

/// <summary>Renders a layout tree to a self-contained HTML document.</summary>
internal sealed class HtmlDocumentRenderer(DocumentMetadata? metadata = null,
    Watermark? watermark = null, string? hyphenationLanguage = null)
    : IDocumentRenderer<LayoutBox, byte[]>
{
    /// <summary>
    /// The $$ raw string keeps single braces as literal CSS and interpolates only inside double
    /// braces. The line height is formatted with the invariant culture so a culture that uses a
    /// comma decimal separator cannot produce invalid CSS.
    /// </summary>
    private static readonly string ResetCss =
        $$"""
        .pp-doc{font-family:{{HtmlConversions.DefaultFontStack}};font-size:{{HtmlConversions.Length(DocumentLayoutEngine.DEFAULT_FONT_SIZE)}};line-height:{{DocumentLayoutEngine.LINE_HEIGHT_MULTIPLIER.ToString(CultureInfo.InvariantCulture)}};color:#000000}
        .pp-doc,.pp-doc *,.pp-doc *::before,.pp-doc *::after{box-sizing:border-box}
        .pp-doc p{margin:0;padding:0;white-space:pre-wrap}
        .pp-doc ul,.pp-doc ol{margin:0;padding-left:24pt}
        .pp-doc li{margin:0}
        .pp-doc table{margin:0;border-collapse:collapse;border-spacing:0;table-layout:fixed;width:100%}
        .pp-doc td,.pp-doc th{padding:4pt;border:0;text-align:left;vertical-align:top;font-weight:inherit}
        .pp-doc img{display:block;max-width:100%}
        .pp-doc hr{margin:0;border:0}
        .pp-doc a{color:inherit}
        .pp-page{position:relative;margin:0 auto;background:#FFFFFF;overflow:hidden}
        .pp-page>*{position:relative;z-index:1}
        .pp-page>.pp-watermark{position:absolute;inset:0;z-index:0;display:flex;align-items:center;justify-content:center;pointer-events:none;overflow:hidden}
        .pp-break{height:0;break-after:page;page-break-after:always}
        .pp-row{display:flex;align-items:flex-start}
        """;

    /// <inheritdoc />
    public byte[] Render(LayoutBox document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // The date is resolved once, so every section sees the same value.
        DateTimeOffset renderDate = FieldResolver.ResolveRenderDate(metadata);
        HtmlStyleRegistry styles = new();
        HtmlWriter body = new();
        List<string> pageRules = [];

        // Keys compare by reference, so two distinct elements that are equal by value still map to
        // their own boxes.
        Dictionary<IElement, LayoutBox> imageBoxes = new(ReferenceEqualityComparer.Instance);
        CollectImageBoxes(document, imageBoxes);

        // Headings become in-page link targets.
        IReadOnlyList<OutlineTarget> headings = [.. OutlineCollector.FromLayout(document).Select(h => h.Target)];
        IReadOnlyDictionary<IElement, string> headingIds = HtmlSlug.BuildIds(headings);

        IReadOnlyList<LayoutBox> sectionRoots = document.Sections is null
            ? [document]
            : [.. document.Sections.Select(s => s.Root)];
        // Each section root contributes its top-level elements as one group, and groups[i] is
        // later passed to section i.
        IReadOnlyList<IReadOnlyList<FootnoteEntry>> groups = FootnoteCollector
            .ByGroup([.. sectionRoots.Select(r => (IReadOnlyList<IElement>)[.. TopLevelElements(r)])]);
        // The numbers from all groups are merged into one map keyed by note element, so an inline
        // marker anywhere can find its number.
        Dictionary<IElement, int> footnoteNumbers = new(ReferenceEqualityComparer.Instance);
        foreach (FootnoteEntry note in groups.SelectMany(g => g))
        {
            footnoteNumbers[note.Note] = note.Number;
        }

        IReadOnlyList<SectionLayout>? sections = document.Sections;
        if (sections is not null)
        {
            for (int i = 0; i < sections.Count; i++)
            {
                // Section roots are scanned after the document root, and because of TryAdd a box
                // found earlier for the same element is kept.
                CollectImageBoxes(sections[i].Root, imageBoxes);
                WriteSection(body, styles, pageRules, sections[i].Root, i, sections.Count, renderDate,
                    imageBoxes, headings, headingIds, footnoteNumbers, groups[i]);
            }
        }
        else
        {
            WriteSection(body, styles, pageRules, document, 0, 1, renderDate,
                imageBoxes, headings, headingIds, footnoteNumbers, groups[0]);
        }

        return Assemble(body, styles, pageRules);
    }

    /// <summary>Indexes image/SVG content by element, including content inside margin bands.</summary>
    private static void CollectImageBoxes(LayoutBox box, Dictionary<IElement, LayoutBox> result)
    {
        // The type pattern guarantees SourceElement is non-null here, which is why the
        // null-forgiving operator is used.
        if (box.SourceElement is Image or VectorGraphic)
        {
            result.TryAdd(box.SourceElement!, box);
        }

        foreach (LayoutBox child in box.Children)
        {
            CollectImageBoxes(child, result);
        }

        PageInfo? pages = box.Pages;
        if (pages is not null)
        {
            // Header and footer bands are not among the box's children, so they are scanned
            // separately and any missing band is skipped.
            foreach (LayoutBox? band in (LayoutBox?[])[pages.HeaderBox, pages.FooterBox, pages.FirstPageHeaderBox, pages.FirstPageFooterBox])
            {
                if (band is not null)
                {
                    CollectImageBoxes(band, result);
                }
            }
        }
    }

    private void WriteSection(HtmlWriter body, HtmlStyleRegistry styles, List<string> pageRules,
        LayoutBox root, int index, int sectionCount, DateTimeOffset renderDate,
        IReadOnlyDictionary<IElement, LayoutBox> imageBoxes, IReadOnlyList<OutlineTarget> headings,
        IReadOnlyDictionary<IElement, string> headingIds, IReadOnlyDictionary<IElement, int> footnoteNumbers,
        IReadOnlyList<FootnoteEntry> notes)
    {
        PageInfo? pages = root.Pages;
        // The text-area width is the page width minus the left and right margins. For example, 612
        // - 72 - 72 gives 468 points; a section without page info uses the default document width
        // instead.
        float contentWidth = pages is null ? DocumentLayoutEngine.DEFAULT_DOCUMENT_WIDTH : pages.PageWidth - pages.Margin.Left - pages.Margin.Right;
        // A new context is built for each section because the content width can differ between
        // sections.
        HtmlRenderContext ctx = new(renderDate, contentWidth, imageBoxes, headingIds, headings, footnoteNumbers);

        // The page rule is built before the div is opened because the class it returns goes onto
        // that div.
        string pageClass = BuildPageRule(pageRules, pages, index, sectionCount,
            HtmlPageBackgroundBuilder.Declarations(root.Background));
        body.Open("div", ("class", pageClass));
        body.Line();

        // The watermark comes first inside the page; the reset CSS places it absolutely at z-index
        // 0, beneath the content children at z-index 1.
        if (watermark is not null)
        {
            HtmlWatermarkBuilder.Write(body, styles, watermark, pages);
            body.Line();
        }

        // Only one header is written per section: the first-page header if there is one, otherwise
        // the running header.
        WriteBand(body, styles, pages?.FirstPageHeaderBox ?? pages?.HeaderBox, "header", ctx);

        body.Open("div", ("class", "pp-body"));
        body.Line();
        WriteBlocks(body, styles, root, ctx);
        HtmlFootnoteBuilder.Write(body, styles, notes, ctx);
        body.Close("div");
        body.Line();

        WriteBand(body, styles, pages?.FirstPageFooterBox ?? pages?.FooterBox, "footer", ctx);

        body.Close("div");
        body.Line();
    }

    private static IEnumerable<IElement> TopLevelElements(LayoutBox root)
        => root.Children.Select(child => child.SourceElement).OfType<IElement>();

    /// <summary>Adds the <c>@page</c>/<c>@media print</c> rules for a section and returns the css classes to apply.</summary>
    private static string BuildPageRule(List<string> pageRules, PageInfo? pages, int index,
        int sectionCount, string? background)
    {
        // The background is prefixed with ";" so it can be appended as one more declaration inside
        // an existing rule.
        string paint = background is null ? "" : ";" + background;

        if (pages is null)
        {
            // Without page info there is no @page rule, only a screen width for the page div.
            pageRules.Add(".pp-page{width:" + HtmlConversions.Length(DocumentLayoutEngine.DEFAULT_DOCUMENT_WIDTH) + paint + "}");
            return "pp-page";
        }

        string margins = $"{HtmlConversions.Length(pages.Margin.Top)} {HtmlConversions.Length(pages.Margin.Right)} " +
                         $"{HtmlConversions.Length(pages.Margin.Bottom)} {HtmlConversions.Length(pages.Margin.Left)}";
        string size = HtmlConversions.Length(pages.PageWidth) + " " + HtmlConversions.Length(pages.PageHeight);

        // With a single section, one unnamed @page rule applies to every printed page.
        if (sectionCount == 1)
        {
            pageRules.Add($"@page{{size:{size};margin:{margins}}}");
            pageRules.Add($".pp-page{{width:{HtmlConversions.Length(pages.PageWidth)};padding:{margins}{paint}}}");
            return "pp-page";
        }

        // A section break names its own page so the printable content area follows it.
        string name = $"pp-s{index + 1}";
        pageRules.Add($"@page {name}{{size:{size};margin:{margins}}}");
        StringBuilder rule = new();
        rule.Append($".pp-page-{name}{{width:{HtmlConversions.Length(pages.PageWidth)};padding:{margins};page:{name}");
        // Only sections after the first force a new printed page, which avoids a blank first page.
        if (index > 0)
        {
            rule.Append(";break-before:page;page-break-before:always");
        }
        rule.Append(paint);
        rule.Append('}');
        pageRules.Add(rule.ToString());
        // The base class keeps the shared page styling, and the second class adds the
        // section-specific size and naming.
        return "pp-page pp-page-" + name;
    }

    private static void WriteBand(HtmlWriter body, HtmlStyleRegistry styles, LayoutBox? bandBox,
        string tag, HtmlRenderContext ctx)
    {
        if (bandBox is null)
        {
            return;
        }

        body.Open(tag, ("class", "pp-band pp-band-" + tag));
        body.Line();
        WriteBlocks(body, styles, bandBox, ctx);
        body.Close(tag);
        body.Line();
    }

    /// <summary>Writes each child block of a container as a block-level element.</summary>
    internal static void WriteBlocks(HtmlWriter body, HtmlStyleRegistry styles, LayoutBox container,
        HtmlRenderContext ctx)
    {
        foreach (LayoutBox box in container.Children)
        {
            // Elements with a keep setting are wrapped in a div carrying the registry's keep
            // class.
            string? keepClass = styles.GetKeepClass((box.SourceElement as IKeepAware)?.Keep);
            if (keepClass is not null)
            {
                body.Open("div", ("class", keepClass));
            }

            OutlineHeading? heading = (box.SourceElement as IOutlineAware)?.Heading;
            string? anchorId = box.SourceElement is not null && ctx.HeadingIds.TryGetValue(box.SourceElement, out string? id)
                ? id
                : null;
            // Only headings get an anchor, and a paragraph heading already carries its own id.
            bool anchored = anchorId is not null && box.SourceElement is not Paragraph;
            if (anchored)
            {
                body.Open("div", ("id", anchorId!));
            }

            // A source element that matches none of these cases writes nothing, apart from any
            // keep or anchor wrappers already opened.
            switch (box.SourceElement)
            {
                case Paragraph paragraph:
                    HtmlParagraphBuilder.WriteParagraph(body, styles, paragraph, ctx, heading, anchorId);
                    break;
                case TableOfContents table:
                    HtmlTocBuilder.Write(body, styles, table, ctx);
                    break;
                case PageBreak:
                    body.Open("div", ("class", "pp-break"));
                    body.Close("div");
                    body.Line();
                    break;
                case Image image:
                    HtmlImageBuilder.WriteImage(body, styles, image, box);
                    body.Line();
                    break;
                case VectorGraphic graphic:
                    HtmlImageBuilder.WriteVectorGraphic(body, styles, graphic, box);
                    body.Line();
                    break;
                case DocList list:
                    HtmlListBuilder.WriteList(body, styles, list, ctx);
                    body.Line();
                    break;
                case HorizontalLine line:
                    // The line's class is derived from its laid-out width relative to the
                    // section's content width.
                    body.Void("hr", ("class", styles.GetLineClass(line, box.Width, ctx.ContentWidth)));
                    body.Line();
                    break;
                case DocRow row:
                    HtmlTableBuilder.WriteRow(body, styles, row, ctx);
                    break;
                case Table table:
                    HtmlTableBuilder.WriteTable(body, styles, table, ctx);
                    break;
            }

            // Wrappers are closed in the reverse order they were opened, anchor first and keep
            // last, so the markup nests correctly.
            if (anchored)
            {
                body.Close("div");
                body.Line();
            }

            if (keepClass is not null)
            {
                body.Close("div");
                body.Line();
            }
        }
    }

    private byte[] Assemble(HtmlWriter body, HtmlStyleRegistry styles, List<string> pageRules)
    {
        HtmlWriter doc = new();
        doc.Raw("<!DOCTYPE html>");
        doc.Line();
        // The hyphenation language doubles as the document language, which the browser's automatic
        // hyphenation relies on.
        doc.Open("html", ("lang", hyphenationLanguage ?? "en"));
        doc.Line();
        doc.Open("head");
        doc.Line();
        doc.Void("meta", ("charset", "utf-8"));
        doc.Line();
        doc.Void("meta", ("name", "viewport"), ("content", "width=device-width, initial-scale=1"));
        doc.Line();
        doc.Void("meta", ("name", "generator"), ("content", "Ellerel"));
        doc.Line();

        string? author = metadata?.Author;
        if (author is { Length: > 0 })
        {
            doc.Void("meta", ("name", "author"), ("content", author));
            doc.Line();
        }

        string? subject = metadata?.Subject;
        if (subject is { Length: > 0 })
        {
            doc.Void("meta", ("name", "description"), ("content", subject));
            doc.Line();
        }

        doc.Open("title");
        string? title = metadata?.Title;
        // An empty or missing title falls back to "Document".
        doc.Text(title is { Length: > 0 } ? title : "Document");
        doc.Close("title");
        doc.Line();

        doc.Open("style");
        doc.Line();
        doc.Raw(ResetCss);
        doc.Line();

        // Automatic hyphenation is turned on only when a language was given.
        if (hyphenationLanguage is not null)
        {
            doc.Raw(".pp-doc{hyphens:auto;-webkit-hyphens:auto}");
            doc.Line();
        }

        // Page rules follow the reset CSS, and the print rule follows them. At equal specificity
        // the later print rule wins, so it can override the page divs' width and padding.
        foreach (string pageRule in pageRules)
        {
            doc.Raw(pageRule);
            doc.Line();
        }

        doc.Raw(PRINT_CSS);
        doc.Line();

        // Registry rules come last, so element classes can override the reset defaults.
        foreach (string rule in styles.Rules)
        {
            doc.Raw(rule);
            doc.Line();
        }

        doc.Close("style");
        doc.Line();
        doc.Close("head");
        doc.Line();

        doc.Open("body");
        doc.Line();
        doc.Open("div", ("class", "pp-doc"));
        doc.Line();
        // The body is inserted as markup that has already been built, not as text to escape.
        doc.Raw(body.ToString());
        doc.Close("div");
        doc.Line();
        doc.Close("body");
        doc.Line();
        doc.Close("html");
        doc.Line();

        // The encoder writes no byte-order mark; the meta charset already declares UTF-8.
        return new UTF8Encoding(false).GetBytes(doc.ToString());
    }

    private const string PRINT_CSS = """
        @media print{.pp-page{width:auto;padding:0;margin:0}}
        """;
}
