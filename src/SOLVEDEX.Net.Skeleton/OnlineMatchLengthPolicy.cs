/*
 * Picks the default deathmatch score goal from the actor count; the test is >=, so three actors
 * already get the large goal of 16, while two actors get 14.
 */
namespace SOLVEDEX.Net.Skeleton
{
    public static class OnlineMatchLengthPolicy
    {
        public const int SmallSessionPlayerThreshold = 3;
        public const int DefaultDeathMatchScoreGoalSmallSession = 14;
        public const int DefaultDeathMatchScoreGoalLargeSession = 16;

        public static int DefaultDeathMatchScoreGoal(int actorCount)
        {
            return actorCount >= SmallSessionPlayerThreshold
                ? DefaultDeathMatchScoreGoalLargeSession
                : DefaultDeathMatchScoreGoalSmallSession;
        }
    }
}
