using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Renderers.Pdf;

internal static class TablePagination
{
    public static (IReadOnlyList<LayoutBox> NewChildren, IReadOnlyList<float> Breaks,
        IReadOnlyList<IReadOnlyList<LayoutBox>>? NotesPerPage)
        Repaginate(IReadOnlyList<LayoutBox> topLevelElements, float pageContentHeight,
            IReadOnlyDictionary<IElement, LayoutBox>? footnoteBoxes = null)
    {
        var pages = new PaginationPages(pageContentHeight, footnoteBoxes);
        // The grouped path only runs when at least one element has Together or WithNext set, so
        // documents without keep options take the plain per-element path.
        var newChildren = topLevelElements.Any(element =>
                KeepOf(element) is { } options && (options.Together || options.WithNext))
            ? RepaginateGrouped(topLevelElements, pages)
            : RepaginateUngrouped(topLevelElements, pages);
        return (newChildren, pages.Breaks, pages.NotesPerPage);
    }

    private static KeepOptions? KeepOf(LayoutBox element)
    {
        return (element.SourceElement as IKeepAware)?.Keep;
    }

    private static IReadOnlyList<LayoutBox> RepaginateGrouped(
        IReadOnlyList<LayoutBox> topLevelElements, PaginationPages pages)
    {
        // Build keep groups over the top-level sequence: consecutive elements joined by a set
        // WithNext form one group, which is placed as a block — on the same page when it fits.
        var result = new List<LayoutBox>(topLevelElements.Count);
        var cursorY = 0f;
        var pageStart = 0f;

        // Each group ends at the first member whose keep is missing or has WithNext false, so a
        // WithNext on the very last element leaves a trailing group that is added after the loop.
        var groups = new List<List<LayoutBox>>();
        var current = new List<LayoutBox>();
        foreach (var element in topLevelElements)
            if (element.SourceElement is PageBreak)
            {
                // A page break ends any WithNext group and forms a group of its own, so the
                // loop below forces the break.
                if (current.Count > 0)
                {
                    groups.Add(current);
                    current = [];
                }

                groups.Add([element]);
            }
            else
            {
                current.Add(element);
                var keep = KeepOf(current[^1]);
                if (keep is not { WithNext: true })
                {
                    groups.Add(current);
                    current = [];
                }
            }
        
        if (current.Count > 0)
            groups.Add(current);

        foreach (var members in groups)
        {
            // A lone forced page break ends the current page (only if there's content to move off
            // it).
            if (members is [{ SourceElement: PageBreak }])
            {
                // A break on a page that already starts empty is ignored, so consecutive breaks
                // and a break at the very top of a page don't produce blank pages.
                if (cursorY > pageStart)
                {
                    pages.NewPage(cursorY);
                    pageStart = cursorY;
                }

                continue;
            }

            PlaceGroup(members, ref cursorY, ref pageStart, result, pages);
        }

        return result;
    }

