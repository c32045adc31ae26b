namespace Ellerel.Renderers.Pdf;

/// <summary>
/// A link's clickable rectangle in PDF page space, with PdfY as its bottom edge.
/// </summary>
internal sealed record HyperlinkAnnotation(float X, float PdfY, float Width, float Height, string Url);
