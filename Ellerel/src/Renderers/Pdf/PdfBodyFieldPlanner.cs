using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Renderers.Pdf;

/// <summary>
/// Works out, for the two-pass render, the page on which each page-number <see cref="DocumentField"/>
/// in the body is drawn. Every page frame's body is re-paginated against its content height, and each
/// field found is mapped to its 1-based page, offset by the pages the frames before it take.
/// </summary>
internal static class PdfBodyFieldPlanner
{
    /// <summary>
    /// Returns the total page count of all frames together with the field-to-page map; the two-pass
    /// render prints numbers from this plan.
    /// </summary>
    public static BodyFieldPlan Plan(LayoutBox layout, DateTimeOffset renderDate)
    {
        // THIS layout's page frame(s), in document order: each section's root with its OWN page geometry,
        // or the layout itself; a page-LESS document never reaches the planner.
        var frames = new List<(LayoutBox Root, PageInfo Page)>();
        if (layout.Sections is { } sectionLayouts)
        {
            foreach (var section in sectionLayouts)
            {
                // Each section's root is expected to carry its own page geometry; the
                // null-forgiving access throws if a section root has none.
                frames.Add((section.Root, section.Root.Pages!));
            }
        }
        else if (layout.Pages is { } page)
        {
            frames.Add((layout, page));
        }
        else
        {
            throw new InvalidOperationException("Body-field planning requires a paged layout; a page-less document resolves its fields exactly in the first pass and never reaches the planner.");
        }

        // Fields are keyed by reference, so two fields that compare equal still get separate
        // entries.
        var pageByField = new Dictionary<DocumentField, int>(ReferenceEqualityComparer.Instance);
        var pages = 0;
        // Re-paginate every frame first, so the total page count is known before any frame is walked.
        var repaginated = new List<(IReadOnlyList<LayoutBox> Pages, IReadOnlyList<float> Breaks)>(frames.Count);
        foreach (var (root, page) in frames)
        {
            // Content height is the page height minus both margins, header and footer; for example
            // 842 - 72 - 72 - 30 - 30 gives 638.
            var (framePages, breaks, _) = TablePagination.Repaginate(
                root.Children,
                page.PageHeight - page.Margin.Top - page.Margin.Bottom - page.HeaderHeight - page.FooterHeight,
                page.FootnoteBoxes);
            repaginated.Add((framePages, breaks));
            // One page per break, so an empty break list adds no pages for this frame.
            pages += breaks.Count;
        }

        var pageNumberOffset = 0;
        foreach (var (framePages, breaks) in repaginated)
        {
            foreach (var stacked in framePages)
            {
                // The page is found from the box's top; a field whose box straddles a break is
                // credited to the page its top falls on.
                CollectPageNumberFields(stacked, breaks, pageNumberOffset, pageByField);
            }

            // The frame OCCUPIES `breaks.Count` pages (one per break), so the NEXT frame's slots start after all
            // of them.
            pageNumberOffset += breaks.Count;
        }

        return new BodyFieldPlan(pages, renderDate, pageByField);
    }

    /// <summary>
    /// Walks a stacked body page for page-number fields, mapping each <see cref="DocumentField"/> occurrence
    /// to the 1-based page its top sits on against the re-pagination's <paramref name="breaks"/>, plus
    /// <paramref name="pageNumberOffset"/>, the pages the earlier frames take. The first occurrence of a
    /// field is kept.
    /// </summary>
    private static void CollectPageNumberFields(LayoutBox box, IReadOnlyList<float> breaks, int pageNumberOffset, Dictionary<DocumentField, int> pageByField)
    {
        if (box.SourceElement is DocumentField field && field.Kind == FieldKind.PAGE_NUMBER)
        {
            // PageIndexOf is 0-based, hence the +1; with two earlier pages and index 0 the field
            // maps to page 3.
            pageByField.TryAdd(field, PdfDocumentRenderer.PageIndexOf(box.Y, breaks) + 1 + pageNumberOffset);
        }

        foreach (var child in box.Children)
        {
            CollectPageNumberFields(child, breaks, pageNumberOffset, pageByField);
        }
    }
}