    private static IReadOnlyList<LayoutBox> RepaginateUngrouped(
        IReadOnlyList<LayoutBox> topLevelElements, PaginationPages pages)
    {
        var result = new List<LayoutBox>(topLevelElements.Count);
        var cursorY = 0f;
        var pageStart = 0f;

        foreach (var element in topLevelElements)
        {
            // PAGE_BREAK: force page break if we have content on current page
            if (element.SourceElement is PageBreak)
            {
                if (cursorY > pageStart)
                {
                    pages.NewPage(cursorY);
                    pageStart = cursorY;
                }

                continue;
            }

            // Table: split at row level
            if (element.SourceElement is Table && element.Children.Count > 0)
            {
                var (tableBox, newCursorY, newPageStart) =
                    RepaginateTable(element, cursorY, pageStart, pages);
                result.Add(tableBox);
                cursorY = newCursorY;
                pageStart = newPageStart;
                continue;
            }

            // Item-breakable parent (DocList, TableOfContents): re-stack its already-
            // laid-out items against the page content height. RepaginateItemStack
            // forces a page break before an item that would overflow and never splits
            // an item. Applies only to lists/TOCs that overflow the current page: one
            // that fits goes through the generic path below.
            switch (element.SourceElement)
            {
                case DocList or TableOfContents when element.Children.Count > 0:
                {
                    // A list or TOC that fits in what is left of the current page falls through to
                    // the generic path and is placed whole.
                    if (element.Height > pages.Available(element) - (cursorY - pageStart))
                    {
                        var (listBox, newCursorY, newPageStart) =
                            RepaginateItemStack(element, cursorY, pageStart, pages);
                        result.Add(listBox);
                        cursorY = newCursorY;
                        pageStart = newPageStart;

                        continue;
                    }

                    break;
                }
            }

            // Other element: move whole to next page if it overflows, commit its height.
            var remaining = cursorY - pageStart;
            var available = pages.Available(element);

            // When the page is already full, a new page is started even if the element's height is
            // zero.
            if (remaining >= available)
            {
                pages.NewPage(cursorY);
                pageStart = cursorY;
                remaining = 0;
            }
            
            // The remaining > 0 test keeps an element taller than a page on the fresh page where
            // it starts, rather than breaking again in an endless loop.
            if (remaining + element.Height > available && remaining > 0)
            {
                pages.NewPage(cursorY);
                pageStart = cursorY;
                remaining = 0;
            }

            // Shift element to new position
            var shifted = ShiftBox(element, cursorY - element.Y);
            result.Add(shifted);
            pages.Commit(element);
            cursorY += element.Height;
        }

        return result;
    }

