using Ellerel.Core;

namespace Ellerel.Renderers.Pdf;

// The document outline (bookmarks): the O(n) construction of the First/Last/Next/Prev/Parent index tree that the
// PDF emitter turns into the /Outlines dictionaries.

/// <summary>
/// One resolved bookmark in final reading order, ready to become a /Outlines dictionary entry. Carries the linked
/// sibling indices, the destination, and VisibleDescendants — the complete-subtree count, since an expanded node
/// shows all descendants (PDF 32000-1:2008 §12.3.3). A -1 link means absent.
/// </summary>
internal sealed record PdfOutlineNode(
    string Title,
    int PageIndex,
    float PdfTop,
    int Parent,
    int Prev,
    int Next,
    int First,
    int Last,
    int VisibleDescendants);

internal static class PdfOutlineBuilder
{
    // The /Outlines linked tree built in O(n). Each target gets Parent/First/Last/Prev/Next indices; the caller
    // materialises those as entries. A root (no open ancestor) links to its nearest preceding root.
    // VisibleDescendants is accumulated bottom-up in a reverse pass.
    public static IReadOnlyList<PdfOutlineNode> Build(IReadOnlyList<(int Level, string Title, int PageIndex, float PdfTop)> targets)
    {
        // Every link starts at -1 (absent), so a node with no parent, sibling or child keeps -1
        // and an empty list of targets yields an empty result.
        var count = targets.Count;
        var parent = Enumerable.Repeat(-1, count).ToArray();
        var prev = Enumerable.Repeat(-1, count).ToArray();
        var next = Enumerable.Repeat(-1, count).ToArray();
        var first = Enumerable.Repeat(-1, count).ToArray();
        var last = Enumerable.Repeat(-1, count).ToArray();
        var stack = new List<(int Level, int Index)>();
        for (var index = 0; index < count; index++)
        {
            var level = targets[index].Level;
            // Pop every open entry at the same or a deeper level, so the stack top is the nearest
            // preceding entry with a strictly lower level. Levels only compare, so skipping from 1
            // to 3 still nests the 3 under the 1.
            while (stack.Count > 0 && stack[^1].Level >= level)
            {
                stack.RemoveAt(stack.Count - 1);
            }

            if (stack.Count > 0)
            {
                var openParent = stack[^1].Index;
                parent[index] = openParent;
                // The first child of a parent has no previous sibling; each later child links back
                // to the parent's current last child.
                if (first[openParent] < 0)
                {
                    first[openParent] = index;
                }
                else
                {
                    prev[index] = last[openParent];
                    next[last[openParent]] = index;
                }

                last[openParent] = index;
            }
            else
            {
                var rootIndex = -1;
                // This backward scan makes the root pass quadratic when many deep entries separate
                // two roots; the nearest entry with no parent is the previous root.
                for (var candidate = index - 1; candidate >= 0; candidate--)
                {
                    if (parent[candidate] < 0)
                    {
                        rootIndex = candidate;
                        break;
                    }
                }

                if (rootIndex >= 0)
                {
                    prev[index] = rootIndex;
                    next[rootIndex] = index;
                }
            }

            // Every entry is pushed, even a root, so later deeper entries can nest under it.
            stack.Add((level, index));
        }

        var descendants = new int[count];
        // Children always come after their parent, so a reverse pass finishes each subtree before
        // adding it to its parent. For 1, 2, 3, 2: the level-3 entry adds 1 to the first level-2
        // entry, which then adds 2 to the root, and the second level-2 entry adds 1 more, giving
        // 3.
        for (var index = count - 1; index >= 0; index--)
        {
            if (parent[index] >= 0)
            {
                descendants[parent[index]] += descendants[index] + 1;
            }
        }

        return [.. targets.Select((target, index) => new PdfOutlineNode(
            target.Title, target.PageIndex, target.PdfTop, parent[index], prev[index], next[index], first[index], last[index], descendants[index]))];
    }
}
