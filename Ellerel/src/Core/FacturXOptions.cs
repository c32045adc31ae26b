namespace Ellerel.Core;

/// <summary>
/// Pairs a Factur-X / ZUGFeRD / XRechnung XML payload with the <see cref="FacturXProfile"/> it conforms to, so
/// the PDF renderer can embed it in a PDF/A-3 document. Both arguments are required.
/// </summary>
/// <remarks>
/// <para>
/// <b>Usage.</b> <c>Render(document, OutputFormat.PDF, new PdfRenderOptions { Standard = PdfStandard.PDF_A3,
/// FacturX = new(xmlBytes, FacturXProfile.EN16931) })</c> (or <c>X_RECHNUNG</c> for the German profile). Raw
/// byte embedding only, no XML schema validation, because the caller provides a conforming pre-built payload.
/// </para>
/// <para>
/// <b>Validation.</b> At render time an <c>ArgumentException</c> is thrown if <c>Standard</c> is not
/// <c>PdfStandard.PDF_A3</c> or if <c>XmlContent</c> is null or empty. The embedded file name is derived from
/// <c>Profile</c> (<c>FileNameFor</c>), so the caller cannot set it independently.
/// </para>
/// </remarks>
public sealed record FacturXOptions(byte[] XmlContent, FacturXProfile Profile)
{
    /// <summary>
    /// Single source of the embedded file name for a profile. Render-time validation also uses it to reserve the
    /// name against attachment collisions.
    /// </summary>
    internal static string FileNameFor(FacturXProfile profile) => profile switch
    {
        FacturXProfile.EN16931 => "factur-x.xml",
        FacturXProfile.X_RECHNUNG => "xrechnung.xml",
        _ => "factur-x.xml",
    };
}
