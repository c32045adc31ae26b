using System.Diagnostics.CodeAnalysis;
using System.Text;
using Ellerel.Core;
using Ellerel.Fonts;

namespace Ellerel.Layout;

/// <summary>
/// Splits inline runs into measured, width-constrained lines. Break opportunities
/// are recorded as <see cref="Atom"/> tokens; a forced break (<c>\n</c>) ends a
/// line marked as last, while an overflow break does not.
/// </summary>
internal static class LineBreaker
{
    private const float EPSILON = .01f;

    public static IReadOnlyList<TextLine> Wrap(
        IReadOnlyList<InlineRun> runs,
        float availableWidth,
        TextMeasurer measurer,
        float? firstLineWidth = null,
        Hyphenator? hyphenator = null,
        TextDirection direction = TextDirection.AUTO)
    {
        // The first line may have its own width, for example an indent or hanging indent; every
        // later line uses availableWidth. The count is of lines already built, so 0 means the line
        // being filled is the first.
        float LimitFor(int builtLineCount) =>
            builtLineCount == 0 ? firstLineWidth ?? availableWidth : availableWidth;

        // UAX #9: rule P2/P3 needs the whole paragraph — a trailing space's level
        // must reflect the first strong character even on the next line — so
        // levels are resolved once here, on the unsplit text, then handed to the
        // tokenizer to split atoms on level boundaries.
        sbyte[] levels = ResolveLevels(runs, direction, out var paragraphLevel);

        var atoms = new List<Atom>();
        int runOffset = 0;
        foreach (var run in runs)
        {
            // A run that is not inline starts on a new line.
            if (!run.Inline && atoms.Count > 0 && atoms[^1].Kind != AtomKind.LINE_BREAK)
            {
                // A synthetic break carries the first paragraph's level, since it has no character
                // of its own in the level array.
                atoms.Add(new Atom(run, "\n", AtomKind.LINE_BREAK, paragraphLevel));
            }
            Tokenize(run, atoms, levels, runOffset);
            runOffset += run.Text.Length;
        }

        // null! is used only when runs is empty; in that case Build sees no fragments and reads
        // fallbackStyle for the line height.
        var firstStyle = runs.Count > 0 ? runs[0].Style : null!;

        var lines = new List<TextLine>();
        var line = new LineBreaker.LineBuilder(measurer, paragraphLevel);
        var pendingSpaces = new List<Atom>();
        int i = 0;

        while (i < atoms.Count)
        {
            var atom = atoms[i];
            if (atom.Kind == AtomKind.LINE_BREAK)
            {
                // A hard break's line is marked last, so it is not justified, and it takes its
                // height fallback from the break's own run.
                lines.Add(line.Build(LimitFor(lines.Count), isLastLine: true, atom.Run.Style));
                line = new LineBreaker.LineBuilder(measurer, paragraphLevel);
                pendingSpaces.Clear();
                ++i;
                continue;
            }
            if (atom.Kind == AtomKind.SPACES)
            {
                // Space atoms are only known to be a break opportunity once the
                // following word proves the line was not enough; buffer them.
                pendingSpaces.Add(atom);
                ++i;
                continue;
            }

            // A cluster is a sequence of word and soft-break atoms up to the
            // next space or hard break; it is placed as a unit unless it has
            // to be split.
            var cluster = new List<Atom>();
            do
            {
                cluster.Add(atoms[i]);
                ++i;
            }
            while (i < atoms.Count && atoms[i].Kind is AtomKind.WORD or AtomKind.SOFT_BREAK);
            while (true)
            {
                float limit = LimitFor(lines.Count);
                // The candidate line is measured as committed atoms, then buffered spaces, then
                // the cluster, because shaping is per contiguous run and level span and the sum of
                // separately measured atoms can differ from the joined width.
                if (MeasureAtoms(measurer, line.Atoms, pendingSpaces, cluster) <= limit + EPSILON)
                {
                    break;
                }

                // The cluster does not fit: try to split it at a hyphenation,
                // soft-hyphen or CJK break, emit the line with the prefix, and
                // carry the remainder into the next line.
                var whole = cluster;
                List<Atom> joined = [.. line.Atoms, .. pendingSpaces];
                if (TrySplitCluster(whole, joined, limit, measurer, hyphenator, out var prefix, out var remainder))
                {
                    AppendPendingAndCluster(line, pendingSpaces, prefix);
                    lines.Add(line.Build(limit, isLastLine: false, fallbackStyle: firstStyle));
                    line = new LineBreaker.LineBuilder(measurer, paragraphLevel);
                    // The remainder becomes the new cluster and the loop re-measures it against
                    // the next line's limit, so a long word can be split across several lines.
                    cluster = remainder;
                    continue;
                }

                // With an empty line, breaking would emit an empty line and retry the same cluster
                // forever, so the overflow is accepted instead.
                if (line.IsEmpty)
                {
                    // Not even one character fits — accept the overflow and
                    // make progress rather than looping forever.
                    break;
                }

                lines.Add(line.Build(limit, isLastLine: false, fallbackStyle: firstStyle));
                line = new LineBreaker.LineBuilder(measurer, paragraphLevel);
                // Pending spaces are dropped at an overflow break, since they would only trail the
                // emitted line.
                pendingSpaces.Clear();
            }

            AppendPendingAndCluster(line, pendingSpaces, cluster);
        }

        // Trailing content, a trailing hard break, or an entirely empty input
        // still becomes a line.
        if (!line.IsEmpty || lines.Count == 0 ||
            (atoms is { Count: >= 1 } && atoms[^1] is { Kind: AtomKind.LINE_BREAK }))
        {
            lines.Add(line.Build(LimitFor(lines.Count), isLastLine: true, firstStyle));
        }

        return lines;
    }

