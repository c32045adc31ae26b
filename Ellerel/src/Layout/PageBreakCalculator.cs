using Ellerel.Core;

namespace Ellerel.Layout;

/// <summary>
/// Computes the vertical cut points used to paginate a single section's layout.
/// </summary>
internal static class PageBreakCalculator
{
    /// <summary>
    /// Computes the page-break offsets for <paramref name="elements"/>: any
    /// <see cref="PageBreak"/> forces a break at its position; any content too tall
    /// to fit the remaining room on the current page starts a fresh page at its top
    /// instead. An element at the very top of a page never breaks on overflow, so
    /// content taller than one page cannot produce a break at the same offset twice.
    /// </summary>
    /// <param name="elements">The section's laid-out top-level elements, in order.</param>
    /// <param name="pageContentHeight">The usable height of one page, minus margins/headers/footers.</param>
    /// <returns>Cumulative offsets; <c>0</c> is the section's top edge, each subsequent value a break position.</returns>
        public static IReadOnlyList<float> ComputePageBreaks(IReadOnlyList<LayoutBox> elements, float pageContentHeight)
        {
            // The leading 0 marks the first page's top, so the list is never empty and page i
            // spans breaks[i] to breaks[i+1].
            var breaks = new List<float>(1) { 0f };
            float pageStart = 0f;

            foreach (LayoutBox box in elements)
            {
                if (box.SourceElement is PageBreak)
                {
                    // A forced break at or above the current page top is skipped, so consecutive
                    // or leading breaks add no empty page.
                    if (box.Y > pageStart)
                    {
                        pageStart = box.Y;
                        breaks.Add(pageStart);
                    }
                    continue;
                }

                float elementHeightOnCurrentPage = box.Y - pageStart;
                // A box starting a full page height or more below the page top breaks at its own
                // top even if it is short, since the page is already filled by what came before.
                if (elementHeightOnCurrentPage >= pageContentHeight)
                {
                    pageStart = box.Y;
                    breaks.Add(pageStart);
                }
                else if (box.Y + box.Height - pageStart > pageContentHeight && elementHeightOnCurrentPage > 0)
                {
                    pageStart = box.Y;
                    breaks.Add(pageStart);
                }
            }

            return breaks;
        }
}
