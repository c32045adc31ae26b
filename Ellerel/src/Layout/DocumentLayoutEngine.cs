using Ellerel.Abstractions;
using Ellerel.Core;
using Ellerel.Fonts;

namespace Ellerel.Layout;

/// <summary>
/// Built-in layout engine that arranges document elements into a measured layout tree.
/// Pure text layout is delegated to <see cref="TextMeasurer"/>. Table elements render through
/// <see cref="TableLayout"/> with the configured row height.
/// </summary>
internal sealed class DocumentLayoutEngine : ILayoutEngine
{
    /// <summary>Default width for the synthetic document root box in points.</summary>
    public const float DEFAULT_DOCUMENT_WIDTH = 800f;

    /// <summary>Default height for a <see cref="RenderObjectType.TableRow"/> fallback estimate in points.</summary>
    public const float DEFAULT_ROW_HEIGHT = 24f;

    /// <summary>Default font size in points used when a <see cref="TextStyle"/> does not specify one.</summary>
    public const float DEFAULT_FONT_SIZE = 10f;

    /// <summary>Line height relative to font size: line height = font size × this value.</summary>
    public const float LINE_HEIGHT_MULTIPLIER = 1.2f;

    /// <summary>Default line height in points when measurement is unavailable — <see cref="DEFAULT_FONT_SIZE"/> × <see cref="LINE_HEIGHT_MULTIPLIER"/>.</summary>
    public const float DEFAULT_LINE_HEIGHT = DEFAULT_FONT_SIZE * LINE_HEIGHT_MULTIPLIER;

    /// <summary>Default padding in points applied inside each table cell.</summary>
    public const float DEFAULT_CELL_PADDING = 4f;

    private readonly float _documentWidth;
    private readonly float _rowHeight;
    private readonly string? _hyphenationLanguage;
    private readonly Hyphenator? _hyphenator;

    public DocumentLayoutEngine(
        float documentWidth = DEFAULT_DOCUMENT_WIDTH,
        float rowHeight = DEFAULT_ROW_HEIGHT,
        string? hyphenationLanguage = null)
    {
        // Zero or negative widths would give a content area that no element can be laid out into.
        if (documentWidth <= 0) throw new ArgumentOutOfRangeException(nameof(documentWidth), documentWidth, "Document width must be greater than zero.");
        if (rowHeight <= 0) throw new ArgumentOutOfRangeException(nameof(rowHeight), rowHeight, "Row height must be greater than zero.");
        _documentWidth = documentWidth;
        _rowHeight = rowHeight;
        _hyphenationLanguage = hyphenationLanguage;
        // The hyphenator is looked up once here and shared by every element this engine lays out.
        _hyphenator = hyphenationLanguage is null ? null : Hyphenator.Get(hyphenationLanguage);
    }

    /// <summary>Line height in points for the given style: effective font size × LINE_HEIGHT_MULTIPLIER.</summary>
    internal static float ComputeLineHeight(TextStyle style)
        => TextMetrics.EffectiveFontSize(style, DEFAULT_FONT_SIZE) * LINE_HEIGHT_MULTIPLIER;

    /// <summary>Produces a <see cref="LayoutBox"/> tree from a document.</summary>
    public LayoutBox Layout(Document document) => Layout(document, preprocess: true);

    /// <summary>
    /// Lays out <paramref name="document"/> in a single pass. <paramref name="preprocess"/> controls
    /// whether <see cref="DocumentPreprocessor"/> runs first; <see cref="DocumentLayout"/> preprocesses
    /// once itself and lays out its fixed-point passes with <c>false</c>.
    /// </summary>
    internal LayoutBox Layout(Document document, bool preprocess)
        => Layout(document, preprocess, null);

    /// <summary>
    /// Lays out <paramref name="document"/> in a single pass. <paramref name="preprocess"/> controls
    /// whether <see cref="DocumentPreprocessor"/> runs first; <see cref="DocumentLayout"/> preprocesses
    /// once itself and lays out its fixed-point passes with <c>false</c>. A <paramref name="bodyFields"/>
    /// plan supplies measured body-field values when the page count is already known; without one,
    /// body fields keep their placeholder values.
    /// </summary>
    internal LayoutBox Layout(Document document, bool preprocess, BodyFieldPlan? bodyFields)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (preprocess)
        {
            // Skipped when the caller already preprocessed, so the default text style is not
            // applied twice.
            document = DocumentPreprocessor.ApplyDefaultTextStyle(document);
        }

