/*
 * Two leader styles; an unset TocLeader defaults to NONE, value zero.
 */
namespace Ellerel.Core
{
    public enum TocLeader
    {
        NONE,
        DOTS
    }
}
