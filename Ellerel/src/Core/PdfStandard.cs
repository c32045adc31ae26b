/*
 * Four conformance targets; an unset PdfStandard defaults to PDF_A2, value zero.
 */
namespace Ellerel.Core
{
    public enum PdfStandard
    {
        PDF_A2,
        PDF_A3,
        PDF_A4,
        PDF20
    }
}
