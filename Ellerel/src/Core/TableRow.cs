using System.Collections.Generic;

namespace Ellerel.Core;

/// <summary>A row of <see cref="TableCell"/> objects.</summary>
/// <remarks>
/// Implements <see cref="IElement"/> itself so a row can also be emitted directly as an element.
/// </remarks>
/// <param name="Cells">Cells left-to-right, occupying the table grid in order.</param>
/// <param name="Kind"><see cref="RowKind.BODY"/> (default) or <see cref="RowKind.HEADER"/>.</param>
/// <param name="Repeat">
/// Page-split repeat policy. Default <see cref="TableRowRepeat.EVERY_PAGE"/>.
/// </param>
public sealed record TableRow(
    IReadOnlyList<TableCell> Cells,
    RowKind Kind = RowKind.BODY,
    TableRowRepeat Repeat = TableRowRepeat.EVERY_PAGE) : IElement;
