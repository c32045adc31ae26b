namespace Ellerel.Core;

/// <summary>
/// A block-level paragraph composed of inline elements.
/// </summary>
public sealed class ParagraphBuilder {
    /// <summary>
    /// Elements keep insertion order, which is the order they appear in the paragraph.
    /// </summary>
    private readonly List<IElement> _elements = [];
    /// <summary>
    /// Null means the paragraph has no local style and inherits everything.
    /// </summary>
    private ParagraphStyle? _style;

    /// <summary>Text in the document's default font.</summary>
    /// <param name="content">Text to add.</param>
    /// <param name="style">Optional run style.</param>
    /// <param name="sourceFile">Caller source file, supplied by the compiler.</param>
    /// <param name="sourceLine">Caller line number, supplied by the compiler.</param>
    /// <returns>This paragraph builder.</returns>
    public ParagraphBuilder Text(string content, TextStyle? style = null,
        [System.Runtime.CompilerServices.CallerFilePath] string? sourceFile = null,
        [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0) {
        // Null content throws; an empty string is accepted and added as a run.
        ArgumentNullException.ThrowIfNull(content);
        // Text is added as a non-inline run, unlike Span, which stays in the same flowing text
        // context.
        var run = new Text(content, style, Inline: false);
        _elements.Add(run);
        // The source location is registered after the run is added, keyed to that run instance.
        SourceCapture.Register(run, sourceFile, sourceLine);
        return this;
    }

    /// <summary>Text rendered in the same flowing text context; use inside a paragraph.</summary>
    /// <param name="content">Text to add.</param>
    /// <param name="style">Optional run style.</param>
    /// <param name="sourceFile">Caller source file, supplied by the compiler.</param>
    /// <param name="sourceLine">Caller line number, supplied by the compiler.</param>
    /// <returns>This paragraph builder.</returns>
    public ParagraphBuilder Span(string content, TextStyle? style = null,
        [System.Runtime.CompilerServices.CallerFilePath] string? sourceFile = null,
        [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0) {
        ArgumentNullException.ThrowIfNull(content);
        var run = new Text(content, style, Inline: true);
        _elements.Add(run);
        SourceCapture.Register(run, sourceFile, sourceLine);
        return this;
    }

    /// <summary>A clickable link rendered in the document's default font.</summary>
    /// <param name="text">Visible link text.</param>
    /// <param name="url">Target URL.</param>
    /// <param name="style">Optional link style.</param>
    /// <param name="sourceFile">Caller source file, supplied by the compiler.</param>
    /// <param name="sourceLine">Caller line number, supplied by the compiler.</param>
    /// <returns>This paragraph builder.</returns>
    public ParagraphBuilder Link(string text, string url, TextStyle? style = null,
        [System.Runtime.CompilerServices.CallerFilePath] string? sourceFile = null,
        [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0) {
        ArgumentNullException.ThrowIfNull(text);
        // Both text and url must be non-null; neither is checked for emptiness or format.
        ArgumentNullException.ThrowIfNull(url);
        var link = new TextLink(text, url, style, Inline: false);
        _elements.Add(link);
        SourceCapture.Register(link, sourceFile, sourceLine);
        return this;
    }

    /// <summary>Inline clickable link; use inside a paragraph.</summary>
    /// <param name="text">Visible link text.</param>
    /// <param name="url">Target URL.</param>
    /// <param name="style">Optional link style.</param>
    /// <param name="sourceFile">Caller source file, supplied by the compiler.</param>
    /// <param name="sourceLine">Caller line number, supplied by the compiler.</param>
    /// <returns>This paragraph builder.</returns>
    public ParagraphBuilder SpanLink(string text, string url, TextStyle? style = null,
        [System.Runtime.CompilerServices.CallerFilePath] string? sourceFile = null,
        [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0) {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(url);
        var link = new TextLink(text, url, style, Inline: true);
        _elements.Add(link);
        SourceCapture.Register(link, sourceFile, sourceLine);
        return this;
    }

    /// <summary>Adds the current one-based PDF page number.</summary>
    public ParagraphBuilder PageNumber(TextStyle? style = null,
        [System.Runtime.CompilerServices.CallerFilePath] string? sourceFile = null,
        [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0) {
        // The field holds no number yet; the page number is filled in per page when rendering.
        var field = new DocumentField(FieldKind.PAGE_NUMBER, style);
        _elements.Add(field);
        SourceCapture.Register(field, sourceFile, sourceLine);
        return this;
    }

    /// <summary>Adds the total number of PDF pages.</summary>
    public ParagraphBuilder TotalPages(TextStyle? style = null,
        [System.Runtime.CompilerServices.CallerFilePath] string? sourceFile = null,
        [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0) {
        var field = new DocumentField(FieldKind.TOTAL_PAGES, style);
        _elements.Add(field);
        SourceCapture.Register(field, sourceFile, sourceLine);
        // The two page fields resolve at render time, so one call yields "Page 3 of 10" on page 3
        // of a 10-page document; all four parts share the caller's location and style.
        return this;
    }

    /// <summary>Adds the render date with an optional format string.</summary>
    public ParagraphBuilder RenderDate(string? format = null, TextStyle? style = null,
        [System.Runtime.CompilerServices.CallerFilePath] string? sourceFile = null,
        [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0) {
        // A null format is passed through unchanged and left to the renderer's default.
        var field = new DocumentField(FieldKind.RENDER_DATE, style, DateFormat: format);
        _elements.Add(field);
        SourceCapture.Register(field, sourceFile, sourceLine);
        return this;
    }

    /// <summary>Adds a Page N of M field sequence.</summary>
    public ParagraphBuilder PageXofY(TextStyle? style = null,
        [System.Runtime.CompilerServices.CallerFilePath] string? sourceFile = null,
        [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0) {
        var page = new Text("Page ", style, Inline: true);
        var current = new DocumentField(FieldKind.PAGE_NUMBER, style);
        var middle = new Text(" of ", style, Inline: true);
        var total = new DocumentField(FieldKind.TOTAL_PAGES, style);
        // The four parts are added together and in reading order; inserting anything between them
        // would split the phrase.
        _elements.AddRange([page, current, middle, total]);
        SourceCapture.Register(page, sourceFile, sourceLine);
        SourceCapture.Register(current, sourceFile, sourceLine);
        SourceCapture.Register(middle, sourceFile, sourceLine);
        SourceCapture.Register(total, sourceFile, sourceLine);
        return this;
    }

    /// <summary>Adds an inline image.</summary>
    /// <param name="data">Raw PNG or JPEG bytes.</param>
    /// <param name="fit">Scaling mode.</param>
    /// <param name="width">Explicit PDF-point width.</param>
    /// <param name="height">Explicit PDF-point height.</param>
    /// <param name="alignment">Horizontal placement.</param>
    /// <param name="sourceFile">Caller source file, supplied by the compiler.</param>
    /// <param name="sourceLine">Caller line number, supplied by the compiler.</param>
    /// <returns>This paragraph builder.</returns>
    public ParagraphBuilder Image(byte[] data, ImageFit fit = ImageFit.ORIGINAL,
        float? width = null, float? height = null, TextAlignment? alignment = null,
        [System.Runtime.CompilerServices.CallerFilePath] string? sourceFile = null,
        [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0) {
        // Arguments are checked before the bytes are normalized, so invalid sizes or alignment
        // fail without parsing the image.
        ImageArguments.Validate(data, width, height, alignment);
        // The image keeps the normalized bytes, not the caller's array.
        var image = new Image(ImageParser.NormalizeToEmbeddable(data), fit, width, height, alignment);
        _elements.Add(image);
        SourceCapture.Register(image, sourceFile, sourceLine);
        return this;
    }

    /// <summary>
    /// Extension elements skip argument checks; callers must supply a complete element.
    /// </summary>
    internal ParagraphBuilder AddExtensionElement(IElement element, string? sourceFile, int sourceLine) {
        _elements.Add(element);
        SourceCapture.Register(element, sourceFile, sourceLine);
        return this;
    }

    /// <summary>Adds a footnote with plain text.</summary>
    /// <param name="text">Simple note text; use the paragraph-building overload for styled notes.</param>
    /// <param name="markerStyle">Style for the reference marker.</param>
    /// <param name="sourceFile">Caller source file, supplied by the compiler.</param>
    /// <param name="sourceLine">Caller line number, supplied by the compiler.</param>
    /// <returns>This paragraph builder.</returns>
    public ParagraphBuilder Footnote(string text, TextStyle? markerStyle = null,
        [System.Runtime.CompilerServices.CallerFilePath] string? sourceFile = null,
        [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0) {
        ArgumentNullException.ThrowIfNull(text);
        // The plain-text overload wraps the note in a one-run inline paragraph with no style, so
        // it matches what the builder overload would produce from a single Span.
        return AddFootnote(new Ellerel.Core.Paragraph([new Text(text, Inline: true)]), markerStyle, sourceFile, sourceLine);
    }

    /// <summary>A note whose body is built like a paragraph, so it may hold links and styled runs.</summary>
    /// <param name="note">Configures the note's paragraph.</param>
    /// <param name="markerStyle">Style for the reference marker.</param>
    /// <param name="sourceFile">Caller source file, supplied by the compiler.</param>
    /// <param name="sourceLine">Caller line number, supplied by the compiler.</param>
    /// <returns>This paragraph builder.</returns>
    public ParagraphBuilder Footnote(Action<ParagraphBuilder> note, TextStyle? markerStyle = null,
        [System.Runtime.CompilerServices.CallerFilePath] string? sourceFile = null,
        [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0) {
        ArgumentNullException.ThrowIfNull(note);
        // The note gets its own builder, so elements and style set inside the callback stay in the
        // note and never reach this paragraph.
        var noteBuilder = new ParagraphBuilder();
        // The callback runs before the footnote is added, so a footnote nested inside the note
        // lands in the note's paragraph and precedes this marker.
        note(noteBuilder);
        return AddFootnote(noteBuilder.Build(), markerStyle, sourceFile, sourceLine);
    }

    /// <summary>
    /// All footnote overloads funnel here so the marker is placed at the current position among the
    /// elements.
    /// </summary>
    private ParagraphBuilder AddFootnote(Ellerel.Core.Paragraph content, TextStyle? markerStyle,
        string? sourceFile, int sourceLine) {
        var footnote = new Footnote(content, markerStyle);
        _elements.Add(footnote);
        SourceCapture.Register(footnote, sourceFile, sourceLine);
        return this;
    }

    /// <summary>Applies paragraph styling to the run.</summary>
    /// <param name="style">Paragraph style.</param>
    /// <returns>This paragraph builder.</returns>
    public ParagraphBuilder Style(ParagraphStyle style) {
        ArgumentNullException.ThrowIfNull(style);
        // Only one paragraph style is kept; a later call replaces the earlier one rather than
        // merging with it.
        _style = style;
        return this;
    }

    /// <summary>
    /// The element list is copied, so later calls on this builder do not change a paragraph already
    /// built, and calling Build again gives a separate paragraph.
    /// </summary>
    internal Ellerel.Core.Paragraph Build() => new([.. _elements], _style);
}
