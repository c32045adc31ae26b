using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Ellerel.Companion.App.ViewModels;

namespace Ellerel.Companion.App.Views;

/// <summary>
/// One document tab. It only routes pointer gestures on the pages to the tab's view model and
/// scrolls a page into view when the view model asks for it.
/// </summary>
internal sealed partial class DocumentTabView : UserControl
{
    private DocumentTabViewModel? _subscribed;
    // The page a ruler drag began on; the drag is measured relative to it.
    private PageView? _rulerPage;

    public DocumentTabView() => InitializeComponent();

    private DocumentTabViewModel? ViewModel => DataContext as DocumentTabViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        Subscribe(ViewModel);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        Subscribe(null);
    }

    private void Subscribe(DocumentTabViewModel? tab)
    {
        if (_subscribed is not null) _subscribed.BringPageIntoViewRequested -= BringPageIntoView;
        _subscribed = tab;
        if (tab is not null) tab.BringPageIntoViewRequested += BringPageIntoView;
    }

    private void BringPageIntoView(int pageIndex) => PageList.ContainerFromIndex(pageIndex)?.BringIntoView();

    /// <summary>The page under the pointer and the pointer's position on it, or null off the pages.</summary>
    private static (PageView Page, int PageIndex, Point Position)? PageAt(PointerEventArgs e)
    {
        var page = (e.Source as Visual)?.FindAncestorOfType<PageView>(includeSelf: true);
        return page?.DataContext is PageViewModel model ? (page, model.PageIndex, e.GetPosition(page)) : null;
    }

    private void OnPagePointerMoved(object? sender, PointerEventArgs e)
    {
        if (ViewModel is not { } tab) return;
        if (tab.IsRulerDragging && _rulerPage is not null)
        {
            tab.UpdateRuler(e.GetPosition(_rulerPage));
            return;
        }

        if (PageAt(e) is { } hit) tab.UpdatePointer(hit.PageIndex, hit.Position);
        else tab.ClearPointer();
    }

    private void OnPagePointerExited(object? sender, PointerEventArgs e) => ViewModel?.ClearPointer();

    private void OnPagePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (ViewModel is not { } tab || PageAt(e) is not { } hit
            || !e.GetCurrentPoint(hit.Page).Properties.IsLeftButtonPressed) return;

        if (tab.IsRulerMode)
        {
            _rulerPage = hit.Page;
            tab.BeginRuler(hit.PageIndex, hit.Position);
            e.Pointer.Capture(PageList);
        }
        else if (tab.HitTest(hit.PageIndex, hit.Position) is { } node)
        {
            // Ctrl+Click (Cmd+Click on macOS) jumps to the element's source; a plain click selects it.
            if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
                tab.OpenInEditor(node, (TopLevel.GetTopLevel(this)?.DataContext as MainWindowViewModel)?.Editor ?? default);
            else
                tab.SelectNode(node);
        }

        e.Handled = true;
    }

    private void OnPagePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (ViewModel is not { IsRulerDragging: true } tab) return;
        tab.EndRuler();
        _rulerPage = null;
        e.Pointer.Capture(null);
    }

    private void OnIssueSelected(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } tab && (sender as ListBox)?.SelectedItem is IssueViewModel issue) tab.SelectIssue(issue);
    }
}
