using Ellerel.CompanionProtocol;
using Ellerel.Core;
using Ellerel.Layout;
using Ellerel.Renderers.Pdf;

namespace Ellerel.Companion;

/// <summary>
/// The PDF geometry of a document: hitboxes of the laid-out elements tagged
/// by their companion element id, the page sizes, and detected layout issues.
/// </summary>
internal readonly record struct CompanionGeometryResult(
    IReadOnlyList<HitboxDto> Hitboxes,
    IReadOnlyList<PageDto> Pages,
    IReadOnlyList<IssueDto> Issues);

internal static class CompanionGeometry
{
    // A zero-size page would produce NaN/Infinity coordinates; clamp to a
    // tiny positive size.
    private const float MINIMUM_PAGE_SIZE = 1;

    /// <param name="elementIds">
    /// Original element -> companion element id. Layout boxes carry
    /// preprocessed elements, which are mapped back to their originals
    /// before the lookup.
    /// </param>
    public static CompanionGeometryResult Compute(Core.Document document, IReadOnlyDictionary<Core.IElement, int> elementIds)
    {
        // Looks up ids by element reference, so only elements present in the map get hitboxes.
        int? resolve(IElement element) => elementIds.TryGetValue(element, out var id) ? id : null;

        // Lay out the same preprocessed document the renderer uses (default
        // text style applied).
        var preprocessed = DocumentPreprocessor.ApplyDefaultTextStyle(document);
        // Layout boxes hold preprocessed copies. This map leads back to the original elements
        // keyed in elementIds, and unmapped elements are looked up as they are.
        var resolvedToOriginal = ResolvedElementMap.Build(document, preprocessed);
        IElement resolveResolved(IElement element)
            => resolvedToOriginal.TryGetValue(element, out var original) ? original : element;
        int? resolveFinal(IElement element)
            => resolve(resolveResolved(element));

        // Fixed 800 width and 24 row-height fallback. Tables are left unsplit here because
        // ComputeSection repaginates them itself.
        var engine = new DocumentLayoutEngine(documentWidth: DocumentLayoutEngine.DEFAULT_DOCUMENT_WIDTH, rowHeight: preprocessed.MinRowHeight ?? DocumentLayoutEngine.DEFAULT_ROW_HEIGHT, hyphenationLanguage: preprocessed.HyphenationLanguage);
        var fullLayout = engine.Layout(preprocessed, preprocess: false);

        var hitboxes = new List<HitboxDto>();

        // With sections, pages are numbered continuously across them: a 3-page section followed by
        // a 2-page one gives indexes 0-2 and 3-4.
        if (fullLayout.Sections is { } sectionLayouts)
        {
            var pageList = new List<PageDto>();
            var issueList = new List<IssueDto>();
            var pageOffset = 0;
            foreach (var section in sectionLayouts)
                pageOffset += ComputeSection(section.Root, section.Root.Pages, pageOffset, hitboxes, pageList, issueList, resolveFinal);
            return new CompanionGeometryResult(hitboxes, pageList, issueList);
        }

        var pages = fullLayout.Pages;
        if (pages is null)
        {
            // No page model: the whole layout is a single page.
            foreach (var cell in CollectDrawableCells(fullLayout))
                Add(hitboxes, resolveFinal, cell, 0, cell.X, cell.Y);
            // A single break at 0 and an infinite content height mean no page-overflow issues are
            // possible.
            var issues = LayoutIssueDetector.Detect(fullLayout, [0], fullLayout.Width, float.PositiveInfinity, [], resolveFinal);
            var size = new PageDto(Math.Max(MINIMUM_PAGE_SIZE, fullLayout.Width), Math.Max(MINIMUM_PAGE_SIZE, fullLayout.Height));
            return new CompanionGeometryResult(hitboxes, [size], issues);
        }

        var pageSizes = new List<PageDto>();
        var layoutIssues = new List<IssueDto>();
        ComputeSection(fullLayout, pages, 0, hitboxes, pageSizes, layoutIssues, resolveFinal);
        return new CompanionGeometryResult(hitboxes, pageSizes, layoutIssues);
    }

