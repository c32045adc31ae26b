namespace Ellerel.Layout;

using Ellerel.Core;

/// <summary>A resolved section paired with its composed body layout tree.</summary>
/// <param name="Root">Layout tree of the section body.</param>
/// <param name="Source">Resolved section settings and inherited geometry.</param>
internal sealed record SectionLayout(LayoutBox Root, ResolvedSection Source);