    /// <summary>
    /// Resolves UAX #9 levels paragraph-wide (per hard-break-separated
    /// paragraph, with <see cref="TextDirection.AUTO"/> detected per
    /// paragraph). Both characters of a <c>\r\n</c> get the level assigned
    /// here; <paramref name="paragraphLevel"/> is the level of the first
    /// paragraph.
    /// </summary>
    private static sbyte[] ResolveLevels(
        IReadOnlyList<InlineRun> runs, TextDirection direction, out sbyte paragraphLevel)
    {
        var source = new StringBuilder();
        foreach (var run in runs)
        {
            source.Append(run.Text);
        }

        var text = source.ToString();
        var levels = new sbyte[text.Length];
        paragraphLevel = direction == TextDirection.RIGHT_TO_LEFT ? (sbyte)1 : (sbyte)0;
        bool first = true;

        int start = 0;
        while (start < text.Length)
        {
            int i = start;
            // Each paragraph segment stops before \r or \n; the break characters themselves get
            // the level of the paragraph they end.
            while (i < text.Length && text[i] is not '\n' and not '\r')
            {
                ++i;
            }

            // direction is passed per segment, so AUTO is detected anew for each paragraph.
            var segment = BidiResolver.ResolveLevels(text.AsSpan(start, i - start), direction, out var level);
            segment.CopyTo(levels, start);
            if (first)
            {
                paragraphLevel = level;
                first = false;
            }

            // The hard break is its own segment so later paragraphs resolve
            // their own AUTO level and P2/P3 scans restart after it.
            start = i;
            if (start < text.Length)
            {
                // Writing the level and skipping the break keeps the level array index-aligned
                // with the concatenated run text that Tokenize offsets into.
                levels[start] = level;
                if (text[start] == '\r' && start + 1 < text.Length && text[start + 1] == '\n')
                {
                    levels[start + 1] = level;
                    ++start;
                }
                ++start;
            }
        }

        return levels;
    }

