/*
 * Page dimensions as width and height, with common presets and a landscape swap.
 */
namespace Ellerel.Core;

public sealed record PageSize(float Width, float Height)
{
    /// <summary>
    /// Values are in points; A4 595 by 842 matches 210 by 297 mm at 72 points per inch.
    /// </summary>
    public static readonly PageSize A3     = new(842f, 1191f);
    public static readonly PageSize A4     = new(595f,  842f);
    public static readonly PageSize A5     = new(420f,  595f);
    public static readonly PageSize Letter = new(612f,  792f);
    public static readonly PageSize Legal  = new(612f, 1008f);

    /// <summary>
    /// Swaps the sides, so A4 becomes 842 by 595; calling it again restores portrait.
    /// </summary>
    public PageSize Landscape() => new(Height, Width);
}
