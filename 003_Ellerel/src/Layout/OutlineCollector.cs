using X = Ellerel.Core;

namespace Ellerel.Layout;

/// <summary>
/// One heading target — the element that produced it, its outline level, and its
/// title.
/// </summary>
internal sealed record OutlineTarget(X.IElement Element, int Level, string Title);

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
        public static System.Collections.Generic.IReadOnlyList<OutlineTarget> FromDocument(X.Document document)
        {
            // Only the top-level element list is scanned, in its order; elements whose Heading is
            // null produce no target.
            return [.. System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<X.IOutlineAware>(document.Elements), e => e.Heading is not null), e => new OutlineTarget((X.IElement)e, e.Heading!.Level, e.Heading.Title))];
        }

        /// <summary>
        /// Walks the direct children of each section root and pairs every
        /// heading-producing element with its box.
        /// </summary>
        /// <param name="root">The laid-out tree.</param>
        /// <returns>Targets with their boxes, in document order.</returns>
        public static System.Collections.Generic.IReadOnlyList<(OutlineTarget Target, LayoutBox Box)> FromLayout(LayoutBox root)
        {
            var result = new System.Collections.Generic.List<(OutlineTarget Target, LayoutBox Box)>();
            foreach (LayoutBox sectionRoot in Roots(root))
            {
                foreach (LayoutBox child in sectionRoot.Children)
                {
                    // Only direct children of each section root are checked, so headings nested
                    // deeper inside containers are not paired with a box here.
                    if (child.SourceElement is X.IOutlineAware aware && aware.Heading is X.OutlineHeading heading)
                    {
                        // The cast assumes every outline-aware source element is also an element;
                        // a type that is not would throw here.
                        result.Add((new OutlineTarget((X.IElement)aware, heading.Level, heading.Title), child));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Filters a target list down to the headings a given
        /// <see cref="X.TableOfContents"/> should show — those at or above its
        /// <see cref="X.TableOfContents.MaxLevel"/> cap — preserving document order.
        /// </summary>
        /// <param name="all">The full target list.</param>
        /// <param name="toc">The TOC whose cap governs the result.</param>
        /// <returns>The headings this TOC should display, in document order.</returns>
        public static System.Collections.Generic.IReadOnlyList<OutlineTarget> ForToc(System.Collections.Generic.IReadOnlyList<OutlineTarget> all, X.TableOfContents toc)
        {
            // Level numbers grow deeper, so a cap of 2 keeps levels 1 and 2 and drops 3 and below.
            return [.. System.Linq.Enumerable.Where(all, t => t.Level <= toc.MaxLevel)];
        }

        /// <summary>
        /// Yields each section's <see cref="SectionLayout.Root"/> box, falling back to
        /// the single <paramref name="root"/> when no section layout is attached.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<LayoutBox> Roots(LayoutBox root)
        {
            System.Collections.Generic.IReadOnlyList<SectionLayout>? sections = root.Sections;
            if (sections is null)
            {
                // Without section layouts the whole tree is treated as one section, so its direct
                // children are scanned.
                return new[] { root };
            }
            return System.Linq.Enumerable.Select(sections, s => s.Root);
        }
}
