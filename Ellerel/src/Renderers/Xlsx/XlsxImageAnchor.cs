namespace Ellerel.Renderers.Xlsx;

/// <summary>
/// A PDF image mapped onto an Excel grid position, carried as a sidecar extension of <see cref="XlsxGrid.Images"/>.
/// It cannot live in <see cref="XlsxGridCell"/> because that is itself a 2D layout cell. The layout detector resolves
/// the image's PDF position into <see cref="AnchorRow" />/<see cref="AnchorColumn" /> while keeping the source
/// size in <see cref="CxEmu" />/<see cref="CyEmu" />.
/// </summary>
internal sealed record XlsxImageAnchor(
    int AnchorRow,
    int AnchorColumn,
    long CxEmu,
    long CyEmu,
    byte[] Data,
    long ColumnOffsetEmu = 0,
    byte[]? SvgData = null);
