// Stand-in (see README.md): code points and their Unicode bidi classes, read from the real
// SixLabors.Fonts 1.0.1 and given the short Unicode names the library uses.
extern alias SixLaborsFonts;

using Real = SixLaborsFonts::SixLabors.Fonts;

namespace SixLabors.Fonts
{
    public static class WellKnownIds
    {
        /// <summary>The 'name' table records asked for by id.</summary>
        public enum KnownNameIds
        {
            PostscriptName = 6
        }
    }
}

namespace SixLabors.Fonts.Tables.AdvancedTypographic
{
    /// <summary>A four-letter OpenType table tag.</summary>
    public readonly record struct Tag(uint Value)
    {
        public static Tag Parse(string value) => new(HarfBuzzSharp.Tag.Parse(value));
    }
}

namespace SixLabors.Fonts.Unicode
{
    public readonly record struct CodePoint(int Value);

    /// <summary>The Unicode bidi classes, in the order of 1.0.1's long names (LeftToRight ... PopDirectionalIsolate).</summary>
    public enum BidiCharacterType
    {
        L, R, AL, EN, ES, ET, AN, CS, NSM, BN, B, S, WS, ON, LRE, LRO, RLE, RLO, PDF, LRI, RLI, FSI, PDI
    }

    public enum BidiPairedBracketType
    {
        None,
        Open,
        Close
    }

    public readonly struct BidiClass
    {
        private readonly Real.Unicode.BidiClass _class;

        public BidiClass(CodePoint codePoint) => _class = new Real.Unicode.BidiClass(new Real.Unicode.CodePoint(codePoint.Value));

        public BidiCharacterType CharacterType => (BidiCharacterType)_class.CharacterType;

        public BidiPairedBracketType PairedBracketType => (BidiPairedBracketType)_class.PairedBracketType;

        public bool TryGetPairedBracket(out CodePoint codePoint)
        {
            bool found = _class.TryGetPairedBracket(out Real.Unicode.CodePoint paired);
            codePoint = new CodePoint(paired.Value);
            return found;
        }
    }
}