    /// <summary>
    /// Measures atoms as they are shaped: each contiguous span with the same
    /// run and level is measured as one string.
    /// </summary>
    private static float MeasureAtoms(TextMeasurer measurer, params IReadOnlyList<Atom>[] parts)
    {
        float width = 0;
        InlineRun? groupRun = null;
        sbyte groupLevel = 0;
        var groupText = new StringBuilder();

        float FlushGroup()
        {
            // Odd levels are right-to-left, so bit 0 selects the shaping direction.
            return measurer.Measure(groupText.ToString().AsSpan(), groupRun!.Style, (groupLevel & 1) != 0);
        }

        foreach (var part in parts)
        {
            foreach (var atom in part)
            {
                // A group flushes whenever the run object or the level changes, so text is never
                // shaped across a style or direction boundary; run identity is by reference, not
                // by equal values.
                if (groupRun is not null && (!ReferenceEquals(atom.Run, groupRun) || atom.Level != groupLevel))
                {
                    width += FlushGroup();
                    groupText.Clear();
                }
                groupRun = atom.Run;
                groupLevel = atom.Level;
                groupText.Append(atom.Text);
            }
        }

        return groupRun is not null ? width + FlushGroup() : width;
    }

    private static void AppendPendingAndCluster(
        LineBreaker.LineBuilder line,
        List<Atom> pendingSpaces,
        List<Atom> cluster)
    {
        foreach (var atom in pendingSpaces)
        {
            line.Append(atom);
        }
        pendingSpaces.Clear();

        foreach (var atom in cluster)
        {
            line.Append(atom);
        }
    }

    private readonly record struct BreakCandidate(int AtomIndex, int CharOffset, bool InsertHyphen);

