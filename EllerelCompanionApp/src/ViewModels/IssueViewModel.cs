using Ellerel.CompanionProtocol;

namespace Ellerel.Companion.App.ViewModels;

/// <summary>
/// One entry in a tab's issue list, tied to the tree node of the element it names so selecting it
/// can reveal that node.
/// </summary>
internal sealed class IssueViewModel
{
    public IssueViewModel(IssueDto dto, TreeNodeViewModel node)
    {
        ElementId = dto.ElementId;
        Kind = dto.Kind;
        Node = node;
        DisplayText = Describe(dto);
    }

    public int ElementId { get; }
    public string Kind { get; }
    public TreeNodeViewModel Node { get; }
    public string DisplayText { get; }

    /// <summary>
    /// Falls back to the raw kind string when the catalog has no entry for it, so an unknown kind
    /// still shows.
    /// </summary>
    private static string Describe(IssueDto dto)
    {
        Ellerel.Diagnostics.DiagnosticInfo? diag =
            Ellerel.Diagnostics.DiagnosticCatalog.ForIssueKind(dto.Kind);
        // The catalog entry is the source of truth for the issue's title;
        // the dump's own `Message` may narrate the same fact but the
        // companion shows the st00x id + short title so the panel reads
        // in the same vocabulary as `ellerel --explain`.
        string titlePart = diag is null
            ? dto.Kind
            : $"{diag.Id} {diag.Title}";
        // PageIndex is zero-based; users see one-based numbers, so index 0 reads as "Page 1".
        if (dto.PageIndex is int page)
            return $"Page {page + 1} - {titlePart}: {dto.Message}";
        return $"{titlePart}: {dto.Message}";
    }
}