    // Repagination of a `Table` element: the measure pass lays the whole table out as one box
    // and stacks its rows without page awareness, so its rows are re-stacked here against the
    // page content height. The first header row starts the table; with TableRowRepeat.EVERY_PAGE
    // it's re-laid at the top of every following page the table lands on. The first footer row
    // ends the table; with TableRowRepeat.EVERY_PAGE it's also laid before every page break
    // inside the table, and its height is reserved from every page's body budget.
    //
    // Returns the fragment: a new LayoutBox at (tableBox.X, starting cursorY, Width =
    // tableBox.Width, Height = total laid-out height) whose Children are the tableBox's own
    // children, in repaginated position.
    private static (LayoutBox Fragment, float NewCursorY, float NewPageStart) RepaginateTable(
        LayoutBox tableBox, float cursorY, float pageStart, PaginationPages pages,
        float trailingReserve = 0f)
    {
        LayoutBox? header = null;
        LayoutBox? footer = null;
        var body = new List<LayoutBox>();
        foreach (var child in tableBox.Children)
        {
            // A row with no TableRow source counts as a body row. Only the first HEADER and the
            // first FOOTER get special handling; any later ones are laid out in order as body
            // rows.
            var kind = (child.SourceElement as TableRow)?.Kind ?? RowKind.BODY;
            if (kind == RowKind.HEADER && header == null)
            {
                header = child;
            }
            else if (kind == RowKind.FOOTER && footer == null)
            {
                footer = child;
            }
            else
            {
                body.Add(child);
            }
        }

        // Only EVERY_PAGE repeats. Any other value still places the header once at the start and
        // the footer once at the end.
        var headerRepeats = (header?.SourceElement as TableRow)?.Repeat == TableRowRepeat.EVERY_PAGE;
        var footerRepeats = (footer?.SourceElement as TableRow)?.Repeat == TableRowRepeat.EVERY_PAGE;
        var headerHeight = header?.Height ?? 0f;
        var footerHeight = footer?.Height ?? 0f;

        var placed = new List<LayoutBox>();
        var fragmentTop = cursorY;

        // The header row starts the table.
        if (header != null)
        {
            placed.Add(ShiftBox(header, cursorY - header.Y));
            cursorY += headerHeight;
        }

        for (var index = 0; index < body.Count; index++)
        {
            var row = body[index];
            var reservedFooter = footerRepeats ? footerHeight : 0f;

            // Without a footer row, the table's final body row takes the trailing-keep
            // reserve; intermediate rows reserve nothing.
            var rowTrailingReserve = footer == null && index == body.Count - 1
                ? FeasibleReserve(row.Height + reservedFooter, trailingReserve, pages.Feasible(row))
                : 0f;
            var remaining = cursorY - pageStart;
            var bodyBudget = pages.Available(row) - reservedFooter - rowTrailingReserve;
            // A row that is taller than the budget but starts a page is still placed there, so an
            // oversized row never triggers an endless run of page breaks.
            if (remaining + row.Height > bodyBudget && remaining > 0)
            {
                // A repeating footer lands before the page ends, ahead of the header of the
                // page after it.
                if (footerRepeats && footer != null)
                {
                    placed.Add(ShiftBox(footer, cursorY - footer.Y));
                    cursorY += footerHeight;
                }

                pages.NewPage(cursorY);
                pageStart = cursorY;
                if (headerRepeats && header != null)
                {
                    placed.Add(ShiftBox(header, cursorY - header.Y));
                    cursorY += headerHeight;
                }
            }

            placed.Add(ShiftBox(row, cursorY - row.Y));
            pages.Commit(row);
            cursorY += row.Height;
        }

        // The footer lands after the body, keeping the trailing reserve when that
        // reservation fits on one page at all (FeasibleReserve).
        if (footer != null)
        {
            var reservation = FeasibleReserve(footerHeight, trailingReserve, pages.Feasible(footer));
            var remaining = cursorY - pageStart;
            // The remaining > 0 test means a footer at the top of a page is always placed, even if
            // it overflows, so the loop can't start empty page after empty page.
            if (remaining + footerHeight > pages.Available(footer) - reservation && remaining > 0)
            {
                // A repeating header lands at the new page's top, ahead of the footer.
                pages.NewPage(cursorY);
                pageStart = cursorY;
                if (headerRepeats && header != null)
                {
                    placed.Add(ShiftBox(header, cursorY - header.Y));
                    cursorY += headerHeight;
                }
            }

            placed.Add(ShiftBox(footer, cursorY - footer.Y));
            cursorY += footerHeight;
        }

        var newTableBox = new LayoutBox(tableBox.X, fragmentTop, tableBox.Width, cursorY - fragmentTop, tableBox.SourceElement);
        newTableBox.Children.AddRange(placed);
        return (newTableBox, cursorY, pageStart);
    }

    // What a block's within-page trailing-keep reservation is worth: the full requested
    // height when the block plus the reservation can fit on one page, 0 otherwise.
    private static float FeasibleReserve(float blockHeight, float reserve, float feasibleHeight)
    {
        return reserve > 0f && blockHeight + reserve <= feasibleHeight ? reserve : 0f;
    }

    // Repagination of a parent whose already-laid-out children are the entire content: a list
    // (DocList -> its items) or a table of contents (TableOfContents -> its rows). Each child is
    // moved whole to the next page when what's left of the current page (cursorY - pageStart)
    // can't hold it; a child is never split. A child that doesn't fit on a fresh page either is
    // still committed where it is.
    private static (LayoutBox Fragment, float NewCursorY, float NewPageStart) RepaginateItemStack(
        LayoutBox listBox, float cursorY, float pageStart, PaginationPages pages)
    {
        var fragment = new LayoutBox(listBox.X, cursorY, listBox.Width, 0f, listBox.SourceElement);

        foreach (var item in listBox.Children)
        {
            var fits = cursorY - pageStart;
            if (fits > 0 && fits + item.Height > pages.Available(item))
            {
                pages.NewPage(cursorY);
                pageStart = cursorY;
            }

            fragment.Children.Add(ShiftBox(item, cursorY - item.Y));
            pages.Commit(item);
            cursorY += item.Height;
        }

        // Height is measured from the fragment's own top, so it includes any space skipped by page
        // breaks between items.
        fragment.Height = cursorY - fragment.Y;
        return (fragment, cursorY, pageStart);
    }

