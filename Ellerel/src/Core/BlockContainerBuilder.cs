using System.Runtime.CompilerServices;
using Ellerel.Layout;

namespace Ellerel.Core;

/// <summary>
/// The shared base of the page-level builders. They all collect <see cref="IElement"/>s in order.
/// </summary>
public abstract class BlockContainerBuilder<TSelf> where TSelf : BlockContainerBuilder<TSelf>
{
    /// <summary>The deepest heading level accepted, counting from 1.</summary>
    public const int MAX_HEADING_LEVEL = 6;

    /// <summary>
    /// Elements stay in call order, and Heading(), KeepTogether() and KeepWithNext() always act on
    /// the last entry, so adding anything in between changes which element they modify.
    /// </summary>
    private protected readonly List<IElement> _elements = new();

    private protected BlockContainerBuilder() { }

    /// <summary>Keeps the most recently added element whole on one page.</summary>
    public TSelf KeepTogether() => ApplyKeep(k => k with { Together = true });

    /// <summary>Keeps the most recently added element on the same page as the one that follows it (a heading
    /// with its first block).</summary>
    public TSelf KeepWithNext() => ApplyKeep(k => k with { WithNext = true });

    /// <summary>Marks the most recently added element as a heading in the document outline.</summary>
    /// <param name="level">Depth, <c>1</c> through <see cref="MAX_HEADING_LEVEL"/>.</param>
    /// <param name="title">The heading text. When null, a paragraph's own text is used; every other element
    /// needs an explicit title.</param>
    public TSelf Heading(int level, string? title = null)
    {
        if (level is < 1 or > MAX_HEADING_LEVEL)
        {
            throw new ArgumentOutOfRangeException(nameof(level), level,
                $"Heading level must be between 1 and {MAX_HEADING_LEVEL}.");
        }

        if (_elements.Count == 0)
        {
            throw new InvalidOperationException(
                $"{nameof(Heading)}() must follow a content element - call it after "
                + "Paragraph, Table, Row, List, Image, or Line.");
        }

        // Elements are records, so the heading is applied by building a copy and putting it in the
        // same slot rather than by mutating the original.
        var last = _elements[^1];
        var outline = new OutlineHeading(level, ResolveHeadingTitle(last, title));
        // A table of contents or page break falls to the default arm, so a heading cannot be
        // attached to either; any new element kind needs its own arm here and in ApplyKeep.
        IElement updated = last switch
        {
            Paragraph p     => p with { Heading = outline },
            Table t         => t with { Heading = outline },
            DocRow r        => r with { Heading = outline },
            DocList l       => l with { Heading = outline },
            Image i         => i with { Heading = outline },
            VectorGraphic g => g with { Heading = outline },
            HorizontalLine h => h with { Heading = outline },
            _ => throw new InvalidOperationException($"{nameof(Heading)}() cannot apply to {DescribeUnmodifiable(last)}.")
        };
        // The copy is a new object, so its call-site location has to be moved over before the slot
        // is overwritten, or diagnostics lose where the element was added.
        SourceCapture.Transfer(last, updated);
        _elements[^1] = updated;
        return Self;
    }

    /// <summary>
    /// Inserts a generated table of contents - the outline as a list of links - where the builder stands.
    /// </summary>
    /// <param name="maxLevel">Deepest heading level to list, <c>1</c> through <c>6</c>. Default <c>3</c>.</param>
    /// <param name="leader">Fill between an entry and its page number. Default <see cref="TocLeader.DOTS"/>.</param>
    /// <param name="indentPerLevel">Points each level steps its title right. Default <c>14</c>.</param>
    public TSelf TableOfContents(
        int maxLevel = 3,
        TocLeader leader = TocLeader.DOTS,
        float indentPerLevel = 14f,
        [CallerFilePath] string? sourceFile = null,
        [CallerLineNumber] int sourceLine = 0)
    {
        if (maxLevel is < 1 or > MAX_HEADING_LEVEL)
        {
            throw new ArgumentOutOfRangeException(nameof(maxLevel), maxLevel,
                $"Table-of-contents depth must be between 1 and {MAX_HEADING_LEVEL}.");
        }

        if (indentPerLevel < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(indentPerLevel), indentPerLevel,
                "Indent per level cannot be negative.");
        }

