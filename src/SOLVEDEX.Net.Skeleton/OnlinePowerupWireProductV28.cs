/*
 * Declares a [Flags] enum of discard reasons with one bit for each, so several reasons combine
 * with bitwise OR.
 */
using System;

namespace SOLVEDEX.Net.Skeleton
{
    [Flags]
    public enum OnlinePowerupWireDiscardV28
    {
        None           = 0,
        OutsideProduct = 1 << 0,
        ReverseTimer   = 1 << 1,
        Disguise       = 1 << 2,
        DisguiseSeed   = 1 << 3,
        Trail          = 1 << 4,
        Countercharge  = 1 << 5,
        ReviveProgress = 1 << 6
    }
}
