using SixLabors.Fonts;

namespace Ellerel.Fonts;

internal static partial class GlyphShaper
{
	/// <summary>
	/// The UTF-16 length of the cluster glyph <paramref name="index"/> came from: up to the
	/// nearest cluster start after its own among all glyphs, or to the end of the text. Glyphs of
	/// one cluster share its start, so each of them reports the whole cluster.
	/// </summary>
	private static int SourceLength(ReadOnlySpan<ShapedGlyph> shaped, int index, int textLength)
	{
		int start = shaped[index].StringIndex;
		int end = textLength;
		foreach (ShapedGlyph glyph in shaped)
		{
			if (glyph.StringIndex > start && glyph.StringIndex < end)
			{
				end = glyph.StringIndex;
			}
		}

		return end - start;
	}
}
