using System.Text;

using Ellerel.Core;

using SixLabors.Fonts;
using SixLabors.Fonts.Unicode;

namespace Ellerel.Fonts;

/// <summary>
/// Shapes text through the font's GSUB and GPOS tables rather than a
/// codepoint-to-glyph map.
/// </summary>
/// <remarks>
/// Shaping returns real glyph ids with positional forms and GPOS offsets, so
/// scripts such as Arabic come out as they should be drawn.
///
/// <see cref="GlyphShaper.Shape(FontFace, ReadOnlySpan{char}, bool)"/> shapes a
/// single run in isolation; <see cref="GlyphShaper.ShapeLine"/> shapes a display
/// line with its base direction known.
/// </remarks>
internal static partial class GlyphShaper
{
	/// <summary>
	/// One buffer per thread lets concurrent shaping reuse storage without locking; it must be
	/// cleared before each use.
	/// </summary>
	[ThreadStatic]
	private static TextShapingBuffer? _buffer;

	/// <summary>
	/// Shapes a text run and returns positioned glyphs with advances expressed in
	/// the 1000-unit space every consumer of <see cref="FontFace"/> already uses.
	/// </summary>
	/// <param name="face">The face to shape against. Shaping always runs at <see cref="FontFace.SHAPING_EM"/>, so a single shaped run serves every font size.</param>
	/// <param name="text">The run's source text. Retained as indices on every glyph, which is what lets a backend compose ActualText spans against the original string without re-deriving the mapping.</param>
	/// <param name="rightToLeft">
	/// Shape the run as standalone RTL text, which substitutes positional forms: the path for a label or a cell
	/// that is Arabic in isolation. A full line goes through
	/// <see cref="ShapeLine"/> instead.
	/// </param>
	public static ShapedRun Shape(FontFace face, ReadOnlySpan<char> text, bool rightToLeft)
		=> Shape(face, text, rightToLeft ? SixLabors.Fonts.TextDirection.RightToLeft : SixLabors.Fonts.TextDirection.LeftToRight, false);

	/// <summary>
	/// Shapes one display line with its base direction known. A direction other
	/// than left to right or right to left is left for the shaper to determine.
	/// </summary>
	public static ShapedRun ShapeLine(FontFace face, ReadOnlySpan<char> text, Ellerel.Core.TextDirection baseDirection)
	{
		// Any direction other than the two explicit ones is left to the shaper's own detection.
		SixLabors.Fonts.TextDirection direction = baseDirection switch
		{
			Ellerel.Core.TextDirection.LEFT_TO_RIGHT => SixLabors.Fonts.TextDirection.LeftToRight,
			Ellerel.Core.TextDirection.RIGHT_TO_LEFT => SixLabors.Fonts.TextDirection.RightToLeft,
			_ => SixLabors.Fonts.TextDirection.Auto
		};

		// Line shaping applies bidi handling across the whole line, unlike ShapeRun.
		return Shape(face, text, direction, true);
	}

	private static ShapedRun Shape(FontFace face, ReadOnlySpan<char> text, SixLabors.Fonts.TextDirection direction, bool asLine)
	{
		// Empty text returns the shared empty run without touching the buffer.
		if (text.IsEmpty)
		{
			return ShapedRun.Empty;
		}

		// Cleared and refilled before every use, since it may hold the previous call's glyphs.
		TextShapingBuffer buffer = _buffer ??= new TextShapingBuffer();
		buffer.Clear();
		buffer.TextDirection = direction;
		buffer.Add(text);

		if (asLine)
		{
			TextShaper.Shape(face.ShapingFont, buffer);
		}
		else
		{
			// Shaping as a run applies the requested direction to the whole text.
			TextShaper.ShapeRun(face.ShapingFont, buffer);
		}

		ReadOnlySpan<ShapedGlyph> shaped = buffer.Glyphs;
		// Shaping can produce no glyphs for non-empty text; the shared empty run is returned then.
		if (shaped.Length == 0)
		{
			return ShapedRun.Empty;
		}

		// Glyphs are copied out because the thread's buffer is overwritten by the next call.
		RunGlyph[] glyphs = new RunGlyph[shaped.Length];
		int width = 0;
		for (int i = 0; i < shaped.Length; i++)
		{
			ShapedGlyph glyph = shaped[i];
			(ushort gid, short advance) = Resolve(face, glyph);

			// Rounding each glyph rather than the summed run width means the word
			// total is the sum of the pieces a renderer draws.
			glyphs[i] = new RunGlyph(
				gid,
				advance,
				(short)Math.Round(glyph.Offset.X),
				(short)Math.Round(glyph.Offset.Y),
				glyph.StringIndex,
				SourceLength(shaped, i, text.Length));

			// Summing the rounded advances keeps Width1000 equal to the pen travel a renderer
			// draws.
			width += advance;
		}

		return new ShapedRun
		{
			Glyphs = glyphs,
			Width1000 = width
		};
	}

