/*
 * Three boolean rules for closing or deciding a match when no human is connected, each a plain
 * conjunction of its flags.
 */
namespace SOLVEDEX.Net.Skeleton
{
    public static class OnlineNoHumanClosurePolicy
    {
        public static bool AllLeftDelayApplies(
            bool rejoinPossible,
            bool personaGame,
            int absentHumanSeats)
        {
            // A non-persona game needs only rejoin to be possible; a persona game also needs at
            // least one absent human seat.
            return rejoinPossible && (!personaGame || absentHumanSeats > 0);
        }

        public static bool IsDueAtEmptyShutdown(
            bool personaGame,
            bool matchLive,
            bool resultAlreadyCaptured,
            bool firstRoundEntered)
        {
            return personaGame && matchLive && !resultAlreadyCaptured && firstRoundEntered;
        }

        public static bool ReplacesI9(
            bool personaGame,
            bool decidedWithoutConnectedHuman)
        {
            return personaGame && decidedWithoutConnectedHuman;
        }
    }
}
