using Ellerel.Core;

namespace Ellerel.Fonts;

/// <summary>
/// Instance measurement service that measures text against resolved font faces.
/// Resolves fonts to bundled or configured bytes (<see cref="FontStore"/>) and drives shaping over them.
/// </summary>
internal sealed class TextMeasurer
{
	/// <summary>Fallback size for <see cref="Measure(System.ReadOnlySpan{char},Ellerel.Core.TextStyle,bool)"/> when the style carries none.</summary>
	public const float DEFAULT_FONT_SIZE = 10f;

	/// <summary>
	/// Held by reference; later changes to the dictionary affect font resolution.
	/// </summary>
	private readonly IReadOnlyDictionary<string, CustomFontVariants> customFonts;

	public TextMeasurer(IReadOnlyDictionary<string, CustomFontVariants> customFonts)
	{
		this.customFonts = customFonts;
	}

	/// <summary>The face an element with this style draws with.</summary>
	public FontFace ResolveFace(TextStyle? style)
		=> FontStore.Resolve(
			this.customFonts,
			style?.FontFamily,
			style?.FontWeight ?? FontWeight.NORMAL,
			style?.Italic == true);

	/// <summary>Measures a run shaped in isolation, left to right unless
	/// <paramref name="rightToLeft"/> is set, at the style's effective font size
	/// plus its letter spacing.</summary>
	public float Measure(ReadOnlySpan<char> text, TextStyle style, bool rightToLeft = false)
	{
		// A null style is allowed through to ResolveFace, which falls back to normal weight,
		// upright and sans.
		ShapedRun shaped = GlyphShaper.Shape(this.ResolveFace(style), text, rightToLeft);
		return MeasureShaped(shaped, style);
	}

	/// <summary>Measures one display line with its base direction known, shaped through
	/// <see cref="GlyphShaper.ShapeLine"/>.</summary>
	public float MeasureLine(ReadOnlySpan<char> text, TextStyle style, TextDirection direction)
	{
		ShapedRun shaped = GlyphShaper.ShapeLine(this.ResolveFace(style), text, direction);
		return MeasureShaped(shaped, style);
	}

	private static float MeasureShaped(ShapedRun shaped, TextStyle style)
	{
		// For example, 556 units at 12 pt gives 556 * 12 / 1000 = 6.672 pt.
		float fontSize = TextMetrics.EffectiveFontSize(style, DEFAULT_FONT_SIZE);

		float measuredWidth = shaped.WidthAt(fontSize);

		// Letter spacing is added once per glyph.
		if (style?.LetterSpacing is float letterSpacing && letterSpacing != 0)
		{
			// Counts shaped glyphs, not characters, so ligatures and split clusters change the
			// added spacing.
			measuredWidth += letterSpacing * shaped.Glyphs.Length;
		}

		return measuredWidth;
	}
}
