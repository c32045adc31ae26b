using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Ellerel.CompanionProtocol;

namespace Ellerel.Companion.App.Services;

/// <summary>
/// All element hitboxes of the open document.
/// </summary>
internal sealed class HitboxIndex
{
    private readonly IReadOnlyList<HitboxDto> _hitboxes;

    public HitboxIndex(IReadOnlyList<HitboxDto> hitboxes)
    {
        _hitboxes = hitboxes;
    }

    /// <summary>
    /// The smallest (most specific) hitbox containing the point, in PDF points.
    /// </summary>
    public HitboxDto? SmallestAt(int pageIndex, float xPt, float yPt)
    {
        HitboxDto? best = null;
        foreach (var hitbox in _hitboxes)
        {
            if (hitbox.PageIndex != pageIndex)
            {
                continue;
            }

            // Bounds are inclusive on all four sides, so a point on a shared edge matches both
            // boxes and the smaller area wins.
            if (!(xPt >= hitbox.X && xPt <= hitbox.X + hitbox.Width && yPt >= hitbox.Y && yPt <= hitbox.Y + hitbox.Height))
            {
                continue;
            }

            // Strict less-than keeps the first of equal-area boxes in list order.
            if (best is null || hitbox.Width * hitbox.Height < best.Width * best.Height)
            {
                best = hitbox;
            }
        }

        return best;
    }

    /// <summary>
    /// Hitbox rectangles for the given element ids, projected into per-page screen rectangles at the zoom.
    /// </summary>
    public List<Rect>[] ProjectRects(IReadOnlySet<int> elementIds, int pageCount, double zoom)
    {
        // Every page gets an empty list, so callers can index any page below pageCount without a
        // null check.
        var pages = new List<Rect>[pageCount];
        for (var i = 0; i < pageCount; i++)
        {
            pages[i] = [];
        }

        foreach (var hitbox in _hitboxes)
        {
            // Boxes on pages past pageCount are skipped instead of growing the array.
            if (!elementIds.Contains(hitbox.ElementId) || hitbox.PageIndex >= pageCount)
            {
                continue;
            }

            // Scaling is uniform; a box at (10, 20) sized 30×40 at zoom 1.5 becomes (15, 30) sized
            // 45×60.
            pages[hitbox.PageIndex].Add(new Rect(
                hitbox.X * zoom,
                hitbox.Y * zoom,
                hitbox.Width * zoom,
                hitbox.Height * zoom));
        }

        return pages;
    }
}
