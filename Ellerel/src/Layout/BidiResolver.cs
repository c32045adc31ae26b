using SixLabors.Fonts.Unicode;
using Ellerel.Core;

namespace Ellerel.Layout;

/// <summary>
/// Implements the parts of the Unicode Bidirectional Algorithm (UAX #9) that
/// layout needs: rule X9 (removal of explicit formatting characters), W1–W7
/// (weak types), N0–N2 (neutrals), I1–I2 (implicit levels) and L1, reusing the
/// character classification tables of SixLabors.Fonts.
///
/// Line reordering (L2) operates on whole layout segments (runs/fields); within
/// a right-to-left paragraph that is enough to put Arabic and LTR runs and
/// digit groups into visual order on one line.
/// </summary>
internal static class BidiResolver
{
    public static sbyte[] ResolveLevels(ReadOnlySpan<char> text, TextDirection direction, out sbyte paragraphLevel)
    {
        // Levels are indexed by UTF-16 unit, not by code point, so both halves of a surrogate pair
        // end up with the same level.
        var levels = new sbyte[text.Length];
        if (text.IsEmpty)
        {
            paragraphLevel = direction == TextDirection.RIGHT_TO_LEFT ? (sbyte)1 : (sbyte)0;
            return levels;
        }

        // Decompose into code points while keeping the UTF-16 offset of each.
        var runeCount = 0;
        // The first pass only counts code points, so that the arrays below can be sized exactly
        // before the second pass fills them.
        foreach (var _ in text.EnumerateRunes())
            runeCount++;

        // This has one more entry than there are code points. The last entry is the text length,
        // so codeOffset[i + 1] is always the end of code point i, including for the last one.
        var codeOffset = new int[runeCount + 1];
        var types = new BidiCharacterType[runeCount];
        var classes = new BidiClass[runeCount];
        var codePoints = new CodePoint[runeCount];

        var codeIndex = 0;
        var utf16 = 0;
        foreach (var r in text.EnumerateRunes())
        {
            var cp = new CodePoint(r.Value);
            var cls = new BidiClass(cp);

            codePoints[codeIndex] = cp;
            classes[codeIndex] = cls;
            types[codeIndex] = cls.CharacterType;
            codeOffset[codeIndex] = utf16;

            utf16 += r.Utf16SequenceLength;
            codeIndex++;
        }
        codeOffset[runeCount] = text.Length;

        // Any direction other than LEFT_TO_RIGHT or RIGHT_TO_LEFT takes the first strong
        // character. Text with no L, R or AL character gets level 0.
        paragraphLevel = direction switch
        {
            TextDirection.LEFT_TO_RIGHT => (sbyte)0,
            TextDirection.RIGHT_TO_LEFT => (sbyte)1,
            _ => FirstStrongLevel(types)
        };

        // The weak and neutral rules overwrite types in place. Rule L1 and the X9 level fill-in
        // still need the unmodified classes, so a copy is kept here.
        var original = (BidiCharacterType[])types.Clone();
        var codeLevels = ResolveCodepointLevels(types, original, classes, codePoints, paragraphLevel);

        // This spreads each code point's level over every UTF-16 unit it occupies.
        for (var i = 0; i < runeCount; i++)
            for (var k = codeOffset[i]; k < codeOffset[i + 1]; k++)
                levels[k] = codeLevels[i];

        return levels;
    }

    /// <summary>
    /// Reorders segments into visual (left to right display) order using the L2
    /// rule: from the highest level down to the lowest odd level, runs of
    /// segments with at least that level are reversed in place.
    /// </summary>
    public static void ReorderVisually<T>(List<T> segments, Func<T, sbyte> levelOf)
    {
        // With zero or one segment there is nothing to reorder.
        if (segments.Count < 2)
            return;

        var max = (sbyte)0;
        var lowestOdd = (sbyte)127;
        foreach (var segment in segments)
        {
            var level = levelOf(segment);
            if (level > max)
                max = level;
            if ((level & 1) != 0 && level < lowestOdd)
                lowestOdd = level;
        }

        // If no segment has an odd level, the whole line is left to right and stays in logical
        // order.
        if (lowestOdd == 127)
            return;

        // The loop goes from the highest level down. For example, with levels [0,1,2,2,1], pass 2
        // reverses the two level-2 segments and pass 1 then reverses the four segments at level 1
        // or higher. lowestOdd is at least 1 here, so the sbyte never goes below 0.
        for (var level = max; level >= lowestOdd; level--)
        {
            var i = 0;
            while (i < segments.Count)
            {
                if (levelOf(segments[i]) < level)
                {
                    i++;
                    continue;
                }

                var j = i;
                while (j + 1 < segments.Count && levelOf(segments[j + 1]) >= level)
                    j++;

                // The reversal takes the maximal run at or above this level. Lower-level segments
                // act as boundaries.
                segments.Reverse(i, j - i + 1);
                i = j + 1;
            }
        }
    }