    // Shift a box and all its children by deltaY.
    private static LayoutBox ShiftBox(LayoutBox box, float deltaY)
    {
        // Returning the same box when there is no shift avoids a deep copy. Callers must therefore
        // not mutate a returned box on the assumption that it is a fresh copy.
        if (deltaY == 0)
        {
            return box;
        }

        var newBox = new LayoutBox(box.X, box.Y + deltaY, box.Width, box.Height, box.SourceElement, box.Value,
            box.Fragment);
        foreach (var child in box.Children)
        {
            newBox.Children.Add(ShiftBox(child, deltaY));
        }

        return newBox;
    }

    // Places one `WithNext` group of consecutive top-level elements into the paginated stream.
    // The group goes on the current page when it fits there, otherwise on a fresh page when it
    // fits on one page at all; a group taller than a page is placed member by member.
    private static void PlaceGroup(
        List<LayoutBox> members, ref float cursorY, ref float pageStart, List<LayoutBox> result,
        PaginationPages pages)
    {
        var groupHeight = members.Sum(m => m.Height);
        // Available and Feasible take the whole member array, so their result can depend on every
        // member, for example footnotes they bring along; it is computed again after a page break.
        var available = pages.Available(members.ToArray());
        var remaining = cursorY - pageStart;
        if (remaining >= available)
        {
            StartNewPage(ref cursorY, ref pageStart, pages);
            remaining = 0;
            // Available is recomputed after the break because it depends on the page, for example
            // on the footnotes already committed to it.
            available = pages.Available(members.ToArray());
        }

        if (remaining + groupHeight <= available)
        {
            PlaceGroupMembers(members, ref cursorY, result, pages);
            return;
        }

        // A group that doesn't fit in the current remainder but does fit on one page moves to a
        // new page as one block.
        if (groupHeight <= pages.Feasible(members.ToArray()))
        {
            if (remaining > 0)
            {
                StartNewPage(ref cursorY, ref pageStart, pages);
            }

            PlaceGroupMembers(members, ref cursorY, result, pages);
            return;
        }

        // The group doesn't fit on a page of its own: place its members one by one, keeping
        // the last two together when they fit on one page.
        if (members.Count == 1)
        {
            PlaceGroupMembers(members[0], 0f, ref cursorY, ref pageStart, result, pages);
            return;
        }

        // Every member before the last pair is placed alone, but a table among them that keeps
        // with the next element reserves that element's height under its final row.
        for (var index = 0; index < members.Count - 2; index++)
            PlaceGroupMembers(
                members[index],
                TrailingReserve(members[index], members[index + 1], pages), ref cursorY, ref pageStart, result, pages);

        var second = members[^2];
        var last = members[^1];
        // A pair that fits on one page goes back through PlaceGroup, so it is kept together on the
        // current page or moved together to a fresh one.
        if (second.Height + last.Height <= pages.Feasible([second, last]))
        {
            var pair = new List<LayoutBox>(2) { second, last };
            PlaceGroup(pair, ref cursorY, ref pageStart, result, pages);
        }
        else
        {
            PlaceGroupMembers(
                second, TrailingReserve(second, last, pages), ref cursorY, ref pageStart, result, pages);
            PlaceGroupMembers(last, 0f, ref cursorY, ref pageStart, result, pages);
        }
    }

    // Places the members of a group one after another at `cursorY`, without any page break.
    private static void PlaceGroupMembers(
        List<LayoutBox> members, ref float cursorY, List<LayoutBox> result, PaginationPages pages)
    {
        foreach (var member in members)
        {
            result.Add(ShiftBox(member, cursorY - member.Y));
            pages.Commit(member);
            cursorY += member.Height;
        }
    }

