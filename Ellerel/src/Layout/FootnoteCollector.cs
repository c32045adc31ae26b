using Ellerel.Core;

namespace Ellerel.Layout;

/// <summary>
/// One footnote, with the number it prints - the marker the page shows.
/// </summary>
/// <remarks>
/// <c>FromDocument</c> numbers the notes through the whole document; <c>ByGroup</c> numbers them
/// through the given groups in order.
/// </remarks>
internal sealed record FootnoteEntry(Footnote Note, int Number);

/// <summary>
/// The footnotes of one document - every note, in marker order, with its number - and the map
/// from a note back to that number, which is how a mark knows what to print (spec 08b.2).
/// </summary>
internal readonly record struct FootnoteContext(
    IReadOnlyList<FootnoteEntry> Notes,
    IReadOnlyDictionary<IElement, int> Numbers)
{
    /// <summary>The marker text a mark that points at this note should print (spec 08b.2).</summary>
    public string MarkerText(Footnote note) => Numbers[note].ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Finds the footnotes of a document, in the order they appear, and assigns each its number
/// (spec 08b.2).
/// </summary>
/// <remarks>
/// Numbering is sequential through the <em>authored</em> order - the order the document lists its
/// elements in - so every note gets its number before a single mark is laid out, and
/// <see cref="FootnoteContext.MarkerText"/> needs no second walk to hand a note its own number.
/// </remarks>
internal static class FootnoteCollector
{
    /// <summary>Collects every footnote in <paramref name="document"/>, or <see langword="null"/> when there are none.</summary>
    /// <remarks>
    /// Null rather than an empty context, so a document with no notes carries nothing at all.
    /// </remarks>
    public static FootnoteContext? FromDocument(Document document)
    {
        List<FootnoteEntry> notes = [];
        // Keyed by reference, so two notes that compare equal as values still get separate
        // numbers.
        Dictionary<IElement, int> numbers = new(ReferenceEqualityComparer.Instance);
        foreach (IElement element in document.Elements) Walk(element, notes, numbers, inRepeatingRow: false);
        // A document without notes yields null, never a context with empty lists.
        return notes.Count == 0 ? null : new FootnoteContext(notes, numbers);
    }

    // One list per group, in the order the groups are given.
    /// <summary>
    /// Number the notes found under each group's elements, the count running on from one group to
    /// the next.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<FootnoteEntry>> ByGroup(
        IReadOnlyList<IReadOnlyList<IElement>> groups)
    {
        List<IReadOnlyList<FootnoteEntry>> numbered = new(groups.Count);
        // The count is not reset per group: groups of 2 and 3 notes get 1-2 and 3-5.
        int next = 1;
        foreach (IReadOnlyList<IElement> group in groups)
        {
            List<FootnoteEntry> entries = [];
            foreach (IElement marked in group)
                foreach (Footnote note in NotesIn(marked))
                    entries.Add(new FootnoteEntry(note, next++));
            numbered.Add(entries);
        }
        return numbered;
    }

    // A Footnote returns itself; every other element yields whatever footnotes live under it.
    private static IEnumerable<Footnote> NotesIn(IElement element)
    {
        // A footnote's own content is not searched, so a note inside a note is never numbered
        // here.
        if (element is Footnote note) { yield return note; yield break; }
        foreach (IElement child in ElementWalk.ChildrenOf(element))
            foreach (Footnote found in NotesIn(child)) yield return found;
    }

    /// <summary>
    /// Appends its footnotes in the order they appear, and number each on reaching it. Any element
    /// with element-valued content is a container for the purpose of this walk - new kinds inherit
    /// the right type from <see cref="ElementWalk.ChildrenOf"/> instead of needing a case here (spec
    /// 05.2.4).
    /// </summary>
    private static void Walk(IElement element, List<FootnoteEntry> notes, Dictionary<IElement, int> numbers, bool inRepeatingRow)
    {
        if (element is Footnote note)
        {
            // Checked before anything is recorded, so a note in a repeating row fails the whole
            // collection.
            if (inRepeatingRow) throw new NotSupportedException(
                "A footnote is not supported inside a table's header or footer row. Such a row can repeat on every page, so one authored note would need one number per page, and emitting it once would leave the markers on the later pages pointing at nothing.");
            Validate(note);
            // Numbers start at 1 and follow the order notes are reached; the map and the entry
            // always hold the same number.
            numbers[note] = notes.Count + 1;
            notes.Add(new FootnoteEntry(note, notes.Count + 1));
            return;
        }
        // Once inside a header or footer row, the flag stays set for every level below it.
        bool deeper = inRepeatingRow || element is TableRow { Kind: RowKind.HEADER or RowKind.FOOTER };
        foreach (IElement child in ElementWalk.ChildrenOf(element)) Walk(child, notes, numbers, deeper);
    }

    // A note's body is laid out as flowed text: an image or a vector graphic there would silently
    // never appear, and a nested Footnote would silently never produce a mark or an entry of its own.
    // Fail loudly at collect time rather than ship a page that looks plausible but has silently
    // dropped something - the same reasoning the table-footnote restriction above already uses.
    private static void Validate(Footnote note)
    {
        // Walks every nesting level, so an image inside a link or other container is caught too.
        foreach (IElement element in Descendants(note.Content))
        {
            if (element is Image or VectorGraphic)
                throw new NotSupportedException(
                    "A footnote body does not support images - it takes text and links.");
            if (element is Footnote)
                throw new NotSupportedException(
                    "A footnote cannot contain another footnote.");
        }
    }

    // Pre-order, every nesting level - `Validate` should catch content a note can only reach by
    // nesting something inside something else, not just the top-level elements its Content lists.
    private static IEnumerable<IElement> Descendants(IElement element)
    {
        // Pre-order: a parent is yielded before its children, and the note's Content itself is not
        // yielded.
        foreach (IElement child in ElementWalk.ChildrenOf(element))
        {
            yield return child;
            foreach (IElement descendant in Descendants(child)) yield return descendant;
        }
    }
}
