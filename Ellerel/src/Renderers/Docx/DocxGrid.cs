/*
 * Holds a table as row and column tracks plus cells placed at 1-based start positions. Start
 * positions are looked up through a dictionary, rows covered by a taller cell by scanning all
 * cells, and spanned widths by summing column track sizes.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Renderers.Docx;

internal sealed class DocxGrid
{
    private readonly Dictionary<(int Row, int Column), DocxGridCell> _cells;

    public DocxGrid(
        IReadOnlyList<DocxGridTrack> rows,
        IReadOnlyList<DocxGridTrack> columns,
        IReadOnlyList<DocxGridCell> cells)
    {
        Rows = rows;
        Columns = columns;
        Cells = cells;
        // Duplicate start positions make ToDictionary throw, so each cell needs its own (row,
        // column).
        _cells = cells.ToDictionary(cell => (cell.Row, cell.Column));
    }

    public IReadOnlyList<DocxGridTrack> Rows { get; }

    public IReadOnlyList<DocxGridTrack> Columns { get; }

    public IReadOnlyList<DocxGridCell> Cells { get; }

    public bool TryGetCell(int row, int column, out DocxGridCell cell) => _cells.TryGetValue((row, column), out cell!);

    public bool TryGetVerticalMergeContinuation(int row, int column, out DocxGridCell cell)
    {
        // A cell at row 2 spanning 3 rows matches rows 3 and 4, not row 2 itself.
        cell = Cells.FirstOrDefault(candidate =>
            candidate.Column == column &&
            candidate.Row < row &&
            candidate.EndRow >= row &&
            candidate.RowSpan > 1)!;
        return cell is not null;
    }

    public int GetColumnWidth(int column, int columnSpan) =>
        Columns.Skip(column - 1).Take(columnSpan).Sum(track => track.Size);

    public static DocxGrid Empty { get; } = new(
        [new(DocxConversions.ToTwips(24))],
        [new(DocxConversions.ToTwips(100))],
        [new(1, 1, 1, 1, string.Empty, null!)]);
}
