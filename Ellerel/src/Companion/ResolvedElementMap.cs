using Ellerel.Core;

namespace Ellerel.Companion;

/// The document a layout was built from is not always the document the caller passed in,
/// and the resolved layout keeps pointers to the resolved elements.
/// Matching the two by position maps geometry back to the tree shown to the user.
internal static class ResolvedElementMap
{
    public static Dictionary<IElement, IElement> Build(Document original, Document resolved)
    {
        var map = new Dictionary<IElement, IElement>(ReferenceEqualityComparer.Instance);
        // The same document needs no mapping, so the map is empty and callers must treat a missing
        // entry as identity.
        if (ReferenceEquals(original, resolved))
        {
            return map;
        }

        // Pairs elements by position only up to the shorter list; extra elements on either side
        // stay unmapped.
        for (var index = 0; index < original.Elements.Count && index < resolved.Elements.Count; index++)
        {
            Walk(original.Elements[index], resolved.Elements[index], map);
        }
        if (original.PageHeader is { } originalHeader && resolved.PageHeader is { } resolvedHeader)
        {
            Walk(originalHeader, resolvedHeader, map);
        }
        if (original.PageFooter is { } originalFooter && resolved.PageFooter is { } resolvedFooter)
        {
            Walk(originalFooter, resolvedFooter, map);
        }
        if (original.FirstPageHeader is { } originalFirstHeader && resolved.FirstPageHeader is { } resolvedFirstHeader)
        {
            Walk(originalFirstHeader, resolvedFirstHeader, map);
        }
        if (original.FirstPageFooter is { } originalFirstFooter && resolved.FirstPageFooter is { } resolvedFirstFooter)
        {
            Walk(originalFirstFooter, resolvedFirstFooter, map);
        }
        return map;
    }

    private static void Walk(IElement original, IElement resolved, Dictionary<IElement, IElement> map)
    {
        // The map points from the resolved element back to the original, because layout boxes hold
        // resolved elements.
        map[resolved] = original;
        using var originalChildren = ElementTreeBuilder.ChildrenOf(original).GetEnumerator();
        using var resolvedChildren = ElementTreeBuilder.ChildrenOf(resolved).GetEnumerator();
        // Children are paired by position; when the counts differ, the extras are left out.
        while (originalChildren.MoveNext() && resolvedChildren.MoveNext())
        {
            Walk(originalChildren.Current, resolvedChildren.Current, map);
        }
    }
}