    private static sbyte FirstStrongLevel(BidiCharacterType[] types)
    {
        foreach (var type in types)
        {
            switch (type)
            {
                case BidiCharacterType.L:
                    return 0;
                case BidiCharacterType.R:
                case BidiCharacterType.AL:
                    return 1;
            }
        }

        return 0;
    }

    private static sbyte[] ResolveCodepointLevels(
        BidiCharacterType[] types,
        BidiCharacterType[] original,
        BidiClass[] classes,
        CodePoint[] codePoints,
        sbyte paragraphLevel)
    {
        // aux is the same array as types, so the writes made by the W and N rules also change the
        // caller's types array.
        var aux = types;
        var auxLength = aux.Length;
        var levels = new sbyte[auxLength];
        Array.Fill(levels, paragraphLevel);

        // Rules X9 (BN, explicit formatting characters) remove characters from
        // the level run, W and N rules. The map skips removed positions.
        var map = new int[auxLength];
        var j = 0;
        for (var i = 0; i < auxLength; i++)
        {
            if (!IsRemovedByX9(aux[i]))
                map[j++] = i;
        }

        // When every character is removed by X9, all levels stay at the paragraph level.
        if (j == 0)
            return levels;

        var length = j;
        var boundary = DirectionOf(paragraphLevel);

        ResolveWeakTypes(i => aux[map[i]], (i, t) => aux[map[i]] = t, length, boundary);
        ResolveNeutralTypes(i => aux[map[i]], (i, t) => aux[map[i]] = t, classes, codePoints, map, length, boundary, paragraphLevel);
        ResolveImplicitLevels(i => aux[map[i]], levels, map, length, paragraphLevel);

        // Rule L1: segment separators, paragraph separators and any run of
        // whitespace/isolate-formatting characters immediately preceding them or
        // at the end of the text reset to the paragraph level.
        var resetWhitespace = true;
        // The scan runs backwards so that whitespace is known to sit before a separator, or at the
        // end of the text, before it is seen. Any other character that X9 keeps stops the reset.
        for (var i = auxLength - 1; i >= 0; i--)
        {
            var original_i = original[i];
            if (original_i is BidiCharacterType.B or BidiCharacterType.S)
            {
                levels[i] = paragraphLevel;
                resetWhitespace = true;
            }
            else if (resetWhitespace && IsWhitespaceOrIsolateFormatting(original_i))
            {
                levels[i] = paragraphLevel;
            }
            else if (!IsRemovedByX9(original_i))
            {
                resetWhitespace = false;
            }
        }

        // This runs forwards so that a run of removed characters copies one level down the chain.
        // Removed characters at the start take the paragraph level.
        for (var i = 0; i < auxLength; i++)
        {
            if (IsRemovedByX9(original[i]))
                levels[i] = i > 0 ? levels[i - 1] : paragraphLevel;
        }

        return levels;
    }

    /// <summary>Rules W1–W7.</summary>
    private static void ResolveWeakTypes(
        Func<int, BidiCharacterType> get,
        Action<int, BidiCharacterType> set,
        int length,
        BidiCharacterType boundary)
    {
        // W1: NSM takes the type of the previous character (or the boundary).
        var prev = boundary;
        for (var i = 0; i < length; i++)
        {
            if (get(i) == BidiCharacterType.NSM)
                set(i, prev);
            // prev is read after the assignment, so a run of NSM characters all take the type of
            // the character before the run.
            prev = get(i);
        }

        // W2: EN whose last preceding strong type is AL becomes AN.
        var last = boundary;
        for (var i = 0; i < length; i++)
        {
            var type = get(i);
            if (type is BidiCharacterType.L or BidiCharacterType.R or BidiCharacterType.AL)
                last = type;
            else if (type == BidiCharacterType.EN && last == BidiCharacterType.AL)
                set(i, BidiCharacterType.AN);
        }

        // W3: AL → R.
        for (var i = 0; i < length; i++)
            if (get(i) == BidiCharacterType.AL)
                set(i, BidiCharacterType.R);

        // W4: single ES between two EN → EN; single CS between two EN/AN of the
        // same type → that type.
        for (var i = 1; i < length - 1; i++)
        {
            var type = get(i);
            if (type is BidiCharacterType.ES or BidiCharacterType.CS)
            {
                var previous = get(i - 1);
                var next = get(i + 1);
                if (previous == BidiCharacterType.EN && next == BidiCharacterType.EN)
                    set(i, BidiCharacterType.EN);
                else if (type == BidiCharacterType.CS && previous == BidiCharacterType.AN && next == BidiCharacterType.AN)
                    set(i, BidiCharacterType.AN);
            }
        }

        // W5: a sequence of ET adjacent to EN becomes EN.
        for (var i = 0; i < length; i++)
        {
            if (get(i) != BidiCharacterType.ET)
                continue;

            var end = i;
            while (end + 1 < length && get(end + 1) == BidiCharacterType.ET)
                end++;

            var adjacentToEn = (i > 0 && get(i - 1) == BidiCharacterType.EN)
                || (end + 1 < length && get(end + 1) == BidiCharacterType.EN);

            if (adjacentToEn)
                for (var k = i; k <= end; k++)
                    set(k, BidiCharacterType.EN);

            // This skips past the whole ET run just handled, so it is not examined again.
            i = end;
        }

        // W6: remaining ES / ET / CS become ON.
        for (var i = 0; i < length; i++)
        {
            var type = get(i);
            if (type is BidiCharacterType.ES or BidiCharacterType.ET or BidiCharacterType.CS)
                set(i, BidiCharacterType.ON);
        }

        // W7: EN with L context previously seen → L.
        prev = boundary;
        for (var i = 0; i < length; i++)
        {
            var type = get(i);
            if (type is BidiCharacterType.L or BidiCharacterType.R)
                prev = type;
            else if (type == BidiCharacterType.EN && prev == BidiCharacterType.L)
                set(i, BidiCharacterType.L);
        }
    }

