using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ellerel.Companion.App.Services;
using Ellerel.Companion.Shared;
using Ellerel.CompanionProtocol;

namespace Ellerel.Companion.App.ViewModels;

/// <summary>
/// One open document: the rendered PDF pages, the element tree, and the selection link between the two.
/// </summary>
internal sealed partial class DocumentTabViewModel : ObservableObject, IDisposable
{
    private const double MIN_ZOOM = 0.5;
    private const double MAX_ZOOM = 3.0;
    private const double ZOOM_STEP = 0.25;

    private readonly DocumentEnvelope _envelope;
    private readonly byte[] _pdfBytes;
    private readonly double _renderScaling;
    private readonly HitboxIndex _hitboxes;
    private int _loadGeneration;
    private HitboxDto? _hoveredHitbox;

    // Snap radius in on-screen dips; converted to doc points at the current zoom.
    private const double SNAP_THRESHOLD_DIPS = 8.0;

    // Live overlay state: what is currently drawn or being dragged.
    private int _rulerPageIndex = -1;      // which page currently has a ruler line drawn, -1 = none
    private Point _rulerStartPt;           // ruler start, in doc points (zoom-independent)
    private Point _rulerEndPt;             // ruler end, in doc points

    private int _snapMarkerPageIndex = -1; // which page currently has the snap indicator
    private Point _snapMarkerPt;           // the indicator's position, in doc points

    [ObservableProperty]
    private TreeNodeViewModel? _selectedNode;

    [ObservableProperty]
    private string _status = "";

    [ObservableProperty]
    private double _zoom = 1.0;

    public DocumentTabViewModel(DocumentEnvelope envelope, DateTimeOffset receivedAt, double renderScaling)
    {
        _envelope = envelope;
        _pdfBytes = Convert.FromBase64String(envelope.PdfBase64);
        _renderScaling = renderScaling;
        _hitboxes = new HitboxIndex(envelope.Hitboxes);
        Title = envelope.Title;
        ReceivedAt = receivedAt;

        var root = new TreeNodeViewModel(envelope.Tree, parent: null);
        // Indexing must finish before issues and search are loaded, since both look nodes up by id
        // and order.
        IndexNodes(root);
        RootNodes.Add(root);

        for (var pageIndex = 0; pageIndex < envelope.Pages.Count; pageIndex++)
        {
            var page = new PageViewModel(pageIndex, envelope.Pages[pageIndex].WidthPt, envelope.Pages[pageIndex].HeightPt);
            // Page sizes are set before rendering so the layout has correct dimensions while
            // bitmaps are pending.
            page.ApplyZoom(Zoom);
            Pages.Add(page);
        }

        LoadIssues(envelope);
        UpdateIssueHighlights();
        RecomputeSearch();
        RasterizeAsync();
    }

    public ObservableCollection<TreeNodeViewModel> RootNodes { get; } = new();
    public ObservableCollection<PageViewModel> Pages { get; } = new();

    /// <summary>Element ids the layout issues name.</summary>
    private HashSet<int> _issueElementIds = new();

    public string Title { get; }
    public DateTimeOffset ReceivedAt { get; }

    public string TabLabel => $"{Title} · {ReceivedAt:HH:mm:ss}";

    /// <summary>The layout issues of this document (empty when it has none).</summary>
    public ObservableCollection<IssueViewModel> Issues { get; } = new();

    [ObservableProperty]
    private bool _isIssuesPanelOpen;

    [ObservableProperty]
    private bool _hasIssues;

    [ObservableProperty]
    private string _issuesSummary = "";

    /// <summary>
    /// Readout under the preview for the pointer position: the PDF-point x/y of the pointer (marked
    /// with ⌖ when snapped), plus the kind and size of the smallest box under it. Empty after the
    /// pointer leaves the page.
    /// </summary>
    [ObservableProperty]
    private string _pointerInfo = "";

