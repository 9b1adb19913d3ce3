/*
 * A finished match closes once idle for 300 seconds or more; NaN never closes.
 */
namespace SOLVEDEX.Net.Skeleton
{
    public static class OnlinePostMatchIdlePolicy
    {
        public const double IdleSeconds = 300d;

        public static bool ShouldClose(double idleSeconds)
        {
            return !double.IsNaN(idleSeconds) && idleSeconds >= IdleSeconds;
        }
    }
}
