/*
 * Holds one validated lobby state for a custom game. It covers the map, score goal, time-effects
 * flag and team mode, plus a cast, hat, team, ready bit and occupied bit for each seat. The full
 * constructor checks every scalar, mask and seat before it stores anything, and it clones the
 * three per-seat arrays, so a built snapshot cannot be changed through the caller's arrays. A
 * change is made by building a new snapshot with a new nonzero revision, as the hat-replacing
 * method does. The public static range checks are the same ones the constructor applies.
 */
using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Immutable lobby snapshot covering every seat of a custom game.
    /// </summary>
    public sealed class PlayableOnlineCustomGameSnapshot
    {
        /// <summary>
        /// Minimum and maximum map ids are both zero, so IsMapIdValid accepts only map id 0, the
        /// same value as the random-map placeholder.
        /// </summary>
        public const int RandomMapPlaceholderId = 0;
        public const int MinimumMapId = 0;
        public const int MaximumMapId = 0;
        public const int MinimumScoreGoal = 1;
        /// <summary>
        /// Score goals run from 1 to 30 inclusive, so a goal of 0 is rejected.
        /// </summary>
        public const int MaximumScoreGoal = 30;
        public const int MinimumCastIndex = 0;
        /// <summary>
        /// The unselected cast is -1, which sits below MinimumCastIndex, so it never counts as
        /// selected; every empty seat must hold exactly this value.
        /// </summary>
        public const int UnselectedCastIndex = -1;
        /// <summary>
        /// This bounds the per-snapshot MaximumCastIndex, not the casts directly; each snapshot's
        /// casts are checked against its own MaximumCastIndex.
        /// </summary>
        public const int MaximumWireCastIndex = 254;
        public const int MinimumHatIndex = 0;
        /// <summary>
        /// Hats run from 0 to 37 for every seat, and an empty seat must keep hat 0.
        /// </summary>
        public const int MaximumHatIndex = 37;
        public const int TimeEffectsDisabled = 0;
        public const int TimeEffectsEnabled = 1;
        public const int NoTeams = 0;
        /// <summary>
        /// With NoTeams at 0 and online teams from 2 to 3, the only valid team-count values are 0,
        /// 2 and 3; a team count of 1 is rejected.
        /// </summary>
        public const int MinimumOnlineTeamCount = 2;
        public const int MaximumOnlineTeamCount = 3;
        /// <summary>
        /// These are private copies of length MaximumPlayers, indexed by seat, and are read only
        /// through the slot getters, so they never change after construction.
        /// </summary>
        private readonly int[] castIndices;
        private readonly int[] hatIndices;
        private readonly int[] teamAssignments;

        // Nonzero revision of this snapshot.
        public uint Revision { get; }
        public int MapId { get; }
        public int ScoreGoal { get; }
        /// <summary>
        /// This is the per-snapshot upper bound for a selected cast, kept within 0..254 by the
        /// constructor.
        /// </summary>
        public int MaximumCastIndex { get; }
        /// <summary>
        /// Bit n stands for seat n; the constructor keeps ReadyMask a subset of OccupiedMask.
        /// </summary>
        public byte ReadyMask { get; }
        public byte OccupiedMask { get; }
        public int TimeEffectsWireValue { get; }
        /// <summary>
        /// Because the constructor admits only the wire values 0 and 1, this is true exactly when
        /// the wire value is 1.
        /// </summary>
        public bool TimeEffectsRequested
        {
            get { return TimeEffectsWireValue != TimeEffectsDisabled; }
        }

        // 0 means v25 free-for-all; 2..3 are authoritative online teams.
        public int TeamCount { get; }

        // True once a matchmade snapshot has passed MatchmadeLobbyPolicy (balanced six-seat geometry
        // and the non-compacting identity rule).
        public bool Matchmade { get; }

        /// <summary>
        /// Builds a free-for-all, non-matchmade snapshot. The fresh int array is all zeros, which
        /// equals NoTeams, the only assignment IsTeamAssignmentValid accepts when the team count is
        /// NoTeams.
        /// </summary>
        internal PlayableOnlineCustomGameSnapshot (uint revision,
                                                   int mapId,
                                                   int scoreGoal,
                                                   int[] castIndices,
                                                   int[] hatIndices,
                                                   byte readyMask,
                                                   byte occupiedMask,
                                                   int timeEffectsWireValue,
                                                   int maximumCastIndex)
            : this(revision, mapId, scoreGoal, castIndices, hatIndices, readyMask, occupiedMask,
                   timeEffectsWireValue, NoTeams, new int[OnlineSessionPolicy.MaximumPlayers], maximumCastIndex, matchmade: false)
        {
        }

        /// <summary>
        /// Validates in stages: scalar arguments, array lengths, the two masks, each seat, then the
        /// matchmade rules. Any failure throws before a single property is set, so a half-built
        /// snapshot is never observable.
        /// </summary>
        internal PlayableOnlineCustomGameSnapshot (uint revision,
                                                   int mapId,
                                                   int scoreGoal,
                                                   int[] castIndices,
                                                   int[] hatIndices,
                                                   byte readyMask,
                                                   byte occupiedMask,
                                                   int timeEffectsWireValue,
                                                   int teamCount,
                                                   int[] teamAssignments,
                                                   int maximumCastIndex,
                                                   bool matchmade)
        {
            if (revision == 0UL)
            {
                throw new ArgumentOutOfRangeException("revision");
            }
            if (!IsMapIdValid(mapId))
            {
                throw new ArgumentOutOfRangeException("mapId");
            }
            if (!IsScoreGoalValid(scoreGoal))
            {
                throw new ArgumentOutOfRangeException("scoreGoal");
            }
            if (!IsTimeEffectsWireValueValid(timeEffectsWireValue))
            {
                throw new ArgumentOutOfRangeException("timeEffectsWireValue");
            }
            if (!IsTeamCountWireValueValid(teamCount))
            {
                throw new ArgumentOutOfRangeException("teamCount");
            }
            if (!IsMaximumCastIndexValid(maximumCastIndex))
            {
                throw new ArgumentOutOfRangeException("maximumCastIndex");
            }
            // Each per-seat array must be exactly MaximumPlayers long; the seat loops here and in
            // HasSameContent index every slot without further bounds checks.
            if (castIndices == null || castIndices.Length != OnlineSessionPolicy.MaximumPlayers)
            {
                throw new ArgumentException("Custom-game casts must cover every lobby seat.", "castIndices");
            }
            if (hatIndices == null || hatIndices.Length != OnlineSessionPolicy.MaximumPlayers)
            {
                throw new ArgumentException("Custom-game hats must cover every lobby seat.", "hatIndices");
            }
            if (teamAssignments == null || teamAssignments.Length != OnlineSessionPolicy.MaximumPlayers)
            {
                throw new ArgumentException("Custom-game teams must cover every lobby seat.", "teamAssignments");
            }
            // occupiedMask may set only bits inside OnlineSessionPolicy.MaximumOccupiedMask.
            if ((occupiedMask & ~OnlineSessionPolicy.MaximumOccupiedMask) != 0)
            {
                throw new ArgumentOutOfRangeException("occupiedMask");
            }
            // READY cannot precede occupancy.
            if ((readyMask & ~occupiedMask) != 0)
            {
                // Example: occupied 0b0011 with ready 0b0101 leaves 0b0100 in readyMask &
                // ~occupiedMask, so seat 2, which is ready but empty, throws here.
                throw new ArgumentException("READY seats must be occupied.", "readyMask");
            }
            // Range checks apply to every seat, occupied or not. After them, an empty seat must
            // hold cast -1 and hat 0, and a ready seat must hold a selected cast.
            for (int slot = 0; slot < OnlineSessionPolicy.MaximumPlayers; slot++)
            {
                bool occupied = (occupiedMask & (1 << slot)) != 0;
                if (!IsCastIndexValidOrUnselected(castIndices[slot], maximumCastIndex))
                {
                    throw new ArgumentOutOfRangeException("castIndices");
                }
                if (!IsHatIndexValid(hatIndices[slot]))
                {
                    throw new ArgumentOutOfRangeException("hatIndices");
                }
                if (!IsTeamAssignmentValid(teamCount, teamAssignments[slot]))
                {
                    throw new ArgumentOutOfRangeException("teamAssignments");
                }
                // Example: an empty seat with hat 3 throws here even though 3 is a valid hat
                // index.
                if (!occupied && (castIndices[slot] != UnselectedCastIndex || hatIndices[slot] != MinimumHatIndex))
                {
                    throw new ArgumentException("An empty lobby seat cannot retain a visual identity.", "occupiedMask");
                }
                // A ready seat holding cast -1 passes the earlier range check, because -1 is
                // allowed as unselected, but it fails here.
                if ((readyMask & (1 << slot)) != 0
                    && !IsCastIndexSelected(castIndices[slot], maximumCastIndex))
                {
                    throw new ArgumentException("A READY seat must have a selected cast index.", "readyMask");
                }
            }
            // Team geometry is checked only in team modes, using the occupied-seat count; a
            // free-for-all matchmade roster skips that check but still needs a dense occupied mask
            // and ready bits equal to the occupied bits.
            if (matchmade)
            {
                // Queue-built rosters arrive frozen and pre-balanced, so every seat counts as READY
                // and identity stays non-compacting.
                if (teamCount != NoTeams
                    && !MatchmadeLobbyPolicy.IsTeamGeometryValid(teamCount, teamAssignments,
                        OnlineSessionPolicy.CountOccupiedSlots(occupiedMask)))
                {
                    throw new ArgumentException(
                        "A matchmade team roster must have six balanced seats.", "teamCount");
                }
                if (!OnlineSessionPolicy.IsDenseOccupiedMask(occupiedMask))
                {
                    throw new ArgumentException(
                        "A matchmade roster seats every account without compaction.", "occupiedMask");
                }
                if (readyMask != occupiedMask)
                {
                    throw new ArgumentException(
                        "A matchmade roster is frozen by the backend, not by READY.", "readyMask");
                }
            }
            // The document is stored only after all seat fields pass validation.
            Revision = revision;
            MapId = mapId;
            ScoreGoal = scoreGoal;
            MaximumCastIndex = maximumCastIndex;
            // Array.Clone gives each snapshot its own int arrays, so later edits to the caller's
            // arrays do not reach this snapshot.
            this.castIndices = (int[])castIndices.Clone();
            this.hatIndices = (int[])hatIndices.Clone();
            this.teamAssignments = (int[])teamAssignments.Clone();
            ReadyMask = readyMask;
            OccupiedMask = occupiedMask;
            TimeEffectsWireValue = timeEffectsWireValue;
            TeamCount = teamCount;
            Matchmade = matchmade;
        }

        // Keeps every seat field; only the revision and the hat choices change.
        internal PlayableOnlineCustomGameSnapshot AvecLesChapeaux (uint revision, int[] chapeaux)
        {
            // Routes through the full constructor, so the new hat array is range-checked and
            // cloned, an empty seat still needs hat 0, and a zero revision throws. This snapshot
            // is left unchanged.
            return new PlayableOnlineCustomGameSnapshot(
                revision, MapId, ScoreGoal, castIndices, chapeaux, ReadyMask, OccupiedMask,
                TimeEffectsWireValue, TeamCount, teamAssignments, MaximumCastIndex, Matchmade);
        }

        /// <summary>
        /// Returns false for null. Revision is part of the comparison, so two snapshots with
        /// identical seats but different revisions are not equal. Per-seat comparison relies on
        /// both arrays being MaximumPlayers long.
        /// </summary>
        internal bool HasSameContent (PlayableOnlineCustomGameSnapshot other)
        {
            if (other == null ||
                Revision != other.Revision ||
                MapId != other.MapId ||
                ScoreGoal != other.ScoreGoal ||
                MaximumCastIndex != other.MaximumCastIndex ||
                ReadyMask != other.ReadyMask ||
                OccupiedMask != other.OccupiedMask ||
                TimeEffectsWireValue != other.TimeEffectsWireValue ||
                TeamCount != other.TeamCount ||
                Matchmade != other.Matchmade)
            {
                return false;
            }
            for (int slot = 0; slot < OnlineSessionPolicy.MaximumPlayers; slot++)
            {
                if (castIndices[slot] != other.castIndices[slot] ||
                    hatIndices[slot] != other.hatIndices[slot] ||
                    teamAssignments[slot] != other.teamAssignments[slot])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// GetCastIndex throws for an out-of-range slot first; a seat holding -1, or a cast above
        /// this snapshot's MaximumCastIndex, yields false.
        /// </summary>
        public bool HasSelection (int slot)
        {
            return IsCastIndexSelected(GetCastIndex(slot));
        }

        /// <summary>
        /// ValidateSlot throws before the shift, so an out-of-range slot never reads a stray mask
        /// bit.
        /// </summary>
        public bool IsReady (int slot)
        {
            ValidateSlot(slot);
            return (ReadyMask & (1 << slot)) != 0;
        }

        public bool IsOccupied (int slot)
        {
            ValidateSlot(slot);
            return (OccupiedMask & (1 << slot)) != 0;
        }

        /// <summary>
        /// Both team properties hand TeamRosterPolicy the team count, the private assignment array
        /// and OccupiedMask.
        /// </summary>
        public bool HasPlayableTeamPopulation
        {
            get { return TeamRosterPolicy.HasEveryTeamPopulated(TeamCount, teamAssignments, OccupiedMask); }
        }

        public int PopulatedTeamCount
        {
            get { return TeamRosterPolicy.CountPopulatedTeams(TeamCount, teamAssignments, OccupiedMask); }
        }

        /// <summary>
        /// Counts occupied seats, not ready ones.
        /// </summary>
        public int ActorCount
        {
            get { return OnlineSessionPolicy.CountOccupiedSlots(OccupiedMask); }
        }

        /// <summary>
        /// True only when four conditions hold: the player count is supported, every occupied seat
        /// is ready, every occupied seat has a selected cast, and, unless the roster is matchmade,
        /// no two occupied seats share a cast.
        /// </summary>
        public bool IsFrozen
        {
            get
            {
                if (OnlineSessionPolicy.IsSupportedPlayerCount(ActorCount) == false
                    || ReadyMask != OccupiedMask)
                {
                    return false;
                }
                // Unoccupied seats are skipped, because the constructor forces them to cast -1,
                // which would fail the selection test below.
                for (int slot = 0; slot < OnlineSessionPolicy.MaximumPlayers; slot++)
                {
                    if (IsOccupied(slot) == false)
                    {
                        continue;
                    }
                    // Guards a malformed invocation from launching an unselected local actor.
                    if (IsCastIndexSelected(castIndices[slot]) == false)
                    {
                        return false;
                    }
                    // A matchmade roster may seat duplicate casts.
                    if (Matchmade == false)
                    {
                        // Each occupied seat is compared only with later seats, so each pair is
                        // checked once. For example, seats 0 and 2 both holding cast 4 make the
                        // lobby not frozen.
                        for (int other = slot + 1; other < OnlineSessionPolicy.MaximumPlayers; other++)
                        {
                            if (IsOccupied(other) && castIndices[slot] == castIndices[other])
                            {
                                return false;
                            }
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Each slot getter throws ArgumentOutOfRangeException for a slot outside
        /// 0..MaximumPlayers-1.
        /// </summary>
        public int GetCastIndex (int slot)
        {
            ValidateSlot(slot);
            return castIndices[slot];
        }

        public int GetHatIndex (int slot)
        {
            ValidateSlot(slot);
            return hatIndices[slot];
        }

        public int GetTeamAssignment (int slot)
        {
            ValidateSlot(slot);
            return teamAssignments[slot];
        }

        // Any cast from zero up to the maximum cast index counts as selected; the unselected
        // index returns false.
        public bool IsCastIndexSelected (int castIndex)
        {
            return IsCastIndexSelected(castIndex, MaximumCastIndex);
        }

        /// <summary>
        /// An invalid maximum makes every cast unselected. With a maximum of 11, cast 11 is
        /// selected, while 12 and -1 are not.
        /// </summary>
        public static bool IsCastIndexSelected (int castIndex, int maximumCastIndex)
        {
            return IsMaximumCastIndexValid(maximumCastIndex)
                && castIndex >= MinimumCastIndex && castIndex <= maximumCastIndex;
        }

        public static bool IsMapIdValid (int mapId)
        {
            return MinimumMapId <= mapId && mapId <= MaximumMapId;
        }

        public static bool IsScoreGoalValid (int scoreGoal)
        {
            return MinimumScoreGoal <= scoreGoal && scoreGoal <= MaximumScoreGoal;
        }

        /// <summary>
        /// With a maximum of 0, only cast 0 can be selected.
        /// </summary>
        public static bool IsMaximumCastIndexValid (int maximumCastIndex)
        {
            return maximumCastIndex >= MinimumCastIndex && maximumCastIndex <= MaximumWireCastIndex;
        }

        public static bool IsHatIndexValid (int hatIndex)
        {
            return MinimumHatIndex <= hatIndex && hatIndex <= MaximumHatIndex;
        }

        public static bool IsTimeEffectsWireValueValid(int value)
        {
            return value == TimeEffectsDisabled || value == TimeEffectsEnabled;
        }

        public static bool IsTeamCountWireValueValid(int value)
        {
            return value == NoTeams
                || (MinimumOnlineTeamCount <= value && value <= MaximumOnlineTeamCount);
        }

        // Free-for-all treats every seat as teamless. Team modes require a team from 1 up to the
        // team count.
        public static bool IsTeamAssignmentValid (int teamCount, int team)
        {
            // Example: with a team count of 3, team 0 and team 4 are rejected and team 3 passes.
            // With NoTeams, only team 0 passes, and a team count of 1 fails the wire check.
            if (teamCount == NoTeams)
            {
                return team == NoTeams;
            }
            return IsTeamCountWireValueValid(teamCount)
                && team >= 1 && team <= teamCount;
        }

        /// <summary>
        /// Accepts -1 even though it is not a selected cast; the ready-seat and empty-seat rules in
        /// the constructor decide where -1 may appear.
        /// </summary>
        private static bool IsCastIndexValidOrUnselected (int castIndex, int maximumCastIndex)
        {
            return castIndex == UnselectedCastIndex || IsCastIndexSelected(castIndex, maximumCastIndex);
        }

        /// <summary>
        /// Shared by all slot accessors; valid slots are 0 up to MaximumPlayers minus one.
        /// </summary>
        private static void ValidateSlot (int slot)
        {
            if (slot < 0 || slot >= OnlineSessionPolicy.MaximumPlayers)
            {
                throw new ArgumentOutOfRangeException("slot");
            }
        }
    }
}
