/*
 * Mirrors a TreeNodeDto tree as view-model nodes with parent links, built recursively in the
 * constructor, so a root's whole subtree exists once the root is constructed. Roots start expanded
 * and all other nodes collapsed. ExpandAncestors opens the path down to a node, and
 * SubtreeElementIds lists a node's element ids.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Ellerel.CompanionProtocol;


namespace Ellerel.Companion.App.ViewModels;

internal sealed partial class TreeNodeViewModel : ObservableObject
{
    public TreeNodeViewModel(TreeNodeDto dto, TreeNodeViewModel? parent)
    {
        Parent = parent;
        ElementId = dto.Id;
        Kind = dto.Kind;
        SourceFile = dto.SourceFile;
        SourceLine = dto.SourceLine;
        SearchText = dto.SearchText;
        // For Kind "Text" with label "Hello" this gives "Text - Hello"; an empty label leaves just
        // "Text".
        DisplayText = dto.Label.Length == 0 ? dto.Kind : $"{dto.Kind} - {dto.Label}";

        // Each child gets this node as its parent, and recursion depth equals the depth of the DTO
        // tree.
        Children = [.. dto.Children.Select(child => new TreeNodeViewModel(child, this))];
        IsExpanded = parent is null;
    }

    public string SearchText { get; }
    public TreeNodeViewModel? Parent { get; }
    public int ElementId { get; }
    public string Kind { get; }
    public string DisplayText { get; }
    public string? SourceFile { get; }
    public int? SourceLine { get; }
    public IReadOnlyList<TreeNodeViewModel> Children { get; }
    [ObservableProperty] public partial bool IsExpanded { get; set; }
    [ObservableProperty] public partial string IssueBadge { get; set; } = "";
    /// <summary>
    /// Opacity of the badge text. A node carrying no issues renders with
    /// `IssueBadge` empty, so the value only matters when a badge is shown.
    /// </summary>
    [ObservableProperty] public partial double IssueBadgeOpacity { get; set; } = 1.0;
    /// <summary>
    /// Yields lazily in pre-order: a root 1 with children 2 (which has child 4) and 3 yields 1, 2,
    /// 4, 3.
    /// </summary>
    public IEnumerable<int> SubtreeElementIds()
    {
        yield return ElementId;
        foreach (TreeNodeViewModel child in Children)
            foreach (var id in child.SubtreeElementIds())
                yield return id;
    }

    public void ExpandAncestors()
    {
        // The loop starts at the parent, so the node itself keeps its own expansion state.
        for (TreeNodeViewModel? parent = Parent; parent is not null; parent = parent.Parent)
            parent.IsExpanded = true;
    }
}
