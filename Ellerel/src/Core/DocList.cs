namespace Ellerel.Core;

/// <summary>
/// A bullet or numbered list of rich items. Unset options stay null so each renderer applies its own
/// defaults.
/// </summary>
/// <param name="Kind">Ordered (numbered) or unordered (bulleted).</param>
/// <param name="Items">The items in order; an item may carry a nested list one level deeper.</param>
/// <param name="Format">The numbering format of an ordered list.</param>
/// <param name="Start">The first number of an ordered list.</param>
/// <param name="IndentWidth">The indent of each nesting level, in points.</param>
/// <param name="Bullet">The marker of an unordered list.</param>
public sealed record DocList(
    ListKind Kind,
    IReadOnlyList<ListItem> Items,
    ListNumberFormat? Format,
    int? Start,
    float? IndentWidth,
    string? Bullet,
    KeepOptions? Keep = null,
    OutlineHeading? Heading = null) : IElement, IKeepAware, IOutlineAware;
