namespace Ellerel.Core;

/// <summary>An embedded file for PDFs requiring associated files.</summary>
/// <param name="FileName">Attachment file name shown by readers.</param>
/// <param name="Content">Complete raw file contents.</param>
/// <param name="MimeType">Standard media type.</param>
/// <param name="Relationship">Role of the attachment within the standard.</param>
/// <param name="Description">Optional description shown by some readers.</param>
public sealed record PdfAttachment(
    string FileName,
    byte[] Content,
    string MimeType,
    PdfAttachmentRelationship Relationship = PdfAttachmentRelationship.DATA,
    string? Description = null
);

/// <summary>Encryption parameters.</summary>
public sealed record PdfEncryption {
    /// <summary>Password required to open the document.</summary>
    public string? UserPassword { get; init; }

    /// <summary>Password required to bypass content protections.</summary>
    public string? OwnerPassword { get; init; }

    /// <summary>Granted content protections.</summary>
    public PdfPermissions Permissions { get; init; } = PdfPermissions.ALL;
}

/// <summary>Rendering options independent from layout and fonts.</summary>
public sealed record PdfRenderOptions {
    /// <summary>The standard profile to emit.</summary>
    public PdfStandard Standard { get; init; }

    /// <summary>Embedded files.</summary>
    public IReadOnlyList<PdfAttachment> Attachments { get; init; } = [];

    /// <summary>Optional Factur-X options.</summary>
    public FacturXOptions? FacturX { get; init; }

    /// <summary>Optional encryption.</summary>
    public PdfEncryption? Encryption { get; init; }
}
