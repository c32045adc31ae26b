/*
 * Small value records for outline headings, gradients and the page background that
 * PageBackgroundBuilder fills.
 */
namespace Ellerel.Core;

public sealed record OutlineHeading(int Level, string Title);

/// <summary>
/// Offset runs from 0 to 1, a range enforced by the builder, not by this type.
/// </summary>
public readonly record struct GradientStop(float Offset, Color Color);

public sealed record LinearGradient(float Angle, IReadOnlyList<GradientStop> Stops);

public sealed record PageBackground
{
    public Color?                  Color    { get; init; }
    public LinearGradient?         Gradient { get; init; }
    public byte[]?                 ImageData { get; init; }
    internal VectorGraphic?        Vector    { get; init; }
    public PageBackgroundFit       ImageFit { get; init; }
    /// <summary>
    /// ImageFit is left out, so a fit by itself never makes a background non-empty.
    /// </summary>
    internal bool IsEmpty => Color is null && Gradient is null && ImageData is null && Vector is null;
}