	/// <summary>
	/// Maps a shaped glyph to its GID and advance, substituting <c>.notdef</c> with
	/// the face's fallback glyph. PDF has no system-font fallback, so a reader
	/// draws whatever <c>.notdef</c> is, often nothing at all.
	/// </summary>
	private static (ushort gid, short advance) Resolve(FontFace face, ShapedGlyph glyph)
	{
		// The shaper's output is used as is for any real glyph, keeping its positional forms.
		if (glyph.GlyphId != 0)
		{
			// Shaping runs at FontFace.SHAPING_EM, so AdvanceWidth already is in
			// the unit every consumer works in and needs no rescaling.
			return (glyph.GlyphId, (short)Math.Round(glyph.AdvanceWidth));
		}

		// The fallback '?' width is taken from the face cache, already in 1000-unit space.
		if (face.GetGlyph(FallbackRune) is (ushort gid, ushort width1000, int _))
		{
			return (gid, (short)width1000);
		}

		// With no fallback glyph either, .notdef is emitted with zero advance so it takes no
		// space.
		return (0, 0);
	}

	/// <summary>The codepoint substituted for glyphs the face lacks.</summary>
	private static readonly Rune FallbackRune = new('?');
}

/// <summary>
/// One positioned glyph from shaping.
/// </summary>
/// <param name="Gid">The glyph id inside the face. Zero is <c>.notdef</c>; <see cref="GlyphShaper"/> substitutes the face's fallback glyph for it where there is one.</param>
/// <param name="Advance1000">Advance in the 1000-unit space every consumer of <see cref="FontFace"/> already uses.</param>
/// <param name="XOffset1000">Horizontal placement adjustment from GPOS, for example a mark sat over its base.</param>
/// <param name="YOffset1000">Vertical placement adjustment from GPOS.</param>
/// <param name="SourceIndex">First UTF-16 unit of the text range this glyph came from, within the shaped character span.</param>
/// <param name="SourceLength">UTF-16 unit count of that range.</param>
internal readonly record struct RunGlyph(ushort Gid, short Advance1000, short XOffset1000, short YOffset1000, int SourceIndex, int SourceLength);

/// <summary>
/// The output of shaping one run.
/// </summary>
internal sealed class ShapedRun
{
	/// <summary>Positioned glyphs in display order, ready for Tj emission.</summary>
	public required RunGlyph[] Glyphs { get; init; }

	/// <summary>Sum of the rounded per-glyph advances, so width agrees with the drawn run exactly.</summary>
	public required int Width1000 { get; init; }

	/// <summary>Advance width in points at <paramref name="fontSize"/>.</summary>
	public float WidthAt(float fontSize) => this.Width1000 * fontSize / FontFace.SHAPING_EM;

	/// <summary>
	/// A shared instance; its glyph array is empty, so sharing it does not expose mutable state.
	/// </summary>
	public static readonly ShapedRun Empty = new()
	{
		Glyphs = [],
		Width1000 = 0
	};
}
