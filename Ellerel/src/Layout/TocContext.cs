using Ellerel.Core;

namespace Ellerel.Layout;

/// <summary>
/// What is needed to expand one <see cref="TableOfContents"/> source node:
/// <see cref="Headings"/> (the outline entries to list) and
/// <see cref="EntryStyle"/> (the text style for the entries).
/// </summary>
internal readonly record struct TocContext(
    IReadOnlyList<OutlineTarget> Headings,
    TextStyle EntryStyle);
