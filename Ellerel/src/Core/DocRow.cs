namespace Ellerel.Core;

/// <summary>
/// A full-width container whose items sit side by side, each carrying its own vertical flow.
/// </summary>
public sealed record DocRow(
    IReadOnlyList<DocRowItem> Items,
    KeepOptions? Keep = null,
    OutlineHeading? Heading = null) : IElement, IKeepAware, IOutlineAware;

/// <summary>One item of a <see cref="DocRow"/>: its paragraph and how wide it is.</summary>
/// <param name="Value">With <see cref="DocRowItemSizing.FIXED"/> a width in points; with
/// <see cref="DocRowItemSizing.RELATIVE"/> a weight that shares out the remaining width.</param>
public sealed record DocRowItem(Paragraph Content, DocRowItemSizing Sizing, float Value) : IElement;
