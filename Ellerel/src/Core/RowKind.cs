/*
 * Three row kinds; an unset RowKind defaults to BODY, value zero.
 */
namespace Ellerel.Core
{
    public enum RowKind
    {
        BODY,
        HEADER,
        FOOTER
    }
}