    /// <summary>Sets the clipboard to the given text; assigned by the view.</summary>
    public Action<string>? CopyToClipboard { get; set; }

    [RelayCommand]
    private void CopyPointer()
    {
        if (PointerInfo.Length > 0)
        {
            CopyToClipboard?.Invoke(PointerInfo);
            Status = "Copied \"" + PointerInfo + "\" to the clipboard.";
        }
    }

    /// <summary>
    /// The smallest box containing the position on page <paramref name="pageIndex"/>, resolved to its
    /// tree node; null when nothing is hit or the box's element is not in the tree.
    /// <paramref name="positionDips"/> is in on-screen dips at the current zoom.
    /// </summary>
    public TreeNodeViewModel? HitTest(int pageIndex, Point positionDips)
    {
        var hit = HitTestBox(pageIndex, positionDips);
        return hit is not null && _nodesById.TryGetValue(hit.ElementId, out var node) ? node : null;
    }

    private HitboxDto? HitTestBox(int pageIndex, Point positionDips)
    {
        if (Zoom <= 0) return null; // never divide by zero
        // Hit testing works in doc points, so screen dips are divided by zoom; at zoom 2.0 a
        // pointer at 200 dips is at 100 pt.
        return _hitboxes.SmallestAt(pageIndex, (float)(positionDips.X / Zoom), (float)(positionDips.Y / Zoom));
    }

    /// <summary>
    /// Pointer moved over a page: refresh the readout (snapped when snapping is on) and, when the
    /// smallest box under the pointer changed, move the hover outline to it.
    /// <paramref name="positionDips"/> is in on-screen dips at the current zoom.
    /// </summary>
    public void UpdatePointer(int pageIndex, Point positionDips)
    {
        if (Zoom <= 0) return; // never divide by zero
        var pointerXDocPt = positionDips.X / Zoom;
        var pointerYDocPt = positionDips.Y / Zoom;

        // With snapping on, the readout shows the snapped position.
        var snapped = TrySnap(pageIndex, new Point(pointerXDocPt, pointerYDocPt));
        if (snapped is { } snappedPt)
        {
            pointerXDocPt = snappedPt.X;
            pointerYDocPt = snappedPt.Y;
        }

        var hit = HitTestBox(pageIndex, positionDips);
        var prefix = snapped is null ? "" : "⌖ ";
        PointerInfo = hit is not null && _nodesById.TryGetValue(hit.ElementId, out var node)
            ? $"{prefix}{pointerXDocPt:0.#}, {pointerYDocPt:0.#} pt - {node.Kind} {hit.Width:0.#} × {hit.Height:0.#} pt"
            : $"{prefix}{pointerXDocPt:0.#}, {pointerYDocPt:0.#} pt";

        // The outlines are only rebuilt when the box under the pointer changes, so moving within
        // one box does not touch every page.
        if (Equals(hit, _hoveredHitbox)) return;

        _hoveredHitbox = hit;
        foreach (var page in Pages)
        {
            // Only the page that owns the hit box gets an outline; all others are cleared so at
            // most one outline shows.
            page.HoverOutline = hit is null || page.PageIndex != hit.PageIndex
                ? null
                : new Rect(hit.X * Zoom, hit.Y * Zoom, hit.Width * Zoom, hit.Height * Zoom);
        }
    }

    /// <summary>Pointer left the page.</summary>
    public void ClearPointer()
    {
        PointerInfo = "";
        ClearSnapMarker();
        if (_hoveredHitbox is not null) ClearHover();
    }

    private void ClearHover()
    {
        _hoveredHitbox = null;
        foreach (var page in Pages)
        {
            page.HoverOutline = null;
        }
    }

    /// <summary>Whether a press on a page starts a ruler measurement.</summary>
    [ObservableProperty]
    private bool _isRulerMode;

    /// <summary>True while a ruler drag is in progress.</summary>
    public bool IsRulerDragging { get; private set; }

