/*
 * Internal three-state merge marker; an unset value defaults to NONE, zero.
 */
namespace Ellerel.Renderers.Docx
{
    internal enum DocxVerticalMerge
    {
        NONE,
        RESTART,
        CONTINUE
    }
}
