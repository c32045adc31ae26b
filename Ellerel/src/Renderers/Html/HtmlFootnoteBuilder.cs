/*
 * Builds both halves of HTML footnotes: WriteMarker emits the in-text superscript link to a note,
 * and Write emits the closing list whose items link back to their markers. Both sides build their
 * ids from the same number through NoteId and MarkerId, so a marker and its entry pair up only
 * when they are given the same number.
 */
using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Renderers.Html;

/// <summary>
/// The matching footnote pair: an inline superscript marker that links into a
/// back-linked list of footnote bodies gathered at the end of the document.
/// </summary>
internal static class HtmlFootnoteBuilder
{
    /// <summary>
    /// The ids depend on the number alone, so each footnote number must be unique in the document,
    /// or two elements end up sharing an id.
    /// </summary>
    public static string NoteId(int number) => $"pp-fn-{number}";

    public static string MarkerId(int number) => $"pp-fnref-{number}";

    public static void WriteMarker(HtmlWriter w, HtmlStyleRegistry styles, Footnote note, int number)
    {
        var cls = styles.GetRunClass(note.MarkerStyle);
        w.Open("sup", ("class", cls), ("id", MarkerId(number)));
        w.Open("a", ("href", "#" + NoteId(number)));
        w.Text(number.ToString(System.Globalization.CultureInfo.InvariantCulture));
        w.Close("a");
        w.Close("sup");
    }

    public static void Write(HtmlWriter w, HtmlStyleRegistry styles,
                             IReadOnlyList<FootnoteEntry> notes, HtmlRenderContext ctx)
    {
        // With no entries, nothing is written, not even an empty aside.
        if (notes.Count == 0) return;

        w.Open("aside", ("class", styles.GetFootnotesClass()), ("aria-label", "Footnotes"));
        w.Line();
        // The list starts counting at the first entry's number, so the numbers the browser shows
        // match entry.Number only when the entries rise by one from there, e.g. 3, 4, 5.
        w.Open("ol", ("class", styles.GetFootnoteListClass()),
               ("start", notes[0].Number.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        w.Line();

        foreach (var entry in notes)
        {
            w.Open("li", ("id", NoteId(entry.Number)));
            // Note bodies go through the paragraph run writer, so they get the same styling, links
            // and fields as body text.
            foreach (var child in entry.Note.Content.Children)
                HtmlParagraphBuilder.WriteRun(w, styles, child, ctx);
            w.Text(" ");
            w.Open("a", ("href", "#" + MarkerId(entry.Number)), ("aria-label", "Back to text"));
            w.Text("↩");
            w.Close("a");
            w.Close("li");
            w.Line();
        }

        w.Close("ol");
        w.Line();
        w.Close("aside");
        w.Line();
    }
}
