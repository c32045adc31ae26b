/*
 * Holds the inputs for the XMP packet; the builder omits the title, author or subject when null
 * and adds Factur-X data only when a profile is set.
 */
using System.Diagnostics.CodeAnalysis;
using Ellerel.Core;

namespace Ellerel.Renderers.Pdf;

internal readonly record struct PdfAMetadataValues(
    [property: SuppressMessage("Design", "CA1720:Identifier contains type name", Justification = "Metadata property intentionally mirrors document metadata vocabulary.")]
    string Title,
    string Author,
    string Subject,
    DateTimeOffset CreationDate,
    DateTimeOffset ModificationDate,
    string Producer,
    PdfStandard Standard,
    FacturXProfile? FacturXProfile = null);
