/*
 * Finds the hitbox anchor point nearest a given position on one page, within a distance threshold,
 * by testing eight anchors per hitbox: the four corners and the four edge midpoints. Candidates
 * yields those anchors, and FindSnapPoint keeps the best one.
 */
namespace Ellerel.CompanionProtocol;

internal sealed record SnapPoint(float X, float Y, int ElementId);

internal static class SnapMath
{
    public static SnapPoint? FindSnapPoint(
        IReadOnlyList<HitboxDto> hitboxes,
        int pageIndex,
        float x,
        float y,
        float threshold)
    {
        SnapPoint? best = null;
        // Squared distances are compared, so no square root is needed. A threshold of 5 gives a
        // limit of 25, and the first point at exactly 25 still qualifies.
        var bestDist = threshold * threshold;
        var bestArea = float.MaxValue;

        foreach (var hitbox in hitboxes)
        {
            if (hitbox.PageIndex != pageIndex)
                continue;

            var area = hitbox.Width * hitbox.Height;

            foreach (var (cx, cy) in Candidates(hitbox))
            {
                var dx = cx - x;
                var dy = cy - y;
                var dist = dx * dx + dy * dy;

                var closer = dist < bestDist;
                // On equal distance the smaller hitbox wins; if the areas are equal too, the
                // earlier candidate is kept.
                var tieSmaller = best is not null && dist == bestDist && area < bestArea;
                if (dist > bestDist || (best is not null && !closer && !tieSmaller))
                    continue;

                best = new SnapPoint(cx, cy, hitbox.ElementId);
                bestDist = dist;
                bestArea = area;
            }
        }

        // Null when no anchor on the page lies within the threshold.
        return best;
    }

    private static IEnumerable<(float x, float y)> Candidates(HitboxDto hitbox)
    {
        var left = hitbox.X;
        var top = hitbox.Y;
        var right = hitbox.X + hitbox.Width;
        var bottom = hitbox.Y + hitbox.Height;
        var centerX = hitbox.X + hitbox.Width / 2;
        var centerY = hitbox.Y + hitbox.Height / 2;

        yield return (left, top);
        yield return (right, top);
        yield return (left, bottom);
        yield return (right, bottom);
        yield return (centerX, top);
        yield return (centerX, bottom);
        yield return (left, centerY);
        yield return (right, centerY);
    }
}
