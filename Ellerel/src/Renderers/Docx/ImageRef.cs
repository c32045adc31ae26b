using Ellerel.Layout;

namespace Ellerel.Renderers.Docx;

/// <summary>
/// Tracks an embedded image (or SVG-with-raster-fallback) within a
/// DOCX rendering pass. <see cref="RelId"/> references the main image part
/// (the raster fallback for SVGs). <see cref="SvgRelId"/> references
/// the native SVG part when present.
/// </summary>
internal sealed record ImageRef(
    string RelId,
    int Index,
    LayoutBox Box,
    string? SvgRelId = null);
