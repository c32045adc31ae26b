namespace Ellerel.Core;

/// <summary>
/// Semantic PDF document-information metadata, a first-class property of a <see cref="Document"/>. Unlike
/// <see cref="HyperlinkMetadata"/> (and the other element metadata sub-records), this is not an
/// <see cref="IElementMetadata"/>: it does not ride on any <see cref="IElement"/>. It identifies and describes the
/// whole document.
/// </summary>
/// <remarks>
/// <para>
/// <b>Usage.</b> Set <see cref="Document.Metadata"/> and the rendering back-ends receive it: the PDF, DOCX, XLSX
/// and HTML renderers are all constructed with it. Every member is nullable and independently optional.
/// </para>
/// <para>
/// <b>Validation.</b> None. Values are arbitrary text and arbitrary dates.
/// </para>
/// </remarks>
public sealed record DocumentMetadata(
    string? Title = null,
    string? Author = null,
    string? Subject = null,
    DateTimeOffset? CreationDate = null,
    DateTimeOffset? ModificationDate = null);
