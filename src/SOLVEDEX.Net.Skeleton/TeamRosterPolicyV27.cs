/*
 * Holds the pure team rules for rosters of up to six seats. A team count below 2 means no team
 * mode (an effective count of 0), and counts above 6 are clamped to 6. Seats get default teams in
 * round-robin order. Team completeness is checked only over seats marked occupied in a bitmask.
 * Score row ids are listed in ascending order, and a winning team id is resolved back to a seat
 * index.
 */
using System;
using System.Collections.Generic;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Regles pures du roster 1-6 equipes: defaut 1 + slot mod equipes,
    /// completude donnee par siege, lignes de score en id croissant, et
    /// vainqueur resolu vers le premier siege de son equipe.
    /// </summary>
    public static class TeamRosterPolicy
    {
        /// <summary>
        /// Team ids start at 1; 0 marks a seat with no team and also serves as the fallback index.
        /// </summary>
        public const int NoTeam = 0;
        public const int FirstTeam = 1;
        public const int LegacyTeamCount = 2;
        public const int MinimumTeamCount = 2;
        public const int MaximumTeamCount = 6;

        public static int DefaultTeamForSeat(int slot, int teamCount)
        {
            int effective = EffectiveTeamCount(teamCount);
            if (slot < 0 || effective == 0)
            {
                return NoTeam;
            }
            // Round-robin: with 3 teams, slots 0 to 5 get teams 1, 2, 3, 1, 2, 3; for example slot
            // 4 gives 1 + 4 % 3 = 2.
            return FirstTeam + (slot % effective);
        }

        public static int CountPopulatedTeams(
            int teamCount,
            IReadOnlyList<int> seatTeams,
            byte occupiedMask)
        {
            int effective = EffectiveTeamCount(teamCount);
            if (effective == 0 || seatTeams == null)
            {
                return 0;
            }
            int populated = 0;
            for (int team = FirstTeam; team <= effective; team++)
            {
                // Only slots 0 to 5 are checked, since those are the mask bits in use, and never
                // beyond the list length.
                for (int slot = 0; slot < seatTeams.Count && slot < 6; slot++)
                {
                    // A team counts once when any occupied seat belongs to it, and the break stops
                    // further counting for that team.
                    if ((occupiedMask & (1 << slot)) != 0 && seatTeams[slot] == team)
                    {
                        populated++;
                        break;
                    }
                }
            }
            return populated;
        }

        public static bool HasEveryTeamPopulated(
            int teamCount,
            IReadOnlyList<int> seatTeams,
            byte occupiedMask)
        {
            int effective = EffectiveTeamCount(teamCount);
            // Outside team mode there are no teams to fill, so the check passes.
            if (effective == 0)
            {
                return true;
            }
            return CountPopulatedTeams(teamCount, seatTeams, occupiedMask) == effective;
        }

        public static int CountStandingTeams(
            int teamCount,
            IReadOnlyList<int> standingMembersByTeam)
        {
            int effective = EffectiveTeamCount(teamCount);
            if (effective == 0 || standingMembersByTeam == null)
            {
                return 0;
            }
            // The list is indexed by team id and index 0 is skipped, so effective + 1 entries are
            // needed; a shorter list limits the check, for example 3 teams with a 3-entry list
            // checks teams 1 and 2 only.
            int count = effective + 1;
            if (count > standingMembersByTeam.Count)
            {
                count = standingMembersByTeam.Count;
            }
            int standing = 0;
            for (int team = FirstTeam; team < count; team++)
            {
                if (standingMembersByTeam[team] > 0)
                {
                    standing++;
                }
            }
            return standing;
        }

        public static bool IsTeamMode(int teamCount)
        {
            return teamCount >= MinimumTeamCount;
        }

        public static int EffectiveTeamCount(int teamCount)
        {
            if (!IsTeamMode(teamCount))
            {
                return 0;
            }
            // For example, 9 becomes 6, while 1 already returned 0 above.
            return teamCount > MaximumTeamCount ? MaximumTeamCount : teamCount;
        }

        /// <summary>Longueur d'un tableau indexe par equipe, index 0 compris.</summary>
        public static int TeamIndexedLength(int teamCount)
        {
            int effective = EffectiveTeamCount(teamCount);
            // At least the two legacy teams are sized, plus index 0: no teams or 2 teams give 3,
            // and 4 teams give 5.
            int wanted = effective > LegacyTeamCount ? effective : LegacyTeamCount;
            return wanted + 1;
        }

        public static int ClampTeamIndex(int team, int length)
        {
            if (length <= 0)
            {
                return 0;
            }
            // An out-of-range team maps to NoTeam rather than throwing; an empty length also gives
            // 0.
            return team >= 0 && team < length ? team : NoTeam;
        }

        public static int SpawnCampCount(int teamCount)
        {
            int effective = EffectiveTeamCount(teamCount);
            // Never fewer than two camps, even outside team mode.
            return effective <= LegacyTeamCount ? LegacyTeamCount : effective;
        }

        /// <summary>
        /// Equipes 1..N, puis les equipes des joueurs au-dela de N, en id
        /// croissant et sans doublon.
        /// </summary>
        public static void CollectScoreRowIds(
            int teamCount,
            IReadOnlyList<int> playerTeams,
            List<int> destination)
        {
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            // The list is cleared first, so it ends up holding 1 to effective and then any extra
            // team ids.
            destination.Clear();
            int effective = EffectiveTeamCount(teamCount);
            for (int team = FirstTeam; team <= effective; team++)
            {
                destination.Add(team);
            }
            if (playerTeams == null)
            {
                return;
            }

            // Each pass picks the smallest player team above the last one added and stops when
            // none is found. This sorts the extras and drops duplicates, and ids at or below the
            // effective count (0 included) are never added. For example, 2 teams with players on
            // 1, 5, 3, 5 gives 1, 2, 3, 5.
            int previous = effective;
            bool advanced = true;
            while (advanced)
            {
                advanced = false;
                int next = int.MaxValue;
                for (int slot = 0; slot < playerTeams.Count; slot++)
                {
                    int team = playerTeams[slot];
                    if (team > previous && team < next)
                    {
                        next = team;
                        advanced = true;
                    }
                }
                if (advanced)
                {
                    destination.Add(next);
                    previous = next;
                }
            }
        }

        public static int ResolveWinnerSeat(
            int winnerRowId,
            int teamCount,
            IReadOnlyList<int> seatTeams)
        {
            if (!IsTeamMode(teamCount))
            {
                // Outside team mode, the row id is returned unchanged as the seat.
                return winnerRowId;
            }
            if (winnerRowId < FirstTeam || seatTeams == null)
            {
                return -1;
            }
            // Returns the lowest slot whose team matches, or -1 when no seat has that team.
            for (int slot = 0; slot < seatTeams.Count; slot++)
            {
                if (seatTeams[slot] == winnerRowId)
                {
                    return slot;
                }
            }
            return -1;
        }
    }
}
