using System.Collections.Generic;
using Ellerel.Layout;

namespace Ellerel.Renderers.Pdf;

/// <summary>
/// All data needed to emit a PDF form XObject for a reusable container.
/// </summary>
internal sealed record PdfFormXObjectData(
    string ResourceName,
    float Width,
    float Height,
    string Content,
    IReadOnlyList<byte> UsedAlphas,
    IReadOnlyList<int> UsedShadingIndices);
