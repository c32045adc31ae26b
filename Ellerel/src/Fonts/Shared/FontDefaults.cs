using Ellerel.Core;

using SixLabors.Fonts;

namespace Ellerel.Fonts.Shared;

/// <summary>Font-family classification shared across layout and backends.</summary>
internal static class FontDefaults
{
	// Default body font size.
	public const float FONT_SIZE = 10f;

	// Default line height as a multiple of the font size.
	public const float LINE_HEIGHT_MULTIPLIER = 1.2f;

	/// <summary>Which bundled Liberation family serves a font request. Serif and mono are checked first; anything unrecognised, sans named or not, falls to sans.</summary>
	public static BuiltinFamily Classify(string? family)
	{
		// No family requested means the default sans cut.
		if (family is null)
		{
			return BuiltinFamily.SANS;
		}

		// Matched case-insensitively on the whole name; near misses such as "Times New Roman Bold"
		// fall to sans.
		return family.ToLowerInvariant() switch
		{
			"times new roman" or "times" or "serif" or "georgia" or "garamond" or "liberation serif" => BuiltinFamily.SERIF,
			"liberation mono" or "courier" or "consolas" or "courier new" or "monospace" or "monaco" or "lucida console" => BuiltinFamily.MONO,
			_ => BuiltinFamily.SANS
		};
	}

	/// <summary>True when a request names a family this library resolves itself: the Liberation families and the
	/// serif/sans/mono generics, in any case. Anything else is one only the reader's own fonts can settle.</summary>
	public static bool IsKnownFamily(string? family)
		=> Classify(family) != BuiltinFamily.SANS
			|| family?.ToLowerInvariant() is "arial" or "helvetica" or "sans-serif" or "liberation sans";

	/// <summary>The system font each Liberation family was shipped to substitute for, in DOCX and XLSX annotations.
	/// They share Arial's, Times New Roman's, and Courier New's metrics, so the word breaks agree even where the
	/// glyph shapes differ.</summary>
	public static string OfficeName(BuiltinFamily family) => family switch
	{
		BuiltinFamily.SERIF => "Times New Roman",
		BuiltinFamily.MONO => "Courier New",
		_ => "Arial"
	};

	/// <summary>The SVG font-family stack for a family, led by the name the substitution is for and closed with the
	/// generic CSS family.</summary>
	public static string HtmlStack(BuiltinFamily family) => family switch
	{
		BuiltinFamily.SERIF => "\"Times New Roman\",\"Liberation Serif\",serif",
		BuiltinFamily.MONO => "\"Courier New\",\"Liberation Mono\",monospace",
		_ => "Arial,Helvetica,\"Liberation Sans\",sans-serif"
	};
}