    /// <summary>
    /// A ruler-mode press on a page: record the start point (snapped when snapping is on) and draw
    /// the initial degenerate line. <paramref name="positionDips"/> is in on-screen dips at the
    /// current zoom, on page <paramref name="pageIndex"/>.
    /// </summary>
    public void BeginRuler(int pageIndex, Point positionDips)
    {
        IsRulerDragging = true;
        _rulerPageIndex = pageIndex;
        // Ruler endpoints are stored in doc points so the line survives zoom changes; ProjectRuler
        // scales them back to dips.
        var pointDocPt = new Point(positionDips.X / Zoom, positionDips.Y / Zoom);
        _rulerStartPt = TrySnap(pageIndex, pointDocPt) ?? pointDocPt;
        _rulerEndPt = _rulerStartPt;
        ProjectRuler();
        UpdateRulerInfo();
    }

    /// <summary>
    /// The pointer moved during a ruler drag: endpoint snapped when snapping is on, line and readout
    /// updated. <paramref name="positionDips"/> is in on-screen dips at the current zoom. No-op when
    /// no ruler drag is in progress.
    /// </summary>
    public void UpdateRuler(Point positionDips)
    {
        if (!IsRulerDragging) return;
        var pointDocPt = new Point(positionDips.X / Zoom, positionDips.Y / Zoom);
        // Endpoints snap against the page the drag started on, even when the pointer is over
        // another page.
        _rulerEndPt = TrySnap(_rulerPageIndex, pointDocPt) ?? pointDocPt;
        ProjectRuler();
        UpdateRulerInfo();
    }

    /// <summary>Primary button released: end the drag; the line stays drawn with its readout.</summary>
    public void EndRuler() => IsRulerDragging = false;

    /// <summary>
    /// Ends any drag, erases the drawn ruler line and resets the readout. Does not touch
    /// <see cref="IsRulerMode"/>.
    /// </summary>
    public void CancelRuler()
    {
        IsRulerDragging = false;
        _rulerPageIndex = -1;
        RulerInfo = "";
        foreach (var page in Pages)
        {
            page.RulerLine = null;
        }
    }

    /// <summary>
    /// Readout of the ruler line: the absolute per-axis deltas followed by the straight-line
    /// distance, in PDF points, e.g. <c>Δx 120 pt, Δy 30 pt, 123.7 pt</c>. Empty when no line is drawn.
    /// </summary>
    [ObservableProperty]
    private string _rulerInfo = "";

    /// <summary>Whether pointer and ruler positions snap to nearby element points.</summary>
    [ObservableProperty]
    private bool _isSnapMode;

    private void ProjectRuler()
    {
        foreach (var page in Pages)
        {
            // Only the page where the ruler started draws a line; a value of -1 clears it on every
            // page.
            page.RulerLine = page.PageIndex == _rulerPageIndex
                ? new RulerLineInfo(new Point(_rulerStartPt.X * Zoom, _rulerStartPt.Y * Zoom), new Point(_rulerEndPt.X * Zoom, _rulerEndPt.Y * Zoom))
                : null;
        }
    }

    /// <summary>
    /// Snaps the given point (doc points) to the nearest snap point on page
    /// <paramref name="pageIndex"/> within the threshold and shows the snap indicator there; returns
    /// null (and hides the indicator) when snapping is off or nothing is close enough.
    /// </summary>
    private Point? TrySnap(int pageIndex, Point pointDocPt)
    {
        // Every path that does not snap clears the indicator, so a stale marker is never left
        // behind after the pointer moves away.
        if (!IsSnapMode || Zoom <= 0)
        {
            ClearSnapMarker();
            return null;
        }

        // The snap threshold stays a fixed 8 dips on screen, so in doc points it shrinks as zoom
        // grows: 8 pt at zoom 1.0, about 2.7 pt at zoom 3.0.
        var snap = SnapMath.FindSnapPoint(_envelope.Hitboxes, pageIndex, (float)pointDocPt.X, (float)pointDocPt.Y, (float)(SNAP_THRESHOLD_DIPS / Zoom));
        if (snap is null)
        {
            ClearSnapMarker();
            return null;
        }

        _snapMarkerPageIndex = pageIndex;
        _snapMarkerPt = new Point(snap.X, snap.Y);
        ProjectSnapMarker();
        return _snapMarkerPt;
    }

