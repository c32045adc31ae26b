/*
 * Wraps a font face for PDF output, passing through its bytes and metrics, and records per glyph
 * id the text and width used; the resource name starts empty and is set later.
 */
using Ellerel.Fonts;
using SixLabors.Fonts;

namespace Ellerel.Renderers.Pdf;

internal sealed class LoadedFont
{
    public required FontFace Face { get; init; }
    public byte[] RawBytes => Face.RawBytes;
    public FontMetrics Metrics => Face.Metrics;
    public string PostScriptName => Face.PostScriptName;
    public PdfFontDescriptorMetrics Descriptor => Face.Descriptor;

    public string PdfResourceName { get; set; } = "";

    public Dictionary<ushort, string> UsedGidToText { get; } = new();
    public Dictionary<ushort, ushort> UsedGidToWidth1000 { get; } = new();
}
