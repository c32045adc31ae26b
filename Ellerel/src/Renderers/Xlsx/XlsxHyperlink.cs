/*
 * Pairs a cell reference string with the URL it links to.
 */
namespace Ellerel.Renderers.Xlsx;

internal sealed record XlsxHyperlink(string CellReference, string Url);
