using System.Diagnostics.CodeAnalysis;
using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Renderers.Pdf;

[SuppressMessage("Design", "CA1002:Do not expose generic lists",
    Justification = "The layout engine works directly on this page-position list and boundary-selection strategies need index access.")]
[SuppressMessage("Performance", "CA1819:Properties should not return arrays",
    Justification = "Pagination produces a fresh immutable break list for the layout engine.")]
internal sealed class PaginationPages
{
    // No area, even a mostly empty stub, exceeds half of the content height.
    public const float MAX_AREA_FRACTION = 0.5f;

    private readonly float _contentHeight;
    private readonly IReadOnlyDictionary<IElement, LayoutBox>? _noteBoxes;
    /// <summary>
    /// Starts with 0 so the first page begins at the top; each closed page appends its end
    /// boundary.
    /// </summary>
    private readonly List<float> _breaks = [0f];
    private readonly List<IReadOnlyList<LayoutBox>> _closedPages = [];
    private readonly List<LayoutBox> _pageNotes = [];

    public PaginationPages(float contentHeight, IReadOnlyDictionary<IElement, LayoutBox>? noteBoxes = null)
    {
        _contentHeight = contentHeight;
        // An empty map is treated as no notes, so every query short-circuits to the full content
        // height.
        _noteBoxes = noteBoxes is { Count: > 0 } ? noteBoxes : null;
    }

    public IReadOnlyList<float> Breaks => _breaks;

    /// <summary>
    /// One reserve per page, in the same order as NotesPerPage, including the still-open page.
    /// </summary>
    public IReadOnlyList<float> NoteReserves =>
        [.. NotesPerPage.Select(FootnoteAreaLayout.AreaHeight)];

    public IReadOnlyList<IReadOnlyList<LayoutBox>> NotesPerPage
    {
        get
        {
            // Pages closed before notes were tracked get empty lists, so the result always has one
            // entry per break, the last being the open page.
            var pages = new List<IReadOnlyList<LayoutBox>>(_breaks.Count);
            pages.AddRange(_closedPages);
            while (pages.Count < _breaks.Count - 1)
                pages.Add([]);
            pages.Add(_pageNotes.ToArray());
            return pages;
        }
    }

    /// <summary>
    /// Content height left for the current page when the given candidates go on it, with references
    /// first appearing in this page's flow reserving their area at the bottom — PDF has finished pages,
    /// so a single forward pass is sufficient. The candidates' own references count, so the check runs
    /// before a candidate is committed. Never more than half the content height.
    /// </summary>
    public float Available(params ReadOnlySpan<LayoutBox> candidates)
    {
        // Without notes nothing is reserved, so the whole content height is available.
        if (_noteBoxes is null) return _contentHeight;
        var extra = new List<LayoutBox>();
        foreach (LayoutBox candidate in candidates) extra.AddRange(NotesOf(candidate));
        return _contentHeight - Capped(ReserveWith(extra));
    }

    /// <summary>
    /// The farthest one of these blocks and its references can be on a page together, under the same
    /// rule as <see cref="Available"/>; the selection strategies search for boundaries against this
    /// instead of the bare content height so that placed references never overlap the footer. Blocks
    /// whose references are larger than the floored area can never be feasible together and stay on
    /// their own page, references continued after.
    /// </summary>
    public float Feasible(params ReadOnlySpan<LayoutBox> blocks)
    {
        if (_noteBoxes is null) return _contentHeight;
        var notes = new List<LayoutBox>();
        foreach (LayoutBox block in blocks) notes.AddRange(NotesOf(block));
        // Only these blocks' own notes count, not those already on the current page, unlike
        // Available.
        return _contentHeight - Capped(FootnoteAreaLayout.AreaHeight(notes));
    }

    /// <summary>
    /// Closes the page at the placed-element boundary <paramref name="y"/>: its references become
    /// final and the next page starts without any.
    /// </summary>
    public void NewPage(float y)
    {
        // Copies the notes before clearing, since the closed page must not share the list that the
        // next page reuses.
        _closedPages.Add(_pageNotes.ToArray());
        _pageNotes.Clear();
        _breaks.Add(y);
    }

    /// <summary>
    /// Records the references a placed block brings onto the current page before the next one is laid
    /// out; a page whose last reference overflows the capped area then moves back a block.
    /// </summary>
    public void Commit(LayoutBox placed)
    {
        if (_noteBoxes is null) return;
        _pageNotes.AddRange(NotesOf(placed));
    }

    /// <summary>
    /// With a content height of 800, a reserve of 500 is cut to 400, so content always keeps at
    /// least half the page.
    /// </summary>
    private float Capped(float reserve) => Math.Min(reserve, _contentHeight * MAX_AREA_FRACTION);

    private float ReserveWith(IReadOnlyList<LayoutBox> extra)
    {
        // Avoids building a combined array when the candidates bring no notes.
        if (extra.Count == 0) return FootnoteAreaLayout.AreaHeight(_pageNotes);
        LayoutBox[] combined = [.. _pageNotes, .. extra];
        return FootnoteAreaLayout.AreaHeight(combined);
    }

    /// <summary>
    /// References anywhere in the block's subtree, nested placed blocks included — the element pager
    /// lays out whole columns and tables — in order of appearance.
    /// </summary>
    private List<LayoutBox> NotesOf(LayoutBox box)
    {
        var notes = new List<LayoutBox>();
        Collect(box, notes);
        return notes;

        void Collect(LayoutBox current, List<LayoutBox> into)
        {
            // Only footnote elements with a laid-out note box count; a footnote missing from the
            // map adds nothing.
            if (current.SourceElement is Footnote && _noteBoxes!.TryGetValue(current.SourceElement, out LayoutBox? note))
                into.Add(note);
            foreach (LayoutBox child in current.Children) Collect(child, into);
        }
    }
}
