namespace Ellerel.Core;

// Convenience helpers on FontWeight. A weight of 600 or heavier counts as bold.
public static class FontWeightExtensions
{
    /// <summary>
    /// Weights of 600 and above count as bold, so 500 is not bold and 600 is.
    /// </summary>
    public static bool IsBold(this FontWeight weight) => (int)weight >= 600;

    /// <summary>
    /// A null weight is never bold.
    /// </summary>
    public static bool IsBold(this FontWeight? weight) => weight.HasValue && weight.Value.IsBold();
}