    /// <summary>Clears the indicator wherever it is drawn; no-op when not currently shown.</summary>
    private void ClearSnapMarker()
    {
        // The -1 index means no marker is shown, which makes repeated clears cheap.
        if (_snapMarkerPageIndex < 0) return;
        _snapMarkerPageIndex = -1;
        ProjectSnapMarker();
    }

    private void ProjectSnapMarker()
    {
        foreach (var page in Pages)
        {
            page.SnapMarker = page.PageIndex == _snapMarkerPageIndex ? new Point(_snapMarkerPt.X * Zoom, _snapMarkerPt.Y * Zoom) : null;
        }
    }

    private void UpdateRulerInfo()
    {
        var dx = Math.Abs(_rulerEndPt.X - _rulerStartPt.X);
        var dy = Math.Abs(_rulerEndPt.Y - _rulerStartPt.Y);
        var distance = Math.Sqrt((dx * dx) + (dy * dy));
        RulerInfo = $"Δx {dx:0.#} pt, Δy {dy:0.#} pt, {distance:0.#} pt";
    }

    /// <summary>
    /// Search over the element tree: matches are nodes whose <see cref="TreeNodeViewModel.SearchText"/>
    /// contains the query; next/previous cycle through them in document order and select each one.
    /// </summary>
    [ObservableProperty]
    private string _searchQuery = "";

    /// <summary>"3 of 12"-style readout of the current match position, empty when there is no query.</summary>
    [ObservableProperty]
    private string _searchStatus = "";

    /// <summary>Nodes whose <see cref="TreeNodeViewModel.SearchText"/> contains <see cref="SearchQuery"/>, in document order.</summary>
    private List<TreeNodeViewModel> _searchMatches = new();

    /// <summary>Index into <see cref="_searchMatches"/> of the current match; -1 when none.</summary>
    private int _searchIndex = -1;

    private void RecomputeSearch()
    {
        // Whitespace-only queries match nothing; comparison ignores case and skips nodes without
        // search text.
        _searchMatches = string.IsNullOrWhiteSpace(SearchQuery)
            ? new List<TreeNodeViewModel>()
            : _nodesInOrder.Where(node => node.SearchText?.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase) == true).ToList();

