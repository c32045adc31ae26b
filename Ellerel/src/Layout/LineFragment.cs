using Ellerel.Core;

namespace Ellerel.Layout;

/// <summary>Represents a formatted segment within a text line, including its position, style, and spacing information for
/// precise layout and rendering.</summary>
/// <param name="Source">The element the fragment's text comes from.</param>
/// <param name="Text">The text of the fragment.</param>
/// <param name="Style">A reference to the text style applied to the fragment, including information about font, size, and other
/// formatting attributes.</param>
/// <param name="XOffset">A reference to the horizontal offset within the line at which the text fragment begins.</param>
/// <param name="Width">The width of the text fragment. Specifies the amount of horizontal
/// space the text occupies.</param>
/// <param name="SpaceCount">The number of spaces associated with the text fragment.</param>
/// <param name="Level">The direction level of the fragment; odd levels run right-to-left.</param>
internal sealed record LineFragment(
    IElement Source, string Text, TextStyle Style,
    float XOffset, float Width, int SpaceCount, sbyte Level = 0)
{
    /// <summary>Whether the fragment's text runs right-to-left.</summary>
    public bool RightToLeft => (Level & 1) != 0;
}
