using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Renderers.Html;

/// <summary>
/// Emits an outline literally: headings in document order, nested to their
/// levels, each entry a link to its heading.
/// </summary>
internal static class HtmlTocBuilder
{
    public static void Write(HtmlWriter w, HtmlStyleRegistry styles, TableOfContents toc, HtmlRenderContext ctx)
    {
        var entries = OutlineCollector.ForToc(ctx.Headings, toc);
        // No headings selected means no nav element at all.
        if (entries.Count == 0)
            return;

        w.Open("nav", ("class", "pp-toc"), ("aria-label", "Table of contents"));
        w.Line();
        // A top-level list ends at a shallower entry, so the next list starts there.
        for (var index = 0; index < entries.Count;)
            index = WriteLevel(w, styles, toc, ctx, entries, index, 0);
        w.Close("nav");
        w.Line();
    }

    private static int WriteLevel(
        HtmlWriter w, HtmlStyleRegistry styles, TableOfContents toc, HtmlRenderContext ctx,
        IReadOnlyList<OutlineTarget> entries, int index, int depth)
    {
        w.Open("ul", ("class", styles.GetTocListClass(toc.IndentPerLevel, depth > 0)));
        w.Line();

        // The first entry's level sets this list's level; deeper entries go into a nested list and
        // a shallower one ends this list.
        var level = entries[index].Level;

        while (index < entries.Count)
        {
            var entry = entries[index];
            if (entry.Level < level)
                break;

            if (entry.Level > level)
            {
                // The outline descended a level; consume those entries into a
                // nested list.
                index = WriteLevel(w, styles, toc, ctx, entries, index, depth + 1);
                continue;
            }

            w.Open("li");

            // A heading without an id is listed as plain text instead of a broken link.
            if (ctx.HeadingIds.TryGetValue(entry.Element, out var id))
            {
                w.Open("a", ("href", HtmlEscape.Url("#" + id)));
                w.Text(entry.Title);
                w.Close("a");
            }
            else
            {
                w.Text(entry.Title);
            }

            w.Close("li");
            w.Line();
            index++;
        }

        w.Close("ul");
        w.Line();
        return index;
    }
}