    /// <summary>Rules N0–N2.</summary>
    private static void ResolveNeutralTypes(
        Func<int, BidiCharacterType> get,
        Action<int, BidiCharacterType> set,
        BidiClass[] classes,
        CodePoint[] codePoints,
        int[] map,
        int length,
        BidiCharacterType boundary,
        sbyte paragraphLevel)
    {
        ResolvePairedBrackets(get, set, classes, codePoints, map, length, boundary, paragraphLevel);

        var embeddingDirection = DirectionOf(paragraphLevel);

        // N1 & N2: a sequence of neutrals takes the direction of the
        // surrounding strong (or European/Arabic number) types when both sides
        // agree; numbers count as R here, otherwise the embedding direction.
        for (var i = 0; i < length; i++)
        {
            if (!IsNeutral(get(i)))
                continue;

            var end = i;
            while (end + 1 < length && IsNeutral(get(end + 1)))
                end++;

            // Through StrongDirectionOf, EN and AN count as R, and other types give ON. An ON
            // neighbour never equals a strong side, so mismatched sides fall back to the embedding
            // direction.
            var leading = i > 0 ? StrongDirectionOf(get(i - 1)) : boundary;
            var trailing = end + 1 < length ? StrongDirectionOf(get(end + 1)) : boundary;
            var resolved = leading == trailing ? leading : embeddingDirection;

            for (var k = i; k <= end; k++)
                set(k, resolved);

            i = end;
        }
    }

