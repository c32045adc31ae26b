/*
 * Walks a paginated layout tree depth-first and reports fixed widths that exceed the space,
 * elements taller than the usable page height, drawable leaves crossing a page break, and
 * unbreakable text fragments running past their parent's right edge. breaks holds the starting Y
 * of each page, noteReserves the footnote strip per page, and resolveElementId maps layout sources
 * to tree ids. Each element is reported at most once per kind, even when it is split over many
 * boxes.
 */
using System.Globalization;
using Ellerel.CompanionProtocol;
using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Companion;

internal static class LayoutIssueDetector
{
    /// <summary>
    /// Tolerance in points; e.g. fixed columns of 400.3 pt in a 400 pt box are not reported, but
    /// 400.6 pt are.
    /// </summary>
    private const float EPSILON = 0.5f;

    /// The usable height on a page: the content height minus the footnote strip
    /// reserved on that page. A page without footnotes has no reserve.
    private static float AvailableOn(int pageIndex, float contentHeight, IReadOnlyList<float> noteReserves) =>
        pageIndex >= 0 && pageIndex < noteReserves.Count
            ? contentHeight - noteReserves[pageIndex]
            : contentHeight;

    public static IReadOnlyList<IssueDto> Detect(
        LayoutBox paginatedRoot,
        IReadOnlyList<float> breaks,
        float contentWidth,
        float contentHeight,
        IReadOnlyList<float> noteReserves,
        Func<IElement, int?> resolveElementId)
    {
        var issues = new List<IssueDto>();
        var reported = new HashSet<(int ElementId, string Kind)>();

        // The root box itself is not inspected; each top-level child starts with the content width
        // as its container edge and no inherited overflow. Issues come back in depth-first
        // discovery order.
        foreach (var child in paginatedRoot.Children)
        {
            Inspect(
                child,
                ancestorOverflows: false,
                containerRightEdge: contentWidth,
                issues,
                reported,
                breaks,
                contentWidth,
                contentHeight,
                noteReserves,
                resolveElementId);
        }

        return issues;
    }

    private static void Inspect(
        LayoutBox box,
        bool ancestorOverflows,
        float containerRightEdge,
        List<IssueDto> issues,
        HashSet<(int ElementId, string Kind)> reported,
        IReadOnlyList<float> breaks,
        float contentWidth,
        float contentHeight,
        IReadOnlyList<float> noteReserves,
        Func<IElement, int?> resolveElementId)
    {
        // Once a table or doc row is flagged, overflows stays true for every box below it, which
        // suppresses a second horizontal-overflow report for its leaves.
        var overflows = ancestorOverflows;

        switch (box.SourceElement)
        {
            case Table table:
            {
                var fixedColumns = table.Columns
                    .Where(c => c.Kind == ColumnKind.FIXED)
                    .Sum(c => c.Value);
                // Only fixed columns are summed, and the sum is compared with the table box's own
                // width.
                if (fixedColumns > box.Width + EPSILON)
                {
                    Report(issues, reported, resolveElementId(table), IssueKinds.HORIZONTAL_OVERFLOW,
                        Invariant($"Fixed columns total {fixedColumns:0.#} pt but only {box.Width:0.#} pt are available."));
                    overflows = true;
                }
                break;
            }
            case DocRow docRow:
            {
                var fixedItems = docRow.Items
                    .Where(i => i.Sizing == DocRowItemSizing.FIXED)
                    .Sum(i => i.Value);
                // Unlike tables, doc rows are compared with the full content width rather than
                // their box width.
                if (fixedItems > contentWidth + EPSILON)
                {
                    Report(issues, reported, resolveElementId(docRow), IssueKinds.HORIZONTAL_OVERFLOW,
                        Invariant($"Fixed items total {fixedItems:0.#} pt but the content width is {contentWidth:0.#} pt."));
                    overflows = true;
                }
                break;
            }
            case TableRow:
            {
                // Rows are checked whether or not they are drawable leaves, against the usable
                // height of the page their top falls on.
                if (box.Height > AvailableOn(PageIndexOf(box.Y, breaks), contentHeight, noteReserves) + EPSILON)
                {
                    var page = PageIndexOf(box.Y, breaks);
                    var available = AvailableOn(page, contentHeight, noteReserves);
                    Report(issues, reported, resolveElementId(box.SourceElement), IssueKinds.ELEMENT_TOO_TALL,
                        Invariant($"The row is {box.Height:0.#} pt tall but only {available:0.#} pt fit on that page."),
                        page);
                }
                break;
            }
        }

        // A box counts as drawable when it has a value or is an image, vector graphic or line, and
        // only if it has a source element.
        if (IsDrawableLeaf(box))
        {
            InspectLeaf(box, overflows, containerRightEdge, issues, reported, breaks, contentWidth, contentHeight, noteReserves, resolveElementId);
        }

        foreach (var child in box.Children)
        {
            // Each child's container edge is this box's right edge, which InspectLeaf uses for
            // text fragments.
            Inspect(child, overflows, box.X + box.Width, issues, reported, breaks, contentWidth, contentHeight, noteReserves, resolveElementId);
        }
    }

