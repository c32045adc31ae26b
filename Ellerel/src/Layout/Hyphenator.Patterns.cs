namespace Ellerel.Layout;

/// <summary>Liang's algorithm over the patterns and exceptions read by <c>Parse</c>.</summary>
internal sealed partial class Hyphenator
{
    /// <summary>
    /// The UTF-16 offsets, in increasing order, where <paramref name="word"/> may break: the word's
    /// exception when it has one, else the odd pattern values, keeping <see cref="LeftMin"/>
    /// characters before a break and <see cref="RightMin"/> after it.
    /// </summary>
    public IReadOnlyList<int> BreakPositions(ReadOnlySpan<char> word)
    {
        string lower = word.ToString().ToLowerInvariant();
        List<int> breaks = [];
        if (_exceptions.TryGetValue(lower, out int[]? listed))
        {
            breaks.AddRange(listed.Where(Allowed));
            return breaks;
        }

        // The word between dots, as the patterns mark word edges; values[i] sits before
        // dotted[i], so a break before word[k] reads values[k + 1].
        string dotted = "." + lower + ".";
        var values = new byte[dotted.Length + 1];
        var lookup = _patterns.GetAlternateLookup<ReadOnlySpan<char>>();
        for (int start = 0; start < dotted.Length; start++)
        {
            for (int length = 1; length <= Math.Min(_maxPatternLength, dotted.Length - start); length++)
            {
                if (!lookup.TryGetValue(dotted.AsSpan(start, length), out byte[]? digits)) continue;
                for (int i = 0; i < digits.Length; i++)
                    values[start + i] = Math.Max(values[start + i], digits[i]);
            }
        }

        for (int k = 1; k < lower.Length; k++)
        {
            if (values[k + 1] % 2 == 1 && Allowed(k)) breaks.Add(k);
        }

        return breaks;

        bool Allowed(int offset) => offset >= LeftMin && lower.Length - offset >= RightMin;
    }

    /// <summary>
    /// Adds a pattern such as <c>.ach4</c>: its letters are the key, and the digits between them
    /// (zero where none is written) the values, one more than there are letters.
    /// </summary>
    private void AddPattern(ReadOnlySpan<char> pattern)
    {
        var letters = new System.Text.StringBuilder(pattern.Length);
        var digits = new List<byte> { 0 };
        foreach (char c in pattern)
        {
            if (char.IsAsciiDigit(c))
            {
                digits[^1] = (byte)(c - '0');
                continue;
            }

            letters.Append(c);
            digits.Add(0);
        }

        _patterns[letters.ToString()] = [.. digits];
    }

    /// <summary>Adds an exception such as <c>acad-e-my</c>: the word and the offsets of its hyphens.</summary>
    private void AddException(ReadOnlySpan<char> hyphenated)
    {
        var word = new System.Text.StringBuilder(hyphenated.Length);
        List<int> breaks = [];
        foreach (char c in hyphenated)
        {
            if (c == '-') breaks.Add(word.Length);
            else word.Append(c);
        }

        _exceptions[word.ToString().ToLowerInvariant()] = [.. breaks];
    }
}
