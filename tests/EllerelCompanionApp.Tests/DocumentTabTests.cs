/*
 * Tests DocumentTabViewModel, built from TestSupport's envelope, covering hit testing, subtree
 * highlights, search, ruler, snapping, issue badges, zoom limits and opening an editor. The
 * expected ids, rectangles and points come from the element boxes in that envelope, addressed by
 * zero-based page index. The issue test also shows DocumentTabView in a headless window and clicks
 * its issue list and tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Ellerel.Companion.App.Services;
using Ellerel.Companion.App.ViewModels;
using Ellerel.Companion.App.Views;

namespace Ellerel.Companion.App.Tests;

public class DocumentTabTests
{
    private static DocumentTabViewModel Tab(string? sourceFile = null) =>
        new(TestSupport.Envelope(sourceFile), DateTimeOffset.Now, renderScaling: 1);

    [AvaloniaFact]
    public void HitTest_OnOverlappingBoxesPicksTheSmallest()
    {
        var tab = Tab();

        // Point (80, 60) lies inside both the 400 × 100 box and the 150 × 30 box on page index 1,
        // and the smaller box's element wins.
        Assert.Equal(4, tab.HitTest(1, new Point(80, 60))?.ElementId);
        Assert.Equal(3, tab.HitTest(1, new Point(300, 120))?.ElementId);
        Assert.Null(tab.HitTest(0, new Point(500, 500)));
    }

    [AvaloniaFact]
    public void SelectingNode_HighlightsSubtreeOnItsPagesAndAsksForFirstPage()
    {
        var tab = Tab();
        var requested = new List<int>();
        tab.BringPageIntoViewRequested += requested.Add;
        var table = tab.RootNodes[0].Children[1];

        tab.SelectNode(table.Children[0]);
        tab.SelectNode(table);

        Assert.True(table.IsExpanded);
        Assert.Empty(tab.Pages[0].Highlights);
        // Selecting the table highlights its own box and its child's box, both on page index 1,
        // and nothing on page index 0.
        Assert.Equal([new Rect(60, 40, 400, 100), new Rect(72, 50, 150, 30)], tab.Pages[1].Highlights);
        // Each selection asks once to bring page index 1 into view.
        Assert.Equal([1, 1], requested);
    }

    [AvaloniaFact]
    public void Search_CountsMatchesAndCyclesBothWays()
    {
        var tab = Tab();
        tab.SearchQuery = "hello";
        Assert.Equal("2 match(es)", tab.SearchStatus);

        // With no current match, Previous goes to the last match.
        tab.PreviousMatchCommand.Execute(null);
        Assert.Equal("2 of 2", tab.SearchStatus);
        Assert.Equal(4, tab.SelectedNode?.ElementId);
        // Next from the last match wraps to the first.
        tab.NextMatchCommand.Execute(null);
        Assert.Equal("1 of 2", tab.SearchStatus);
        tab.PreviousMatchCommand.Execute(null);
        Assert.Equal(4, tab.SelectedNode?.ElementId);

        tab.SearchQuery = "nothing";
        Assert.Equal("0 matches", tab.SearchStatus);
    }

    [AvaloniaFact]
    public void Ruler_ReadsTheDragAndIsErasedWhenTheModeIsTurnedOff()
    {
        var tab = Tab();
        tab.IsRulerMode = true;
        tab.Zoom = 2;

        tab.BeginRuler(0, new Point(100, 100));
        tab.UpdateRuler(new Point(340, 160));
        tab.EndRuler();

        // Screen distances are divided by zoom 2: (340 - 100) / 2 = 120 and (160 - 100) / 2 = 30,
        // and the square root of 120² + 30² is about 123.7.
        Assert.Equal("Δx 120 pt, Δy 30 pt, 123.7 pt", tab.RulerInfo);
        // The ruler line itself keeps the unscaled screen points.
        Assert.Equal(new RulerLineInfo(new Point(100, 100), new Point(340, 160)), tab.Pages[0].RulerLine);
        tab.IsRulerMode = false;
        Assert.Null(tab.Pages[0].RulerLine);
        Assert.Equal("", tab.RulerInfo);
    }

    [AvaloniaFact]
    public void Snap_WithinTheThresholdSnapsAndOutsideDoesNot()
    {
        var tab = Tab();
        tab.IsSnapMode = true;

        // (77, 54) is about 6.4 from (72, 50) and snaps to it, while (90, 62) is about 21.6 away
        // and does not.
        tab.UpdatePointer(0, new Point(77, 54));
        Assert.StartsWith("⌖ 72, 50 pt", tab.PointerInfo);
        Assert.Equal(new Point(72, 50), tab.Pages[0].SnapMarker);

        tab.UpdatePointer(0, new Point(90, 62));
        Assert.StartsWith("90, 62 pt - Paragraph", tab.PointerInfo);
        Assert.Null(tab.Pages[0].SnapMarker);
    }

    [AvaloniaFact]
    public void Issues_BadgeTheElementFullyAndItsAncestorsFaded()
    {
        var tab = Tab();
        var root = tab.RootNodes[0];
        var table = root.Children[1];

        // The element with the issue gets a badge at full opacity, each ancestor gets the same
        // badge at 0.4, and an unaffected sibling gets none.
        Assert.Equal(("🔺", 1.0), (table.Children[0].IssueBadge, table.Children[0].IssueBadgeOpacity));
        Assert.Equal(("🔺", 0.4), (table.IssueBadge, table.IssueBadgeOpacity));
        Assert.Equal(("🔺", 0.4), (root.IssueBadge, root.IssueBadgeOpacity));
        Assert.Equal("", root.Children[0].IssueBadge);
        // An issue with a known page is prefixed with that page, and an issue without one shows
        // only its code and text.
        Assert.Equal(["Page 2 - PAPY202 Content is wider than the space available: Too wide",
            "PAPY201 Text overflows its container: Lost"], tab.Issues.Select(issue => issue.DisplayText));
        Assert.Equal("🔺 2", tab.IssuesSummary);

        // Picked in the tab's issue list, and picked again after a click in the tree.
        var window = new Window { Content = new DocumentTabView { DataContext = tab }, Width = 1000, Height = 700 };
        window.Show();
        tab.IsIssuesPanelOpen = true;
        Dispatcher.UIThread.RunJobs();
        void Click(Control control)
        {
            // Clicks 8 pixels below the control's top, centred across it, so the click lands on
            // the row's own header.
            var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, 8), window)!.Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
        }
        var issueRow = window.GetVisualDescendants().OfType<ListBoxItem>().First();
        Click(issueRow);
        Assert.Same(table.Children[0], tab.SelectedNode);
        Click(window.GetVisualDescendants().OfType<TreeViewItem>().First());
        Assert.Same(root, tab.SelectedNode);
        // Repeating the first click must select the issue's node again after the tree click moved
        // the selection away.
        Click(issueRow);
        Assert.Same(table.Children[0], tab.SelectedNode);
    }

    [AvaloniaFact]
    public void Zoom_StopsAtItsBounds()
    {
        var tab = Tab();
        // Twenty steps are more than enough to reach each limit, 3.0 and 0.5.
        for (var i = 0; i < 20; i++) tab.ZoomInCommand.Execute(null);
        Assert.Equal(3.0, tab.Zoom);
        // Display width is the 612 pt page width times zoom.
        Assert.Equal(612 * 3.0, tab.Pages[0].DisplayWidth);
        for (var i = 0; i < 20; i++) tab.ZoomOutCommand.Execute(null);
        Assert.Equal(0.5, tab.Zoom);
    }

    [AvaloniaFact]
    public void OpenInEditor_WithoutSourceLocationSaysSo()
    {
        var tab = Tab();

        tab.OpenInEditor(tab.RootNodes[0].Children[0], EditorKind.VS_CODE);

        Assert.StartsWith("No source location captured", tab.Status);
    }

    [AvaloniaFact]
    public void OpenInEditor_StartsTheEditorFoundOnPathAtTheLine()
    {
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/editor"));
        var log = Path.GetTempFileName();
        var path = Environment.GetEnvironmentVariable("PATH");
        // The stub directory is put first on PATH so the stub editor is found before any installed
        // one, and EDITOR_STUB_LOG tells it where to write its arguments.
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        Environment.SetEnvironmentVariable("EDITOR_STUB_LOG", log);
        var tab = Tab("/src/Report.cs");

        try
        {
            tab.OpenInEditor(tab.RootNodes[0].Children[0], EditorKind.VS_CODE);
        }
        finally
        {
            // PATH is restored even if the call throws.
            Environment.SetEnvironmentVariable("PATH", path);
        }

        Assert.Equal("Opened Report.cs:20 in VS Code.", tab.Status);
        // The stub writes its log after the call returns, so the test waits for it.
        TestSupport.WaitFor(() => File.ReadAllText(log).Length > 0);
        // The stub receives VS Code's --goto argument in the form file:line.
        Assert.Equal("--goto /src/Report.cs:20\n", File.ReadAllText(log));
    }
}
