using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;

using Ellerel.Fonts.Shared;

using SixLabors.Fonts;
using SixLabors.Fonts.Tables.AdvancedTypographic;
using SixLabors.Fonts.Unicode;

namespace Ellerel.Fonts;

/// <summary>
/// A resolved, embeddable font face: the raw bytes to embed plus everything
/// needed to measure, lay out, shape, and describe it.
/// </summary>
internal sealed class FontFace
{
	/// <summary>
	/// The em size shaping coordinates are expressed in, so a shaped run can be
	/// advanced by any requested font size with a single multiply.
	/// </summary>
	public const float SHAPING_EM = 1000;

	/// <summary>
	/// Keyed by Unicode scalar value; a null entry caches that neither the codepoint nor '?' has a
	/// real glyph, so the miss is not looked up again.
	/// </summary>
	readonly ConcurrentDictionary<int, (ushort gid, ushort width1000, int effectiveCodepoint)?> glyphCache = new();
	/// <summary>
	/// Separate from glyphCache because shaped GIDs arrive without a codepoint to key on.
	/// </summary>
	readonly ConcurrentDictionary<ushort, ushort> widthByGid = new();

	/// <summary>The font file exactly as supplied.</summary>
	public required byte[] RawBytes { get; init; }

	/// <summary>Design-unit metrics read from the font.</summary>
	public required FontMetrics Metrics { get; init; }

	/// <summary>The name the PDF object model uses for <c>/BaseFont</c>.</summary>
	public required string PostScriptName { get; init; }

	/// <summary>The numeric half of the PDF font descriptor.</summary>
	public required PdfFontDescriptorMetrics Descriptor { get; init; }

	/// <summary>
	/// The font instance at <see cref="SHAPING_EM"/> that text is shaped with.
	/// </summary>
	public required Font ShapingFont { get; init; }

	/// <summary>Resolves a codepoint to its glyph and 1000-unit advance, falling back for missing glyphs.</summary>
	public (ushort gid, ushort width1000, int effectiveCodepoint)? GetGlyph(Rune rune)
		=> this.glyphCache.GetOrAdd(rune.Value, this.LookupGlyph);

	/// <summary>
	/// Advance width of a single glyph, in 1000/em units. Memoised per GID.
	/// </summary>
	public ushort GetWidth1000(ushort gid)
		=> widthByGid.GetOrAdd(gid, static (id, self) =>
		{
			// A GID the font cannot resolve measures as zero width rather than throwing, so one
			// bad id never aborts a layout.
			if (!self.Metrics.TryGetGlyphMetrics(id, TextAttributes.None, TextDecorations.None, LayoutMode.HorizontalTopBottom, ColorFontSupport.None, null, out FontGlyphMetrics? glyph) || glyph is null)
			{
				return (ushort)0;
			}

			// Same conversion as ScaleGlyph: with 2048 units per em, an advance of 1139 becomes
			// round(1139 * 1000 / 2048) = 556.
			return (ushort)Math.Round(glyph.AdvanceWidth * SHAPING_EM / self.Metrics.UnitsPerEm);
		}, this);

	/// <summary>
	/// Measures text by shaping it through <see cref="GlyphShaper"/> as a single
	/// run and scaling the shaped width to <paramref name="fontSize"/>.
	/// </summary>
	public float MeasureWidth(ReadOnlySpan<char> text, float fontSize, bool rightToLeft = false)
	{
		// Shaped left to right in isolation by default, so contextual forms from neighbouring text
		// are not applied.
		ShapedRun shaped = GlyphShaper.Shape(this, text, rightToLeft);
		return shaped.WidthAt(fontSize);
	}

	(ushort gid, ushort width1000, int effectiveCodepoint)? LookupGlyph(int codepoint)
	{
		// A GID 0 hit counts as a miss here, so .notdef never reaches the caller as a real glyph.
		if (this.TryGetGlyphMetrics(new CodePoint(codepoint), out FontGlyphMetrics? glyph))
		{
			return this.ScaleGlyph(glyph, codepoint);
		}

		// The effective codepoint becomes '?' so a consumer maps the glyph back to what is drawn,
		// not to the missing character.
		if (this.TryGetGlyphMetrics(new CodePoint('?'), out glyph))
		{
			return this.ScaleGlyph(glyph, '?');
		}

		// Null when the font also lacks '?'; callers must handle a codepoint with no glyph at all.
		return null;
	}

	(ushort gid, ushort width1000, int effectiveCodepoint) ScaleGlyph(FontGlyphMetrics glyph, int effectiveCodepoint) =>
	(
		glyph.GlyphId,
		(ushort)Math.Round(glyph.AdvanceWidth * SHAPING_EM / this.Metrics.UnitsPerEm),
		effectiveCodepoint
	);

	/// <summary>
	/// Looks a codepoint up in the font, treating a hit on <c>.notdef</c>
	/// (GID 0) as a miss.
	/// </summary>
	bool TryGetGlyphMetrics(CodePoint codePoint, out FontGlyphMetrics? glyph)
	{
		bool hit = this.Metrics.TryGetGlyphMetrics(codePoint, TextAttributes.None, TextDecorations.None, LayoutMode.HorizontalTopBottom, ColorFontSupport.None, null, out glyph);
		// GlyphId 0 is .notdef; the lookup can report a hit for it, which would otherwise pass as
		// a real glyph.
		if (hit && glyph?.GlyphId == 0)
		{
			glyph = null;
			return false;
		}

		return hit;
	}