    // Trailing reserve for a table that keeps with its next element: the next element's height,
    // when the table's final row and the next element fit together on one page; 0 otherwise.
    private static float TrailingReserve(LayoutBox element, LayoutBox next, PaginationPages pages)
    {
        // Only a non-empty Table with WithNext reserves space here, because RepaginateTable is the
        // only place that uses the reserve.
        if (element.SourceElement is not Table || element.Children.Count == 0 ||
            KeepOf(element) is not { WithNext: true })
        {
            return 0f;
        }

        var lastRow = element.Children[^1];
        return lastRow.Height + next.Height <= pages.Feasible([lastRow, next])
            ? next.Height
            : 0f;
    }

    private static void StartNewPage(ref float cursorY, ref float pageStart, PaginationPages pages)
    {
        pages.NewPage(cursorY);
        pageStart = cursorY;
    }

    // Places one element into the paginated stream at `cursorY`, repaginating a `Table` element
    // at row level (RepaginateTable) or an overflowing list/TOC at item level
    // (RepaginateItemStack). A table or list/TOC marked Together that fits on one page is placed
    // whole instead. `trailingReserve` is passed on to RepaginateTable.
    private static void PlaceGroupMembers(
        LayoutBox element, float trailingReserve, ref float cursorY, ref float pageStart,
        List<LayoutBox> result, PaginationPages pages)
    {
        var keep = KeepOf(element);
        if (element.SourceElement is Table && element.Children.Count > 0)
        {
            // A Together table that fits on one page is placed whole. In that case trailingReserve
            // is not used.
            if (keep is { Together: true } && element.Height <= pages.Feasible(element))
            {
                PlaceGroupMembersAtomically(element, ref cursorY, ref pageStart, result, pages);
                return;
            }

            var (tableBox, newCursorY, newPageStart) =
                RepaginateTable(element, cursorY, pageStart, pages, trailingReserve);
            cursorY = newCursorY;
            pageStart = newPageStart;
            result.Add(tableBox);
            return;
        }

        switch (element.SourceElement)
        {
            case DocList or TableOfContents when element.Children.Count > 0:
            {
                // Together only matters for a list or TOC that overflows the current remainder;
                // one that fits is placed atomically below anyway.
                if (element.Height > pages.Available(element) - (cursorY - pageStart))
                {
                    if (keep is { Together: true } && element.Height <= pages.Feasible(element))
                    {
                        PlaceGroupMembersAtomically(element, ref cursorY, ref pageStart, result, pages);
                        return;
                    }

                    var (listBox, newCursorY, newPageStart) =
                        RepaginateItemStack(element, cursorY, pageStart, pages);
                    cursorY = newCursorY;
                    pageStart = newPageStart;
                    result.Add(listBox);
                    return;
                }

                break;
            }
        }

        PlaceGroupMembersAtomically(element, ref cursorY, ref pageStart, result, pages);
    }

    // Atomic placement of a single element: move it whole to the next page when what's left of
    // the current one (`cursorY - pageStart`) can't hold it, then commit its height and shift it
    // to its final position.
    private static void PlaceGroupMembersAtomically(
        LayoutBox element, ref float cursorY, ref float pageStart, List<LayoutBox> result, PaginationPages pages)
    {
        var remaining = cursorY - pageStart;
        var available = pages.Available(element);
        // When the remainder is already full, a new page is started unconditionally, even for an
        // element with zero height.
        if (remaining >= available)
        {
            // Nothing fits in the current page's remainder at all; start a fresh page.
            pages.NewPage(cursorY);
            pageStart = cursorY;
        }
        else if (remaining + element.Height > available && remaining > 0)
        {
            pages.NewPage(cursorY);
            pageStart = cursorY;
        }

        result.Add(ShiftBox(element, cursorY - element.Y));
        pages.Commit(element);
        cursorY += element.Height;
    }
}
