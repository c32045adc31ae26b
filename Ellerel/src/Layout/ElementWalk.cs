using Ellerel.Core;

namespace Ellerel.Layout;

/// <summary>
/// Shared element-tree walk: the direct child elements of any <see cref="IElement"/>, covering
/// the structural children (table rows/cells, list items, a cell's nested table) that
/// <see cref="IContainerElement.Children"/> omits. Used by passes that must see content nested
/// in tables or lists.
/// </summary>
internal static class ElementWalk
{
    /// <summary>
    /// Order matters: the TableCell and ListItem cases with extra children must come before the
    /// general ones, and IContainerElement comes last so structural types use their own cases.
    /// </summary>
    public static IEnumerable<IElement> ChildrenOf(IElement element)
        => element switch
        {
            Table table => table.Rows,
            TableRow row => row.Cells,
            TableCell cell when cell.NestedTable is null => cell.Content.Children,
            TableCell cell => [.. cell.Content.Children, cell.NestedTable],
            DocRow docRow => docRow.Items,
            DocRowItem item => item.Content.Children,
            DocList list => list.Items,
            ListItem item when item.Children is { } nested => [.. item.Content.Children, nested],
            ListItem item => item.Content.Children,
            Footnote footnote => footnote.Content.Children,
            IContainerElement container => container.Children,
            _ => []
        };
}
