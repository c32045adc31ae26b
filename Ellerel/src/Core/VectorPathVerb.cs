namespace Ellerel.Core;

/// <summary>
/// Base type for a single instruction within a vector path.
/// </summary>
internal abstract record VectorPathVerb;

/// <summary>Move the current point to (<paramref name="X"/>, <paramref name="Y"/>) without drawing.</summary>
internal sealed record VectorMoveTo(float X, float Y) : VectorPathVerb;

/// <summary>Draw a straight line from the current point to (<paramref name="X"/>, <paramref name="Y"/>).</summary>
internal sealed record VectorLineTo(float X, float Y) : VectorPathVerb;

/// <summary>Draw a cubic Bézier curve to (<paramref name="X3"/>, <paramref name="Y3"/>) via control points (<paramref name="X1"/>, <paramref name="Y1"/>) and (<paramref name="X2"/>, <paramref name="Y2"/>).</summary>
internal sealed record VectorCubicTo(float X1, float Y1, float X2, float Y2, float X3, float Y3) : VectorPathVerb;

/// <summary>Close the current sub-path by drawing a straight line back to its start.</summary>
internal sealed record VectorClose : VectorPathVerb;
