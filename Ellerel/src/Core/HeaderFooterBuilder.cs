/*
 * Collects the content of one header or footer band as an ordered list of elements. Inline calls
 * (Text, Span, Link, SpanLink, PageNumber, TotalPages, RenderDate, PageXofY) add runs to one
 * pending paragraph builder. Block calls (Paragraph, Row, Table, List, Image, Line and extension
 * elements) first flush that pending paragraph so it lands ahead of the block, then append their
 * own element and register its call site with SourceCapture. Build flushes once more and wraps the
 * elements in a PageBand, so the band keeps the call order, and consecutive inline calls merge
 * into a single paragraph.
 */
using System.Runtime.CompilerServices;

namespace Ellerel.Core;

/// <summary>
/// Configures the body of a per-page header or footer band. Mirrors the body builder's
/// text/table/list/image/line methods; no explicit Build call is required since
/// <see cref="Ellerel.DocumentBuilder"/> resolves the deferred delegates at build time.
/// </summary>
public sealed class HeaderFooterBuilder
{
    /// <summary>
    /// Band content in call order; FlushRuns and every block call append here, and Build copies it
    /// into an array.
    /// </summary>
    private readonly List<IElement> _elements = new();

    // Lazy: created only when a body call (Text/Span/PageNumber) actually needs it.
    private ParagraphBuilder? _runs;
    /// <summary>
    /// Reading Runs creates the builder on demand; FlushRuns sets it back to null, so the next
    /// inline call starts a new paragraph.
    /// </summary>
    private ParagraphBuilder Runs => _runs ??= new ParagraphBuilder();

    /// <summary>
    /// When no inline call happened since the last flush, nothing is added, so back-to-back block
    /// calls produce no empty paragraphs.
    /// </summary>
    private void FlushRuns()
    {
        if (_runs != null)
        {
            _elements.Add(_runs.Build());
            // Clearing the field keeps an already built paragraph from being added a second time
            // by a later flush.
            _runs = null;
        }
    }

    /// <summary>
    /// The caller's file and line go to the paragraph builder with the run; no element exists yet,
    /// so nothing is registered with SourceCapture here. For example, Text("Page ").PageNumber()
    /// followed by Table(...) yields two elements: one paragraph holding both runs, then the table.
    /// </summary>
    public HeaderFooterBuilder Text(string content, TextStyle? style = null, [CallerFilePath] string? sourceFile = default, [CallerLineNumber] int sourceLine = default)
    {
        Runs.Text(content, style, sourceFile, sourceLine);
        return this;
    }

    public HeaderFooterBuilder Span(string content, TextStyle? style = null, [CallerFilePath] string? sourceFile = default, [CallerLineNumber] int sourceLine = default)
    {
        Runs.Span(content, style, sourceFile, sourceLine);
        return this;
    }

    public HeaderFooterBuilder Link(string text, string url, TextStyle? style = null, [CallerFilePath] string? sourceFile = default, [CallerLineNumber] int sourceLine = default)
    {
        Runs.Link(text, url, style, sourceFile, sourceLine);
        return this;
    }

    public HeaderFooterBuilder SpanLink(string text, string url, TextStyle? style = null, [CallerFilePath] string? sourceFile = default, [CallerLineNumber] int sourceLine = default)
    {
        Runs.SpanLink(text, url, style, sourceFile, sourceLine);
        return this;
    }

    public HeaderFooterBuilder PageNumber(TextStyle? style = null, [CallerFilePath] string? sourceFile = default, [CallerLineNumber] int sourceLine = default)
    {
        Runs.PageNumber(style, sourceFile, sourceLine);
        return this;
    }

    public HeaderFooterBuilder TotalPages(TextStyle? style = null, [CallerFilePath] string? sourceFile = default, [CallerLineNumber] int sourceLine = default)
    {
        Runs.TotalPages(style, sourceFile, sourceLine);
        return this;
    }

    public HeaderFooterBuilder RenderDate(string? format = null, TextStyle? style = null, [CallerFilePath] string? sourceFile = default, [CallerLineNumber] int sourceLine = default)
    {
        Runs.RenderDate(format, style, sourceFile, sourceLine);
        return this;
    }

    public HeaderFooterBuilder PageXofY(TextStyle? style = null, [CallerFilePath] string? sourceFile = default, [CallerLineNumber] int sourceLine = default)
    {
        Runs.PageXofY(style, sourceFile, sourceLine);
        return this;
    }

