namespace Ellerel.Core;

/// <summary>The list marker placeholder inside a <see cref="ListItem"/> (a bullet or the resolved number).</summary>
internal sealed record ListItemPrefix : IElement;

/// <summary>
/// One item of a <see cref="DocList"/>: a text paragraph plus an optional nested <see cref="DocList"/> for
/// multi-level lists.
/// </summary>
/// <param name="Content">The item's text paragraph.</param>
/// <param name="Children">An optional nested list rendered after the item (one level deeper).</param>
public sealed record ListItem(Paragraph Content, DocList? Children = null) : IElement;