        // Any query change resets the position, so the next step starts from the first or last
        // match.
        _searchIndex = -1;
        SearchStatus = string.IsNullOrWhiteSpace(SearchQuery) ? "" : _searchMatches.Count == 0 ? "0 matches" : $"{_searchMatches.Count} match(es)";
    }

    [RelayCommand]
    private void NextMatch() => CycleMatch(1);

    [RelayCommand]
    private void PreviousMatch() => CycleMatch(-1);

    private void CycleMatch(int direction)
    {
        if (_searchMatches.Count == 0)
        {
            return; // nothing to cycle through
        }

        // Adding the count before the second modulo keeps the index non-negative when stepping
        // back. With no current match a backward step starts from 0, so from -1 with 5 matches
        // NextMatch gives 0 and PreviousMatch gives (-1 % 5 + 5) % 5 = 4, the last match.
        var from = _searchIndex < 0 && direction < 0 ? 0 : _searchIndex;
        _searchIndex = ((from + direction) % _searchMatches.Count + _searchMatches.Count) % _searchMatches.Count;
        SearchStatus = $"{_searchIndex + 1} of {_searchMatches.Count}";
        SelectNode(_searchMatches[_searchIndex]); // highlights the match on the pages and expands the tree to show it
    }

    private readonly Dictionary<int, TreeNodeViewModel> _nodesById = new();
    private readonly List<TreeNodeViewModel> _nodesInOrder = new(); // document order, for the search traversal
    public event Action<int>? BringPageIntoViewRequested;

    private void IndexNodes(TreeNodeViewModel node)
    {
        _nodesById[node.ElementId] = node;
        _nodesInOrder.Add(node);
        foreach (var child in node.Children)
        {
            IndexNodes(child);
        }
    }

    private async Task RasterizeAsync()
    {
        // Each render takes a new generation number; a render that finishes after a newer one
        // started (from a zoom change or Dispose) finds a different number and disposes its
        // bitmaps instead of showing them.
        var generation = ++_loadGeneration;
        // Pixels per point combine zoom with the screen's render scaling, e.g. zoom 1.5 on a 2.0
        // display rasterizes at 3 pixels per PDF point.
        var pixelsPerPoint = Zoom * _renderScaling;
        Status = $"Rendering {_envelope.Pages.Count} page(s)…";

        try
        {
            // Rasterizing runs off the UI thread; everything after the await touches observable
            // state and pages.
            var images = await Task.Run(() => PdfRasterizer.RasterizePages(_pdfBytes, pixelsPerPoint));

            if (generation != _loadGeneration)
            {
                foreach (var bitmap in images)
                {
                    bitmap.Dispose();
                }

                return;
            }

            // Bounded by both counts so a rasterizer result with fewer or more images than
            // envelope pages never indexes out of range.
            for (var pageIndex = 0; pageIndex < Pages.Count && pageIndex < images.Count; pageIndex++)
            {
                // The previous bitmap is disposed before replacement, since pages own their
                // images.
                Pages[pageIndex].Image?.Dispose();
                Pages[pageIndex].Image = images[pageIndex];
                Pages[pageIndex].ApplyZoom(Zoom); // size to THIS tab's zoom, not the default
            }

            Status = $"{Pages.Count} page(s) - Ctrl/Cmd+Click an element to jump to its source.";
        }
        catch (Exception ex)
        {
            Status = "Failed to render the document: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ZoomIn() => Zoom = Math.Min(MAX_ZOOM, Zoom + ZOOM_STEP);

    [RelayCommand]
    private void ZoomOut() => Zoom = Math.Max(MIN_ZOOM, Zoom - ZOOM_STEP);

    private void UpdateHighlights(bool scrollIntoView)
    {
        if (SelectedNode is null)
        {
            foreach (var page in Pages)
            {
                page.Highlights = [];
            }

            return;
        }

        // The whole subtree is highlighted, so selecting a container outlines every descendant's
        // boxes.
        var subtreeIds = new HashSet<int>();
        foreach (var id in SelectedNode.SubtreeElementIds())
        {
            subtreeIds.Add(id);
        }

        var projected = _hitboxes.ProjectRects(subtreeIds, Pages.Count, Zoom);

        var firstPageWithHighlight = (int?)null;
        for (var pageIndex = 0; pageIndex < Pages.Count; pageIndex++)
        {
            Pages[pageIndex].Highlights = projected[pageIndex];
            if (firstPageWithHighlight is null && projected[pageIndex].Count > 0)
            {
                firstPageWithHighlight = pageIndex;
            }
        }

        // Scrolls to the first page, in page order, that has any highlighted box; nothing happens
        // when the selection has no boxes.
        if (scrollIntoView && firstPageWithHighlight is { } target)
        {
            BringPageIntoViewRequested?.Invoke(target);
        }
    }

    public void SelectNode(TreeNodeViewModel node)
    {
        node.ExpandAncestors();
        SelectedNode = node;
    }

    public void OpenInEditor(TreeNodeViewModel node, EditorKind editor)
    {
        if (node.SourceFile is null || node.SourceLine is null)
        {
            // Both file and line must be present to open an editor.
            Status = "No source location captured for this element (document was pushed prebuilt).";
            return;
        }

        Status = EditorLauncher.TryOpen(editor, node.SourceFile, node.SourceLine.Value, out var message)
            ? message
            : "Could not open the editor: " + message;
    }

    partial void OnIsSnapModeChanged(bool value)
    {
        if (!value)
        {
            ClearSnapMarker();
        }
    }

    partial void OnIsRulerModeChanged(bool value)
    {
        // Turning the mode off ends any drag and erases the drawn line.
        if (!value)
        {
            CancelRuler();
        }
    }

    partial void OnSearchQueryChanged(string value) => RecomputeSearch();

    partial void OnSelectedNodeChanged(TreeNodeViewModel? value) => UpdateHighlights(scrollIntoView: true);

    partial void OnZoomChanged(double value)
    {
        foreach (var page in Pages)
        {
            page.ApplyZoom(value);
        }

        // The stored hover box is dropped because outlines were computed at the old zoom; the next
        // pointer move rebuilds them.
        ClearHover(); // hit boxes move with zoom
        // No scrolling on zoom, so the view stays where the user is looking.
        UpdateHighlights(scrollIntoView: false);
        UpdateIssueHighlights();
        ProjectRuler();
        ProjectSnapMarker();
        // Pages are rerendered at the new pixel density; an in-flight render from the previous
        // zoom is discarded by the generation check.
        RasterizeAsync();
    }

    public void Dispose()
    {
        // Bumping the generation makes any render still running dispose its own bitmaps instead of
        // attaching them to a disposed tab.
        _loadGeneration++;
        foreach (var page in Pages)
        {
            page.Image?.Dispose();
        }
    }

    // -- Layout issues ---------------------------------------------------------------------------

    /// <summary>Builds the issue list + per-element badges from the envelope's issues.</summary>
    private void LoadIssues(DocumentEnvelope envelope)
    {
        Issues.Clear();

        // A set, so an element with several issues is badged and outlined once.
        _issueElementIds = new HashSet<int>();
        foreach (var elementId in envelope.Issues.Select(i => i.ElementId)) _issueElementIds.Add(elementId);

        foreach (var issue in envelope.Issues)
        {
            Issues.Add(new IssueViewModel(issue, _nodesById.GetValueOrDefault(issue.ElementId)));
        }

        // Full badge on the element itself, faded badge on each ancestor not already badged.
        foreach (var elementId in _issueElementIds)
        {
            // Issues whose element is not in the tree still appear in the list, with a null node,
            // but get no badge.
            if (!_nodesById.TryGetValue(elementId, out var node)) continue;
            node.IssueBadge = "🔺";
            node.IssueBadgeOpacity = 1.0;
            for (var ancestor = node.Parent; ancestor is not null; ancestor = ancestor.Parent)
            {
                // An ancestor already badged, whether fully or faded, keeps its badge, so a
                // flagged element is never downgraded to faded when its descendant is processed
                // later.
                if (ancestor.IssueBadge.Length > 0) continue;
                ancestor.IssueBadge = "🔺";
                ancestor.IssueBadgeOpacity = 0.4;
            }
        }

        HasIssues = Issues.Count > 0;
        IssuesSummary = HasIssues ? $"🔺 {Issues.Count}" : "";
        // The panel is forced shut when there is nothing to show.
        if (!HasIssues) IsIssuesPanelOpen = false;
    }

    /// <summary>Outlines every problem element on the pages, reprojected on zoom.</summary>
    private void UpdateIssueHighlights()
    {
        var projected = _hitboxes.ProjectRects(_issueElementIds, Pages.Count, Zoom);
        for (var i = 0; i < Pages.Count; i++)
        {
            Pages[i].IssueHighlights = projected[i];
        }
    }

    /// <summary>Selects the issue's element, the same as clicking its tree row.</summary>
    public void SelectIssue(IssueViewModel issue)
    {
        if (issue.Node is not null) SelectNode(issue.Node);
    }
}