        // Sections take precedence: the document-level page size and elements below are not used
        // once any section exists.
        if (document.Sections.Count > 0)
        {
            return LayoutSections(document, bodyFields);
        }

        // Orientation is applied first so a landscape page contributes its swapped width. With no
        // page size, the document is laid out pageless at the configured width.
        PageSize? pageSize = SectionResolver.ApplyOrientation(document.PageSize, document.Orientation);
        float contentWidth = pageSize != null
            ? pageSize.Width - document.Margin.Left - document.Margin.Right
            : _documentWidth;
        TextMeasurer measurer = new(document.CustomFonts);
        TocContext? tocContext = BuildTocContext(document);
        FootnoteContext? footnotes = FootnoteCollector.FromDocument(document);
        // A supplied plan pins the render date, so every fixed-point pass formats dates with the
        // same value.
        DateTimeOffset renderDate = bodyFields?.RenderDate ?? FieldResolver.ResolveRenderDate(document.Metadata);
        FieldFormatter bodyFormatter = BuildBodyFormatter(bodyFields, renderDate, isPageless: pageSize is null);
        LayoutBox root = new(0, 0, contentWidth, 0, null, null);
        float currentY = 0;

        foreach (IElement element in document.Elements)
        {
            LayoutBox childBox = LayoutElement(element, currentY, contentWidth, measurer, bodyFormatter, tocContext, footnotes);
            root.Children.Add(childBox);
            // Elements stack vertically; each child starts where the previous one ended.
            currentY += childBox.Height;
        }

        root.Height = currentY;
        root.Background = document.PageBackground;
        // Pageless documents get no page info and stay a single tall box.
        if (pageSize != null)
        {
            root.Pages = ComputePageInfo(document, pageSize, contentWidth, measurer, root, renderDate, footnotes);
        }

