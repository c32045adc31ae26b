/*
 * Assembles a table from a column declaration and rows added through Header, Footer and Row. Each
 * of these methods creates a RowBuilder, runs the caller's callback on it, builds the row with its
 * kind and repeat mode, appends it and records the call site. Rows keep the order of the calls,
 * whatever their kind. Build requires that columns have been declared.
 */
using System.Runtime.CompilerServices;

namespace Ellerel.Core;

public sealed class TableBuilder
{
    private readonly List<TableRow> _rows = [];
    /// <summary>
    /// This is null until Columns is called, and a later call to Columns replaces the earlier
    /// definitions.
    /// </summary>
    private IReadOnlyList<ColumnDefinition>? _columns;

    /// <summary>Declares a fixed number of default-width columns.</summary>
    public TableBuilder Columns(int count)
    {
        if (count <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count), count, "Column count must be greater than zero.");
        }

        // For example, a count of 3 gives three Relative(1) entries, which all refer to one shared
        // definition.
        _columns = Enumerable.Repeat(ColumnDefinition.Relative(1), count).ToArray();
        return this;
    }

    /// <summary>Configures explicit column definitions.</summary>
    public TableBuilder Columns(Action<ColumnDefinitionBuilder> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        var builder = new ColumnDefinitionBuilder();
        configure(builder);
        _columns = builder.Build();
        return this;
    }

    /// <summary>Adds a header row.</summary>
    public TableBuilder Header(
        Action<RowBuilder> configure,
        TableRowRepeat repeat = TableRowRepeat.EVERY_PAGE,
        [CallerFilePath] string? sourceFile = null,
        [CallerLineNumber] int sourceLine = 0)
    {
        ArgumentNullException.ThrowIfNull(configure);
        var builder = new RowBuilder();
        configure(builder);
        var row = builder.Build(RowKind.HEADER, repeat);
        _rows.Add(row);
        SourceCapture.Register(row, sourceFile, sourceLine);
        return this;
    }

    /// <summary>Adds a footer row.</summary>
    public TableBuilder Footer(
        Action<RowBuilder> configure,
        TableRowRepeat repeat = TableRowRepeat.EVERY_PAGE,
        [CallerFilePath] string? sourceFile = null,
        [CallerLineNumber] int sourceLine = 0)
    {
        ArgumentNullException.ThrowIfNull(configure);
        var builder = new RowBuilder();
        configure(builder);
        var row = builder.Build(RowKind.FOOTER, repeat);
        _rows.Add(row);
        SourceCapture.Register(row, sourceFile, sourceLine);
        return this;
    }

    /// <summary>Adds a body row.</summary>
    public TableBuilder Row(
        Action<RowBuilder> configure,
        [CallerFilePath] string? sourceFile = null,
        [CallerLineNumber] int sourceLine = 0)
    {
        ArgumentNullException.ThrowIfNull(configure);
        var builder = new RowBuilder();
        configure(builder);
        // Body rows use RowBuilder's defaults, BODY and EVERY_PAGE.
        var row = builder.Build();
        _rows.Add(row);
        SourceCapture.Register(row, sourceFile, sourceLine);
        return this;
    }

    internal Table Build()
    {
        // Columns(int) cannot produce an empty list, but the callback overload can, so both cases
        // are checked here.
        if (_columns is null || _columns.Count == 0)
        {
            throw new InvalidOperationException(
                "A table must define its columns before it can be built.");
        }

        // The rows are copied into an array; cell counts and spans are not checked against the
        // column count.
        return new Table(_columns, _rows.ToArray());
    }
}
