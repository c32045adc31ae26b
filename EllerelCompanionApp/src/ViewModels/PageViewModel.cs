using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Ellerel.CompanionProtocol;

namespace Ellerel.Companion.App.ViewModels;

/// <summary>
/// Start and end point of a ruler line drawn over a page.
/// </summary>
internal sealed record RulerLineInfo(Point Start, Point End);

/// <summary>
/// One rendered page with its display-space highlights.
/// Both highlight lists are bound by the same <see cref="PageView"/>
/// and drawn in <see cref="HighlightBrush"/>. The split lets a
/// snapped subtree selection (one brush, one rect per element) and an
/// issue navigation rect (a second brush) stack on the same canvas
/// without one clobbering the other.
/// </summary>
internal sealed partial class PageViewModel : ObservableObject
{
    /// <summary>
    /// Sizes are in points; display size stays zero until ApplyZoom runs.
    /// </summary>
    public PageViewModel(int pageIndex, float widthPt, float heightPt)
    {
        PageIndex = pageIndex;
        WidthPt = widthPt;
        HeightPt = heightPt;
    }

    public int PageIndex { get; }
    public float WidthPt { get; }
    public float HeightPt { get; }

    [ObservableProperty] public partial Bitmap? Image { get; set; }
    [ObservableProperty] public partial double DisplayWidth { get; set; }
    [ObservableProperty] public partial double DisplayHeight { get; set; }
    [ObservableProperty] public partial IReadOnlyList<Rect> Highlights { get; set; } = [];
    [ObservableProperty] public partial IReadOnlyList<Rect> IssueHighlights { get; set; } = [];
    [ObservableProperty] public partial Rect? HoverOutline { get; set; }
    [ObservableProperty] public partial RulerLineInfo? RulerLine { get; set; }
    [ObservableProperty] public partial Point? SnapMarker { get; set; }

    /// <summary>
    /// Display size is points times zoom, e.g. a 612 x 792 pt page at zoom 1.5 shows as 918 x 1188.
    /// </summary>
    public void ApplyZoom(double zoom)
    {
        DisplayWidth = WidthPt * zoom;
        DisplayHeight = HeightPt * zoom;
    }
}
