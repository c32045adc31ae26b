/*
 * Picks the text style carried by each element kind, the marker style for footnotes, and null for
 * any other kind.
 */
using Ellerel.Core;

namespace Ellerel.Renderers.Shared;

internal static class TextStyleSource
{
    public static TextStyle? Of(IElement element) => element switch
    {
        Text text => text.Style,
        TextLink text => text.Style,
        DocumentField field => field.Style,
        Footnote footnote => footnote.MarkerStyle,
        TableCell cell => cell.TextStyle,
        _ => null
    };
}
