namespace Ellerel.Renderers.Pdf;

/// <summary>
/// Represents a PDF page.
/// </summary>
internal sealed record PdfPage(float Width, float Height, string Content);
