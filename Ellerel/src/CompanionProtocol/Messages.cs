namespace Ellerel.CompanionProtocol;

/// <summary>
/// Answer to a ping: the running app and its protocol version.
/// </summary>
internal sealed record PingResponse(
    string App,
    int ProtocolVersion);

/// <summary>
/// A rendered document with its pages, element tree, hitboxes and issues.
/// </summary>
internal sealed record DocumentEnvelope(
    int Version,
    string Title,
    string PdfBase64,
    IReadOnlyList<PageDto> Pages,
    TreeNodeDto? Tree,
    IReadOnlyList<HitboxDto> Hitboxes,
    IReadOnlyList<IssueDto> Issues);
