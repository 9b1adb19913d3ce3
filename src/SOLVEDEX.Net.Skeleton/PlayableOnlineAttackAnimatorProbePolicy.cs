/*
 * Static helpers that sort Animator state hashes into three attack families and decide when an
 * attack request counts as committed, missed or still pending. State names are hashed once with
 * Animator.StringToHash and compared with the current and next state hashes the caller passes in.
 * TryResolveObservation, MatchesAttackFamily and CanCreditFamilyEntry receive all probe state as
 * arguments, so per-request bookkeeping stays with the caller. The token and label methods turn
 * sources, outcomes, variants and hashes into log text. Nothing here writes to an Animator.
 */
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Pure helpers for the attack Animator receipt probe. The probe is a
    /// receipt-to-state microscope only: it never changes gameplay timing.
    /// </summary>
    public static class PlayableOnlineAttackAnimatorProbePolicy
    {
        public const int Capacity = 8;
        public const int WindowFrames = 30;
        /// <summary>
        /// Real-time limit for a request: an observation 0.75 s or more after the request time is
        /// Missed regardless of frame count.
        /// </summary>
        public const float WindowSeconds = 0.75f;

        /// <summary>
        /// Hashed once at type initialisation. The wind-up and strike states define the families,
        /// while idle, Telekinesis and the Aim states are used only for log labels.
        /// </summary>
        private static readonly int IdleState = Animator.StringToHash("idle");
        private static readonly int TelekinesisState = Animator.StringToHash("Telekinesis");
        private static readonly int AimRightState = Animator.StringToHash("AimRight");
        private static readonly int AimLeftState = Animator.StringToHash("AimLeft");
        private static readonly int WindUpMeleeRightState = Animator.StringToHash("WindUpMeleeRight");
        private static readonly int MeleeRightState = Animator.StringToHash("MeleeRight");
        private static readonly int WindUpMeleeLeftState = Animator.StringToHash("WindUpMeleeLeft");
        private static readonly int MeleeLeftState = Animator.StringToHash("MeleeLeft");
        private static readonly int WindUpDisarmState = Animator.StringToHash("WindUpDisarm");
        private static readonly int DisarmState = Animator.StringToHash("Disarm");

        /// <summary>
        /// Only the exact string "0" disables the probe; null, empty or any other value leaves it
        /// enabled.
        /// </summary>
        public static bool IsEnabled(string rawValue)
        {
            return !string.Equals(rawValue, "0", System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Missed at or past the deadline frame or time window; committed once
        /// the requested family is entered one or more frames after the
        /// request; otherwise pending.
        /// </summary>
        public static bool TryResolveObservation(
            int requestedFrame,
            float requestedRealtime,
            int deadlineFrame,
            int observationFrame,
            float observationRealtime,
            bool enteredRequestedFamily,
            out PlayableOnlineAttackAnimatorProbeOutcome outcome,
            out int frames)
        {
            // Frames elapsed since the request, clamped to 0 when the observation frame is earlier
            // than the request frame.
            frames = (observationFrame > requestedFrame
                ? observationFrame
                : requestedFrame) - requestedFrame;
            // The miss check runs first, so an entry seen on the deadline frame still counts as
            // Missed. Example: requested at frame 100, deadline 130, observed at 130 gives Missed
            // even if the family was entered.
            if (observationFrame >= deadlineFrame
                || observationRealtime - requestedRealtime >= WindowSeconds)
            {
                outcome = PlayableOnlineAttackAnimatorProbeOutcome.Missed;
                return true;
            }
            // A same-frame observation stays Pending; the family must be seen at least one frame
            // after the request.
            if (frames < 1 || !enteredRequestedFamily)
            {
                outcome = PlayableOnlineAttackAnimatorProbeOutcome.Pending;
                return false;
            }
            // Example: requested at frame 100 and entered at 101 gives 1 frame and
            // CommittedNextFrame; entered at 104 gives 4 frames and CommittedDelayed.
            outcome = frames == 1
                ? PlayableOnlineAttackAnimatorProbeOutcome.CommittedNextFrame
                : PlayableOnlineAttackAnimatorProbeOutcome.CommittedDelayed;
            return true;
        }

        public static bool MatchesAttackFamily(
            int variant,
            int currentStateHash,
            int nextStateHash)
        {
            // Variant 1 is the right melee family, 2 the left melee family and 3 the disarm
            // family. Each matches its wind-up or strike state as either the current or the next
            // state, so a transition already under way counts.
            switch (variant)
            {
                case 1:
                    return currentStateHash == WindUpMeleeRightState
                        || currentStateHash == MeleeRightState
                        || nextStateHash == WindUpMeleeRightState
                        || nextStateHash == MeleeRightState;
                case 2:
                    return currentStateHash == WindUpMeleeLeftState
                        || currentStateHash == MeleeLeftState
                        || nextStateHash == WindUpMeleeLeftState
                        || nextStateHash == MeleeLeftState;
                case 3:
                    return currentStateHash == WindUpDisarmState
                        || currentStateHash == DisarmState
                        || nextStateHash == WindUpDisarmState
                        || nextStateHash == DisarmState;
                // Any other variant number matches no family.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Bit 0, 1 and 2 are respectively Right, Left and Disarm, matched on
        /// the current or next state.
        /// </summary>
        public static int AttackFamilyMask(int currentStateHash, int nextStateHash)
        {
            // Example: current WindUpMeleeLeft and next MeleeRight set bits 0 and 1, giving mask
            // 3.
            int mask = 0;
            for (int variant = 1; variant <= 3; variant += 1)
            {
                if (MatchesAttackFamily(variant, currentStateHash, nextStateHash))
                    mask |= 1 << (variant - 1);
            }
            return mask;
        }

        /// <summary>
        /// Requires a later frame than the request, a nonzero entry epoch that
        /// differs from the one at request time, and no reuse of an entry
        /// already credited to this request.
        /// </summary>
        public static bool CanCreditFamilyEntry(
            bool requestedFamilyIsPresent,
            int requestedFrame,
            int observationFrame,
            uint entryEpochAtRequest,
            uint currentEntryEpoch,
            uint creditedEntryEpoch)
        {
            // Example: with epoch 5 at request, current epoch 6 and credited epoch 0, the entry
            // passes. If the caller then passes 6 as the credited epoch, the same entry is
            // refused.
            return requestedFamilyIsPresent
                && observationFrame > requestedFrame
                && currentEntryEpoch != 0
                && currentEntryEpoch != entryEpochAtRequest
                && currentEntryEpoch != creditedEntryEpoch;
        }

        public static string StateLabel(int stateHash)
        {
            // Hash 0 is labelled none without a lookup. Known hashes show their name and value;
            // others show unknown with the raw value.
            if (stateHash == 0) return "none(0)";
            string known = KnownStateName(stateHash);
            return known == null ? "unknown(" + stateHash + ")" : known + "(" + stateHash + ")";
        }

        /// <summary>
        /// Any unlisted source logs as unknown.
        /// </summary>
        public static string SourceToken(PlayableOnlineAttackAnimatorProbeSource source)
        {
            switch (source)
            {
                case PlayableOnlineAttackAnimatorProbeSource.Predicted: return "predicted";
                case PlayableOnlineAttackAnimatorProbeSource.EarlyReliable: return "early-reliable";
                case PlayableOnlineAttackAnimatorProbeSource.AuthoritativeDeferred: return "authoritative-deferred";
                default: return "unknown";
            }
        }

        /// <summary>
        /// Pending is also the fallback token for any unlisted outcome.
        /// </summary>
        public static string OutcomeToken(PlayableOnlineAttackAnimatorProbeOutcome outcome)
        {
            switch (outcome)
            {
                case PlayableOnlineAttackAnimatorProbeOutcome.CommittedNextFrame: return "COMMITTED_NEXT_FRAME";
                case PlayableOnlineAttackAnimatorProbeOutcome.CommittedDelayed: return "COMMITTED_DELAYED";
                case PlayableOnlineAttackAnimatorProbeOutcome.Missed: return "MISSED";
                default: return "PENDING";
            }
        }

        /// <summary>
        /// Every variant other than 1 and 2, including invalid numbers, logs as AttackDisarm,
        /// whereas MatchesAttackFamily matches nothing for invalid numbers.
        /// </summary>
        public static string VerbToken(int variant)
        {
            switch (variant)
            {
                case 1: return "AttackRight";
                case 2: return "AttackLeft";
                default: return "AttackDisarm";
            }
        }

        /// <summary>
        /// Compares the hash with the ten cached hashes in turn and returns null when none matches,
        /// which StateLabel shows as unknown.
        /// </summary>
        private static string KnownStateName(int stateHash)
        {
            if (stateHash == IdleState) return "idle";
            if (stateHash == TelekinesisState) return "Telekinesis";
            if (stateHash == AimRightState) return "AimRight";
            if (stateHash == AimLeftState) return "AimLeft";
            if (stateHash == WindUpMeleeRightState) return "WindUpMeleeRight";
            if (stateHash == MeleeRightState) return "MeleeRight";
            if (stateHash == WindUpMeleeLeftState) return "WindUpMeleeLeft";
            if (stateHash == MeleeLeftState) return "MeleeLeft";
            if (stateHash == WindUpDisarmState) return "WindUpDisarm";
            if (stateHash == DisarmState) return "Disarm";
            return null;
        }
    }
}
