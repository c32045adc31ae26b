/*
 * Builds the cells of one table row through fluent Cell overloads that accept plain text, a
 * paragraph callback, a nested table callback, or both callbacks. Each overload checks the spans,
 * builds the cell content, appends a TableCell to the row's list and records the caller's file and
 * line through SourceCapture. TableBuilder creates one RowBuilder per row, runs the caller's
 * configure callback on it and then calls Build with the row kind and repeat mode.
 */
using System.Runtime.CompilerServices;

namespace Ellerel.Core;

public sealed class RowBuilder
{
    /// <summary>
    /// Cells are kept in the order the Cell calls are made, and that order becomes the row's cell
    /// order.
    /// </summary>
    private readonly List<TableCell> _cells = [];

    /// <summary>Adds a plain text cell.</summary>
    public RowBuilder Cell(
        string content,
        CellStyle? style = null,
        int columnSpan = 1,
        int rowSpan = 1,
        TextStyle? textStyle = null,
        [CallerFilePath] string? sourceFile = null,
        [CallerLineNumber] int sourceLine = 0)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Spans are checked before any content is built, so a bad span throws and adds nothing to
        // the row.
        ValidateSpans(columnSpan, rowSpan);
        var text = new Text(content);
        var cell = new TableCell(
            new Paragraph([text]),
            style,
            columnSpan,
            rowSpan,
            textStyle);
        _cells.Add(cell);
        // Both the cell and its single text element are registered, so a source lookup works on
        // either one; SourceCapture ignores these calls when capture is not enabled.
        SourceCapture.Register(cell, sourceFile, sourceLine);
        SourceCapture.Register(text, sourceFile, sourceLine);
        return this;
    }

    /// <summary>Adds a cell composed of multiple content elements.</summary>
    public RowBuilder Cell(
        Action<ParagraphBuilder> configure,
        CellStyle? style = null,
        int columnSpan = 1,
        int rowSpan = 1,
        TextStyle? textStyle = null,
        [CallerFilePath] string? sourceFile = null,
        [CallerLineNumber] int sourceLine = 0)
    {
        ArgumentNullException.ThrowIfNull(configure);
        ValidateSpans(columnSpan, rowSpan);
        var builder = new ParagraphBuilder();
        // The callback fills the builder before the cell exists; if it throws, no cell is added.
        configure(builder);
        var cell = new TableCell(builder.Build(), style, columnSpan, rowSpan, textStyle);
        _cells.Add(cell);
        SourceCapture.Register(cell, sourceFile, sourceLine);
        return this;
    }

    /// <summary>Adds a cell that contains a nested table.</summary>
    public RowBuilder Cell(
        Action<TableBuilder> table,
        CellStyle? style = null,
        int columnSpan = 1,
        int rowSpan = 1,
        [CallerFilePath] string? sourceFile = null,
        [CallerLineNumber] int sourceLine = 0)
    {
        ArgumentNullException.ThrowIfNull(table);
        ValidateSpans(columnSpan, rowSpan);
        var builder = new TableBuilder();
        table(builder);
        // A nested-table cell gets an empty paragraph and no text style, because this overload
        // takes no textStyle parameter.
        var cell = new TableCell(
            new Paragraph([]),
            style,
            columnSpan,
            rowSpan,
            default(TextStyle?),
            builder.Build());
        _cells.Add(cell);
        SourceCapture.Register(cell, sourceFile, sourceLine);
        return this;
    }

    /// <summary>Adds a cell with arbitrary elements and a nested table.</summary>
    public RowBuilder Cell(
        Action<ParagraphBuilder> configure,
        Action<TableBuilder> table,
        CellStyle? style = null,
        int columnSpan = 1,
        int rowSpan = 1,
        TextStyle? textStyle = null,
        [CallerFilePath] string? sourceFile = null,
        [CallerLineNumber] int sourceLine = 0)
    {
        ArgumentNullException.ThrowIfNull(configure);
        ArgumentNullException.ThrowIfNull(table);
        ValidateSpans(columnSpan, rowSpan);
        var paragraphBuilder = new ParagraphBuilder();
        configure(paragraphBuilder);
        var tableBuilder = new TableBuilder();
        // The paragraph callback always runs before the table callback.
        table(tableBuilder);
        var cell = new TableCell(
            paragraphBuilder.Build(),
            style,
            columnSpan,
            rowSpan,
            textStyle,
            tableBuilder.Build());
        _cells.Add(cell);
        SourceCapture.Register(cell, sourceFile, sourceLine);
        return this;
    }

    /// <summary>
    /// Only the lower bound is checked, for example columnSpan 0 throws, while a span larger than
    /// the table's column count is not rejected here.
    /// </summary>
    private static void ValidateSpans(int columnSpan, int rowSpan)
    {
        if (columnSpan < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(columnSpan),
                columnSpan,
                "Column span must be at least 1.");
        }

        if (rowSpan < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(rowSpan),
                rowSpan,
                "Row span must be at least 1.");
        }
    }

    internal TableRow Build(
        RowKind kind = RowKind.BODY,
        TableRowRepeat repeat = TableRowRepeat.EVERY_PAGE)
    {
        // The spread copies the cells into a new list, so later Cell calls on this builder do not
        // change a row that has already been built.
        return new TableRow([.. _cells], kind, repeat);
    }
}
