using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

using Ellerel.Core;
using Ellerel.Fonts.Shared;
using Ellerel.Renderers.Pdf;

namespace Ellerel.Fonts;

/// <summary>
/// Resolves a <see cref="TextStyle"/> to a <see cref="FontFace"/> from the font
/// bytes alone: the bundled Liberation cuts for built-in families, the configured
/// bytes for custom families. No host font lookup, so every run is reproducible
/// on a machine with nothing installed.
/// </summary>
internal static class FontStore
{
	/// <summary>
	/// Rows follow BuiltinFamily order as cast in ResolveBuiltinFamilyIndex; columns are regular,
	/// bold, italic, bold italic.
	/// </summary>
	static readonly string[,] BuiltinFontFiles =
	{
		{ "LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf", "LiberationSans-Italic.ttf", "LiberationSans-BoldItalic.ttf" },
		{ "LiberationSerif-Regular.ttf", "LiberationSerif-Bold.ttf", "LiberationSerif-Italic.ttf", "LiberationSerif-BoldItalic.ttf" },
		{ "LiberationMono-Regular.ttf", "LiberationMono-Bold.ttf", "LiberationMono-Italic.ttf", "LiberationMono-BoldItalic.ttf" }
	};

	/// <summary>
	/// Keyed by resource file name, so each bundled cut is parsed at most once per process.
	/// </summary>
	static readonly ConcurrentDictionary<string, FontFace> BuiltinFaces = new();
	/// <summary>
	/// Keyed by array identity, not content: equal bytes in a different array load again, and a
	/// face is freed with its array.
	/// </summary>
	static readonly ConditionalWeakTable<byte[], FontFace> CustomFaces = new();

	/// <summary>Resolves a style's font request, preferring a custom family over built-ins.</summary>
	public static FontFace Resolve(IReadOnlyDictionary<string, CustomFontVariants> customFonts, string? fontFamily, FontWeight weight, bool italic)
	{
		// Custom family names are matched with the dictionary's own comparer, so case handling
		// depends on how it was built.
		if (fontFamily != null && customFonts.TryGetValue(fontFamily, out CustomFontVariants variants))
		{
			return GetCustom(variants.Resolve(weight, italic));
		}

		return GetBuiltin(fontFamily, weight.IsBold(), italic);
	}

	/// <summary>
	/// Unrecognised families fall to sans, so this never fails for an unknown name.
	/// </summary>
	public static FontFace GetBuiltin(string? fontFamily, bool bold, bool italic)
		=> BuiltinFaces.GetOrAdd(
			GetBuiltinResourceName(fontFamily, bold, italic),
			static name => FontFace.Load(EmbeddedResources.ReadByFileName(name)));

	/// <summary>
	/// Column index: bold + italic is 3, bold is 1, italic is 2, neither is 0.
	/// </summary>
	public static string GetBuiltinResourceName(string? fontFamily, bool bold, bool italic)
		=> BuiltinFontFiles[
			ResolveBuiltinFamilyIndex(fontFamily),
			bold ? italic ? 3 : 1 : italic ? 2 : 0
		];

	/// <summary>Loads caller-supplied bytes, treating the bytes themselves as the cache key.</summary>
	public static FontFace GetCustom(byte[] fontBytes) => CustomFaces.GetValue(fontBytes, static bytes => FontFace.Load(bytes));

	/// <summary>
	/// Relies on BuiltinFamily values matching the row order of BuiltinFontFiles.
	/// </summary>
	static int ResolveBuiltinFamilyIndex(string? fontFamily) => (int)FontDefaults.Classify(fontFamily);
}
