/*
 * Keeps a per-killer streak of kills close together in server time and turns the streak length
 * into an alert level. ObserveKill first filters events by id order, then restarts the killer's
 * count if there was no earlier kill or the gap exceeds the window, then increments it. ResetRound
 * clears every slot but keeps lastObservedEventId, so id ordering continues across rounds.
 */
using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Groups very recent successive kills by the same killer into a Double/Triple/Multi alert.
    /// </summary>
    public sealed class OnlineMultiKillLedger
    {
        /// <summary>
        /// Values 2 and 3 equal the streak length, and MultiKill covers four or more.
        /// </summary>
        public enum Alert
        {
            None = 0,
            DoubleKill = 2,
            TripleKill = 3,
            MultiKill = 4
        }

        private readonly int actorCount;
        private readonly float recentKillWindowSeconds;
        private readonly int[] recentKills;
        private readonly float[] lastKillTimeSeconds;
        private readonly bool[] hasKill;
        private uint lastObservedEventId;

        public OnlineMultiKillLedger(int actorCount, float recentKillWindowSeconds)
        {
            // The window must be strictly positive; NaN fails the comparison and is rejected as
            // well.
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
                throw new ArgumentOutOfRangeException("actorCount");
            if (!(recentKillWindowSeconds > 0f))
                throw new ArgumentOutOfRangeException("recentKillWindowSeconds");
            this.actorCount = actorCount;
            this.recentKillWindowSeconds = recentKillWindowSeconds;
            recentKills = new int[actorCount];
            lastKillTimeSeconds = new float[actorCount];
            hasKill = new bool[actorCount];
        }

        public int ActorCount { get { return actorCount; } }
        public float RecentKillWindowSeconds { get { return recentKillWindowSeconds; } }
        public uint LastObservedEventId { get { return lastObservedEventId; } }

        public int RecentKills(int slot)
        {
            if (slot < 0 || slot >= actorCount)
                throw new ArgumentOutOfRangeException("slot");
            return recentKills[slot];
        }

        /// <summary>Records one server event. Stale/duplicate/self events do not alert.</summary>
        public Alert ObserveKill(uint eventId, int killerSlot, int victimSlot, float serverTimeSeconds)
        {
            // Id 0 skips the ordering check and never advances the last id. Non-zero ids must
            // strictly increase, and the id is recorded before the slot checks, so an event with
            // an invalid killer still consumes its id.
            if (eventId != 0u && eventId <= lastObservedEventId)
                return Alert.None;
            if (eventId != 0u)
                lastObservedEventId = eventId;
            if (killerSlot < 0 || killerSlot >= actorCount || killerSlot == victimSlot)
                return Alert.None;

            // A gap exactly equal to the window continues the streak. Example with window 4: kills
            // at 10, 13 and 17 give 1, 2 and 3 (Double, then Triple); a kill at 22 has gap 5 and
            // restarts at 1 with no alert.
            if (!hasKill[killerSlot] || serverTimeSeconds - lastKillTimeSeconds[killerSlot] > recentKillWindowSeconds)
                recentKills[killerSlot] = 0;
            hasKill[killerSlot] = true;
            lastKillTimeSeconds[killerSlot] = serverTimeSeconds;
            recentKills[killerSlot]++;

            switch (recentKills[killerSlot])
            {
                case 2: return Alert.DoubleKill;
                case 3: return Alert.TripleKill;
                default: return recentKills[killerSlot] > 3 ? Alert.MultiKill : Alert.None;
            }
        }

        public void ResetRound()
        {
            for (int i = 0; i < actorCount; i++)
            {
                recentKills[i] = 0;
                lastKillTimeSeconds[i] = 0f;
                hasKill[i] = false;
            }
        }
    }
}
