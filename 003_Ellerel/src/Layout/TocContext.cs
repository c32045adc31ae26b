using X = Ellerel.Core;

namespace Ellerel.Layout;

/// <summary>
/// What is needed to expand one <see cref="X.TableOfContents"/> source node:
/// <see cref="Headings"/> (the outline entries to list) and
/// <see cref="EntryStyle"/> (the text style for the entries).
/// </summary>
internal readonly record struct TocContext(
    System.Collections.Generic.IReadOnlyList<OutlineTarget> Headings,
    X.TextStyle EntryStyle);
