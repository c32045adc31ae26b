namespace Ellerel.Core;

/// <summary>
/// Block that emits a multi-level table of contents built from the document's
/// own <see cref="Heading"/> nodes.
/// </summary>
/// <remarks>
/// Each entry renders the heading label, a leader, and the page number the heading landed on.
/// </remarks>
/// <param name="MaxLevel">Highest heading level included in this TOC. Default 3.</param>
/// <param name="Leader">Style of the leader between heading text and page number. Default <see cref="TocLeader.DOTS"/>.</param>
/// <param name="IndentPerLevel">Indentation added per heading level. Default 14pt.</param>
public sealed record TableOfContents(
    int MaxLevel = 3,
    TocLeader Leader = TocLeader.DOTS,
    float IndentPerLevel = 14f) : IElement;
