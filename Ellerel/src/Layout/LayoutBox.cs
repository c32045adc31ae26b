using Ellerel.Core;

namespace Ellerel.Layout;

/// <summary>
/// What a <em>portion</em> of a text flow carries for rendering: the slack a justified line is
/// stretched by, whether its text runs right-to-left, and which direction the line itself is
/// (spec 03.11).
/// </summary>
/// <param name="JustifyExtraPerSpace">The slack, in points, that every space in this fragment is stretched by (spec 10.7.15).</param>
/// <param name="RightToLeft">
/// Whether this fragment's text is laid out right-to-left - its logical start is on its right edge.
/// </param>
/// <param name="LineDirection">
/// The direction of the line this fragment belongs to, which need not match the fragment's own
/// direction. Null when no bidi reordering was needed.
/// </param>
internal sealed record TextFragmentInfo(
    float JustifyExtraPerSpace,
    bool RightToLeft = false,
    TextDirection? LineDirection = null);

/// <summary>A positioned element after layout (spec: layout output).</summary>
/// <remarks>X/Y are in points, top-left origin.</remarks>
internal sealed class LayoutBox(
    float x,
    float y,
    float width,
    float height,
    IElement? sourceElement = null,
    string? value = null,
    TextFragmentInfo? fragment = null)
{
    /// <summary>
    /// Children are positioned in the same page coordinates as their parent, so moving a box means
    /// moving each child too.
    /// </summary>
    public List<LayoutBox> Children { get; } = [];

    /// <summary>
    /// Position and size are settable so a box can be sized after its contents are flowed.
    /// </summary>
    public float X { get; set; } = x;
    public float Y { get; set; } = y;
    public float Width { get; set; } = width;
    public float Height { get; set; } = height;

    /// <summary>
    /// Identity of what was laid out, fixed at construction; a shifted copy must pass it on
    /// explicitly.
    /// </summary>
    public IElement? SourceElement { get; } = sourceElement;
    public string? Value { get; } = value;

    /// <summary>
    /// The fragment's render-time needs - see spec 10.7.15 and 03.11.
    /// </summary>
    public TextFragmentInfo? Fragment { get; } = fragment;

    /// <summary>
    /// Settable after layout, once page information is known.
    /// </summary>
    public PageInfo? Pages { get; set; }

    /// <summary>The page's own background, on its page-spanning root box only - see spec 06.2.1.</summary>
    public PageBackground? Background { get; set; }

    /// <summary>
    /// The column regions of a page (spec 06.2.2.2) - page coordinates, the same space as every
    /// other box's X/Y.
    /// </summary>
    public IReadOnlyList<SectionLayout>? Sections { get; set; }
}
