using Ellerel.Core;
using Ellerel.Fonts;

namespace Ellerel.Layout;

/// <summary>
/// Lays out the footnote block at the foot of a page: a short horizontal rule, then the page's
/// notes stacked under it in marker order; spec 08b.
/// </summary>
/// <remarks>
/// <para>
/// This is a separate pass, and deliberately so: the area shares a page with the flow, but
/// it is not <em>of</em> it - it is just stacked <em>after</em> it. <see cref="BuildArea"/>
/// stacks the notes under the separator, and <see cref="AreaHeight"/> reports the room they
/// need.
/// </para>
/// </remarks>
internal static class FootnoteAreaLayout
{
    /// <summary>Points between the body text above and the separator rule.</summary>
    public const float GAP_ABOVE = 8f;

    /// <summary>Points between the separator rule and the first note.</summary>
    public const float GAP_BELOW = 4f;

    // The separator rule's thickness, in points.
    public const float SEPARATOR_THICKNESS = 0.5f;

    // The separator spans a third of the column width, as it does in print.
    public const float SEPARATOR_WIDTH_FRACTION = 1f / 3f;

    /// <summary>
    /// Lays a note's content out as one paragraph - the marker, then the note's own runs - at the
    /// column width.
    /// </summary>
    /// <remarks>
    /// One paragraph, not one per note element, so the marker and the first line of the note can
    /// never break apart.
    /// </remarks>
    public static LayoutBox MeasureNote(Footnote note, int number, float contentWidth, TextMeasurer measurer, Hyphenator? hyphenator = null)
    {
        // The box starts at zero height; the flow reports the height its lines took, which becomes
        // the note's height.
        LayoutBox box = new(0, 0, contentWidth, 0, sourceElement: note);
        // The flow lays runs out from the box's own origin, so every note is measured at the top
        // and moved into place later by BuildArea.
        box.Height = TextFlowComposer.Flow(box.Children, NoteRuns(note, number), 0, 0,
            contentWidth, measurer, TextAlignment.LEFT, null, note.Content.Style, hyphenator);
        return box;
    }

    // The marker run and a space, then the note's own runs - the first of them made inline, so it
    // follows the marker on the same line.
    private static IReadOnlyList<IElement> NoteRuns(Footnote note, int number) =>
    [
        new Text(number.ToString(System.Globalization.CultureInfo.InvariantCulture), note.MarkerStyle, Inline: true),
        new Text(" ", note.MarkerStyle is { } s ? s with { Script = null } : null, Inline: true),
        .. note.Content.Children.Select(static (e, i) => (IElement)(e switch
        {
            Text t when i == 0 => t with { Inline = true },
            TextLink l when i == 0 => l with { Inline = true },
            _ => e,
        })),
    ];

    /// <summary>
    /// The overlay for one page's area: the separator first, then each note under it.
    /// </summary>
    /// <remarks>
    /// Null when there are no notes to lay out.
    /// </remarks>
    public static LayoutBox? BuildArea(IReadOnlyList<LayoutBox> noteBoxes, float contentWidth)
    {
        // An empty page gets no overlay at all, matching AreaHeight returning zero, so no orphan
        // separator is ever drawn.
        if (noteBoxes.Count == 0) return null;
        LayoutBox area = new(0, 0, contentWidth, 0);
        // The rule sits GAP_ABOVE below the area's top and spans a third of the column; at a
        // 450-point column it is 150 points wide and 0.5 points thick.
        area.Children.Add(new LayoutBox(0, GAP_ABOVE, contentWidth * SEPARATOR_WIDTH_FRACTION,
            SEPARATOR_THICKNESS, new HorizontalLine(SEPARATOR_THICKNESS)));
        // Notes start below the rule and its padding: 8 + 0.5 + 4 = 12.5 points down from the
        // area's top.
        float offset = GAP_ABOVE + SEPARATOR_THICKNESS + GAP_BELOW;
        foreach (LayoutBox box in noteBoxes)
        {
            // ShiftTo places the note at the running offset whatever Y it was measured at, so a
            // note's own Y never leaks into the stack.
            area.Children.Add(ShiftTo(box, offset));
            offset += box.Height;
        }
        // The area's height is exactly where the last note ends, which must equal AreaHeight for
        // the same boxes.
        area.Height = offset;
        return area;
    }

    /// <summary>
    /// How much room the area needs below the text - separator, both paddings, every note (spec
    /// 08b.3).
    /// </summary>
    public static float AreaHeight(IReadOnlyList<LayoutBox> noteBoxes)
    {
        if (noteBoxes.Count == 0) return 0;
        // Same sum as BuildArea's offset; change one and the other must follow, or the room
        // reserved won't match what is drawn.
        float height = GAP_ABOVE + SEPARATOR_THICKNESS + GAP_BELOW;
        foreach (LayoutBox box in noteBoxes) height += box.Height;
        return height;
    }

    private static LayoutBox ShiftTo(LayoutBox box, float y) => Shift(box, y - box.Y);

    // The children move with the box, so a note - which is itself a little flow of runs - lands
    // whole, not just its top edge.
    private static LayoutBox Shift(LayoutBox box, float delta)
    {
        // A new box is built rather than moving the original, so the measured note keeps its own
        // coordinates; Pages, Background and Sections are not carried over.
        LayoutBox moved = new(box.X, box.Y + delta, box.Width, box.Height, box.SourceElement, box.Value, box.Fragment);
        foreach (LayoutBox child in box.Children) moved.Children.Add(Shift(child, delta));
        return moved;
    }
}
