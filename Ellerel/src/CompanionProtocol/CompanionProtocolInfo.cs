/*
 * Constants shared with the companion: the protocol version stamped into each envelope, the
 * default port for CompanionOptions, and the issue kind strings.
 */
namespace Ellerel.CompanionProtocol;

internal static class CompanionProtocolInfo
{
    public const int VERSION = 2;
    public const int DEFAULT_PORT = 12500;
    public const string APP_ID = "ellerel-companion";
}

internal static class IssueKinds
{
    public const string HORIZONTAL_OVERFLOW = "HorizontalOverflow";
    public const string PAGE_BREAK_CLIPPING = "PageBreakClipping";
    public const string TEXT_OVERFLOW = "TextOverflow";
    public const string ELEMENT_TOO_TALL = "ElementTooTall";
}
