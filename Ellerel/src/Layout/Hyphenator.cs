using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Ellerel.Layout;

/// <summary>Liang-pattern hyphenation for one language (TeX hyph-{language}.pat.txt, 3.5.2).</summary>
/// <remarks>
/// Uses only the pattern resources embedded in this assembly.
/// </remarks>
internal sealed partial class Hyphenator
{
    private const string EXCEPTIONS_MARKER = "[exceptions]";

    private readonly Dictionary<string, byte[]> _patterns;
    private readonly Dictionary<string, int[]> _exceptions;
    private readonly int _maxPatternLength;

    private Hyphenator(string language)
    {
        _patterns = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        _exceptions = new Dictionary<string, int[]>(StringComparer.Ordinal);
        (int left, int right) = Parse(ReadPatternResource(language));
        LeftMin = left;
        RightMin = right;
        // Longest pattern key, kept as the widest window worth looking up; zero when the file held
        // no patterns.
        _maxPatternLength = _patterns.Count == 0 ? 0 : _patterns.Keys.Max(k => k.Length);
    }

    /// <summary>The minimum number of characters that must stay before a hyphen for this language (per the TeX hyphenation pattern file).</summary>
    public int LeftMin { get; }

    /// <summary>The minimum number of characters that must stay after a hyphen for this language (per the TeX hyphenation pattern file).</summary>
    public int RightMin { get; }

    /// <summary>
    /// The primary language subtags ("en-GB" -> "en") that have embedded patterns.
    /// </summary>
    public static IReadOnlyList<string> SupportedLanguages { get; } = ["de", "en", "es", "fr", "it", "nl", "pt"];

    /// <summary>Reports whether patterns are embedded for this language tag's primary subtag.</summary>
    public static bool IsSupported(string languageTag) =>
        SupportedLanguages.Contains(PrimarySubtag(languageTag), StringComparer.OrdinalIgnoreCase);

    // Empty until a caller actually asks for some hyphenation, then parsed exactly once, ever, even
    // under concurrent Get(...) calls from parallel layout tasks - stock LazyThreadSafetyMode.
    // ExecutionAndPublication, so two tasks racing on the same language both end up holding the one
    // published instance rather than each paying (and discarding) its own parse.
    private static readonly ConcurrentDictionary<string, Lazy<Hyphenator>> Cache
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Gets (and caches) the hyphenator for this language tag's primary subtag, throwing when none is embedded.</summary>
    public static Hyphenator Get(string languageTag)
    {
        string primary = PrimarySubtag(languageTag);
        // Throws rather than returning a hyphenator with no patterns, so an unsupported language
        // is seen at once.
        if (!IsSupported(primary)) throw new ArgumentException(
            $"No hyphenation patterns are embedded for language '{languageTag}'. " +
            $"Supported languages: {string.Join(", ", SupportedLanguages)}.", nameof(languageTag));
        // Keys are lower-cased so "EN" and "en" share one cached instance and load the same
        // resource.
        return Cache.GetOrAdd(primary.ToLowerInvariant(),
            key => new Lazy<Hyphenator>(() => new Hyphenator(key), LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    // Anything after the first '-' - a region, a script, whatever BCP 47 adds - is ignored,
    // because SupportedLanguages only ever lists the bare tag.
    private static string PrimarySubtag(string languageTag)
    {
        // Null, empty or blank tags throw here, before any lookup.
        ArgumentException.ThrowIfNullOrWhiteSpace(languageTag);
        string trimmed = languageTag.Trim();
        int dash = trimmed.IndexOf('-');
        // "pt-BR" gives "pt"; a tag with no dash is returned whole after trimming.
        return dash < 0 ? trimmed : trimmed[..dash];
    }

    private (int LeftMin, int RightMin) Parse(string content)
    {
        // Used only when the file gives no lefthyphenmin line or leaves one of the two values out.
        int left = 2, right = 3; // canonical defaults
        bool inExceptions = false;
        foreach (ReadOnlySpan<char> line in content.AsSpan().EnumerateLines())
        {
            ReadOnlySpan<char> trimmed = line.Trim();
            // A line is a comment only when '%' is its first non-blank character.
            if (trimmed.IsEmpty || trimmed[0] == '%') continue; // blank or comment
            if (trimmed.StartsWith("lefthyphenmin=".AsSpan(), StringComparison.Ordinal))
            {
                // Both minimums may share the one line; tokens other than the two keys are
                // skipped, and a malformed number throws.
                foreach (Range part in trimmed.Split(' '))
                {
                    ReadOnlySpan<char> token = trimmed[part];
                    if (token.StartsWith("lefthyphenmin=".AsSpan(), StringComparison.Ordinal))
                        left = int.Parse(token["lefthyphenmin=".Length..], CultureInfo.InvariantCulture);
                    else if (token.StartsWith("righthyphenmin=".AsSpan(), StringComparison.Ordinal))
                        right = int.Parse(token["righthyphenmin=".Length..], CultureInfo.InvariantCulture);
                }
                continue;
            }
            // Every line after the marker is an exception; there is no way back to patterns later
            // in the file.
            if (trimmed.SequenceEqual(EXCEPTIONS_MARKER.AsSpan()))
            {
                inExceptions = true;
                continue;
            }
            if (inExceptions) AddException(trimmed);
            else AddPattern(trimmed);
        }
        return (left, right);
    }

    private static string ReadPatternResource(string language)
    {
        // The file is found by its name's suffix alone, whatever prefix the resource was embedded under.
        Assembly assembly = typeof(Hyphenator).Assembly;
        // "en" gives "hyph-en.pat.txt"; the first resource ending with it, in any case, is used.
        string suffix = "hyph-" + language + ".pat.txt";
        string name = assembly.GetManifestResourceNames().FirstOrDefault(
            n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Embedded pattern resource '" + suffix + "' is missing.");
        using Stream stream = assembly.GetManifestResourceStream(name)!;
        using StreamReader reader = new(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
