namespace Ellerel.Core;

/// <summary>
/// An interpreted SVG: sequential vector ops plus gradient definitions,
/// intrinsic size in points.
/// </summary>
internal sealed record VectorScene(float Width, float Height, IReadOnlyList<VectorOp> Ops, IReadOnlyList<VectorGradient> Gradients);
