using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Ellerel.Companion.App.ViewModels;

namespace Ellerel.Companion.App.Views;

/// <summary>
/// Draws highlight rectangles over the PDF (live <see cref="Highlights"/> during a selection drag,
/// then committed <see cref="IssueHighlights"/>) and a hairline <see cref="HoverOutline"/> around the
/// current hover target. All coordinates are in this control's own space.
/// </summary>
internal sealed class PageOverlay : Control
{
    public static readonly StyledProperty<IReadOnlyList<Rect>?> HighlightsProperty =
        AvaloniaProperty.Register<PageOverlay, IReadOnlyList<Rect>?>(nameof(Highlights));

    public static readonly StyledProperty<IReadOnlyList<Rect>?> IssueHighlightsProperty =
        AvaloniaProperty.Register<PageOverlay, IReadOnlyList<Rect>?>(nameof(IssueHighlights));

    // Hairline outline showing the current hover target.
    public static readonly StyledProperty<Rect?> HoverOutlineProperty =
        AvaloniaProperty.Register<PageOverlay, Rect?>(nameof(HoverOutline));

    // A straight reference line.
    public static readonly StyledProperty<RulerLineInfo?> RulerLineProperty =
        AvaloniaProperty.Register<PageOverlay, RulerLineInfo?>(nameof(RulerLine));

    // The snapped point the pointer is currently locked to.
    public static readonly StyledProperty<Point?> SnapMarkerProperty =
        AvaloniaProperty.Register<PageOverlay, Point?>(nameof(SnapMarker));

    /// <summary>
    /// Fill alpha 64 of 255 (about 25%) keeps page content readable beneath the selection, while
    /// the outline pen is fully opaque.
    /// </summary>
    private static readonly IBrush SelectionFill = new SolidColorBrush(Color.FromArgb(64, 45, 125, 246));
    private static readonly IPen SelectionPen = new Pen(new SolidColorBrush(Color.FromArgb(255, 30, 92, 200)), 1.5);

    /// <summary>
    /// Issue fill alpha 48 is lighter than the selection fill, so an overlapping selection stands
    /// out against it.
    /// </summary>
    private static readonly IBrush IssueFill = new SolidColorBrush(Color.FromArgb(48, 208, 51, 43));
    private static readonly IPen IssuePen = new Pen(new SolidColorBrush(Color.FromArgb(255, 194, 42, 34)), 1.5);

    private static readonly IPen HoverPen = new Pen(new SolidColorBrush(Color.FromArgb(192, 96, 96, 96)), 1, DashStyle.Dash);

    private static readonly IPen RulerPen = new Pen(new SolidColorBrush(Color.FromArgb(255, 230, 81, 0)), 2);          // orange
    private static readonly IBrush RulerDotBrush = new SolidColorBrush(Color.FromArgb(255, 230, 81, 0));

    private static readonly IPen SnapPen = new Pen(new SolidColorBrush(Color.FromArgb(255, 15, 118, 110)), 1.5);       // teal

    public IReadOnlyList<Rect>? Highlights
    {
        get => GetValue(HighlightsProperty);
        set => SetValue(HighlightsProperty, value);
    }

    public IReadOnlyList<Rect>? IssueHighlights
    {
        get => GetValue(IssueHighlightsProperty);
        set => SetValue(IssueHighlightsProperty, value);
    }

    public Rect? HoverOutline
    {
        get => GetValue(HoverOutlineProperty);
        set => SetValue(HoverOutlineProperty, value);
    }

    public RulerLineInfo? RulerLine
    {
        get => GetValue(RulerLineProperty);
        set => SetValue(RulerLineProperty, value);
    }

    public Point? SnapMarker
    {
        get => GetValue(SnapMarkerProperty);
        set => SetValue(SnapMarkerProperty, value);
    }

    static PageOverlay()
    {
        // Without this registration, changing any of these properties would not invalidate the
        // visual, and the overlay would keep showing stale shapes until something else forced a
        // redraw.
        AffectsRender<PageOverlay>(HighlightsProperty, IssueHighlightsProperty, HoverOutlineProperty,
            RulerLineProperty, SnapMarkerProperty);
    }

    /// <summary>
    /// Render order sets stacking, since each later draw paints over earlier ones: issue areas sit
    /// lowest, the drag selection covers them, and the hover outline, ruler and snap marker stay
    /// visible on top.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        // Issue highlights first, then the live drag selection, then the hover outline on top.
        var issueHighlights = IssueHighlights;
        // A null or empty list draws nothing; the same holds for the selection list below.
        if (issueHighlights is { Count: > 0 })
        {
            foreach (var rect in issueHighlights)
                context.DrawRectangle(IssueFill, IssuePen, rect);
        }

        var highlights = Highlights;
        if (highlights is { Count: > 0 })
        {
            foreach (var rect in highlights)
                context.DrawRectangle(SelectionFill, SelectionPen, rect);
        }

        // Null fill leaves the target uncovered; only the dashed 1-unit pen is drawn.
        if (HoverOutline is { } outline)
            context.DrawRectangle(null, HoverPen, outline);

        // Ruler line, with endpoint dots for feedback.
        if (RulerLine is { } ruler)
        {
            context.DrawLine(RulerPen, ruler.Start, ruler.End);
            // Dots of radius 3 mark both ends, so a zero-length ruler (Start equal to End) still
            // shows as a visible dot.
            context.DrawEllipse(RulerDotBrush, null, ruler.Start, 3, 3);
            context.DrawEllipse(RulerDotBrush, null, ruler.End, 3, 3);
        }

        // Snap marker: a ring with ticks at the snapped point.
        if (SnapMarker is { } snap)
        {
            // Radius 5 ring; the ticks then run from 5 to 9 units out, so each starts at the ring
            // edge and extends 4 units beyond it without crossing the centre.
            context.DrawEllipse(null, SnapPen, snap, 5, 5);
            // Four short ticks.
            context.DrawLine(SnapPen, snap.WithX(snap.X - 9), snap.WithX(snap.X - 5));
            context.DrawLine(SnapPen, snap.WithX(snap.X + 5), snap.WithX(snap.X + 9));
            context.DrawLine(SnapPen, snap.WithY(snap.Y - 9), snap.WithY(snap.Y - 5));
            context.DrawLine(SnapPen, snap.WithY(snap.Y + 5), snap.WithY(snap.Y + 9));
        }
    }
}
