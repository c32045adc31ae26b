/*
 * Declares immutable record types for vector drawing operations under one abstract base, so a
 * consumer can tell each operation apart by matching on the sealed subtypes.
 */
namespace Ellerel.Core;

internal abstract record VectorOp;
internal sealed record VectorSaveOp : VectorOp;
internal sealed record VectorRestoreOp : VectorOp;
internal sealed record VectorConcatOp(float A, float B, float C, float D, float E, float F) : VectorOp;
internal sealed record VectorClipOp(VectorPath Path) : VectorOp;
internal sealed record VectorFillOp(VectorPath Path, VectorBrush Brush) : VectorOp;

/// <summary>
/// Record equality compares DashIntervals with the list's own Equals, which for arrays and
/// List&lt;T&gt; is by reference, so equal dash values held in separate lists make two strokes
/// unequal.
/// </summary>
internal sealed record VectorStrokeOp(
    VectorPath Path,
    VectorBrush Brush,
    float StrokeWidth,
    VectorLineCap Cap,
    VectorLineJoin Join,
    float MiterLimit,
    IReadOnlyList<float> DashIntervals,
    float DashPhase) : VectorOp;
