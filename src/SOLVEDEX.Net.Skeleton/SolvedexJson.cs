/*
 * Declares six JSON value kinds, with Null as zero.
 */
namespace SOLVEDEX.Net.Skeleton
{
    public enum SolvedexJsonKind : byte
    {
        Null    = 0,
        Boolean = 1,
        Integer = 2,
        String  = 3,
        Array   = 4,
        Object  = 5
    }
}
