/*
 * Holds a set of integer and float font metrics as one immutable record.
 */
namespace Ellerel.Fonts;

/// <summary>
/// Record equality compares FontBBox by array reference, not by its elements.
/// </summary>
internal sealed record PdfFontDescriptorMetrics(int[] FontBBox, int Ascent, int Descent, int CapHeight, float ItalicAngle, int StemV, int Flags, int MissingWidth);
