/*
 * Turns a tree of layout boxes into the bytes of a Word .docx package. Render first gathers the
 * images, hyperlinks, footnotes and lists of every section root, so each gets one relationship id
 * or number. It then adds the settings part and, if a language is set, a styles part. For each
 * section it calls AddBands for the header and footer parts, AppendBlocks for the body blocks, and
 * BuildSectionProperties for the closing properties. One relationship counter is passed by ref
 * through every main-part registration, while each header or footer part starts its own counter at
 * 1.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Footer = DocumentFormat.OpenXml.Wordprocessing.Footer;
using Header = DocumentFormat.OpenXml.Wordprocessing.Header;
using Document = DocumentFormat.OpenXml.Wordprocessing.Document;
using PageSize = DocumentFormat.OpenXml.Wordprocessing.PageSize;
using Ellerel.Abstractions;
using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Renderers.Docx;

/// <summary>
/// Holds the optional metadata, watermark and hyphenation language for its whole lifetime. Each
/// Render call builds a new package in a fresh stream.
/// </summary>
internal sealed class DocxDocumentRenderer : IDocumentRenderer<LayoutBox, byte[]>
{
    private readonly DocumentMetadata? _metadata;
    private readonly Watermark? _watermark;
    /// <summary>
    /// When set, Render adds an auto-hyphenation setting and a styles part whose document defaults
    /// carry this language.
    /// </summary>
    private readonly string? _language;

    public DocxDocumentRenderer(DocumentMetadata? metadata = null, Watermark? watermark = null,
        string? hyphenationLanguage = null)
    {
        _metadata = metadata;
        _watermark = watermark;
        _language = hyphenationLanguage;
    }

    /// <summary>
    /// Builds the whole package in memory and returns its bytes. The document box itself is the one
    /// root when it has no sections.
    /// </summary>
    public byte[] Render(LayoutBox document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Resolved once, so every date field in the body and the bands shows the same moment.
        var renderDate = FieldResolver.ResolveRenderDate(_metadata);
        // Each section is laid out as its own root; a document without sections is one root.
        IReadOnlyList<LayoutBox> roots = document.Sections is null ? [document] : [.. document.Sections.Select(s => s.Root)];

        // The package is disposed at the end of the inner using block, before ToArray, so all its
        // parts are written into the stream first.
        using var stream = new MemoryStream();
        using (var package = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            var mainPart = package.AddMainDocumentPart();
            OpenXmlMetadataWriter.Apply(package, "rIdCoreProperties", _metadata);
            // nextRelId numbers main-part relationships for images, footnotes, numbering, settings
            // and styles. imageIndex runs on through the band images too, so each drawing gets a
            // distinct index.
            var nextRelId = 1;
            var imageIndex = 1;

            var images = new List<(IElement Element, LayoutBox Box)>();
            foreach (var root in roots) CollectImages(root, images);
            // The reference comparer keeps two equal but separate elements as separate parts,
            // while one element met twice shares one part.
            var imageRefs = new Dictionary<IElement, ImageRef>(ReferenceEqualityComparer.Instance);
            foreach (var (element, box) in images)
                imageRefs[element] = RegisterGraphicParts(element, box, imageIndex++, ref nextRelId, mainPart.AddImagePart);

            var urls = new List<string>();
            foreach (var root in roots) CollectHyperlinkUrls(root, urls);
            // ToDictionary throws on a duplicate key, and the one shared url list is already
            // deduplicated across all roots.
            var hyperlinkRelIds = urls.ToDictionary(url => url,
                url => mainPart.AddHyperlinkRelationship(new Uri(url, UriKind.RelativeOrAbsolute), true).Id);

            // Footnotes are numbered on across sections.
            var notes = FootnoteCollector.ByGroup([.. roots.Select(TopLevelElements)]).SelectMany(group => group).ToList();
            // Keyed by note element reference, so a footnote reference in body text finds the
            // number given here.
            var footnoteNumbers = NumbersOf(notes);
            if (notes.Count > 0)
            {
                // Links in the notes are relationships of the footnotes part.
                var footnotesPart = mainPart.AddNewPart<FootnotesPart>($"rId{nextRelId++}");
                // Distinct is needed because ToDictionary would throw on a URL used by two notes.
                var noteRelIds = notes.SelectMany(entry => entry.Note.Content.Children.OfType<TextLink>()).Select(link => link.Url).Distinct()
                    .ToDictionary(url => url, url => footnotesPart.AddHyperlinkRelationship(new Uri(url, UriKind.RelativeOrAbsolute), true).Id);
                footnotesPart.Footnotes = DocxFootnoteBuilder.Build(notes, noteRelIds);
            }

            // The lists of the header and footer bands are numbered with the body's.
            var listNumIds = new Dictionary<LayoutBox, int>();
            // Each list box gets a numId counted from 1, taking per section the root, then the
            // header, footer, first header and first footer. For example, a body with two lists
            // and a header with one gives 1, 2, then 3. Keys are boxes, not elements.
            foreach (var child in roots.SelectMany(root => ((LayoutBox?[])[root, root.Pages?.HeaderBox, root.Pages?.FooterBox, root.Pages?.FirstPageHeaderBox, root.Pages?.FirstPageFooterBox]).OfType<LayoutBox>())
                         .SelectMany(box => box.Children).Where(child => child.SourceElement is DocList))
                listNumIds[child] = listNumIds.Count + 1;
            // The numbering part is only added when some list was found.
            if (listNumIds.Count > 0)
                mainPart.AddNewPart<NumberingDefinitionsPart>($"rId{nextRelId++}").Numbering = DocxListBuilder.BuildNumbering(listNumIds);

            // A table of contents is a field that Word fills in when the document is opened.
            AddSettingsPart(mainPart, $"rId{nextRelId++}", roots.Any(root => root.Children.Any(child => child.SourceElement is TableOfContents)));
            if (_language is not null) AddLanguageStyles(mainPart, $"rId{nextRelId++}");

            var body = new Body();
            // Runs on across sections so each outline wrapper in the body gets its own ordinal.
            var headingOrdinal = 0;
            for (var i = 0; i < roots.Count; i++)
            {
                // Bands are added before the blocks and section properties of the same section,
                // since those properties need the band relationship ids.
                var refs = AddBands(mainPart, roots[i], ref nextRelId, ref imageIndex, listNumIds, footnoteNumbers, renderDate);
                AppendBlocks(body, roots[i], imageRefs, listNumIds, hyperlinkRelIds, footnoteNumbers, renderDate, ref headingOrdinal);
                var sectionProperties = BuildSectionProperties(roots[i].Pages, refs.HeaderRelId, refs.FooterRelId, refs.FirstHeaderRelId, refs.FirstFooterRelId);
                // Every section but the last ends in a paragraph that carries its properties; the
                // last section's properties are the body's last child.
                body.Append(i == roots.Count - 1 ? sectionProperties : new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new ParagraphProperties(sectionProperties)));
            }

            // Save writes the document XML into the main part before the package is disposed.
            mainPart.Document = new Document(body);
            mainPart.Document.Save();
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Adds the header and footer parts of one section. A header part is also made for the
    /// watermark and the page background, which Word draws from the header.
    /// </summary>
    private SectionPartRefs AddBands(MainDocumentPart mainPart, LayoutBox root, ref int nextRelId, ref int imageIndex,
        IReadOnlyDictionary<LayoutBox, int> listNumIds, IReadOnlyDictionary<IElement, int> footnoteNumbers, DateTimeOffset renderDate)
    {
        // Without page info a section gets no band parts, and its properties will hold no header
        // or footer references.
        if (root.Pages is not { } pages) return new SectionPartRefs(null, null, null, null);
        // A watermark or a non-empty background forces a running header part even where the
        // section has no header box.
        var paintsPage = _watermark is not null || root.Background is { IsEmpty: false };
        // Used for a header that exists only to carry painting; it yields no blocks.
        var empty = new LayoutBox(0, 0, 0, 0);

        // Returns the new part's relationship id, or null when there is no box and the part is not
        // needed. The ref parameters shadow the outer ones, so the caller's counters advance.
        string? Band(LayoutBox? box, bool isHeader, bool needed, ref int nextRelId, ref int imageIndex)
        {
            if (box is null && !needed) return null;
            // Only header plans carry the section background; footers get null.
            var plan = new BandPartPlan(box ?? empty, pages, $"rId{nextRelId++}", isHeader ? root.Background : null);
            // The assignment inside each branch also records the new part on the plan, which later
            // decides header or footer.
            OpenXmlPartContainer part = isHeader
                ? plan.HeaderPart = mainPart.AddNewPart<HeaderPart>(plan.RelId)
                : plan.FooterPart = mainPart.AddNewPart<FooterPart>(plan.RelId);

            // Images and links of a band are relationships of the band's own part.
            var images = new List<(IElement Element, LayoutBox Box)>();
            CollectImages(plan.Box, images);
            // Relationship ids are scoped to their part, so each band part numbers its image
            // relationships from 1.
            var bandRelId = 1;
            var imageRefs = new Dictionary<IElement, ImageRef>(ReferenceEqualityComparer.Instance);
            foreach (var (element, imageBox) in images)
                imageRefs[element] = RegisterGraphicParts(element, imageBox, imageIndex++, ref bandRelId,
                    (type, id) => isHeader ? plan.HeaderPart!.AddImagePart(type, id) : plan.FooterPart!.AddImagePart(type, id));
            var urls = new List<string>();
            CollectHyperlinkUrls(plan.Box, urls);
            var hyperlinkRelIds = urls.ToDictionary(url => url,
                url => part.AddHyperlinkRelationship(new Uri(url, UriKind.RelativeOrAbsolute), true).Id);

            var blocks = new Body();
            var headingOrdinal = 0;
            AppendBlocks(blocks, plan.Box, imageRefs, listNumIds, hyperlinkRelIds, footnoteNumbers, renderDate, ref headingOrdinal);
            // Deep clones are detached from the temporary Body, so they can be placed in the new
            // Header or Footer.
            List<OpenXmlElement> content = [.. blocks.ChildElements.Select(child => child.CloneNode(true))];
            if (plan.HeaderPart is { } headerPart)
            {
                // Both insert at index 0, so the background ends up first, then the watermark,
                // then the band's own blocks.
                InjectWatermark(headerPart, content, plan.Pages);
                InjectPageBackground(plan.Background, headerPart, content, plan.Pages);
            }

            // A header or footer needs at least one paragraph.
            if (content.Count == 0) content.Add(new DocumentFormat.OpenXml.Wordprocessing.Paragraph());
            // Exactly one of the two parts is set, by the branch in Band.
            if (plan.HeaderPart is not null) plan.HeaderPart.Header = new Header(content);
            else plan.FooterPart!.Footer = new Footer(content);
            return plan.RelId;
        }

        // A distinct first page takes the running band where the section has only one first-page
        // band, as the PDF shows it.
        var hasFirst = pages.FirstPageHeaderBox is not null || pages.FirstPageFooterBox is not null;
        // The call order fixes the ids: header, footer, first header, first footer. For example,
        // with nextRelId at 5, a header and footer and no first-page bands, the header gets rId5,
        // the footer rId6, and both first ids stay null. A first-page painted header is only
        // forced when the section has some first-page band.
        return new SectionPartRefs(
            Band(pages.HeaderBox, true, paintsPage, ref nextRelId, ref imageIndex),
            Band(pages.FooterBox, false, false, ref nextRelId, ref imageIndex),
            Band(pages.FirstPageHeaderBox ?? (hasFirst ? pages.HeaderBox : null), true, paintsPage && hasFirst, ref nextRelId, ref imageIndex),
            Band(pages.FirstPageFooterBox ?? (hasFirst ? pages.FooterBox : null), false, false, ref nextRelId, ref imageIndex));
    }

    // Registers the image relationship on the header part first, then
    // inserts the watermark element (it references the image by r:id).
    private void InjectWatermark(HeaderPart part, List<OpenXmlElement> content, PageInfo? pages)
    {
        if (_watermark is null) return;
        var wm = _watermark;
        // A vector watermark rasterises once to a PNG of its intrinsic size
        // and then reuses the same ImageData path as a raster watermark.
        var vector = _watermark.Vector;
        // The with expression makes a copy, so _watermark keeps its vector for the next header
        // part that needs it.
        if (vector is not null)
            wm = _watermark with
            {
                ImageData = vector.RasterizePng(vector.IntrinsicWidth, vector.IntrinsicHeight),
                Vector = null,
            };
        string? relId = null;
        // A watermark without image data adds no part and passes a null relationship id to the
        // builder.
        if (wm.ImageData is not null)
            relId = AddHeaderImage(part, wm.ImageData, "rIdEllerelWatermark");
        // Index 0 places the watermark ahead of the band's own content.
        content.Insert(0, DocxWatermarkBuilder.Build(wm, relId, pages?.PageWidth, pages?.PageHeight));
    }

    // Mirrors InjectWatermark: a page background is another header image
    // relationship plus another header child, inserted at index 0. A vector
    // background rasterises once (at a third of its intrinsic size for TILE)
    // and then reuses the same ImageData path as a raster background.
    private static void InjectPageBackground(PageBackground? background, HeaderPart part,
        List<OpenXmlElement> content, PageInfo? pages)
    {
        if (background is null) return;
        if (background.Vector is { } vg)
        {
            // For example, a 300 by 150 vector tiles as a 100 by 50 PNG.
            var draw = background.ImageFit == PageBackgroundFit.TILE
                ? vg.RasterizePng(vg.IntrinsicWidth / 3f, vg.IntrinsicHeight / 3f)
                : vg.RasterizePng(vg.IntrinsicWidth, vg.IntrinsicHeight);
            background = background with { ImageData = draw, Vector = null };
        }
        string? relId = background.ImageData is not null
            ? AddHeaderImage(part, background.ImageData, "rIdEllerelPageBackground")
            : null;
        var para = DocxPageBackgroundBuilder.Build(background, relId, pages?.PageWidth, pages?.PageHeight);
        // The paragraph is only inserted when the builder returns one.
        if (para is not null) content.Insert(0, para);
    }

    // Creates the image part(s) for an image or vector element and advances
    // the shared relationship counter; a vector gets a PNG part plus an SVG part.
    private static ImageRef RegisterGraphicParts(IElement element, LayoutBox box, int index,
        ref int nextRelId, Func<PartTypeInfo, string, ImagePart> addImagePart)
    {
        // The PNG or raster part takes its id first; for a vector the SVG part takes the next one.
        // With nextRelId at 3, a vector yields rId3 and rId4 and leaves the counter at 5.
        var relId = $"rId{nextRelId++}";
        byte[] pngData;
        PartTypeInfo partType;
        if (element is Image image)
        {
            pngData = image.Data;
            // Any data not detected as PNG is stored under the JPEG part type.
            partType = ImageParser.GetFormat(image.Data) == EmbeddedImageFormat.PNG
                ? ImagePartType.Png
                : ImagePartType.Jpeg;
        }
        else
        {
            // Always PNG, since that's what a vector rasterises to.
            pngData = ((VectorGraphic)element).RasterizePng(box.Width, box.Height);
            partType = ImagePartType.Png;
        }

        var imagePart = addImagePart(partType, relId);

        // Register the native image bytes
        using (var stream = new MemoryStream(pngData))
        {
            imagePart.FeedData(stream);
        }

        // Wrap vectors for Microsoft Word
        string? svgRelId = null;
        if (element is VectorGraphic svgGraphic)
        {
            svgRelId = $"rId{nextRelId++}";
            var svgPart = addImagePart(ImagePartType.Svg, svgRelId);
            using var svgStream = new MemoryStream(svgGraphic.Data);
            svgPart.FeedData(svgStream);
        }

        // The SVG id is null for raster images.
        return new ImageRef(relId, index, box, svgRelId);
    }

    // Adds the image to the header part under the given relationship id.
    private static string AddHeaderImage(HeaderPart part, byte[] data, string relId)
    {
        var format = ImageParser.GetFormat(data) == EmbeddedImageFormat.PNG
            ? ImagePartType.Png
            : ImagePartType.Jpeg;
        var imagePart = part.AddImagePart(format, relId);
        using var stream = new MemoryStream(data);
        imagePart.FeedData(stream);
        return relId;
    }

    /// <summary>
    /// Walks the tree depth first, parent before children. Only the first box met for each element,
    /// compared by reference, is kept.
    /// </summary>
    private static void CollectImages(LayoutBox box, List<(IElement Element, LayoutBox Box)> result)
    {
        if (box.SourceElement is (Image or VectorGraphic) &&
            !result.Any(entry => ReferenceEquals(entry.Element, box.SourceElement)))
            result.Add((box.SourceElement, box));
        foreach (var child in box.Children) CollectImages(child, result);
    }

    /// <summary>
    /// Keeps URLs in the order first met, without repeats, so the caller's ToDictionary gets unique
    /// keys.
    /// </summary>
    private static void CollectHyperlinkUrls(LayoutBox box, List<string> result)
    {
        if (box.SourceElement is TextLink url && !result.Contains(url.Url))
            result.Add(url.Url);
        foreach (var child in box.Children) CollectHyperlinkUrls(child, result);
    }

    /// <summary>
    /// Builds a complete document for one root, with its section properties as the body's last
    /// child.
    /// </summary>
    private static Document BuildDocument(LayoutBox root, IReadOnlyDictionary<IElement, ImageRef> imageRefs, IReadOnlyDictionary<LayoutBox, int> listNumIds,
        string? firstHeaderRelId, string? firstFooterRelId, string? headerRelId, string? footerRelId, IReadOnlyDictionary<string, string> hyperlinkRelIds, IReadOnlyDictionary<IElement, int> footnoteNumbers, DateTimeOffset renderDate)
    {
        var body = new Body();
        var headingOrdinal = 0;
        AppendBlocks(body, root, imageRefs, listNumIds, hyperlinkRelIds, footnoteNumbers, renderDate, ref headingOrdinal);
        body.Append(BuildSectionProperties(root.Pages, headerRelId, footerRelId, firstHeaderRelId, firstFooterRelId));
        return new Document(body);
    }

    /// <summary>
    /// Turns each direct child of root into body elements, chosen by the child's source element
    /// type. headingOrdinal is advanced once for each block that carries a heading.
    /// </summary>
    private static void AppendBlocks(Body body, LayoutBox root, IReadOnlyDictionary<IElement, ImageRef> imageRefs, IReadOnlyDictionary<LayoutBox, int> listNumIds, IReadOnlyDictionary<string, string> hyperlinkRelIds, IReadOnlyDictionary<IElement, int> footnoteNumbers, DateTimeOffset renderDate, ref int headingOrdinal)
    {
        foreach (var child in root.Children)
        {
            // A keep setting is only used when it asks for Together or WithNext; otherwise keep is
            // null.
            var keep = child.SourceElement is IKeepAware ka && ka.Keep is { } k && (k.Together || k.WithNext) ? k : null;
            var heading = (child.SourceElement as IOutlineAware)?.Heading;
            // A heading paragraph's own elements are collected into a
            // separate list so the outline markers wrap exactly them.
            var group = new List<OpenXmlElement>();
            // Word and LibreOffice join two tables that touch into one, so an empty paragraph
            // keeps a table apart from the table before it.
            if (child.SourceElement is Ellerel.Core.Table or DocRow && body.LastChild is DocumentFormat.OpenXml.Wordprocessing.Table)
                body.Append(new DocumentFormat.OpenXml.Wordprocessing.Paragraph());
            if (child.SourceElement is Ellerel.Core.Paragraph)
            {
                var paragraphs = DocxParagraphBuilder.BuildParagraphs(child, hyperlinkRelIds, renderDate, imageRefs, footnoteNumbers);
                if (keep is not null) DocxKeepMarkup.ApplyToParagraphSequence(paragraphs, keep);
                // A heading paragraph's paragraphs go into the group instead of the body, with the
                // outline level set on the first one.
                if (heading is not null && paragraphs.Count > 0)
                {
                    DocxOutlineMarkup.ApplyOutlineLevel(paragraphs[0], heading.Level);
                    group.AddRange(paragraphs);
                }
                else
                    body.Append(paragraphs);
            }
            else if (child.SourceElement is PageBreak)
            {
                body.Append(DocxParagraphBuilder.BuildPageBreakParagraph());
            }
            else if (child.SourceElement is (Image or VectorGraphic) && imageRefs.TryGetValue(child.SourceElement, out var imgRef))
            {
                var paragraphWrapper = DocxImageBuilder.BuildImageParagraph(child, imgRef.RelId, imgRef.Index, imgRef.SvgRelId);
                // Single-paragraph blocks only take WithNext; the false passed here leaves out
                // keep-together.
                if (keep is not null) DocxKeepMarkup.Apply(paragraphWrapper, keep.WithNext, false);
                body.Append(paragraphWrapper);
            }
            else if (child.SourceElement is DocList && listNumIds.TryGetValue(child, out var numId))
            {
                // Lists start at nesting level 0.
                var paragraphs = DocxListBuilder.BuildListParagraphs(child, numId, hyperlinkRelIds, imageRefs, 0, renderDate, footnoteNumbers);
                if (keep is not null) DocxKeepMarkup.ApplyToParagraphSequence(paragraphs, keep);
                body.Append(paragraphs);
            }
            else if (child.SourceElement is HorizontalLine hline)
            {
                var paragraph = DocxParagraphBuilder.BuildHorizontalLineParagraph(hline, child, root.Width);
                if (keep is not null) DocxKeepMarkup.Apply(paragraph, keep.WithNext, false);
                body.Append(paragraph);
            }
            else if (child.SourceElement is DocRow)
            {
                var table = DocxTableBuilder.BuildDocRowTable(child, hyperlinkRelIds, imageRefs, renderDate, footnoteNumbers);
                if (keep is not null) DocxKeepMarkup.ApplyToTable(table, keep);
                body.Append(table);
            }
            else if (child.SourceElement is TableOfContents toc)
                body.Append(DocxTocBuilder.Build(toc));
            else
            {
                var table = DocxTableBuilder.Build(child, hyperlinkRelIds, imageRefs, renderDate, footnoteNumbers);
                if (keep is not null) DocxKeepMarkup.ApplyToTable(table, keep);
                body.Append(table);
            }

            if (heading is null) continue;
            // An empty group means the heading block was not a paragraph, so it was appended to
            // the body above.
            if (group.Count == 0)
            {
                // A heading without paragraphs of its own: the block just
                // appended is moved behind a marker paragraph that gives the
                // outline markers something to anchor to.
                var last = body.LastChild!;
                last.Remove();
                group.Add(DocxOutlineMarkup.BuildMarkerParagraph(heading.Title, heading.Level));
                group.Add(last);
            }

            // The wrapper gets the current ordinal, then the counter moves on for the next
            // heading.
            body.Append(DocxOutlineMarkup.Wrap(group, headingOrdinal++));
        }
    }

    /// <summary>
    /// Appends header references, then footer references, then page size, margins and the
    /// title-page flag. Each reference is only written when its id is not null.
    /// </summary>
    private static SectionProperties BuildSectionProperties(
        PageInfo? pages,
        string? headerRelId = null,
        string? footerRelId = null,
        string? firstHeaderRelId = null,
        string? firstFooterRelId = null)
    {
        var sectionProps = new SectionProperties();

        if (headerRelId != null)
            sectionProps.Append(new HeaderReference
            {
                Type = HeaderFooterValues.Default,
                Id = headerRelId
            });

        if (firstHeaderRelId != null)
            sectionProps.Append(new HeaderReference
            {
                Type = HeaderFooterValues.First,
                Id = firstHeaderRelId
            });

        if (footerRelId != null)
            sectionProps.Append(new FooterReference
            {
                Type = HeaderFooterValues.Default,
                Id = footerRelId
            });

        if (firstFooterRelId != null)
            sectionProps.Append(new FooterReference
            {
                Type = HeaderFooterValues.First,
                Id = firstFooterRelId
            });

        if (pages != null)
        {
            // Points become twips; for example, a 612 by 792 point page becomes 12240 by 15840 at
            // the standard 20 twips per point.
            var pageSize = new PageSize
            {
                Width = (uint)(pages.PageWidth * DocxConversions.TWIPS_PER_POINT),
                Height = (uint)(pages.PageHeight * DocxConversions.TWIPS_PER_POINT)
            };

            // Auto-detect landscape
            if (pages.PageWidth > pages.PageHeight)
                pageSize.Orient = PageOrientationValues.Landscape;

            sectionProps.Append(pageSize);
            // PageMargin takes signed top and bottom values but unsigned left and right ones,
            // hence the casts on two sides only.
            sectionProps.Append(new PageMargin
            {
                Top = DocxConversions.ToTwips(pages.Margin.Top),
                Right = (uint)DocxConversions.ToTwips(pages.Margin.Right),
                Bottom = DocxConversions.ToTwips(pages.Margin.Bottom),
                Left = (uint)DocxConversions.ToTwips(pages.Margin.Left)
            });

            // first-page header/footer parts only take effect when 
            // the section explicitly opts in
            if (firstHeaderRelId is not null || firstFooterRelId is not null)
                sectionProps.Append(new TitlePage());
        }

        return sectionProps;
    }

    /// <summary>
    /// Only the direct children's source elements are passed to the footnote collector.
    /// </summary>
    private static IReadOnlyList<IElement> TopLevelElements(LayoutBox root) =>
        [.. root.Children.Select(child => child.SourceElement).OfType<IElement>()];

    /// <summary>
    /// Maps each note element, by reference, to its number; a note met twice keeps the last number
    /// given.
    /// </summary>
    private static Dictionary<IElement, int> NumbersOf(IReadOnlyList<FootnoteEntry> notes)
    {
        var dict = new Dictionary<IElement, int>(ReferenceEqualityComparer.Instance);
        foreach (var entry in notes) dict[entry.Note] = entry.Number;
        return dict;
    }

    /// <summary>
    /// Adds the settings part under the given id. It turns on auto hyphenation when a language is
    /// set and field updating when requested.
    /// </summary>
    private void AddSettingsPart(MainDocumentPart mainPart, string relId, bool updateFields)
    {
        var part = mainPart.AddNewPart<DocumentSettingsPart>(relId);
        part.Settings = new Settings();
        if (_language is not null)
            part.Settings.Append(new AutoHyphenation { Val = true });
        if (updateFields)
            part.Settings.Append(new UpdateFieldsOnOpen { Val = true });
        part.Settings.Save();
    }

    /// <summary>
    /// Sets the language in the document defaults, so every run inherits it unless its own
    /// properties say otherwise.
    /// </summary>
    private void AddLanguageStyles(MainDocumentPart mainPart, string relId)
    {
        var part = mainPart.AddNewPart<StyleDefinitionsPart>(relId);
        part.Styles = new Styles(
            new DocDefaults(new RunPropertiesDefault(new RunPropertiesBaseStyle(
                new Languages { Val = _language })))
        );
        part.Styles.Save();
    }

    /// <summary>
    /// Relationship ids of one section's band parts; each is null when that part was not created.
    /// </summary>
    private sealed record SectionPartRefs(
        string? HeaderRelId,
        string? FooterRelId,
        string? FirstHeaderRelId,
        string? FirstFooterRelId);

    /// <summary>
    /// Carries one band's box, page info, relationship id and background. Band sets exactly one of
    /// HeaderPart or FooterPart.
    /// </summary>
    private sealed class BandPartPlan
    {
        public BandPartPlan(LayoutBox box, PageInfo pages, string relId, PageBackground? background = null)
        {
            Box = box;
            Pages = pages;
            RelId = relId;
            Background = background;
        }

        public LayoutBox Box { get; }
        public PageInfo Pages { get; }
        public string RelId { get; }
        public PageBackground? Background { get; }
        public HeaderPart? HeaderPart { get; set; }
        public FooterPart? FooterPart { get; set; }
    }
}
