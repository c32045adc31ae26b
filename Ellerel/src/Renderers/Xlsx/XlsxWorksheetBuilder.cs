/*
 * Turns a prepared XlsxGrid into an OpenXML Worksheet element. Build appends the child elements in
 * the order the SpreadsheetML schema requires: sheet properties, dimension, columns, sheet data,
 * merges, hyperlinks, margins, page setup, header/footer and drawing. Each optional part is
 * skipped when its builder returns null or its input is absent. Hyperlinks get relationship ids
 * rId1 to rIdN in list order and the drawing takes the next id, so whatever writes the worksheet's
 * relationships must number them the same way, as DrawingRelId shows.
 */
namespace Ellerel.Renderers.Xlsx;

using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using Ellerel.Layout;

internal static class XlsxWorksheetBuilder
{
  private const float POINTS_PER_INCH = 72.0f;
  private const uint MAX_COLUMN = 16_384;
  private const double DEFAULT_COLUMN_WIDTH = 8.43;

  public static Worksheet Build(XlsxGrid grid, PageInfo? pages)
  {
    var worksheet = new Worksheet();
    // FitToPage works together with FitToWidth = 1 and FitToHeight = 0 from BuildPageSetup, and
    // all three are written only when page info is given.
    if (pages is not null)
      worksheet.Append(new SheetProperties(new PageSetupProperties { FitToPage = true }));
    worksheet.Append(new SheetDimension { Reference = grid.Dimension });
    var columns = BuildColumns(grid);
    if (columns is not null)
      worksheet.Append(columns);
    worksheet.Append(BuildSheetData(grid));

    var merge = BuildMergeCells(grid);
    if (merge is not null) worksheet.Append(merge);
    var hyperlinks = BuildHyperlinks(grid);
    if (hyperlinks is not null) worksheet.Append(hyperlinks);
    if (pages is { } pageInfo)
    {
      worksheet.Append(BuildPageMargins(pageInfo));
      worksheet.Append(BuildPageSetup(pageInfo));
    }
    // The header/footer block is written only if an odd header or footer exists, so a grid with
    // only a first-page header or footer gets none.
    if (grid.OddHeader is not null || grid.OddFooter is not null)
    {
      var header = new HeaderFooter();
      if (grid.FirstHeader is not null || grid.FirstFooter is not null)
        header.DifferentFirst = true;
      if (grid.OddHeader is not null)
        header.OddHeader = new OddHeader(grid.OddHeader);
      if (grid.OddFooter is not null)
        header.OddFooter = new OddFooter(grid.OddFooter);
      if (grid.FirstHeader is not null)
        header.FirstHeader = new FirstHeader(grid.FirstHeader);
      if (grid.FirstFooter is not null)
        header.FirstFooter = new FirstFooter(grid.FirstFooter);
      worksheet.Append(header);
    }
    var drawingId = DrawingRelId(grid);
    if (drawingId is not null)
      worksheet.Append(new Drawing { Id = drawingId });
    return worksheet;
  }

  /// <summary>
  /// Uses the same numbering as BuildHyperlinks: with 3 hyperlinks, they take rId1 to rId3 and the
  /// drawing gets rId4.
  /// </summary>
  public static string? DrawingRelId(XlsxGrid grid)
    => grid.Images.Count > 0 ? $"rId{grid.Hyperlinks.Count + 1}" : null;

  private static Columns? BuildColumns(XlsxGrid grid)
  {
    // With a nonzero background style, columns are written even when no widths are set, so the
    // style can reach every column.
    var hasBackground = grid.BackgroundStyleIndex != 0;
    if (grid.ColumnWidths.Count == 0 && !hasBackground)
      return null;

    var columns = new Columns();
    var maximumDefinedColumn = 0u;
    // Each width key is written unchanged as both Min and Max, giving one column element per key
    // in ascending order, with the width rounded to three decimals.
    foreach (var width in grid.ColumnWidths.OrderBy(static column => column.Key))
    {
      var column = new Column
      {
        Min = (uint)width.Key,
        Max = (uint)width.Key,
        Width = Math.Round(width.Value, 3),
        CustomWidth = true
      };
      if (hasBackground)
        column.Style = (uint)grid.BackgroundStyleIndex;
      columns.Append(column);
      maximumDefinedColumn = Math.Max(maximumDefinedColumn, (uint)width.Key);
    }

    // Covers the remaining columns, up to the sheet's last column, with the background style.
    // Widths on columns 1 to 3 add the range 4 to 16384, and no widths add 1 to 16384.
    if (hasBackground && maximumDefinedColumn < MAX_COLUMN)
      columns.Append(new Column
      {
        Min = maximumDefinedColumn + 1,
        Max = MAX_COLUMN,
        Width = DEFAULT_COLUMN_WIDTH,
        Style = (uint)grid.BackgroundStyleIndex
      });

    return columns;
  }

