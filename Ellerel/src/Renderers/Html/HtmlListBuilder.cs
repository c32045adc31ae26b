using System.Globalization;
using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Renderers.Html;

/// <summary>
/// Nested lists as native HTML lists.
///
/// A nested list is written inside the <c>li</c> that owns it, so the content
/// model's depth survives rather than being re-derived from indentation.
/// </summary>
internal static class HtmlListBuilder
{
    public static void WriteList(HtmlWriter w, HtmlStyleRegistry styles, DocList list, HtmlRenderContext ctx)
    {
        // Only ordered lists get a start attribute; a null value means the attribute is left out.
        var tag = list.Kind == ListKind.ORDERED ? "ol" : "ul";
        w.Open(tag, ("class", styles.GetListClass(list)),
               ("start", list.Kind == ListKind.ORDERED ? list.Start?.ToString(CultureInfo.InvariantCulture) : null));
        w.Line();

        foreach (var item in list.Items)
        {
            w.Open("li");
            HtmlParagraphBuilder.WriteParagraph(w, styles, item.Content, ctx);
            // Recursion follows the content model's nesting, so a nested list ends up inside its
            // parent item.
            if (item.Children is { } nested)
                WriteList(w, styles, nested, ctx);
            w.Close("li");
            w.Line();
        }

        w.Close(tag);
    }
}
