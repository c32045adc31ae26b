/*
 * Collects column definitions in call order through chained calls, each checked at once by the
 * ColumnDefinition factories, and hands them out through Build.
 */
namespace Ellerel.Core;

public sealed class ColumnDefinitionBuilder
{
    readonly List<ColumnDefinition> _columns = [];

    public ColumnDefinitionBuilder FixedColumn(float width)
    {
        _columns.Add(ColumnDefinition.Fixed(width));
        return this;
    }

    public ColumnDefinitionBuilder RelativeColumn(float value = 1)
    {
        _columns.Add(ColumnDefinition.Relative(value));
        return this;
    }

    internal IReadOnlyList<ColumnDefinition> Build()
    {
        // An empty builder is an error, so it never yields an empty list.
        if (_columns.Count == 0)
        {
            throw new InvalidOperationException(
                "At least one column must be defined.");
        }

        // Returns a copy, so later calls don't change lists already built.
        return [.. _columns];
    }
}