  private static SheetData BuildSheetData(XlsxGrid grid)
  {
    var cells = new Dictionary<(int Row, int Column), Cell>();
    foreach (var cell in grid.Cells)
      cells[(cell.Row, cell.Column)] = BuildCell(cell);

    // Each position inside a merged span that has no real cell gets an empty cell. Its style comes
    // from the span's per-position map when that map has an entry, and otherwise from the span's
    // own style. TryAdd leaves existing cells, including the span's anchor, untouched.
    foreach (var spanning in grid.Cells.Where(static c => c.IsSpanning))
      for (var row = spanning.Row; row <= spanning.EndRow; row++)
        for (var column = spanning.Column; column <= spanning.EndColumn; column++)
          cells.TryAdd((row, column), BuildEmptyCell(row, column,
            spanning.PositionStyleIndexes?.GetValueOrDefault((row, column), spanning.StyleIndex) ?? spanning.StyleIndex));

    var rows = new Dictionary<int, Row>();
    // Cells are grouped by row and ordered by column, because SpreadsheetML expects the cells
    // within a row in increasing column order.
    foreach (var entry in cells.GroupBy(static entry => entry.Key.Row))
    {
      var row = new Row { RowIndex = (uint)entry.Key };
      foreach (var cellEntry in entry.OrderBy(static entry => entry.Key.Column))
        row.Append(cellEntry.Value);
      rows[entry.Key] = row;
    }

    // A row height alone can create a row that holds no cells.
    foreach (var height in grid.RowHeights)
    {
      if (!rows.TryGetValue(height.Key, out var row))
      {
        row = new Row { RowIndex = (uint)height.Key };
        rows[height.Key] = row;
      }
      row.Height = Math.Round(height.Value, 2);
      row.CustomHeight = true;
    }

    var sheetData = new SheetData();
    foreach (var row in rows.OrderBy(static entry => entry.Key).Select(static entry => entry.Value))
      sheetData.Append(row);
    return sheetData;
  }

  private static Cell BuildCell(XlsxGridCell cell)
  {
    // Every value is written as an inline string, so no shared string table is needed, and
    // Preserve keeps leading and trailing spaces.
    var result = new Cell
    {
      CellReference = XlsxCellReference.Format(cell.Row, cell.Column),
      DataType = CellValues.InlineString,
      InlineString = new InlineString([
        new Text(cell.Value) { Space = SpaceProcessingModeValues.Preserve }
      ])
    };
    // Style index 0 is the default format, so it is left off.
    if (cell.StyleIndex > 0)
      result.StyleIndex = (uint)cell.StyleIndex;
    return result;
  }

  private static Cell BuildEmptyCell(int row, int column, int styleIndex)
  {
    var cell = new Cell { CellReference = XlsxCellReference.Format(row, column) };
    if (styleIndex > 0)
      cell.StyleIndex = (uint)styleIndex;
    return cell;
  }

  private static MergeCells? BuildMergeCells(XlsxGrid grid)
  {
    var spanning = grid.Cells.Where(static cell => cell.IsSpanning).ToArray();
    if (spanning.Length == 0)
      return null;
    var merges = new MergeCells { Count = (uint)spanning.Length };
    foreach (var cell in spanning)
      merges.Append(new MergeCell
      {
        Reference = $"{XlsxCellReference.Format(cell.Row, cell.Column)}:{XlsxCellReference.Format(cell.EndRow, cell.EndColumn)}"
      });
    return merges;
  }

  private static Hyperlinks? BuildHyperlinks(XlsxGrid grid)
  {
    if (grid.Hyperlinks.Count == 0) return null;
    var links = new Hyperlinks();
    for (var i = 0; i < grid.Hyperlinks.Count; i++)
      links.Append(new Hyperlink
      {
        Reference = grid.Hyperlinks[i].CellReference,
        Id = $"rId{i + 1}"
      });
    return links;
  }

  private static PageMargins BuildPageMargins(PageInfo pages) => new()
  {
    Left = ToInches(pages.Margin.Left),
    Right = ToInches(pages.Margin.Right),
    Top = ToInches(pages.Margin.Top),
    Bottom = ToInches(pages.Margin.Bottom),
    Header = 0.3,
    Footer = 0.3
  };

  /// <summary>
  /// FitToHeight = 0 lets the sheet run to any number of pages tall while fitting one page wide,
  /// and a square page counts as portrait.
  /// </summary>
  private static PageSetup BuildPageSetup(PageInfo pages) => new()
  {
    PaperSize = ResolvePaperSize(pages.PageWidth, pages.PageHeight),
    Orientation = pages.PageWidth > pages.PageHeight
      ? OrientationValues.Landscape : OrientationValues.Portrait,
    FitToWidth = 1,
    FitToHeight = 0
  };

  /// <summary>
  /// For example, 54 points gives 0.75 inches.
  /// </summary>
  private static double ToInches(float points) => Math.Round(points / POINTS_PER_INCH, 3);

  // OpenXML paper-size codes: 1 = Letter, 5 = Legal, 8 = A3, 9 = A4, 11 = A5.
  private static uint ResolvePaperSize(float width, float height)
  {
    (float Width, float Height, uint Code)[] known =
    [
      (612, 792, 1), (612, 1008, 5), (842, 1191, 8), (595, 842, 9), (420, 595, 11)
    ];
    // Sizes match in either orientation within one point, so 792 by 612 resolves to Letter.
    foreach (var (w, h, code) in known)
      if ((Math.Abs(width - w) < 1 && Math.Abs(height - h) < 1) ||
          (Math.Abs(width - h) < 1 && Math.Abs(height - w) < 1))
        return code;
    return 9; // A4 fallback
  }
}