    public HeaderFooterBuilder Paragraph(Action<ParagraphBuilder> configure, [CallerFilePath] string? sourceFile = default, [CallerLineNumber] int sourceLine = default)
    {
        ArgumentNullException.ThrowIfNull(configure);

        // Flushing first places any pending inline runs before this paragraph; configure then
        // works on a separate builder, never on the pending runs.
        FlushRuns();
        var builder = new ParagraphBuilder();
        configure(builder);
        var para = builder.Build();
        _elements.Add(para);
        
        SourceCapture.Register(para, sourceFile, sourceLine);
        return this;
    }

    public HeaderFooterBuilder Row(Action<DocRowBuilder> configure, [CallerFilePath] string? sourceFile = default, [CallerLineNumber] int sourceLine = default)
    {
        ArgumentNullException.ThrowIfNull(configure);

        // Same flush-then-append order as Paragraph; Table and List below follow it too.
        FlushRuns();
        var builder = new DocRowBuilder();
        configure(builder);
        var row = builder.Build();
        _elements.Add(row);
        
        SourceCapture.Register(row, sourceFile, sourceLine);
        return this;
    }

    public HeaderFooterBuilder Table(Action<TableBuilder> configure, [CallerFilePath] string? sourceFile = default, [CallerLineNumber] int sourceLine = default)
    {
        ArgumentNullException.ThrowIfNull(configure);

        FlushRuns();
        var builder = new TableBuilder();
        configure(builder);
        var table = builder.Build();
        _elements.Add(table);
        
        SourceCapture.Register(table, sourceFile, sourceLine);
        return this;
    }

    public HeaderFooterBuilder List(Action<ListBuilder> configure, [CallerFilePath] string? sourceFile = default, [CallerLineNumber] int sourceLine = default)
    {
        ArgumentNullException.ThrowIfNull(configure);

        FlushRuns();
        var builder = new ListBuilder();
        configure(builder);
        var list = builder.Build();
        _elements.Add(list);
        
        SourceCapture.Register(list, sourceFile, sourceLine);
        return this;
    }

    /// <summary>
    /// Image element in a header/footer band; default <c>ORIGINAL</c> keeps a logo at natural size.
    /// Args delegate to <see cref="ImageArguments.Validate"/>.
    /// </summary>
    public HeaderFooterBuilder Image(byte[] data, ImageFit fit = ImageFit.ORIGINAL, float? width = null, float? height = null, TextAlignment? alignment = null, [CallerFilePath] string? sourceFile = null, [CallerLineNumber] int sourceLine = 0)
    {
        // Arguments are checked before the flush, so a call that throws leaves the pending inline
        // runs unflushed.
        ImageArguments.Validate(data, width, height, alignment);
        FlushRuns();
        // The stored bytes are what ImageParser.NormalizeToEmbeddable returns, not necessarily the
        // caller's array.
        var image = new Image(ImageParser.NormalizeToEmbeddable(data), fit, width, height, alignment);
        _elements.Add(image);
        SourceCapture.Register(image, sourceFile, sourceLine);
        return this;
    }

    /// <summary>
    /// Takes an element that is already built and follows the same flush-then-append order as the
    /// public block methods.
    /// </summary>
    internal HeaderFooterBuilder AddExtensionElement(IElement element, string sourceFile, int sourceLine)
    {
        FlushRuns();
        _elements.Add(element);
        SourceCapture.Register(element, sourceFile, sourceLine);
        return this;
    }

    public HeaderFooterBuilder Line(float thickness = 1f, Color? color = null, float? width = null, TextAlignment? alignment = null, LineStyle style = LineStyle.SOLID, [CallerFilePath] string? sourceFile = default, [CallerLineNumber] int sourceLine = default)
    {
        // Mirrors DocumentBuilder.Line's validation for behavior consistency.
        if (width.HasValue && width.Value <= 0f)
        {
            // A null width passes this check; only an explicit zero or negative width is rejected.
            // Thickness and color are not checked here.
            throw new ArgumentOutOfRangeException(nameof(width), width, "Line width must be positive.");
        }

        if (alignment == TextAlignment.JUSTIFY)
        {
            throw new ArgumentException("A line cannot be justified; use LEFT, CENTER, or RIGHT.", nameof(alignment));
        }

        // Both checks run before this flush, so a rejected line leaves the pending runs in place.
        FlushRuns();
        var line = new HorizontalLine(thickness, color, width, alignment, style);
        _elements.Add(line);
        
        SourceCapture.Register(line, sourceFile, sourceLine);
        return this;
    }

    internal PageBand Build()
    {
        // The final flush adds inline content written after the last block call; with no calls at
        // all the band holds zero elements.
        FlushRuns();
        return new PageBand(_elements.ToArray());
    }
}