    // Repaginates one section and collects its hitboxes, page sizes and
    // issues; returns the number of pages.
    private static int ComputeSection(
        LayoutBox root,
        PageInfo pages,
        int pageOffset,
        List<HitboxDto> hitboxes,
        List<PageDto> pageList,
        List<IssueDto> issues,
        Func<IElement, int?> resolveId)
    {
        var pageHeight = pages.PageHeight;
        // The body height excludes margins, header and footer. For example, 842 - 72 - 72 - 30 -
        // 30 leaves 638.
        var contentHeight = pageHeight - pages.Margin.Top - pages.Margin.Bottom
                          - pages.HeaderHeight - pages.FooterHeight;
        var (repaginatedPages, pageBreaks, repaginatedFootnotesPerPage) =
            TablePagination.Repaginate(root.Children, contentHeight, pages.FootnoteBoxes);

        var repaginatedRoot = new LayoutBox(root.X, root.Y, root.Width, root.Height);
        repaginatedRoot.Children.AddRange(repaginatedPages);

        foreach (var cell in CollectDrawableCells(repaginatedRoot))
        {
            // Cell Y is in continuous repaginated space. Subtracting that page's break start below
            // gives a page-relative offset.
            var pageIndex = PageIndexOf(cell.Y, pageBreaks);
            var x = pages.Margin.Left + cell.X;
            var y = pages.Margin.Top + pages.HeaderHeight + (cell.Y - pageBreaks[pageIndex]);
            Add(hitboxes, resolveId, cell, pageOffset + pageIndex, x, y);
        }

        for (var i = 0; i < pageBreaks.Count; i++)
        {
            // The first-page header or footer replaces the regular one only on page 0 of each
            // section, and only when it is set.
            var header = i == 0 && pages.FirstPageHeaderBox is not null ? pages.FirstPageHeaderBox : pages.HeaderBox;
            var footer = i == 0 && pages.FirstPageFooterBox is not null ? pages.FirstPageFooterBox : pages.FooterBox;

            // Header and footer repeat on every page; the first page may
            // have its own.
            if (header is not null)
                foreach (var cell in CollectDrawableCells(header))
                    Add(hitboxes, resolveId, cell, pageOffset + i, pages.Margin.Left + cell.X, pages.Margin.Top + cell.Y);

            if (footer is not null)
                foreach (var cell in CollectDrawableCells(footer))
                    Add(hitboxes, resolveId, cell, pageOffset + i, pages.Margin.Left + cell.X, pageHeight - pages.Margin.Bottom - pages.FooterHeight + cell.Y);
        }

        var sectionIssues = LayoutIssueDetector.Detect(repaginatedRoot, pageBreaks, root.Width, contentHeight, repaginatedFootnotesPerPage.Select(FootnoteAreaLayout.AreaHeight).ToList(), resolveId);
        // The detector numbers pages from 0 within the section, so the section's offset is added
        // to get document-wide indexes.
        issues.AddRange(sectionIssues.Select(issue => issue with { PageIndex = issue.PageIndex + pageOffset }));

        var pageSize = new PageDto(pages.PageWidth, pages.PageHeight);
        // Every page in a section shares the section's size, one entry per break.
        pageList.AddRange(Enumerable.Repeat(pageSize, pageBreaks.Count));
        return pageBreaks.Count;
    }

    private static void Add(List<HitboxDto> hitboxes, Func<IElement, int?> resolveId, LayoutBox cell, int pageIndex, float x, float y)
    {
        if (cell.SourceElement is { } element && resolveId(element) is { } id)
            hitboxes.Add(new HitboxDto(id, pageIndex, x, y, cell.Width, cell.Height));
    }

    /// <summary>The boxes a driver paints directly - those with a value, images, vector graphics and horizontal lines - recursing through the children.</summary>
    private static IEnumerable<LayoutBox> CollectDrawableCells(LayoutBox box)
    {
        // Non-drawable boxes are skipped but still searched, so drawable cells nested under
        // containers are found.
        if (box.Value is not null || box.SourceElement is Core.Image or VectorGraphic or HorizontalLine)
            yield return box;
        foreach (var child in box.Children)
            foreach (var result in CollectDrawableCells(child))
                yield return result;
    }

    private static int PageIndexOf(float y, IReadOnlyList<float> breaks)
    {
        // Expects breaks in ascending order with breaks[0] as the first page start. Anything below
        // breaks[1], including a y above breaks[0], maps to page 0.
        for (var i = breaks.Count - 1; i > 0; i--)
            if (y >= breaks[i])
                return i;
        return 0;
    }
}
