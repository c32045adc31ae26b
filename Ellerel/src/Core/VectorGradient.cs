using SixLabors.ImageSharp;

namespace Ellerel.Core;

// ── VectorGradient ────────────────────────────────────────────────────────────

/// <summary>
/// An immutable gradient definition that can be linear or radial, with an
/// optional local transform applied to its coordinate space.
/// </summary>
internal sealed record VectorGradient(
    bool IsRadial,
    float X0, float Y0, float R0,
    float X1, float Y1, float R1,
    IReadOnlyList<VectorGradientStop> Stops,
    VectorConcatOp LocalMatrix);

/// <summary>A single colour stop within a <see cref="VectorGradient"/>, with an offset in [0, 1].</summary>
/// <param name="Offset">Relative position along the gradient axis, 0 = start, 1 = end.</param>
/// <param name="Color">The colour at this stop.</param>
internal sealed record VectorGradientStop(float Offset, Color Color);
