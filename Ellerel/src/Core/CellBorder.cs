namespace Ellerel.Core;

/// <summary>
/// Border widths for the four sides of a table cell, with one colour and dash style shared by all sides.
/// </summary>
public sealed record CellBorder(
    float Left, float Top, float Right, float Bottom,
    Color? Color = null,
    LineStyle Style = LineStyle.SOLID)
{
    /// <summary>Same width on all sides; colour and dash style as given.</summary>
    public CellBorder(
        float width = 1f,
        Color? color = null,
        LineStyle style = LineStyle.SOLID)
        : this(width, width, width, width, color, style)
    {
    }

    /// <summary>A rule along the top side only.</summary>
    public static CellBorder TopOnly(
        float width = 1f,
        Color? color = null,
        LineStyle style = LineStyle.SOLID)
        => new(0, width, 0, 0, color, style);

    /// <summary>
    /// A rule along the bottom side only.
    /// </summary>
    public static CellBorder BottomOnly(
        float width = 1f,
        Color? color = null,
        LineStyle style = LineStyle.SOLID)
        => new(0, 0, 0, width, color, style);

    /// <summary>
    /// Rules along the top and bottom sides, none on the left or right.
    /// </summary>
    public static CellBorder Horizontal(
        float width = 1f,
        Color? color = null,
        LineStyle style = LineStyle.SOLID)
        => new(0, width, 0, width, color, style);

    /// <summary>
    /// Rules along the left and right sides, none on the top or bottom.
    /// </summary>
    public static CellBorder Vertical(
        float width = 1f,
        Color? color = null,
        LineStyle style = LineStyle.SOLID)
        => new(width, 0, width, 0, color, style);

    /// <summary>True when every side has the same width.</summary>
    public bool IsUniform => Left == Top && Top == Right && Right == Bottom;
}
