namespace Ellerel.Core;

public sealed record Table(
    IReadOnlyList<ColumnDefinition> Columns,
    IReadOnlyList<TableRow> Rows,
    KeepOptions? Keep = null,
    OutlineHeading? Heading = null) : IElement, IKeepAware, IOutlineAware
{
    /// <summary>Returns the declared number of table columns.</summary>
    public int ColumnCount => Columns.Count;
}