	/// <summary>
	/// Reads design-unit metrics from the font bytes themselves and derives a
	/// descriptor that matches the shaping em.
	/// </summary>
	/// <remarks>
	/// FontBBox has no library getter, so it is read directly from the
	/// 'head' table.
	/// </remarks>
	public static FontFace Load(byte[] fontBytes)
	{
		// A fresh collection per load keeps each face independent of any shared font registry.
		FontCollection collection = new();
		using MemoryStream stream = new(fontBytes);
		FontFamily family = collection.Add(stream, out FontDescription description);

		// Metrics are taken for the style the file itself declares, so one file always yields
		// exactly one face.
		if (!family.TryGetMetrics(description.Style, out FontMetrics metrics))
		{
			throw new InvalidOperationException("Could not read font metrics for the supplied font.");
		}

		// Descriptor values are expressed in the 1000-unit em the PDF model uses.
		float scale = SHAPING_EM / metrics.UnitsPerEm;
		(short bboxLeft, short bboxBottom, short bboxRight, short bboxTop) = ReadHeadBBox(metrics);

		// Rounded after scaling: an ascender of 1854 at 2048 units per em gives round(905.27) =
		// 905.
		int ascent = (int)Math.Round(metrics.HorizontalMetrics.Ascender * scale);
		
		// A CapHeight of zero means the font states none, so the ascender stands in.
		int capHeight = (int)Math.Round((metrics.CapHeight == 0 ? metrics.HorizontalMetrics.Ascender : metrics.CapHeight)* scale);
		string postScriptName = ReadPostScriptName(description);

		PdfFontDescriptorMetrics descriptor = new
		(
			FontBBox:
			[
				(int)Math.Round(bboxLeft * scale),
				(int)Math.Round(bboxBottom * scale),
				(int)Math.Round(bboxRight * scale),
				(int)Math.Round(bboxTop * scale)
			],
			Ascent: ascent,
			Descent: (int)Math.Round(metrics.HorizontalMetrics.Descender * scale),
			CapHeight: capHeight,
			ItalicAngle: metrics.ItalicAngle,
			StemV: description.Style.HasFlag(FontStyle.Bold) ? 120 : 80,
			Flags: ResolveFlags(description.Style),
			MissingWidth: 0
		);

		// Created at SHAPING_EM so shaped advances and offsets come out directly in 1000-unit
		// space.
		Font shapingFont = family.CreateFont(SHAPING_EM, description.Style);

		return new()
		{
			RawBytes = fontBytes,
			Metrics = metrics,
			PostScriptName = postScriptName,
			Descriptor = descriptor,
			ShapingFont = shapingFont,
		};
	}

	/// <summary>FontBBox in raw 'head' units <c>[xMin, yMin, xMax, yMax]</c>, signed.</summary>
	static (short left, short bottom, short right, short top) ReadHeadBBox(FontMetrics metrics)
	{
		// Throws rather than guessing, since the descriptor needs FontBBox.
		if (!metrics.TryGetTableData(Tag.Parse("head"), out ReadOnlyMemory<byte> head))
		{
			throw new InvalidOperationException("The supplied font has no 'head' table.");
		}

		// xMin, yMin, xMax, yMax at bytes 36, 38, 40, 42.
		ReadOnlySpan<byte> span = head.Span;
		// The slices assume the table is at least 44 bytes; a shorter one throws
		// ArgumentOutOfRangeException.
		return
		(
			BinaryPrimitives.ReadInt16BigEndian(span[36..]),
			BinaryPrimitives.ReadInt16BigEndian(span[38..]),
			BinaryPrimitives.ReadInt16BigEndian(span[40..]),
			BinaryPrimitives.ReadInt16BigEndian(span[42..])
		);
	}

	/// <summary>
	/// PostScript name from the 'name' table, falling back to the family name
	/// with spaces stripped when ID 6 is absent or empty.
	/// </summary>
	static string ReadPostScriptName(FontDescription description)
	{
		// 'name' record ID 6 (PostScript name); fall back to the family name.
		string? name = description.GetNameById(System.Globalization.CultureInfo.InvariantCulture, WellKnownIds.KnownNameIds.PostscriptName);

		// Spaces are stripped because a PDF name for /BaseFont is built from the family name here.
		return string.IsNullOrEmpty(name) ? description.FontNameInvariantCulture.Replace(" ", "") : name;
	}

	/// <summary>PDF font descriptor flags (PDF 32000-1:2008, Table 123): Nonsymbolic, Italic, ForceBold.</summary>
	static int ResolveFlags(FontStyle style)
	{
		// Bit 6 (Nonsymbolic) | Bit 7 (Italic) | Bit 19 (ForceBold)
		int flags = 1 << (6 - 1);                         // Nonsymbolic

		// Bit n of the spec is 1-based, hence the shift by n - 1: bit 7 is value 64.
		if (style.HasFlag(FontStyle.Italic))
		{
			flags |= 1 << (7 - 1);   // Italic
		}

		if (style.HasFlag(FontStyle.Bold))
		{
			// Bit 19 is value 262144; it is set whenever the style is bold.
			flags |= 1 << (19 - 1);   // ForceBold
		}

		return flags;
	}
}
