using Ellerel.Core;
using Ellerel.Fonts;

namespace Ellerel.Renderers.Pdf;

/// <summary>
/// Resolves layout <see cref="FontWeight" />+italic requests to concrete faces + PDF font
/// resources, loading each face — built-in or consumer-bundled — at most once per
/// resolver, and recording every used glyph ID along the way for subsetting and
/// <c>ToUnicode</c> generation.
/// </summary>
internal sealed class RuntimeFontResolver
{
    private readonly Dictionary<string, LoadedFont> _loadedByKey = new(); // key -> font
    private readonly HashSet<string> _usedResourceNames = new();
    
    /// <summary>Per-family custom font sets only (see <see cref="LayoutOptions.CustomFonts" />).</summary>
    private readonly IReadOnlyDictionary<string, CustomFontVariants> _customFonts;

    /// <summary>Creates the resolver.</summary>
    public RuntimeFontResolver(IReadOnlyDictionary<string, CustomFontVariants> customFonts) =>
        _customFonts = customFonts;

    /// <summary>All distinct fonts loaded so far (for dictionary emission).</summary>
    public IReadOnlyCollection<LoadedFont> LoadedFonts => _loadedByKey.Values;

    /// <summary>
    /// Resolves a weight+italic request. A family with a custom variant set is resolved
    /// against that set, keyed by the declared weight variant when present and by the
    /// Regular/Bold/Italic/BoldItalic slot otherwise; any other family falls back to
    /// the built-in faces.
    /// </summary>
    public LoadedFont ResolveFont(string? fontFamily, FontWeight weight, bool italic)
    {
        var bold = weight.IsBold();
        if (fontFamily is not null && _customFonts.TryGetValue(fontFamily, out var variants))
        {
            // Family is lower-cased so families differing only by case share one loaded face and
            // resource name.
            var key = $"custom:{fontFamily.ToLowerInvariant()}:{ResolveVariantName()}";
            return GetOrLoad(key, () => FontStore.GetCustom(variants.Resolve(weight, italic)));
            
            // A declared weight variant, or its upright form for an italic request, keys by
            // weight; otherwise the key names the slot, falling back to Regular when the requested
            // slot is missing.
            string ResolveVariantName() => variants.WeightVariants.ContainsKey((weight, italic))
                                           || (italic
                                               && variants.WeightVariants.ContainsKey(
                                                   (weight, false)))
                ? $"{weight}{(italic ? "Italic" : string.Empty)}"
                : (bold, italic) switch
                {
                    (true, true) when variants.BoldItalic is not null => "BoldItalic",
                    (true, false) when variants.Bold is not null       => "Bold",
                    (false, true) when variants.Italic is not null     => "Italic",
                    _                                                  => "Regular",
                };
        }
        
        // The key uses the store's resource name, so different family strings mapping to the same
        // built-in face share one entry.
        var builtinKey = $"builtin:{FontStore.GetBuiltinResourceName(fontFamily, bold, italic)}";
        return GetOrLoad(builtinKey, () => FontStore.GetBuiltin(fontFamily, bold, italic));
    }

    private LoadedFont GetOrLoad(string key, Func<FontFace> resolveFace)
    {
        if (_loadedByKey.TryGetValue(key, out var existing))
            return existing;

        var face = resolveFace();
        // Sanitizing can make distinct keys collide, for example "a b" and "a_b"; the uniqueness
        // step gives the later one a suffix such as _2.
        var font = new LoadedFont { Face = face, PdfResourceName = MakeUniqueResourceName(SanitizeResourceName(key)) };
        _loadedByKey[key] = font;
        return font;
    }

    /// <summary>
    /// Replaces the characters a PDF resource name can't carry through verbatim and
    /// prefixes one, so an arbitrary caller-supplied custom font family never
    /// yields an invalid or escape-requiring resource name.
    /// </summary>
    private static string SanitizeResourceName(string key)
    {
        var sanitized = new System.Text.StringBuilder("F");
        foreach (var c in key)
            sanitized.Append(char.IsAsciiLetterOrDigit(c) ? c : '_');

        return sanitized.ToString();
    }

    private string MakeUniqueResourceName(string candidate)
    {
        // HashSet.Add returns false for a taken name, so checking and reserving happen in one
        // call.
        if (_usedResourceNames.Add(candidate))
            return candidate;

        for (var suffix = 2;; suffix++)
        {
            var withSuffix = $"{candidate}_{suffix}";
            if (_usedResourceNames.Add(withSuffix))
                return withSuffix;
        }
    }

    /// <summary>
    /// Records a shaped glyph's use for subsetting/<c>ToUnicode</c> and returns its
    /// advance width in the <c>/W</c> array's 1000-unit PDF-glyph space. A skipped
    /// glyph (<c>Gid == 0</c>) contributes no width.
    /// </summary>
    public static ushort RecordGlyph(LoadedFont font, RunGlyph glyph, ReadOnlySpan<char> source)
    {
        // Gid 0 is skipped before recording, so it never enters the width or text maps.
        if (glyph.Gid == 0)
            return 0;

        var widthUnits = font.Face.GetWidth1000(glyph.Gid);
        font.UsedGidToWidth1000[glyph.Gid] = widthUnits;
        // Glyphs with no source characters record a width but no text mapping.
        if (glyph.SourceLength > 0 && !font.UsedGidToText.ContainsKey(glyph.Gid))
        {
            // First occurrence of this GID wins.
            font.UsedGidToText[glyph.Gid] = source.Slice(glyph.SourceIndex, glyph.SourceLength).ToString();
        }

        return widthUnits;
    }
}
