using SixLabors.ImageSharp;

namespace Ellerel.Core;

/// <summary>
/// Base type for a paint source used when filling or stroking a vector path.
/// Concrete subtypes are <see cref="VectorSolidBrush"/> and <see cref="VectorGradientBrush"/>.
/// </summary>
/// <param name="Alpha">Opacity in the range [0, 1].</param>
internal abstract record VectorBrush(float Alpha);

/// <summary>A flat-color brush with an associated opacity.</summary>
/// <param name="Color">RGB(A) fill color.</param>
/// <param name="Alpha">Opacity in the range [0, 1].</param>
internal sealed record VectorSolidBrush(Color Color, float Alpha) : VectorBrush(Alpha);

/// <summary>
/// A brush that references a gradient stored in the renderer's gradient registry.
/// </summary>
/// <param name="GradientIndex">Zero-based index into the renderer's gradient list.</param>
/// <param name="Alpha">Opacity in the range [0, 1].</param>
internal sealed record VectorGradientBrush(int GradientIndex, float Alpha) : VectorBrush(Alpha);
