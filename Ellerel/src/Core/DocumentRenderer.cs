using Ellerel.Layout;
using Ellerel.Renderers.Docx;
using Ellerel.Renderers.Html;
using Ellerel.Renderers.Pdf;
using Ellerel.Renderers.Xlsx;

namespace Ellerel.Core;

/// <summary>
/// Entry points that turn a Document into output bytes, either through the built-in format switch
/// or through a caller-supplied renderer.
/// </summary>
public static class DocumentRenderer
{
    public static byte[] Render(this Document document, OutputFormat format) =>
        Render(document, format, pdfOptions: null);

    /// <summary>
    /// PDF options are checked before any layout work, so a bad option set fails fast without
    /// laying out the document.
    /// </summary>
    public static byte[] Render(this Document document, OutputFormat format, PdfRenderOptions? pdfOptions)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Options given with a non-PDF format are rejected rather than ignored, so a caller never
        // silently loses encryption or attachments.
        if (pdfOptions is not null && format is not OutputFormat.PDF)
        {
            throw new ArgumentException(
                $"PdfRenderOptions only apply to OutputFormat.PDF, not {format}.",
                nameof(pdfOptions));
        }

        if (pdfOptions is not null)
        {
            ValidatePdfOptions(pdfOptions);
        }

        // The layout width is always 800; the minimum row height falls back to 24 when the
        // document sets none.
        var engine = new DocumentLayoutEngine(DocumentLayoutEngine.DEFAULT_DOCUMENT_WIDTH, document.MinRowHeight ?? DocumentLayoutEngine.DEFAULT_ROW_HEIGHT, document.HyphenationLanguage);
        var layout = LayoutWithBodyFields(document, format, engine);

