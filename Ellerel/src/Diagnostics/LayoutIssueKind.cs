namespace Ellerel.Diagnostics;

/// <summary>
/// The kinds of layout problem the issue detector reports. The names are the strings of
/// <c>IssueKinds</c>, which the companion looks up in <see cref="DiagnosticCatalog"/>.
/// </summary>
internal enum LayoutIssueKind
{
    HorizontalOverflow,
    PageBreakClipping,
    TextOverflow,
    ElementTooTall
}