    private static void InspectLeaf(
        LayoutBox box,
        bool ancestorOverflows,
        float containerRightEdge,
        List<IssueDto> issues,
        HashSet<(int ElementId, string Kind)> reported,
        IReadOnlyList<float> breaks,
        float contentWidth,
        float contentHeight,
        IReadOnlyList<float> noteReserves,
        Func<IElement, int?> resolveElementId)
    {
        var sourceId = resolveElementId(box.SourceElement);
        if (sourceId is null)
        {
            return;
        }

        // Only non-fragment boxes are checked against the content width here; text fragments get
        // the container-edge check further down.
        if (!ancestorOverflows && box.Fragment is null && box.X + box.Width > contentWidth + EPSILON)
        {
            Report(issues, reported, sourceId, IssueKinds.HORIZONTAL_OVERFLOW,
                Invariant($"The element extends to {box.X + box.Width:0.#} pt but the content width is {contentWidth:0.#} pt."));
        }

        var page = PageIndexOf(box.Y, breaks);
        var available = AvailableOn(page, contentHeight, noteReserves);
        if (box.Height > available + EPSILON)
        {
            Report(issues, reported, sourceId, IssueKinds.ELEMENT_TOO_TALL,
                Invariant($"The element is {box.Height:0.#} pt tall but only {available:0.#} pt fit on that page."),
                page);
        }

        // Starts at 1, matching PageIndexOf, which never tests breaks[0]; only the first break
        // crossed is reported, and the message numbers pages from 1.
        for (var index = 1; index < breaks.Count; index++)
        {
            // e.g. with a break at 800, a box at Y 780 that is 30 pt tall ends at 810 and is
            // reported; one 20.4 pt tall ends at 800.4, within EPSILON, and is not.
            if (box.Y < breaks[index] && box.Y + box.Height > breaks[index] + EPSILON)
            {
                Report(issues, reported, sourceId, IssueKinds.PAGE_BREAK_CLIPPING,
                    Invariant($"The element crosses the boundary between page {index} and page {index + 1} and gets clipped."),
                    PageIndexOf(box.Y, breaks));
                break;
            }
        }

        // The page index is left null when there is only one page start.
        if (box.Fragment is not null && box.X + box.Width > containerRightEdge + EPSILON)
        {
            Report(issues, reported, sourceId, IssueKinds.TEXT_OVERFLOW,
                Invariant($"An unbreakable word is {box.Width:0.#} pt wide but only {Math.Max(0, containerRightEdge - box.X):0.#} pt are available."),
                breaks.Count > 1 ? PageIndexOf(box.Y, breaks) : null);
        }
    }

    private static bool IsDrawableLeaf(LayoutBox box) =>
        (box.Value is not null
        || box.SourceElement is Image or VectorGraphic or HorizontalLine) && box.SourceElement is not null;

    private static void Report(
        List<IssueDto> issues,
        HashSet<(int ElementId, string Kind)> reported,
        int? elementId,
        string kind,
        string message,
        int? pageIndex = null)
    {
        if (elementId is not { } id)
        {
            return;
        }
        // HashSet.Add returns false on a repeat, so a second report of the same kind for the same
        // element is dropped, as are ids that are null.
        if (!reported.Add((id, kind)))
        {
            return;
        }
        issues.Add(new IssueDto(id, kind, message, pageIndex));
    }

    /// <summary>
    /// Returns the highest index i of at least 1 with y &gt;= breaks[i], else 0; e.g. breaks 0,
    /// 800, 1600 and y 900 give 1, and y 1600 gives 2.
    /// </summary>
    private static int PageIndexOf(float y, IReadOnlyList<float> breaks)
    {
        for (var index = breaks.Count - 1; index > 0; index--)
        {
            if (y >= breaks[index])
            {
                return index;
            }
        }
        return 0;
    }

    /// <summary>
    /// Formats numbers with the invariant culture so messages always use a dot as the decimal
    /// separator.
    /// </summary>
    private static string Invariant(FormattableString message) =>
        message.ToString(CultureInfo.InvariantCulture);
}
