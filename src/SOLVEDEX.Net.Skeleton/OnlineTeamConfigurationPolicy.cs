using System;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>Host-only identity and pre-combat checks for online team configuration.</summary>
    public static class OnlineTeamConfigurationPolicy
    {
        /// <summary>
        /// Validators return one of these reason strings, or null when the request is accepted.
        /// </summary>
        public const string EmitterMismatch = "emetteur-non-proprietaire";
        public const string EmitterRevokedByCompaction = "emetteur-siege-revoque-par-compaction";
        public const string MatchAlreadyStarted = "partie-deja-lancee";
        public const string AssignmentOutOfRange = "equipe-hors-plage";
        /// <summary>Only the host (slot 0) may change the team count.</summary>
        public const string TeamCountHostOnly = "compte-equipes-reserve-au-siege-0";
        public const string TeamCountOutOfRange = "compte-equipes-hors-plage";

        // peerSlot is the sender's slot taken from the transport link; claimedSourceSlot is the slot
        // the request claims to come from. Both must match before any request below is accepted.
        public static string ValidateAssignment(int peerSlot, int claimedSourceSlot, bool matchStarted, int teamCount, int requestedTeam)
        {
            // Identity and match-started checks run before the range check, so a mismatched
            // emitter is reported even when the team is also out of range.
            string common = ValidateCommon(peerSlot, claimedSourceSlot, matchStarted);
            if (common != null) return common;
            if (!IsAssignmentRequestValid(teamCount, requestedTeam)) return AssignmentOutOfRange;
            return null;
        }

        /// <summary>Range check of a requested team, without transport identity.</summary>
        public static bool IsAssignmentRequestValid(int teamCount, int requestedTeam)
        {
            return teamCount >= PlayableOnlineCustomGameSnapshot.MinimumOnlineTeamCount
                && teamCount <= PlayableOnlineCustomGameSnapshot.MaximumOnlineTeamCount
                && requestedTeam >= 1 && requestedTeam <= teamCount;
        }

        /// <summary>True when the claimed slot (0 to 5) is set in the revoked-slot mask.</summary>
        public static bool IsRevokedEmitterSlot(int claimedSourceSlot, int revokedSlotMask)
        {
            // A slot outside 0..5 never reads as revoked.
            return claimedSourceSlot >= 0 && claimedSourceSlot < OnlineSessionPolicy.MaximumPlayers && (revokedSlotMask & (1 << claimedSourceSlot)) != 0;
        }

        public static string ValidateTeamCount(int peerSlot, int claimedSourceSlot, bool matchStarted, int requestedTeamCount)
        {
            string common = ValidateCommon(peerSlot, claimedSourceSlot, matchStarted);
            if (common != null) return common;
            // Reaching this line means peerSlot equals the claimed slot, so the claim cannot be
            // used to impersonate slot 0.
            if (peerSlot != 0) return TeamCountHostOnly;
            if (!PlayableOnlineCustomGameSnapshot.IsTeamCountWireValueValid(requestedTeamCount))
                return TeamCountOutOfRange;
            return null;
        }

        static string ValidateCommon(int peerSlot, int claimedSourceSlot, bool matchStarted)
        {
            if (claimedSourceSlot != peerSlot) return EmitterMismatch;
            // Requests pass only before the match starts.
            if (!matchStarted) return null;
            return MatchAlreadyStarted;
        }
    }
}