    /// <summary>
    /// Finds the last legal break inside <paramref name="cluster"/> whose
    /// prefix — with the line's committed atoms before it — still fits the
    /// measured <paramref name="limit"/>: dictionary hyphenation points (for a
    /// single-word cluster without CJK text), then soft-hyphen breaks and,
    /// when the cluster may contain CJK text, character boundaries that do not
    /// separate a forbidden-at-line-end/start pair.
    /// </summary>
    /// <remarks>
    /// The searches stop at the first candidate that does not fit, which
    /// assumes a longer prefix never measures narrower than a shorter one.
    /// </remarks>
    private static bool TrySplitCluster(
        List<Atom> cluster,
        List<Atom> committed,
        float limit,
        TextMeasurer measurer,
        Hyphenator? hyphenator,
        out List<Atom> prefix,
        out List<Atom> remainder)
    {
        bool Fits(BreakCandidate candidate) =>
            MeasureAtoms(measurer, committed, BuildPrefix(cluster, candidate)) <= limit + EPSILON;

        var cjk = ClusterMayContainCjk(cluster);

        // 1. Dictionary hyphenation points of a single word: the last one
        //    that still fits is kept.
        var bestSplit = default(BreakCandidate?);
        // Dictionary hyphenation applies only to a cluster of exactly one WORD atom; with several
        // atoms or soft breaks, the positions would not map to a single text.
        if (hyphenator is not null && !cjk && cluster is [{ Kind: AtomKind.WORD } soleWord])
        {
            foreach (int point in hyphenator.BreakPositions(soleWord.Text.AsSpan()))
            {
                // point is a UTF-16 offset into the sole word; hyphenation points are expected in
                // increasing order for the early stop to be valid.
                var candidate = new BreakCandidate(0, point, InsertHyphen: true);
                if (!Fits(candidate))
                {
                    break;
                }
                bestSplit = candidate;
            }
        }

        // 2. Soft-hyphen positions and (when the cluster could contain CJK)
        //    UAX #14 character boundaries; a later candidate that still fits
        //    replaces an earlier one.
        bool stop = false;
        Rune? prevChar = null;
        for (int i = 0; i < cluster.Count && !stop; ++i)
        {
            var atom = cluster[i];
            if (atom.Kind == AtomKind.SOFT_BREAK)
            {
                // A soft hyphen is only a candidate with a character before it and a visible word
                // after it; otherwise the break would leave a bare hyphen or an empty remainder.
                if (prevChar is not null && HasVisibleContent(cluster, i + 1, cluster.Count))
                {
                    var candidate = new BreakCandidate(i, 0, InsertHyphen: true);
                    // A soft-hyphen candidate that does not fit is skipped without stopping, so
                    // later character-boundary candidates are still tried.
                    if (Fits(candidate))
                    {
                        bestSplit = candidate;
                    }
                }
                continue;
            }

            var text = atom.Text;
            if (cjk && text.Length > 0)
            {
                int charOffset = 0;
                Rune? prev = prevChar;
                foreach (var c in text.EnumerateRunes())
                {
                    // A boundary is considered only when a character precedes it, either earlier
                    // in this atom or carried in from a previous atom, so a break is never offered
                    // before the cluster's first character.
                    if ((charOffset > 0 || prevChar is not null) && prev is not null)
                    {
                        var previousRune = prev.Value;
                        if (LineBreakClasses.IsCjk(previousRune) || LineBreakClasses.IsCjk(c))
                        {
                            if (!LineBreakClasses.ForbiddenAtLineEnd(previousRune) &&
                                !LineBreakClasses.ForbiddenAtLineStart(c))
                            {
                                var candidate = new BreakCandidate(i, charOffset, InsertHyphen: false);
                                if (Fits(candidate))
                                {
                                    bestSplit = candidate;
                                }
                                else
                                {
                                    // Stops the whole scan, not just this atom, relying on
                                    // prefixes growing monotonically in width; later soft-hyphen
                                    // candidates are not examined either.
                                    stop = true;
                                    break;
                                }
                            }
                        }
                    }

                    charOffset += c.Utf16SequenceLength;
                    prev = c;
                }
            }

            if (text.Length > 0)
            {
                // The last character of each atom carries into the next atom, so a boundary
                // between atoms is checked against it.
                prevChar = LastRuneOf(text);
            }
        }

        if (bestSplit is not { } split)
        {
            prefix = [];
            remainder = [];
            return false;
        }

        prefix = BuildPrefix(cluster, split);
        var splitAtom = cluster[split.AtomIndex];
        if (split.CharOffset > 0)
        {
            // A mid-atom split re-creates the tail as a WORD atom with the original atom's level.
            var tail = splitAtom.Text[split.CharOffset..];
            remainder = [new Atom(splitAtom.Run, tail, AtomKind.WORD, splitAtom.Level), .. cluster.GetRange(split.AtomIndex + 1, cluster.Count - split.AtomIndex - 1)];
        }
        else if (split.InsertHyphen)
        {
            // The soft-break atom is consumed by the break; the visible "-"
            // is already part of the prefix.
            remainder = cluster.GetRange(split.AtomIndex + 1, cluster.Count - split.AtomIndex - 1);
        }
        else
        {
            // A character-boundary split at offset zero keeps the atom whole in the remainder,
            // since nothing of it goes into the prefix.
            remainder = cluster.GetRange(split.AtomIndex, cluster.Count - split.AtomIndex);
        }
        return true;

        static List<Atom> BuildPrefix(List<Atom> cluster, BreakCandidate candidate)
        {
            var result = new List<Atom>(cluster.GetRange(0, candidate.AtomIndex));
            var splitAtom = cluster[candidate.AtomIndex];
            if (candidate.CharOffset > 0)
            {
                result.Add(new Atom(splitAtom.Run, splitAtom.Text[..candidate.CharOffset], AtomKind.WORD, splitAtom.Level));
            }
            if (candidate.InsertHyphen)
            {
                // The visible hyphen takes the run and level of the word it ends.
                result.Add((candidate.CharOffset > 0 ? splitAtom : LastWordBefore(cluster, candidate.AtomIndex)) with { Text = "-", Kind = AtomKind.WORD });
            }
            return result;
        }

        static bool ClusterMayContainCjk(List<Atom> cluster)
        {
            foreach (var atom in cluster)
            {
                var text = atom.Text;
                for (int i = 0; i < text.Length; ++i)
                {
                    // A cheap over-estimate: any UTF-16 unit at or above U+2E80, surrogates
                    // included, turns on per-character breaking, and the exact check is left to
                    // LineBreakClasses.IsCjk.
                    if (text[i] >= '\u2E80')
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        static Rune LastRuneOf(string text)
        {
            var last = default(Rune);
            foreach (var rune in text.EnumerateRunes())
            {
                last = rune;
            }
            return last;
        }

        static bool HasVisibleContent(List<Atom> cluster, int start, int end)
        {
            for (int i = start; i < end; ++i)
            {
                var atom = cluster[i];
                if (atom.Kind is AtomKind.WORD && atom.Text is { Length: > 0 })
                {
                    return true;
                }
            }
            return false;
        }

        static Atom LastWordBefore(List<Atom> cluster, int index)
        {
            for (int i = index - 1; i >= 0; --i)
            {
                var atom = cluster[i];
                if (atom.Kind is AtomKind.WORD && atom.Text is { Length: > 0 })
                {
                    return cluster[i];
                }
            }

            throw new InvalidOperationException("A split candidate always has a preceding word.");
        }
    }

    private static void Tokenize(InlineRun run, List<Atom> atoms, ReadOnlySpan<sbyte> levels, int runOffset)
    {
        var text = run.Text;
        int i = 0;
        while (i < text.Length)
        {
            char ch = text[i];

            if (ch is '\n' or '\r')
            {
                // \r\n is a single hard break; both characters carry the same
                // level, so the atom takes the level of the first.
                atoms.Add(new Atom(run, "\n", AtomKind.LINE_BREAK, levels[runOffset + i]));
                // Consumes \r\n as one step so the pair yields one LINE_BREAK atom rather than
                // two, which would otherwise emit an extra empty line.
                i += ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n' ? 2 : 1;
                continue;
            }

            if (ch == '\u200B')
            {
                // Zero-width space becomes an empty SPACES atom, which gives a break opportunity
                // that adds no width and is trimmed at the line end.
                atoms.Add(new Atom(run, string.Empty, AtomKind.SPACES, levels[runOffset + i]));
                while (i < text.Length && text[i] == '\u200B')
                {
                    ++i;
                }
                continue;
            }

            bool breakable = LineBreakClasses.IsBreakableWhitespace(ch);
            int start = i;
            // Scanning stops at breaks and zero-width spaces as well as at a change of whitespace
            // class, so those characters are always tokenized on their own.
            while (i < text.Length && text[i] is not '\n' and not '\r' && text[i] != '\u200B' && LineBreakClasses.IsBreakableWhitespace(text[i]) == breakable)
            {
                ++i;
            }

            if (breakable)
            {
                AddLevelSplitAtoms(run, text[start..i], AtomKind.SPACES, atoms, levels, runOffset + start);
            }
            else
            {
                AddWordAtoms(run, text[start..i], atoms, levels, runOffset + start);
            }
        }
    }

    private static void AddWordAtoms(
        InlineRun run,
        string wordText,
        List<Atom> atoms,
        ReadOnlySpan<sbyte> levels,
        int offset)
    {
        if (!wordText.Contains('\u00AD'))
        {
            AddLevelSplitAtoms(run, wordText, AtomKind.WORD, atoms, levels, offset);
            return;
        }

        int i = 0;
        while (i < wordText.Length)
        {
            // Consecutive soft hyphens collapse into one SOFT_BREAK; the U+00AD characters
            // themselves are never emitted as text.
            if (wordText[i] == '\u00AD')
            {
                atoms.Add(new Atom(run, string.Empty, AtomKind.SOFT_BREAK, levels[offset + i]));
                while (i < wordText.Length && wordText[i] == '\u00AD')
                {
                    ++i;
                }
            }
            else
            {
                int start = i;
                while (i < wordText.Length && wordText[i] != '\u00AD')
                {
                    ++i;
                }
                AddLevelSplitAtoms(run, wordText[start..i], AtomKind.WORD, atoms, levels, offset + start);
            }
        }
    }

    /// <summary>
    /// Adds atoms splitting <paramref name="text"/> at level boundaries, so no
    /// atom straddles two levels and each can be shaped in a single direction.
    /// </summary>
    private static void AddLevelSplitAtoms(InlineRun run, string text, AtomKind kind, List<Atom> atoms, ReadOnlySpan<sbyte> levels, int offset)
    {
        if (text.Length == 0)
        {
            // An empty atom at the very end of the text has no level entry, so it defaults to 0.
            atoms.Add(new Atom(run, text, kind, offset < levels.Length ? levels[offset] : (sbyte)0));
            return;
        }

        for (int start = 0; start < text.Length;)
        {
            var level = levels[offset + start];
            int end = start + 1;
            while (end < text.Length && levels[offset + end] == level)
            {
                ++end;
            }
            atoms.Add(new Atom(run, text[start..end], kind, level));
            start = end;
        }
    }

    private sealed record Atom(InlineRun Run, string Text, AtomKind Kind, sbyte Level = 0);

    private enum AtomKind { WORD, SPACES, LINE_BREAK, SOFT_BREAK }

    /// <summary>
    /// Accumulates atoms for a single visual line and builds the final
    /// <see cref="TextLine"/> once the atoms are known to fit.
    /// </summary>
    private sealed class LineBuilder
    {
        private TextMeasurer measurer;
        private sbyte paragraphLevel;
        private readonly List<Atom> _atoms;

        public LineBuilder(TextMeasurer measurer, sbyte paragraphLevel)
        {
            this.measurer = measurer;
            this.paragraphLevel = paragraphLevel;
            _atoms = [];
        }

        public IReadOnlyList<Atom> Atoms => _atoms;

        /// <summary>Whether no content has been committed to the line yet.</summary>
        public bool IsEmpty => _atoms.Count == 0;

        public void Append(Atom atom) => _atoms.Add(atom);

        /// <summary>
        /// Builds the line, trimming trailing whitespace so justification and
        /// alignment are not skewed by a break opportunity consumed at the line
        /// end. Width is measured over the trimmed atoms.
        /// </summary>
        public TextLine Build(float availableWidth, bool isLastLine, TextStyle fallbackStyle)
        {
            static bool IsTrailingWhitespace(Atom atom) => atom.Kind == AtomKind.SPACES;

            // Only trailing SPACES atoms are trimmed; leading spaces on a line stay.
            while (_atoms.Count > 0 && IsTrailingWhitespace(_atoms[^1]))
            {
                _atoms.RemoveAt(_atoms.Count - 1);
            }

            // Consecutive atoms from the same run+level shape as one string;
            // the level-split tokenizer guarantees no atom straddles a level
            // boundary, so each same-level span within a run shapes alone.
            var segments = new List<(IElement? Source, string Text, TextStyle Style, float Width, int SpaceCount, sbyte Level)>();
            float height = 0;
            int spaceCount = 0;
            int i = 0;
            while (i < _atoms.Count)
            {
                var run = _atoms[i].Run;
                sbyte level = _atoms[i].Level;
                string text = string.Empty;
                while (i < _atoms.Count && ReferenceEquals(_atoms[i].Run, run) && _atoms[i].Level == level)
                {
                    text += _atoms[i].Text;
                    ++i;
                }

                // Groups of only empty atoms, such as zero-width spaces, produce no fragment and
                // no height.
                if (text.Length == 0)
                {
                    continue;
                }

                float width = measurer.Measure(text.AsSpan(), run.Style, (level & 1) != 0);
                int segSpaces = text.Count(LineBreakClasses.IsBreakableWhitespace);
                spaceCount += segSpaces;
                segments.Add((run.Source, text, run.Style, width, segSpaces, level));
                height = Math.Max(height, DocumentLayoutEngine.ComputeLineHeight(run.Style));
            }

            // Segments are reordered after measuring, so the widths stay those of logical text
            // while x positions follow visual order.
            BidiResolver.ReorderVisually(segments, s => s.Level);

            var fragments = new List<LineFragment>();
            float x = 0;
            foreach (var (source, text, style, width, segSpaces, level) in segments)
            {
                fragments.Add(new LineFragment(source, text, style, x, width, segSpaces, level));
                x += width;
            }

            if (fragments.Count == 0)
            {
                height = DocumentLayoutEngine.ComputeLineHeight(fallbackStyle);
            }

            // A line wider than the limit (an unbreakable cluster) is marked
            // overflowing.
            bool overflowing = x > availableWidth + EPSILON;
            return new TextLine(fragments, x, height, spaceCount, isLastLine, overflowing, paragraphLevel);
        }
    }
}
