/*
 * Holds font data per style and picks the face for a request. The weight-based Resolve looks in
 * WeightVariants for an exact (weight, italic) key, then for that weight's upright face, then maps
 * the weight to bold or not with IsBold and uses the flag-based Resolve, which falls back to
 * Regular when a style's face is null.
 */
namespace Ellerel.Core;

public sealed record CustomFontVariants
{
    /// <summary>
    /// One shared empty default gives every constructed instance a non-null WeightVariants.
    /// </summary>
    static readonly IReadOnlyDictionary<(FontWeight, bool), byte[]> NoWeightVariants =
        new Dictionary<(FontWeight, bool), byte[]>();

    public byte[] Regular
    {
        get;
        init;
    }

    public byte[] Bold
    {
        get;
        init;
    }

    public byte[] Italic
    {
        get;
        init;
    }

    public byte[] BoldItalic
    {
        get;
        init;
    }

    /// <summary>
    /// Extra weight-specific faces, keyed by weight and italic. Empty by default,
    /// in which case the Regular/Bold/Italic/BoldItalic fallback is used.
    /// </summary>
    public IReadOnlyDictionary<(FontWeight, bool), byte[]> WeightVariants
    {
        get;
        init;
    }

    public CustomFontVariants(
        byte[] Regular,
        byte[] Bold,
        byte[] Italic,
        byte[] BoldItalic)
    {
        this.Regular = Regular;
        this.Bold = Bold;
        this.Italic = Italic;
        this.BoldItalic = BoldItalic;
        this.WeightVariants = NoWeightVariants;
    }

    public void Deconstruct(
        out byte[] Regular,
        out byte[] Bold,
        out byte[] Italic,
        out byte[] BoldItalic)
    {
        Regular = this.Regular;
        Bold = this.Bold;
        Italic = this.Italic;
        BoldItalic = this.BoldItalic;
    }

    public byte[] Resolve(bool bold, bool italic)
    {
        if (bold && italic)
        {
            // For example, bold italic with BoldItalic null returns Regular, not Bold or Italic.
            return BoldItalic ?? Regular;
        }

        if (bold)
        {
            return Bold ?? Regular;
        }

        if (italic)
        {
            return Italic ?? Regular;
        }

        return Regular;
    }

    public byte[] Resolve(FontWeight weight, bool italic)
    {
        if (WeightVariants.TryGetValue((weight, italic), out var exact))
        {
            return exact;
        }

        // An oblique request falls back to the upright face of that weight before
        // degrading to another weight entirely.
        if (italic && WeightVariants.TryGetValue((weight, false), out var upright))
        {
            return upright;
        }

        // A weight with no dictionary entry gets the Bold or Regular face chosen by IsBold.
        return Resolve(weight.IsBold(), italic);
    }
}