        // Only a placeholder is stored here; it takes no part in the outline itself and cannot
        // take a heading or keep options.
        var toc = new TableOfContents(maxLevel, leader, indentPerLevel);
        _elements.Add(toc);
        SourceCapture.Register(toc, sourceFile, sourceLine);
        return Self;
    }

    /// <summary>Ends the current page; what follows starts a new one at the top.</summary>
    /// <remarks>Carries the same compile-time source location as the content elements, so diagnostics attribute it to
    /// the caller.</remarks>
    public TSelf PageBreak([CallerFilePath] string? sourceFile = null, [CallerLineNumber] int sourceLine = 0)
    {
        var brk = new PageBreak();
        _elements.Add(brk);
        SourceCapture.Register(brk, sourceFile, sourceLine);
        return Self;
    }

    /// <summary>Draws a horizontal rule as an element of this container, at its position on the page flow.</summary>
    /// <param name="thickness">Line weight in points.</param>
    /// <param name="color">Line colour; null inherits the page text colour.</param>
    /// <param name="width">Fixed width in points; null spans the content area.</param>
    /// <param name="alignment">Where a narrower line sits. A line is never justified.</param>
    /// <param name="style">Solid, dashed, or dotted.</param>
    public TSelf Line(
        float thickness = 1f,
        Color? color = null,
        float? width = null,
        TextAlignment? alignment = null,
        LineStyle style = LineStyle.SOLID,
        [CallerFilePath] string? sourceFile = null,
        [CallerLineNumber] int sourceLine = 0)
    {
        // The pattern is false for null, so a null width passes and means the line spans the
        // content area; only zero or a negative width is rejected.
        if (width is <= 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(width), width, "Line width must be positive.");
        }

        if (alignment == TextAlignment.JUSTIFY)
        {
            throw new ArgumentException("A line cannot be justified; use LEFT, CENTER, or RIGHT.", nameof(alignment));
        }

        var rule = new HorizontalLine(thickness, color, width, alignment, style);
        _elements.Add(rule);
        SourceCapture.Register(rule, sourceFile, sourceLine);
        return Self;
    }

    /// <summary>
    /// Appends a row: a full-width container whose columns each carry their own vertical flow.
    /// </summary>
    /// <remarks>Carries the same compile-time source location as the other container builders, so diagnostics
    /// attribute it to the caller.</remarks>
    public TSelf Row(
        Action<DocRowBuilder> configure,
        [CallerFilePath] string? sourceFile = null,
        [CallerLineNumber] int sourceLine = 0)
    {
        ArgumentNullException.ThrowIfNull(configure);
        var builder = new DocRowBuilder();
        configure(builder);
        var row = builder.Build();
        _elements.Add(row);
        SourceCapture.Register(row, sourceFile, sourceLine);
        return Self;
    }

    /// <summary>Appends a bullet or numbered list.</summary>
    /// <remarks>Carries the same compile-time source location as the other container builders, so diagnostics
    /// attribute it to the caller.</remarks>
    public TSelf List(
        Action<ListBuilder> configure,
        [CallerFilePath] string? sourceFile = null,
        [CallerLineNumber] int sourceLine = 0)
    {
        ArgumentNullException.ThrowIfNull(configure);
        var builder = new ListBuilder();
        configure(builder);
        var list = builder.Build();
        _elements.Add(list);
        SourceCapture.Register(list, sourceFile, sourceLine);
        return Self;
    }

    /// <summary>Appends an image, normalised to an embeddable form.</summary>
    /// <remarks>Carries the same compile-time source location as the other container builders, so diagnostics
    /// attribute it to the caller.</remarks>
    public TSelf Image(
        byte[] data,
        ImageFit fit = ImageFit.WIDTH,
        float? width = null,
        float? height = null,
        TextAlignment? alignment = null,
        [CallerFilePath] string? sourceFile = null,
        [CallerLineNumber] int sourceLine = 0)
    {
        ImageArguments.Validate(data, width, height, alignment);
        // The bytes are normalised after validation, so Validate sees the caller's original data
        // rather than the embeddable copy.
        var image = new Image(ImageParser.NormalizeToEmbeddable(data), fit, width, height, alignment);
        _elements.Add(image);
        SourceCapture.Register(image, sourceFile, sourceLine);
        return Self;
    }

    /// <summary>Builds a table from rows and cells configured by <paramref name="configure"/>.</summary>
    /// <remarks>Carries the same compile-time source location as the other container builders, so diagnostics
    /// attribute it to the caller.</remarks>
    public TSelf Table(
        Action<TableBuilder> configure,
        [CallerFilePath] string? sourceFile = null,
        [CallerLineNumber] int sourceLine = 0)
    {
        if (configure is null) throw new ArgumentNullException(nameof(configure));
        var builder = new TableBuilder();
        configure(builder);
        var table = builder.Build();
        _elements.Add(table);
        SourceCapture.Register(table, sourceFile, sourceLine);
        return Self;
    }

    /// <summary>Builds a paragraph from the inline runs configured by <paramref name="configure"/>.</summary>
    /// <param name="configure">Adds the paragraph's content.</param>
    /// <param name="style">
    /// Optional <see cref="ParagraphStyle"/> to start from, applied before <paramref name="configure"/> runs.
    /// </param>
    public TSelf Paragraph(Action<ParagraphBuilder> configure, ParagraphStyle? style = null,
        [CallerFilePath] string? sourceFile = null, [CallerLineNumber] int sourceLine = 0)
    {
        if (configure is null) throw new ArgumentNullException(nameof(configure));
        var builder = new ParagraphBuilder();
        // The style goes in first so that anything set inside configure overrides it.
        if (style is not null) builder.Style(style);
        configure(builder);
        var paragraph = builder.Build();
        _elements.Add(paragraph);
        SourceCapture.Register(paragraph, sourceFile, sourceLine);
        return Self;
    }

    /// <summary>
    /// Builds a header or footer band on its own builder, then stamps it with the call site of the band method
    /// that took it.
    /// </summary>
    private protected static PageBand BuildBand(Action<HeaderFooterBuilder> configure, string? sourceFile, int sourceLine)
    {
        if (configure is null) throw new ArgumentNullException(nameof(configure));
        var band = new HeaderFooterBuilder();
        configure(band);
        var built = band.Build();
        SourceCapture.Register(built, sourceFile, sourceLine);
        return built;
    }

    /// <summary>Appends an element supplied by an extension, registering its source location.</summary>
    internal TSelf AddExtensionElement(IElement element, string? sourceFile, int sourceLine)
    {
        _elements.Add(element);
        SourceCapture.Register(element, sourceFile, sourceLine);
        return Self;
    }

    /// <summary>
    /// The cast through object is needed because C# cannot convert this to a type parameter
    /// directly; it holds as long as each subclass passes itself as TSelf.
    /// </summary>
    private TSelf Self => (TSelf)(object)this;

    /// <summary>Names an element that neither keep options nor a heading can be applied to.</summary>
    private static string DescribeUnmodifiable(IElement element) =>
        element is TableOfContents _ ? "a table of contents" : "a page break";

    /// <summary>
    /// Normalises an explicit heading title, or takes a paragraph's own text when none is given.
    /// </summary>
    private static string ResolveHeadingTitle(IElement last, string? title)
    {
        // An explicit title is used for any element kind, but it must still contain something
        // after normalising, so a title of only whitespace is rejected.
        if (title is not null)
        {
            string normalized = HeadingTitle.Normalize(title);
            if (normalized.Length == 0)
            {
                throw new ArgumentException("A heading title cannot be empty.", nameof(title));
            }

            return normalized;
        }

        if (last is not Paragraph paragraph)
        {
            // A page break or table of contents takes no heading at all, which Heading() reports.
            if (last is Ellerel.Core.PageBreak or Ellerel.Core.TableOfContents)
                return string.Empty;
            // Only a paragraph can supply its own title; for every other kind a null title is an
            // error.
            throw new ArgumentNullException(nameof(title),
                "Heading() on a table, row, list, image, or line needs an explicit title: .Heading(2, \"Figures\").");
        }

        // The paragraph's runs are flattened to plain text and normalised the same way as an
        // explicit title, so both routes give equal titles for equal text.
        string derived = HeadingTitle.Normalize(ParagraphPlainText.Flatten(paragraph));
        if (derived.Length == 0)
        {
            throw new ArgumentNullException(nameof(title),
                "This paragraph has no text to use as a heading title - pass one explicitly.");
        }

        return derived;
    }

    /// <summary>
    /// Applies a <see cref="KeepOptions"/> mutation to the most recently added element, which must be one of the
    /// kinds that carry keep options.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when there is no preceding element to absorb the call.</exception>
    TSelf ApplyKeep(Func<KeepOptions, KeepOptions> mutate)
    {
        if (_elements.Count == 0)
        {
            throw new InvalidOperationException(
                $"{nameof(KeepTogether)}()/{nameof(KeepWithNext)}() must follow a content element - "
                + "call it after Paragraph, Table, Row, List, Image, or Line.");
        }

        var last = _elements[^1];
        // When no keep options exist yet, the mutation starts from both flags false, so
        // KeepTogether() followed by KeepWithNext() leaves both set.
        IElement updated = last switch
        {
            Paragraph p     => p with { Keep = mutate(p.Keep ?? new KeepOptions(false, false)) },
            Table t         => t with { Keep = mutate(t.Keep ?? new KeepOptions(false, false)) },
            DocRow r        => r with { Keep = mutate(r.Keep ?? new KeepOptions(false, false)) },
            DocList l       => l with { Keep = mutate(l.Keep ?? new KeepOptions(false, false)) },
            Image i         => i with { Keep = mutate(i.Keep ?? new KeepOptions(false, false)) },
            VectorGraphic g => g with { Keep = mutate(g.Keep ?? new KeepOptions(false, false)) },
            HorizontalLine h => h with { Keep = mutate(h.Keep ?? new KeepOptions(false, false)) },
            _ => throw new InvalidOperationException($"{nameof(KeepTogether)}()/{nameof(KeepWithNext)}() cannot apply to {DescribeUnmodifiable(last)}.")
        };
        // As in Heading(), the source location moves to the replacement copy before the old
        // element is dropped.
        SourceCapture.Transfer(last, updated);
        _elements[^1] = updated;
        return Self;
    }
}
