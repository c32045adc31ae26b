/*
 * Builds the XMP metadata packet for PDF/A output as one text template. BuildXmpPacket fills it
 * with escaped document fields, invariant-culture dates, the PDF/A identification for the chosen
 * standard and, when a Factur-X profile is given, two extra RDF descriptions from
 * BuildFacturXBlocks. ConformanceLevel turns a profile into the text written in the Factur-X
 * block. Escape is applied to free text fields, but not to generated values.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Ellerel.Core;

namespace Ellerel.Renderers.Pdf;

internal static class PdfAMetadataBuilder
{
    /// <summary>
    /// Optional elements are empty strings when their value is null, and each present one ends in a
    /// newline, so the concatenated title, author and subject stay one element per line.
    /// </summary>
    [SuppressMessage("Globalization", "CA1307:Specify StringComparison for clarity", Justification = "String.Replace has no ordinal comparison overload; characters and generated XMP text are intentionally processed literally.")]
    public static string BuildXmpPacket(PdfAMetadataValues values)
    {
        // The invariant culture keeps digits and separators fixed, and "zzz" writes the offset as
        // +hh:mm, so an offset of two hours ends the value in +02:00.
        var creation = values.CreationDate.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
        var modification = values.ModificationDate.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
        // Title and description use an rdf:Alt with the x-default language, while the creator goes
        // in an rdf:Seq.
        string title = values.Title is null ? "" : $"<dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">{Escape(values.Title)}</rdf:li></rdf:Alt></dc:title>\n";
        string author = values.Author is null ? "" : $"<dc:creator><rdf:Seq><rdf:li>{Escape(values.Author)}</rdf:li></rdf:Seq></dc:creator>\n";
        string subject = values.Subject is null ? "" : $"<dc:description><rdf:Alt><rdf:li xml:lang=\"x-default\">{Escape(values.Subject)}</rdf:li></rdf:Alt></dc:description>\n";
        // PDF/A-3 and the default branch write conformance B, and PDF/A-4 writes a revision
        // instead; any standard not matched here falls back to part 2.
        string part = values.Standard switch
        {
            PdfStandard.PDF_A3 => "<pdfaid:part>3</pdfaid:part>\n<pdfaid:conformance>B</pdfaid:conformance>",
            PdfStandard.PDF_A4 => "<pdfaid:part>4</pdfaid:part>\n<pdfaid:rev>2020</pdfaid:rev>",
            _ => "<pdfaid:part>2</pdfaid:part>\n<pdfaid:conformance>B</pdfaid:conformance>"
        };
        // With no profile this is empty, so the packet closes its RDF right after the main
        // description.
        string facturX = values.FacturXProfile is { } profile ? BuildFacturXBlocks(profile) : "";
        // Producer is escaped with no null check, unlike the optional fields above.
        return $"""
<?xpacket begin="" id="W5M0MpCehiHzreSzNTczkc9d"?>
<x:xmpmeta xmlns:x="adobe:ns:meta/">
<rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#">
<rdf:Description rdf:about=""
    xmlns:pdfaid="http://www.aiim.org/pdfa/ns/id/"
    xmlns:dc="http://purl.org/dc/elements/1.1/"
    xmlns:xmp="http://ns.adobe.com/xap/1.0/"
    xmlns:pdf="http://ns.adobe.com/pdf/1.3/">
{part}
<dc:format>application/pdf</dc:format>
{title}{author}{subject}<xmp:CreateDate>{creation}</xmp:CreateDate>
<xmp:ModifyDate>{modification}</xmp:ModifyDate>
<pdf:Producer>{Escape(values.Producer)}</pdf:Producer>
</rdf:Description>
{facturX}</rdf:RDF>
</x:xmpmeta>
<?xpacket end="w"?>
""";
    }

    /// <summary>
    /// Maps each profile to its written level, for example BASIC_WL to "BASIC WL"; any value
    /// outside the listed ones throws ArgumentOutOfRangeException.
    /// </summary>
    [SuppressMessage("Globalization", "CA1307:Specify StringComparison for clarity", Justification = "String.Replace has no ordinal comparison overload; characters and generated XMP text are intentionally processed literally.")]
    public static string ConformanceLevel(FacturXProfile profile) => profile switch
    {
        FacturXProfile.MINIMUM => "MINIMUM",
        FacturXProfile.BASIC_WL => "BASIC WL",
        FacturXProfile.BASIC => "BASIC",
        FacturXProfile.EN16931 => "EN 16931",
        FacturXProfile.EXTENDED => "EXTENDED",
        FacturXProfile.X_RECHNUNG => "XRECHNUNG",
        _ => throw new ArgumentOutOfRangeException(nameof(profile), profile, null)
    };

    /// <summary>
    /// Writes the fx values in one description and an extension schema in a second, declaring the
    /// four fx properties as required for custom XMP properties in PDF/A. The trailing blank line
    /// leaves the closing RDF tag on its own line.
    /// </summary>
    [SuppressMessage("Globalization", "CA1307:Specify StringComparison for clarity", Justification = "String.Replace has no ordinal comparison overload; characters and generated XMP text are intentionally processed literally.")]
    private static string BuildFacturXBlocks(FacturXProfile profile) => $"""
<rdf:Description rdf:about=""
    xmlns:fx="urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#">
<fx:DocumentType>INVOICE</fx:DocumentType>
<fx:DocumentFileName>{FacturXOptions.FileNameFor(profile)}</fx:DocumentFileName>
<fx:Version>1.0</fx:Version>
<fx:ConformanceLevel>{ConformanceLevel(profile)}</fx:ConformanceLevel>
</rdf:Description>
<rdf:Description rdf:about=""
    xmlns:pdfaExtension="http://www.aiim.org/pdfa/ns/extension/"
    xmlns:pdfaSchema="http://www.aiim.org/pdfa/ns/schema#"
    xmlns:pdfaProperty="http://www.aiim.org/pdfa/ns/property#">
<pdfaExtension:schemas>
<rdf:Bag>
<rdf:li rdf:parseType="Resource">
<pdfaSchema:schema>Factur-X PDFA Extension Schema</pdfaSchema:schema>
<pdfaSchema:namespaceURI>urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#</pdfaSchema:namespaceURI>
<pdfaSchema:prefix>fx</pdfaSchema:prefix>
<pdfaSchema:property>
<rdf:Seq>
<rdf:li rdf:parseType="Resource">
<pdfaProperty:name>DocumentFileName</pdfaProperty:name>
<pdfaProperty:valueType>Text</pdfaProperty:valueType>
<pdfaProperty:category>external</pdfaProperty:category>
<pdfaProperty:description>The name of the embedded XML document</pdfaProperty:description>
</rdf:li>
<rdf:li rdf:parseType="Resource">
<pdfaProperty:name>DocumentType</pdfaProperty:name>
<pdfaProperty:valueType>Text</pdfaProperty:valueType>
<pdfaProperty:category>external</pdfaProperty:category>
<pdfaProperty:description>The type of the hybrid document in capital letters, e.g. INVOICE or ORDER</pdfaProperty:description>
</rdf:li>
<rdf:li rdf:parseType="Resource">
<pdfaProperty:name>Version</pdfaProperty:name>
<pdfaProperty:valueType>Text</pdfaProperty:valueType>
<pdfaProperty:category>external</pdfaProperty:category>
<pdfaProperty:description>The actual version of the standard applying to the embedded XML document</pdfaProperty:description>
</rdf:li>
<rdf:li rdf:parseType="Resource">
<pdfaProperty:name>ConformanceLevel</pdfaProperty:name>
<pdfaProperty:valueType>Text</pdfaProperty:valueType>
<pdfaProperty:category>external</pdfaProperty:category>
<pdfaProperty:description>The conformance level of the embedded XML document</pdfaProperty:description>
</rdf:li>
</rdf:Seq>
</pdfaSchema:property>
</rdf:li>
</rdf:Bag>
</pdfaExtension:schemas>
</rdf:Description>

""";

    /// <summary>
    /// The ampersand is replaced first so entities made by later steps are not escaped again:
    /// "&lt;" becomes "&amp;lt;", not "&amp;amp;lt;".
    /// </summary>
    private static string Escape(string value) => value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
}