        return format switch
        {
            OutputFormat.PDF => new PdfDocumentRenderer(document.CustomFonts, document.Metadata, pdfOptions, document.Watermark, document.HyphenationLanguage).Render(layout),
            OutputFormat.DOCX => new DocxDocumentRenderer(document.Metadata, document.Watermark, document.HyphenationLanguage).Render(layout),
            OutputFormat.XLSX => new XlsxDocumentRenderer(document.Metadata).Render(layout),
            OutputFormat.HTML => new HtmlDocumentRenderer(document.Metadata, document.Watermark, document.HyphenationLanguage).Render(layout),
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, null),
        };
    }

    private const int MAX_BODY_FIELD_PASSES = 3;

    /// <summary>
    /// Lays out the document, resolving body page-number fields with a bounded plan/re-layout iteration so a
    /// field that changes the layout keeps its own label exact.
    /// <para>
    /// The pass is <b>gated</b>: it runs only when the document is PDF-bound (<paramref name="format"/> is
    /// <see cref="OutputFormat.PDF"/>), the document has a <see cref="Document.PageSize"/> or at least one section,
    /// and it carries at least one body field (<see cref="FieldResolver.ContainsBodyFields"/>). Any other case is a
    /// single <see cref="DocumentLayoutEngine.Layout"/> call.
    /// </para>
    /// <para>
    /// Pass 1 lays out with no plan. Each subsequent pass plans against the previous result and re-lays-out only if
    /// the plan changed. The pass count is bounded; when the bound is reached the last layout is returned.
    /// </para>
    /// </summary>
    private static LayoutBox LayoutWithBodyFields(Document document, OutputFormat format, DocumentLayoutEngine engine)
    {
        // Body page-number planning only applies when pages have a definite size, that is an
        // explicit page size or at least one section.
        var fullWidthMode = document.PageSize is not null || document.Sections.Count > 0;
        if (format is not OutputFormat.PDF || !fullWidthMode || !FieldResolver.ContainsBodyFields(document))
        {
            return engine.Layout(document);
        }

        // Resolve the render date once so body derived values plan against the
        // same metadata instant across every re-layout pass. Apply the inherited run default FIRST so the
        // planner sees the effective (cascaded) text style on field runs.
        var normalized = DocumentPreprocessor.ApplyDefaultTextStyle(document);
        // The render date is resolved once, so every pass plans against the same instant and a
        // date field cannot make the plan change between passes.
        var renderDate = FieldResolver.ResolveRenderDate(normalized.Metadata);
        var layout = engine.Layout(normalized, false);
        BodyFieldPlan? plan = null;
        // At most three plans are computed, so a field whose label keeps changing the layout
        // cannot loop forever; the last layout wins even if unsettled.
        for (var pass = 0; pass < MAX_BODY_FIELD_PASSES; pass++)
        {
            var nextPlan = PdfBodyFieldPlanner.Plan(layout, renderDate);
            // A plan equal to the one already applied means the layout is stable, and relaying out
            // would only repeat it.
            if (nextPlan.Matches(plan))
            {
                break;
            }

            // On the first pass plan is null, so any first plan differs from it and triggers one
            // re-layout.
            plan = nextPlan;
            layout = engine.Layout(normalized, false, plan);
        }

        return layout;
    }

    /// <summary>
    /// Validates the PDF options at the call that supplies them: encryption, embedded files (Factur-X and
    /// attachments) and their names. Only reached for a non-null <paramref name="options"/>.
    /// </summary>
    private static void ValidatePdfOptions(PdfRenderOptions options)
    {
        if (options.Encryption is { } encryption)
        {
            // PDF/A (ISO 19005) forbids encryption, so choosing an encryption without the PDF 2.0 standard is a
            // contradiction -- reject it here rather than silently emitting a plain PDF.
            if (options.Standard is not PdfStandard.PDF20)
            {
                throw new ArgumentException(
                    $"PDF encryption requires PdfStandard.PDF20, but Standard is {options.Standard} " +
                    "- the PDF/A standards forbid encryption. Set PdfRenderOptions.Standard = PdfStandard.PDF20 to encrypt.",
                    nameof(options));
            }

            // Both passwords empty or null is rejected; one non-empty password is enough.
            if (string.IsNullOrEmpty(encryption.UserPassword) && string.IsNullOrEmpty(encryption.OwnerPassword))
            {
                throw new ArgumentException(
                    "PdfEncryption requires at least one non-empty password (UserPassword or OwnerPassword).",
                    nameof(options));
            }
        }

        // Attachments require PDF/A-3 or PDF 2.0.
        var hasAnyEmbedded = options.Attachments.Count > 0;
        if (hasAnyEmbedded)
        {
            // Only PDF/A-3 and PDF 2.0 permit embedded files; every other standard, including any
            // added later, falls to false.
            var standardAllowsEmbedded = options.Standard switch
            {
                PdfStandard.PDF_A3 => true,
                PdfStandard.PDF20 => true,
                _ => false,
            };
            if (!standardAllowsEmbedded)
            {
                throw new ArgumentException(
                    $"PDF attachments require PdfStandard.PDF_A3 or PdfStandard.PDF20, but Standard is {options.Standard}. " +
                    "Set PdfRenderOptions.Standard = PdfStandard.PDF_A3 to embed files.",
                    nameof(options));
            }
        }

        if (options.FacturX is not null && options.Standard is not PdfStandard.PDF_A3)
        {
            throw new ArgumentException(
                $"Factur-X requires PdfStandard.PDF_A3, but Standard is {options.Standard}. " +
                "Set PdfRenderOptions.Standard = PdfStandard.PDF_A3 to embed an e-invoice.",
                nameof(options));
        }

        // This runs after the standard check, so a Factur-X payload reaches it only under PDF/A-3.
        if (options.FacturX is { XmlContent: null or { Length: 0 } })
        {
            throw new ArgumentException(
                "FacturXOptions.XmlContent must not be null or empty.",
                nameof(options));
        }

        // Attachment file names must be printable ASCII and unique, including against the Factur-X file name.
        var seenNames = new HashSet<string>(StringComparer.Ordinal);
        // The Factur-X file name is seeded into the set first so an attachment with the same name
        // is reported as a collision.
        var factXFileName = options.FacturX is { } fx ? FacturXOptions.FileNameFor(fx.Profile) : null;
        if (factXFileName is not null)
        {
            // The comparison is ordinal, so names differing only in case count as distinct.
            seenNames.Add(factXFileName);
        }

        foreach (var attachment in options.Attachments)
        {
            if (string.IsNullOrEmpty(attachment.FileName))
            {
                throw new ArgumentException("PdfAttachment.FileName must not be null or empty.", nameof(options));
            }

            // Allowed range is 0x20 to 0x7E; tabs, newlines and any non-ASCII character are
            // rejected.
            if (attachment.FileName.Any(c => c < 0x20 || c > 0x7E))
            {
                throw new ArgumentException(
                    $"PdfAttachment.FileName '{attachment.FileName}' must consist of printable ASCII characters.",
                    nameof(options));
            }

            if (attachment.Content is not { Length: > 0 })
            {
                throw new ArgumentException(
                    $"PdfAttachment.Content for '{attachment.FileName}' must not be null or empty.",
                    nameof(options));
            }

            if (string.IsNullOrEmpty(attachment.MimeType))
            {
                throw new ArgumentException(
                    $"PdfAttachment.MimeType for '{attachment.FileName}' must not be null or empty.",
                    nameof(options));
            }

            // Uniqueness is checked last, so a name reported here has already passed the empty,
            // character, content and MIME checks.
            if (!seenNames.Add(attachment.FileName))
            {
                // The message names the Factur-X reservation when the clash is with that name,
                // otherwise a repeated attachment name.
                var collision = attachment.FileName == factXFileName
                    ? $"'{factXFileName}' is reserved by the FacturX option"
                    : $"attachment file name '{attachment.FileName}' is used more than once";
                throw new ArgumentException(
                    $"Attachment file names must be unique: {collision}.",
                    nameof(options));
            }
        }
    }

    public static byte[] Render(this Document document, IDocumentRenderer renderer)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(renderer);

        return renderer.Render(document);
    }
}