    /// <summary>Rule N0 – paired brackets (BD16).</summary>
    private static void ResolvePairedBrackets(
        Func<int, BidiCharacterType> get,
        Action<int, BidiCharacterType> set,
        BidiClass[] classes,
        CodePoint[] codePoints,
        int[] map,
        int length,
        BidiCharacterType boundary,
        sbyte paragraphLevel)
    {
        // When the opener stack is full, the method returns without pairing anything, including
        // pairs found earlier. The N1/N2 pass then treats all brackets as ordinary neutrals.
        const int MaxStackSize = 63;

        // Identify bracket pairs from the run sequence.
        var stack = new Stack<(CodePoint Canonical, int Index)>();
        var pairs = new List<(int Opener, int Closer)>();
        for (var i = 0; i < length; i++)
        {
            if (get(i) != BidiCharacterType.ON)
                continue;

            var bidiClass = classes[map[i]];
            if (bidiClass.PairedBracketType == BidiPairedBracketType.Open)
            {
                if (stack.Count == MaxStackSize)
                    return; // BD16: abort on stack overflow.

                // The pushed value is the matching closing bracket, so that a closer can compare
                // its own canonical code point directly.
                if (bidiClass.TryGetPairedBracket(out var paired))
                    stack.Push((Canonical(paired), i));
            }
            else if (bidiClass.PairedBracketType == BidiPairedBracketType.Close)
            {
                var open = Canonical(codePoints[map[i]]);
                // Stack enumeration starts at the top, so the nearest matching opener wins.
                // Unmatched openers above it are discarded together with it.
                foreach (var candidate in stack)
                {
                    if (candidate.Canonical != open)
                        continue;

                    pairs.Add((candidate.Index, i));

                    while (stack.Peek().Index != candidate.Index)
                        stack.Pop();

                    stack.Pop();
                    break;
                }
            }
        }

        // Pairs are found in closer order. Sorting by opener lets outer brackets be resolved
        // before inner ones, so an inner pair's backward context scan sees the type already set
        // for the outer opener.
        pairs.Sort(static (a, b) => a.Opener.CompareTo(b.Opener));
        var embeddingDirection = DirectionOf(paragraphLevel);

        foreach (var (opener, closer) in pairs)
        {
            var sawEmbeddingDirection = false;
            var sawOppositeDirection = false;

            // Finding one strong type that matches the embedding direction is enough to decide
            // N0.b, so the scan stops there.
            for (var k = opener + 1; k < closer; k++)
            {
                var strong = StrongDirectionOf(get(k));
                if (strong == BidiCharacterType.ON)
                    continue;

                if (strong == embeddingDirection)
                {
                    sawEmbeddingDirection = true;
                    break;
                }

                sawOppositeDirection = true;
            }

            BidiCharacterType paired;
            if (sawEmbeddingDirection)
            {
                paired = embeddingDirection;
            }
            else if (!sawOppositeDirection)
            {
                continue; // No strong characters inside: no change (N0.d).
            }
            else
            {
                // N0.c: establish context by scanning backwards (the bracket
                // content is known to be the opposite of the embedding direction here).
                var oppositeDirection = embeddingDirection == BidiCharacterType.L
                    ? BidiCharacterType.R
                    : BidiCharacterType.L;

                var context = boundary;
                for (var k = opener - 1; k >= 0; k--)
                {
                    var strong = StrongDirectionOf(get(k));
                    if (strong == BidiCharacterType.ON)
                        continue;

                    context = strong; // NI already normalised to L or R.
                    break;
                }

                // If the context before the opener matches the bracket content, the brackets take
                // that opposite direction. Otherwise they take the embedding direction.
                paired = context == oppositeDirection ? oppositeDirection : embeddingDirection;
            }

            set(opener, paired);
            set(closer, paired);
        }
    }

    /// <summary>
    /// U+3008/U+3009 are canonically equivalent to U+2329/U+232A. Mapping both forms to one value
    /// lets a bracket of one form close a bracket of the other.
    /// </summary>
    private static CodePoint Canonical(CodePoint codePoint) => codePoint.Value switch
    {
        0x3008 => new CodePoint(0x2329), // ANGLE BRACKET ≡ LEFT/RIGHT-POINTING ANGLE BRACKET
        0x3009 => new CodePoint(0x232A),
        _ => codePoint
    };

    /// <summary>Rules I1 &amp; I2.</summary>
    private static void ResolveImplicitLevels(
        Func<int, BidiCharacterType> get,
        sbyte[] levels,
        int[] map,
        int length,
        sbyte paragraphLevel)
    {
        var isRtl = (paragraphLevel & 1) != 0;
        for (var i = 0; i < length; i++)
        {
            var type = get(i);
            // For example, at paragraph level 0, R becomes level 1 and EN/AN become level 2. At
            // level 1, L, EN and AN become level 2.
            var increment = isRtl
                ? (type is BidiCharacterType.L or BidiCharacterType.EN or BidiCharacterType.AN ? 1 : 0)
                : (type == BidiCharacterType.R ? 1 : type is BidiCharacterType.EN or BidiCharacterType.AN ? 2 : 0);

            levels[map[i]] = (sbyte)(paragraphLevel + increment);
        }
    }

    private static BidiCharacterType DirectionOf(sbyte level) =>
        (level & 1) != 0 ? BidiCharacterType.R : BidiCharacterType.L;

    private static BidiCharacterType StrongDirectionOf(BidiCharacterType type) => type switch
    {
        BidiCharacterType.L => BidiCharacterType.L,
        BidiCharacterType.R or BidiCharacterType.EN or BidiCharacterType.AN => BidiCharacterType.R,
        _ => BidiCharacterType.ON
    };

    private static bool IsNeutral(BidiCharacterType type) =>
        type is BidiCharacterType.B
            or BidiCharacterType.S
            or BidiCharacterType.WS
            or BidiCharacterType.ON;

    private static bool IsWhitespaceOrIsolateFormatting(BidiCharacterType type) =>
        type is BidiCharacterType.WS
            or BidiCharacterType.FSI
            or BidiCharacterType.LRI
            or BidiCharacterType.RLI
            or BidiCharacterType.PDI;

    /// <summary>Rule X9: these are removed before the weak/neutral rules.</summary>
    private static bool IsRemovedByX9(BidiCharacterType type) =>
        type is BidiCharacterType.BN
            or BidiCharacterType.LRE
            or BidiCharacterType.RLE
            or BidiCharacterType.LRO
            or BidiCharacterType.RLO
            or BidiCharacterType.PDF;
}
