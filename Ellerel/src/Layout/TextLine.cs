/*
 * Holds one laid-out text line with its fragments, size, space count, last-line and overflow
 * flags, and paragraph direction level.
 */
using Ellerel.Layout;

namespace Ellerel.Layout;

/// <summary>
/// RightToLeft tests only the low bit of ParagraphLevel, so level 1 reads as right-to-left and
/// level 2 as left-to-right.
/// </summary>
internal sealed record TextLine(
    IReadOnlyList<LineFragment> Fragments, float Width, float Height,
    int SpaceCount, bool IsLastLine, bool Overflows,
    sbyte ParagraphLevel = 0)
{
    /// <summary>Whether the line's text runs right-to-left.</summary>
    public bool RightToLeft => (ParagraphLevel & 1) != 0;
}
