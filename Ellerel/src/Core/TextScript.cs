/*
 * Three script positions; an unset value defaults to NORMAL, value zero.
 */
namespace Ellerel.Core
{
    public enum TextScript
    {
        NORMAL,
        SUPERSCRIPT,
        SUBSCRIPT
    }
}
