namespace Ellerel.Core;

/// <summary>A cell inside a <see cref="TableRow"/>.</summary>
/// <remarks>
/// <para>
/// Implements <see cref="IElement"/> itself, so code that handles an element can also
/// take a free-standing <see cref="TableCell"/>.
/// </para>
/// <para>
/// <strong>Content shape:</strong> <see cref="Content"/> is a single <see cref="Paragraph"/>.
/// A table inside the cell goes in <see cref="NestedTable"/>.
/// </para>
/// <para>
/// <strong>Spans:</strong> <see cref="ColumnSpan"/> and <see cref="RowSpan"/> follow the
/// HTML model — the cell consumes N columns / N rows of the grid.
/// </para>
/// </remarks>
/// <param name="Content">Cell content paragraph.</param>
/// <param name="Style">Optional background / border / padding for this cell.</param>
/// <param name="ColumnSpan">Number of grid columns this cell consumes. Default 1.</param>
/// <param name="RowSpan">Number of rows this cell consumes. Default 1.</param>
/// <param name="TextStyle">Optional text style override for the cell's content.</param>
/// <param name="NestedTable">Optional table rendered inside the cell.</param>
public sealed record TableCell(
    Paragraph Content,
    CellStyle? Style = null,
    int ColumnSpan = 1,
    int RowSpan = 1,
    TextStyle? TextStyle = null,
    Table? NestedTable = null) : IElement;
