/*
 * Holds the server's lobby configuration, started either empty or from a matchmade roster. The
 * plain constructor checks the cast bound and sets revision 1, the random-map placeholder and the
 * default score goal. The roster constructor runs it first, then fills casts and teams per roster
 * seat and builds a bit mask of matchmade seats, from which IsMatchmade is derived. Lobby gestures
 * are only counted here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    internal static partial class TwoPlayerLobbyProcess
    {
        /// <summary>
        /// The server's authoritative lobby configuration: casts, hats, teams and host settings,
        /// with the revision that each change advances.
        /// </summary>
        private sealed partial class ServerCustomGameState
        {
            /// <summary>
            /// Six seats each; a cast of -1 marks a seat with no cast yet, while hats and teams
            /// start at 0.
            /// </summary>
            private readonly int[] castIndices = { -1, -1, -1, -1, -1, -1 };
            private readonly int[] hatIndices = new int[6];
            private readonly int[] teamAssignments = new int[6];
            /// <summary>
            /// Bit n set means seat n came from a roster; with zero roster seats the mask stays 0
            /// and the lobby does not read as matchmade.
            /// </summary>
            private readonly byte matchmadeSeatMask;
            private readonly int maximumCastIndex;
            private bool scoreGoalCustomized;

            public ServerCustomGameState(int maximumCastIndex)
            {
                if (!PlayableOnlineCustomGameSnapshot.IsMaximumCastIndexValid(maximumCastIndex))
                {
                    throw new ArgumentOutOfRangeException("maximumCastIndex");
                }
                this.maximumCastIndex = maximumCastIndex;
                Revision = 1u;
                MapId = PlayableOnlineCustomGameSnapshot.RandomMapPlaceholderId;
                ScoreGoal = OnlineMatchLengthPolicy.DefaultDeathMatchScoreGoal(0);
            }

            /// <summary>A matchmade lobby: every roster seat is occupied and READY, its cast
            /// resolved from the roster's creature against the published catalog.</summary>
            public ServerCustomGameState(int maximumCastIndex, MatchmadeRoster roster,
                IReadOnlyList<string> orderedCatalogSlugs)
                : this(maximumCastIndex)
            {
                if (roster == null)
                {
                    throw new ArgumentNullException("roster");
                }
                OnlineCastDefaultSource source;
                // The match-wide fallback cast is resolved once, before the loop, so every seat
                // that cannot resolve its own creature falls back to the same index.
                int defaultCast = MatchmadeLobbyPolicy.ResolveMatchDefaultCastIndex(
                    orderedCatalogSlugs, OnlineCastCatalogSlugs.IsRetired, out source);
                for (int seat = 0; seat < roster.SeatCount; seat++)
                {
                    int cast;
                    MatchmadeCastResolution resolution = MatchmadeLobbyPolicy.ResolveCastIndex(
                        roster.Seat(seat).CreatureSlug, orderedCatalogSlugs,
                        OnlineCastCatalogSlugs.IsRetired, defaultCast, out cast);
                    castIndices[seat] = cast;
                    teamAssignments[seat] = roster.Seat(seat).Team;
                    // For example, a two-seat roster sets bits 0 and 1, giving a mask of 3.
                    matchmadeSeatMask |= (byte)(1 << seat);
                    // An outcome other than Resolved still stores the cast it returned; this
                    // warning is the only trace that the seat was defaulted.
                    if (resolution != MatchmadeCastResolution.Resolved)
                    {
                        Debug.LogWarning("[SOLVEDEXNet] MATCHMADE_CAST_DEFAULTED seat=" + seat +
                            " cast=" + cast + " resolution=" + resolution);
                    }
                }
                TeamCount = roster.TeamCount;
            }

            public uint Revision { get; private set; }
            public int MapId { get; private set; }
            public int ScoreGoal { get; private set; }
            public bool IsMatchmade { get { return matchmadeSeatMask != 0; } }

            /// <summary>Lobby gestures seen so far (selection, READY, host settings, teams).</summary>
            public int LobbyGestureCount { get; private set; }

            public void NoteLobbyGesture()
            {
                LobbyGestureCount++;
            }
        }
    }
}
