namespace Ellerel.Layout;

/// <summary>
/// Distributes a table width across columns that declare proportional widths. Fixed-width columns
/// keep their exact width; the remaining width is shared among proportional columns by weight.
/// </summary>
internal static class ProportionalWidths
{
    /// <summary>
    /// Resolves each column's effective width from its declared fixed width and weighted share.
    /// </summary>
    /// <param name="entries">Per-column sizing entries.</param>
    /// <param name="totalWidth">Total width available for returned columns.</param>
    /// <returns>The effective width for each declared column.</returns>
    public static float[] Distribute(
        IReadOnlyList<(bool IsFixed, float Value)> entries,
        float totalWidth)
    {
        float fixedTotal = 0F;
        float proportionalWeight = 0F;
        foreach (var (isFixed, value) in entries)
        {
            if (isFixed)
            {
                fixedTotal += value;
            }
            else
            {
                proportionalWeight += value;
            }
        }

        // Fixed columns are never shrunk; if they overflow the total, proportional columns get
        // zero and the sum exceeds totalWidth.
        float shared = Math.Max(0F, totalWidth - fixedTotal);
        var widths = new float[entries.Count];
        for (int index = 0; index < entries.Count; index++)
        {
            var (isFixed, value) = entries[index];
            // Example: total 300, entries fixed 100, weight 1, weight 3 gives shared 200 and
            // widths 100, 50, 150.
            widths[index] = isFixed
                ? value
                : (proportionalWeight > 0F ? (value / proportionalWeight) * shared : 0F);
        }

        return widths;
    }

    /// <summary>Cumulative left offsets for the given column widths.</summary>
    public static float[] CumulativeOffsets(float[] widths)
    {
        // The first offset stays zero; widths 100, 50, 150 give offsets 0, 100, 150.
        var offsets = new float[widths.Length];
        for (int index = 1; index < widths.Length; index++)
        {
            offsets[index] = offsets[index - 1] + widths[index - 1];
        }

        return offsets;
    }
}
