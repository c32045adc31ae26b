using Ellerel.Core;

namespace Ellerel.Layout;

/// <summary>
/// One heading target — the element that produced it, its outline level, and its
/// title.
/// </summary>
internal sealed record OutlineTarget(IElement Element, int Level, string Title);

/// <summary>
/// Helpers for finding heading-producing elements.
/// <see cref="FromDocument"/> works without any layout structure, and
/// <see cref="FromLayout"/> pairs each target with its laid-out box.
/// </summary>
internal static class OutlineCollector
{
    /// <summary>
    /// Gets each heading-producing element in document order, together with its
    /// outline level and displayed title.
    /// </summary>
    /// <param name="document">The document to scan.</param>
    /// <returns>The collected targets, in source order.</returns>
        public static IReadOnlyList<OutlineTarget> FromDocument(Document document)
        {
            // Only the top-level element list is scanned, in its order; elements whose Heading is
            // null produce no target.
            return [.. document.Elements.OfType<IOutlineAware>().Where(e => e.Heading is not null).Select(e => new OutlineTarget(e, e.Heading!.Level, e.Heading.Title))];
        }

        /// <summary>
        /// Walks the direct children of each section root and pairs every
        /// heading-producing element with its box.
        /// </summary>
        /// <param name="root">The laid-out tree.</param>
        /// <returns>Targets with their boxes, in document order.</returns>
        public static IReadOnlyList<(OutlineTarget Target, LayoutBox Box)> FromLayout(LayoutBox root)
        {
            var result = new List<(OutlineTarget Target, LayoutBox Box)>();
            foreach (LayoutBox sectionRoot in Roots(root))
            {
                foreach (LayoutBox child in sectionRoot.Children)
                {
                    // Only direct children of each section root are checked, so headings nested
                    // deeper inside containers are not paired with a box here.
                    if (child.SourceElement is IOutlineAware aware && aware.Heading is OutlineHeading heading)
                    {
                        result.Add((new OutlineTarget(aware, heading.Level, heading.Title), child));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Filters a target list down to the headings a given
        /// <see cref="TableOfContents"/> should show — those at or above its
        /// <see cref="TableOfContents.MaxLevel"/> cap — preserving document order.
        /// </summary>
        /// <param name="all">The full target list.</param>
        /// <param name="toc">The TOC whose cap governs the result.</param>
        /// <returns>The headings this TOC should display, in document order.</returns>
        public static IReadOnlyList<OutlineTarget> ForToc(IReadOnlyList<OutlineTarget> all, TableOfContents toc)
        {
            // Level numbers grow deeper, so a cap of 2 keeps levels 1 and 2 and drops 3 and below.
            return [.. all.Where(t => t.Level <= toc.MaxLevel)];
        }

        /// <summary>
        /// Yields each section's <see cref="SectionLayout.Root"/> box, falling back to
        /// the single <paramref name="root"/> when no section layout is attached.
        /// </summary>
        private static IEnumerable<LayoutBox> Roots(LayoutBox root)
        {
            IReadOnlyList<SectionLayout>? sections = root.Sections;
            if (sections is null)
            {
                // Without section layouts the whole tree is treated as one section, so its direct
                // children are scanned.
                return new[] { root };
            }
            return sections.Select(s => s.Root);
        }
}
