using Ellerel.Core;

namespace Ellerel.Layout;

/// <summary>
/// Pre-measured body-field state produced by <see cref="BodyFieldResolver"/>: the body's total page count,
/// the render date, and the 1-based page of every resolved field occurrence.
/// </summary>
internal sealed record BodyFieldPlan(
    int TotalPages,
    DateTimeOffset RenderDate,
    IReadOnlyDictionary<DocumentField, int> PageByField)
{
    /// <summary>
    /// Whether <paramref name="other"/> requests identical field values. Used to decide if another
    /// layout pass would change anything.
    /// </summary>
    public bool Matches(BodyFieldPlan other)
    {
        // A null plan or a different page count always means another pass is needed.
        if (other is null || TotalPages != other.TotalPages)
        {
            return false;
        }

        // Equal counts plus every key matching below means both maps hold the same set of fields.
        if (PageByField.Count != other.PageByField.Count)
        {
            return false;
        }

        foreach ((DocumentField field, int page) in PageByField)
        {
            // A field missing from the other plan counts as a change, just like a different page.
            if (!other.PageByField.TryGetValue(field, out int otherPage) || page != otherPage)
            {
                return false;
            }
        }

        return true;
    }
}
