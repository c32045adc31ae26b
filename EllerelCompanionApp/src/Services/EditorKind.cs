namespace Ellerel.Companion.App.Services;

/// <summary>
/// The editor a source location opens in. AUTO, the default, picks the first one found.
/// </summary>
internal enum EditorKind
{
    AUTO,
    RIDER,
    VS_CODE,
    VISUAL_STUDIO
}
