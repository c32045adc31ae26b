using System.Text;
using System.Runtime.CompilerServices;

namespace Ellerel.Core;

/// <summary>
/// The unit of Ellerel output: an ordered collection of layout elements plus page setup.
/// </summary>
public sealed record Document(
    IReadOnlyList<IElement> Elements,
    DocumentMetadata? Metadata = null,
    PageSize? PageSize = null,
    Thickness Margin = default,
    PageBand? PageHeader = null,
    PageBand? PageFooter = null,
    TextStyle? DefaultTextStyle = null,
    PageBand? FirstPageHeader = null,
    PageBand? FirstPageFooter = null,
    ParagraphStyle? DefaultParagraphStyle = null,
    float? MinRowHeight = null)
{
    /// <summary>Custom fonts registered by name.</summary>
    public IReadOnlyDictionary<string, CustomFontVariants> CustomFonts { get; init; } = new Dictionary<string, CustomFontVariants>();

    /// <summary>Optional watermark painted on every page.</summary>
    public Watermark? Watermark { get; init; }

    /// <summary>Optional background painted behind every page's content.</summary>
    public PageBackground? PageBackground { get; init; }

    /// <summary>Explicit sections of the document; empty when none were defined.</summary>
    public IReadOnlyList<Section> Sections { get; init; } = Array.Empty<Section>();

    /// <summary>Optional paper orientation of the document.</summary>
    public PageOrientation? Orientation { get; init; }

    /// <summary>Language used for automatic hyphenation; null disables it.</summary>
    public string? HyphenationLanguage { get; init; }

    /// <summary>
    /// Builds a document with a fluent <see cref="DocumentBuilder"/>, optionally capturing
    /// source locations.
    /// </summary>
    /// <param name="configure">Builder setup.</param>
    /// <param name="captureSource">
    /// Run the setup inside a <see cref="SourceCapture.EnableScope"/> so source locations are captured.
    /// </param>
    /// <returns>The constructed document.</returns>
    public static Document Create(Action<DocumentBuilder> configure, bool captureSource = true)
    {
        // Null is rejected before a builder is allocated, so a missing setup delegate fails here
        // rather than inside Build.
        ArgumentNullException.ThrowIfNull(configure);
        var builder = new DocumentBuilder();
        if (captureSource)
        {
            // The scope is disposed even when the setup throws, so source capture never stays
            // switched on after a failed build.
            using (SourceCapture.EnableScope())
            {
                configure(builder);
            }
        }
        else
        {
            // Without the scope, builder calls run the same way; only source locations go
            // uncaptured.
            configure(builder);
        }

        // Build runs after the scope has closed, so work done inside Build is not covered by
        // source capture.
        return builder.Build();
    }

    /// <summary>
    /// Formats the document and its members.
    /// </summary>
    /// <returns>A diagnostic description of the document.</returns>
    public override string ToString()
    {
        // Replaces the record-generated ToString; the output keeps the "Document { ... }" shape.
        var builder = new StringBuilder();
        builder.Append("Document");
        builder.Append(" { ");
        // PrintMembers always returns true, so a space always precedes the closing brace.
        if (PrintMembers(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Writes the member information.
    /// </summary>
    /// <param name="builder">Target builder for the member text.</param>
    /// <returns>Whether members were appended.</returns>
    private bool PrintMembers(StringBuilder builder)
    {
        // Nested elements and bands can format recursively, so a deep tree throws
        // InsufficientExecutionStackException instead of overflowing the stack.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

        // Collections and dictionaries are appended through their own ToString, which prints the
        // type name rather than the items.
        builder.Append("Elements = ");
        builder.Append(Elements);
        builder.Append(", Metadata = ");
        builder.Append(Metadata);
        builder.Append(", PageSize = ");
        builder.Append(this.PageSize);
        builder.Append(", Margin = ");
        // Margin is a non-nullable value; the explicit ToString call picks the string overload of
        // Append.
        builder.Append(Margin.ToString());
        builder.Append(", PageHeader = ");
        builder.Append(PageHeader);
        builder.Append(", PageFooter = ");
        builder.Append(PageFooter);
        builder.Append(", DefaultTextStyle = ");
        builder.Append(DefaultTextStyle);
        builder.Append(", FirstPageHeader = ");
        builder.Append(FirstPageHeader);
        builder.Append(", FirstPageFooter = ");
        builder.Append(FirstPageFooter);
        builder.Append(", DefaultParagraphStyle = ");
        builder.Append(DefaultParagraphStyle);
        builder.Append(", MinRowHeight = ");
        // A null MinRowHeight becomes an empty string, so the field prints as blank.
        builder.Append(MinRowHeight.ToString());
        builder.Append(", CustomFonts = ");
        builder.Append(CustomFonts);
        builder.Append(", Watermark = ");
        builder.Append(this.Watermark);
        builder.Append(", PageBackground = ");
        builder.Append(this.PageBackground);
        builder.Append(", Sections = ");
        builder.Append(Sections);
        builder.Append(", Orientation = ");
        // A null Orientation prints as an empty value in the same way.
        builder.Append(Orientation.ToString());
        builder.Append(", HyphenationLanguage = ");
        builder.Append(HyphenationLanguage);
        return true;
    }
}
