using Ellerel.Core;
using Ellerel.Fonts;
using Ellerel.Layout;
using Ellerel.Renderers.Shared;

namespace Ellerel.Renderers.Pdf;

/// <summary>
/// Embedded image payload for the PDF Image XObject writer.
/// ColorSpace/BitsPerComponent/Filter tell the writer how the payload is encoded.
/// </summary>
internal sealed record PdfImageData(
    LayoutBox Box,
    string ResourceName,
    int IntrinsicWidth,
    int IntrinsicHeight,
    byte[] Bytes,
    string ColorSpace = "/DeviceRGB",
    int BitsPerComponent = 8,
    string Filter = "/DCTDecode",
    string? DecodeParms = null,
    byte[]? SoftMaskBytes = null);

/// <summary>
/// Dictionary holds the shading dictionary body written under ResourceName.
/// </summary>
internal sealed record PdfShadingData(
    string ResourceName,
    string Dictionary);