        return root;
    }

    /// <summary>
    /// Builds the body element formatter: with a known page count every field resolves to its
    /// measured state; without one, page fields map to page 1 and total-page fields to a 2-digit
    /// placeholder so the measuring passes have a stable width. Pageless documents report a single page.
    /// </summary>
    private static FieldFormatter BuildBodyFormatter(
        BodyFieldPlan? bodyFields, DateTimeOffset renderDate, bool isPageless)
    {
        // Without a plan, total pages is 99 so the placeholder has two digits and reserves room
        // like a real count from 10 to 99. A pageless document really has one page, so it uses 1.
        if (bodyFields is null)
        {
            return new FieldFormatter(
                new FieldContext(PageNumber: 1, TotalPages: isPageless ? 1 : 99, renderDate),
                pageNumberByField: null);
        }

        // Page number 1 is only the fallback; fields listed in the plan's map take their measured
        // page instead.
        return new FieldFormatter(
            new FieldContext(PageNumber: 1, bodyFields.TotalPages, renderDate),
            bodyFields.PageByField);
    }

    /// <summary>Lays out a sectioned document: each section keeps its own page geometry, content, and header/footer.</summary>
    private LayoutBox LayoutSections(Document document, BodyFieldPlan? bodyFields)
    {
        IReadOnlyList<ResolvedSection> sections = SectionResolver.Resolve(document);
        TextMeasurer measurer = new(document.CustomFonts);
        TocContext? tocContext = BuildTocContext(document);
        FootnoteContext? footnotes = FootnoteCollector.FromDocument(document);
        DateTimeOffset renderDate = bodyFields?.RenderDate ?? FieldResolver.ResolveRenderDate(document.Metadata);
        // Sectioned layouts always have page sizes, so the body is never treated as pageless here.
        FieldFormatter bodyFormatter = BuildBodyFormatter(bodyFields, renderDate, isPageless: false);

        List<SectionLayout> layouts = new(sections.Count);
        float maxWidth = 0;
        foreach (ResolvedSection section in sections)
        {
            // Each section needs a concrete page size, because its content width and page breaks
            // come from it.
            if (section.PageSize is not { } sectionPageSize)
            {
                throw new InvalidOperationException("Sections require a page size: set DocumentBuilder.PageSize(...) or a PageSize on every section.");
            }

            // For example, a 595pt wide page with 50pt side margins leaves 495pt of content width.
            float contentWidth = sectionPageSize.Width - section.Margin.Left - section.Margin.Right;
            LayoutBox tree = new(0, 0, contentWidth, 0, null, null);
            float currentY = 0;
            foreach (IElement element in section.Elements)
            {
                LayoutBox childBox = LayoutElement(element, currentY, contentWidth, measurer, bodyFormatter, tocContext, footnotes);
                tree.Children.Add(childBox);
                currentY += childBox.Height;
            }

            tree.Height = currentY;
            tree.Background = section.Background;
            // Header and footer bands and page breaks are measured per section, because geometry
            // and bands can differ between sections.
            tree.Pages = ComputePageInfo(sectionPageSize, section.Margin, section.Header, section.Footer, section.FirstPageHeader, section.FirstPageFooter, contentWidth, measurer, tree, renderDate, footnotes);
            layouts.Add(new SectionLayout(tree, section));
            maxWidth = Math.Max(maxWidth, contentWidth);
        }

        // The synthetic root spans the widest section's content width.
        return new LayoutBox(0, 0, maxWidth, 0, null, null) { Sections = layouts };
    }

    /// <summary>
    /// Builds the context for heading outlines when the document contains a table of contents.
    /// </summary>
    private static TocContext? BuildTocContext(Document document)
        => document.Elements.Any(static e => e is TableOfContents)
            ? new TocContext(OutlineCollector.FromDocument(document), document.DefaultTextStyle)
            : null;

    private LayoutBox LayoutElement(IElement element, float currentY, float contentWidth, TextMeasurer measurer, FieldFormatter? fields = null, TocContext? tocContext = null, FootnoteContext? footnoteContext = null)
        => element switch
        {
            Table table => TableLayout.Layout(table, currentY, contentWidth, _rowHeight, measurer, _hyphenator, footnoteContext, fields),
            Paragraph paragraph => BlockElementLayout.LayoutParagraph(paragraph, currentY, contentWidth, measurer, fields, _hyphenator, footnoteContext),
            PageBreak pageBreak => new LayoutBox(0, currentY, contentWidth, 0, pageBreak, null),
            Image image => BlockElementLayout.LayoutImage(image, currentY, contentWidth),
            VectorGraphic vectorGraphic => BlockElementLayout.LayoutVectorGraphic(vectorGraphic, currentY, contentWidth),
            DocList list => BlockElementLayout.LayoutList(list, currentY, contentWidth, measurer, _hyphenator, footnoteContext, fields),
            DocRow row => BlockElementLayout.LayoutRow(row, currentY, contentWidth, measurer, _hyphenator, footnoteContext, fields),
            HorizontalLine horizontalLine => LayoutHorizontalLine(horizontalLine, currentY, contentWidth),
            TableOfContents toc => TocLayout.Layout(toc,
                    OutlineCollector.ForToc(
                        tocContext?.Headings ?? throw new NotSupportedException("A table of contents is only supported in the document body, not in a page header or footer."),
                        toc),
                    null,
                    currentY, contentWidth, measurer, tocContext.Value.EntryStyle),
            _ => throw new NotSupportedException($"Layout does not support element type '{element.GetType().Name}'."),
        };

    private static LayoutBox LayoutHorizontalLine(HorizontalLine line, float currentY, float contentWidth)
    {
        // A line never exceeds the content width, even when its requested width is larger.
        float width = Math.Min(line.Width ?? contentWidth, contentWidth);
        // For example, a 200pt line in 500pt of content is centred at x = 150, or right-aligned at
        // x = 300.
        float x = line.Alignment switch
        {
            TextAlignment.CENTER => (contentWidth - width) / 2f,
            TextAlignment.RIGHT => contentWidth - width,
            _ => 0f,
        };
        return new LayoutBox(x, currentY, width, line.Thickness, line, null);
    }

    private PageInfo ComputePageInfo(Document document, PageSize pageSize, float contentWidth, TextMeasurer measurer, LayoutBox root, DateTimeOffset renderDate, FootnoteContext? footnotes)
        => ComputePageInfo(pageSize, document.Margin, document.PageHeader, document.PageFooter, document.FirstPageHeader, document.FirstPageFooter, contentWidth, measurer, root, renderDate, footnotes);

    /// <summary>
    /// Measures header/footer bands, computes the content page height, and paginates the element tree.
    /// </summary>
    private PageInfo ComputePageInfo(PageSize pageSize, Thickness margin, PageBand? header, PageBand? footer, PageBand? firstPageHeader, PageBand? firstPageFooter, float contentWidth, TextMeasurer measurer, LayoutBox root, DateTimeOffset renderDate, FootnoteContext? footnotes = null)
    {
        // Bands are measured with page 1 of 99 so that reserved band heights allow for two-digit
        // page counts.
        FieldContext placeholderContext = new(PageNumber: 1, TotalPages: 99, renderDate);
        LayoutBox? headerLayout = LayoutBandOrNull(header, contentWidth, measurer, placeholderContext);
        LayoutBox? footerLayout = LayoutBandOrNull(footer, contentWidth, measurer, placeholderContext);
        LayoutBox? firstPageHeaderLayout = LayoutBandOrNull(firstPageHeader, contentWidth, measurer, placeholderContext);
        LayoutBox? firstPageFooterLayout = LayoutBandOrNull(firstPageFooter, contentWidth, measurer, placeholderContext);

        // The taller of the regular and first-page band is reserved on every page, so all pages
        // share one content height. For example, a 40pt header and a 60pt first-page header
        // reserve 60pt on every page.
        float reservedTopHeight = Math.Max(headerLayout?.Height ?? 0, firstPageHeaderLayout?.Height ?? 0);
        float reservedBottomHeight = Math.Max(footerLayout?.Height ?? 0, firstPageFooterLayout?.Height ?? 0);
        // For example, an 842pt page with 72pt top and bottom margins, a 60pt header and a 30pt
        // footer leaves 608pt per page.
        float pageContentHeight = pageSize.Height - margin.Top - margin.Bottom - reservedTopHeight - reservedBottomHeight;
        IReadOnlyList<float> pageBreaks = PageBreakCalculator.ComputePageBreaks(root.Children, pageContentHeight);

        IReadOnlyDictionary<IElement, LayoutBox>? footnoteLayouts = MeasureFootnotes(footnotes, contentWidth, measurer);

        return new PageInfo(pageSize.Width, pageSize.Height, margin, pageBreaks,
            headerLayout, footerLayout, reservedTopHeight, reservedBottomHeight,
            firstPageHeaderLayout, firstPageFooterLayout, _rowHeight, _hyphenationLanguage,
            footnoteLayouts);
    }

    /// <summary>Measures each footnote to its content width as a standalone layout tree.</summary>
    private IReadOnlyDictionary<IElement, LayoutBox>? MeasureFootnotes(FootnoteContext? footnotes, float contentWidth, TextMeasurer measurer)
    {
        if (footnotes is not { } context)
        {
            return null;
        }

        // Keys compare by reference, so two footnotes with equal content still get separate
        // layouts.
        Dictionary<IElement, LayoutBox> layouts = new(ReferenceEqualityComparer.Instance);
        foreach (FootnoteEntry entry in context.Notes)
        {
            layouts[entry.Note] = FootnoteAreaLayout.MeasureNote(
                entry.Note, entry.Number, contentWidth, measurer, _hyphenator);
        }

        return layouts;
    }

    /// <summary>Measures a single page band through the standard element layout; a null band yields no layout tree.</summary>
    private LayoutBox? LayoutBandOrNull(PageBand? band, float contentWidth, TextMeasurer measurer, FieldContext placeholderContext)
        => band is null ? null : LayoutBand(band, contentWidth, measurer, placeholderContext);

    /// <summary>Lays out a header/footer band's elements in a standalone tree at the content width.</summary>
    internal LayoutBox LayoutBand(PageBand band, float contentWidth, TextMeasurer measurer, FieldContext fieldContext)
    {
        // Bands get no per-field page map; every field uses the context's page number and total.
        FieldFormatter formatter = new(fieldContext, null);
        LayoutBox root = new(0, 0, contentWidth, 0, band, null);
        float currentY = 0;
        foreach (IElement element in band.Children)
        {
            // No TOC or footnote context is passed, so bands cannot resolve a table of contents or
            // footnote content.
            LayoutBox childBox = LayoutElement(element, currentY, contentWidth, measurer, formatter);
            root.Children.Add(childBox);
            currentY += childBox.Height;
        }

        root.Height = currentY;
        return root;
    }
}
