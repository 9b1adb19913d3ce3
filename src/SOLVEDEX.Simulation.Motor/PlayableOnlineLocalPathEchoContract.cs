/*
 * Holds the small data and bookkeeping types used by the local path echo. The remote-state struct
 * is built from an authoritative snapshot. The transition struct is an immutable record of one
 * phase change with optional acknowledgement errors. The critical-prefix tracker keeps three
 * wraparound-aware event cursors, and a received id caps the applied cursor. The metrics class
 * accumulates presentation frame counts, per-cause exit counts, and sums and maxima of
 * non-negative error samples until ResetWindow clears them all.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    // Remote state used by the local path echo.
    [Serializable]
    public struct PlayableOnlineLocalPathEchoRemoteState
    {
        public Vector2 position;
        public Vector2 velocity;
        public bool characterVisible;
        /// <summary>
        /// True only when the snapshot's actor was alive, independent of visibility.
        /// </summary>
        public bool collidable;
        public bool statusActive;
        public bool powerupActive;

        // Builds the state from an authoritative snapshot; only a living actor
        // is collidable.
        public static PlayableOnlineLocalPathEchoRemoteState FromAuthoritativeSnapshot(
            bool actorAlive,
            bool characterVisible,
            bool statusActive,
            bool powerupActive,
            Vector2 position,
            Vector2 velocity)
        {
            // Visibility, status and powerup flags pass through unchanged; only collidability is
            // derived from actorAlive.
            return new PlayableOnlineLocalPathEchoRemoteState
            {
                position = position,
                velocity = velocity,
                characterVisible = characterVisible,
                collidable = actorAlive,
                statusActive = statusActive,
                powerupActive = powerupActive,
            };
        }
    }

    /// <summary>
    /// Immutable record of one phase change. Its fields can be set only by code in the same
    /// assembly, through the internal constructor.
    /// </summary>
    public readonly struct PlayableOnlineLocalPathEchoTransition
    {
        public readonly PlayableOnlineLocalPathEchoPhase previousPhase;
        public readonly PlayableOnlineLocalPathEchoPhase phase;
        public readonly PlayableOnlineLocalPathEchoExitCause exitCause;
        public readonly bool enteredEcho;
        public readonly bool exitedEcho;
        /// <summary>
        /// The ack error fields carry measurements only when this is true; otherwise they stay at
        /// their 0 defaults.
        /// </summary>
        public readonly bool hasAckComparison;
        public readonly float ackPositionError;
        public readonly float ackRotationErrorDegrees;
        public readonly float ackVelocityError;

        internal PlayableOnlineLocalPathEchoTransition(
            PlayableOnlineLocalPathEchoPhase previousPhase,
            PlayableOnlineLocalPathEchoPhase phase,
            PlayableOnlineLocalPathEchoExitCause exitCause,
            bool enteredEcho,
            bool exitedEcho,
            bool hasAckComparison = false,
            float ackPositionError = 0f,
            float ackRotationErrorDegrees = 0f,
            float ackVelocityError = 0f)
        {
            this.previousPhase = previousPhase;
            this.phase = phase;
            this.exitCause = exitCause;
            this.enteredEcho = enteredEcho;
            this.exitedEcho = exitedEcho;
            this.hasAckComparison = hasAckComparison;
            this.ackPositionError = ackPositionError;
            this.ackRotationErrorDegrees = ackRotationErrorDegrees;
            this.ackVelocityError = ackVelocityError;
        }
    }

    // Tracks the announced, received and applied critical event ids
    // independently, so stream gaps cannot erase the announced event identity.
    // Ids compare with wraparound.
    public sealed class PlayableOnlineLocalPathEchoCriticalPrefix
    {
        public uint AnnouncedEventId => announcedEventId;
        public uint ReceivedEventId => receivedEventId;
        public uint AppliedEventId => appliedEventId;

        /// <summary>
        /// True while any later cursor trails an earlier one. Example: announced 7, received 7 and
        /// applied 5 is pending; all three at 7 is not.
        /// </summary>
        public bool HasPending =>
            IsAfter(announcedEventId, receivedEventId) ||
            IsAfter(announcedEventId, appliedEventId) ||
            IsAfter(receivedEventId, appliedEventId);

        /// <summary>
        /// Cursors only move forward. Id 0 and stale or repeated ids return false and change
        /// nothing.
        /// </summary>
        public bool ObserveAnnounced(uint eventId) => Advance(ref announcedEventId, eventId);

        public bool ObserveReceived(uint eventId) => Advance(ref receivedEventId, eventId);

        /// <summary>
        /// Applied can never move past received. If received is 4, applying 6 returns false while
        /// applying 3 or 4 may succeed.
        /// </summary>
        public bool ObserveApplied(uint eventId)
        {
            if (eventId == 0 || IsAfter(eventId, receivedEventId))
            {
                return false;
            }
            return Advance(ref appliedEventId, eventId);
        }

        static bool Advance(ref uint cursor, uint eventId)
        {
            if (eventId == 0 || !IsAfter(eventId, cursor))
            {
                return false;
            }
            cursor = eventId;
            return true;
        }

        /// <summary>
        /// Compares ids by their signed 32-bit difference, so ordering survives wraparound. Value 1
        /// against uint.MaxValue gives a difference of 2, which counts as after. A difference of
        /// exactly 2^31 is int.MinValue, which counts as after in neither direction.
        /// </summary>
        static bool IsAfter(uint value, uint reference) => unchecked((int)(value - reference)) > 0;

        /// <summary>
        /// All cursors start at 0. Since id 0 is always rejected, the first non-zero id that counts
        /// as after 0 advances a cursor.
        /// </summary>
        uint announcedEventId;
        uint receivedEventId;
        uint appliedEventId;
    }

    // Resettable window of aggregates: echo versus authority presentation
    // frames, exit counts per cause, acknowledgement errors and seam deltas.
    public sealed class PlayableOnlineLocalPathEchoMetrics
    {
        /// <summary>
        /// Indexed by the exit cause's integer value. Slot 0 is left unused because None is
        /// filtered out, so only values 1 to 21 are counted.
        /// </summary>
        private readonly uint[] exitCounts = new uint[22];
        private uint authorityFrames;
        private uint echoFrames;
        private uint totalExits;

        public uint AuthorityFrames => authorityFrames;
        public uint EchoFrames => echoFrames;
        public uint TotalPresentationFrames => authorityFrames + echoFrames;
        /// <summary>
        /// Example: 30 echo frames and 90 authority frames give 25 percent. With no frames at all
        /// the result is 0 rather than a division by zero.
        /// </summary>
        public float EchoPercentage => TotalPresentationFrames == 0 ? 0f : 100f * echoFrames / TotalPresentationFrames;
        public uint TotalExits => totalExits;

        private uint ackSamples;
        private float ackPositionSum;
        private float ackPositionMaximum;
        private float ackRotationSum;
        private float ackRotationMaximum;
        private float ackVelocitySum;
        private float ackVelocityMaximum;
        private uint seamSamples;
        private float rawSeamPositionSum;
        private float rawSeamPositionMaximum;
        private float rawSeamAngleSum;
        private float rawSeamAngleMaximum;
        private float renderedSeamPositionSum;
        private float renderedSeamPositionMaximum;
        private float renderedSeamAngleSum;
        private float renderedSeamAngleMaximum;

        public uint AckSamples => ackSamples;
        public float AckPositionAverage => Average(ackPositionSum, ackSamples);
        public float AckPositionMaximum => ackPositionMaximum;
        public float AckRotationAverage => Average(ackRotationSum, ackSamples);
        public float AckRotationMaximum => ackRotationMaximum;
        public float AckVelocityAverage => Average(ackVelocitySum, ackSamples);
        public float AckVelocityMaximum => ackVelocityMaximum;
        public uint SeamSamples => seamSamples;
        public float RawSeamPositionAverage => Average(rawSeamPositionSum, seamSamples);
        public float RawSeamPositionMaximum => rawSeamPositionMaximum;
        public float RawSeamAngleAverage => Average(rawSeamAngleSum, seamSamples);
        public float RawSeamAngleMaximum => rawSeamAngleMaximum;
        public float RenderedSeamPositionAverage => Average(renderedSeamPositionSum, seamSamples);
        public float RenderedSeamPositionMaximum => renderedSeamPositionMaximum;
        public float RenderedSeamAngleAverage => Average(renderedSeamAngleSum, seamSamples);
        public float RenderedSeamAngleMaximum => renderedSeamAngleMaximum;

        public void ObservePresentation(bool echo)
        {
            if (echo)
            {
                echoFrames++;
            }
            else
            {
                authorityFrames++;
            }
        }

        /// <summary>
        /// None is ignored rather than counted, so TotalExits covers only real exits.
        /// </summary>
        public void ObserveExit(PlayableOnlineLocalPathEchoExitCause cause)
        {
            if (cause == PlayableOnlineLocalPathEchoExitCause.None)
            {
                return;
            }
            // Casts outside 1 to 21 throw instead of indexing out of range.
            int index = RequireKnownCause(cause);
            exitCounts[index]++;
            totalExits++;
        }

        public uint ExitCount(PlayableOnlineLocalPathEchoExitCause cause)
        {
            // None always reads as 0, matching ObserveExit, which never counts it.
            if (cause == PlayableOnlineLocalPathEchoExitCause.None)
            {
                return 0;
            }
            return exitCounts[RequireKnownCause(cause)];
        }

        /// <summary>
        /// All three values are validated before any field changes, so a rejected call leaves the
        /// window untouched. Maxima start at 0, which is safe because only non-negative values are
        /// accepted.
        /// </summary>
        public void ObserveAck(float positionError, float rotationError, float velocityError)
        {
            RequireMetric(positionError, "positionError");
            RequireMetric(rotationError, "rotationError");
            RequireMetric(velocityError, "velocityError");
            ackSamples++;
            ackPositionSum += positionError;
            ackPositionMaximum = Mathf.Max(ackPositionMaximum, positionError);
            ackRotationSum += rotationError;
            ackRotationMaximum = Mathf.Max(ackRotationMaximum, rotationError);
            ackVelocitySum += velocityError;
            ackVelocityMaximum = Mathf.Max(ackVelocityMaximum, velocityError);
        }

        /// <summary>
        /// Raw and rendered deltas share one sample counter, so all four averages divide by the
        /// same count.
        /// </summary>
        public void ObserveSeam(
            float rawPositionDelta,
            float rawAngleDelta,
            float renderedPositionDelta,
            float renderedAngleDelta)
        {
            RequireMetric(rawPositionDelta, "rawPositionDelta");
            RequireMetric(rawAngleDelta, "rawAngleDelta");
            RequireMetric(renderedPositionDelta, "renderedPositionDelta");
            RequireMetric(renderedAngleDelta, "renderedAngleDelta");
            seamSamples++;
            rawSeamPositionSum += rawPositionDelta;
            rawSeamPositionMaximum = Mathf.Max(rawSeamPositionMaximum, rawPositionDelta);
            rawSeamAngleSum += rawAngleDelta;
            rawSeamAngleMaximum = Mathf.Max(rawSeamAngleMaximum, rawAngleDelta);
            renderedSeamPositionSum += renderedPositionDelta;
            renderedSeamPositionMaximum =
                Mathf.Max(renderedSeamPositionMaximum, renderedPositionDelta);
            renderedSeamAngleSum += renderedAngleDelta;
            renderedSeamAngleMaximum = Mathf.Max(renderedSeamAngleMaximum, renderedAngleDelta);
        }

        /// <summary>
        /// Clears every counter, sum and maximum together so that averages and maxima describe the
        /// same window.
        /// </summary>
        public void ResetWindow()
        {
            Array.Clear(exitCounts, 0, exitCounts.Length);
            authorityFrames = 0;
            echoFrames = 0;
            totalExits = 0;
            ackSamples = 0;
            ackPositionSum = 0f;
            ackPositionMaximum = 0f;
            ackRotationSum = 0f;
            ackRotationMaximum = 0f;
            ackVelocitySum = 0f;
            ackVelocityMaximum = 0f;
            seamSamples = 0;
            rawSeamPositionSum = 0f;
            rawSeamPositionMaximum = 0f;
            rawSeamAngleSum = 0f;
            rawSeamAngleMaximum = 0f;
            renderedSeamPositionSum = 0f;
            renderedSeamPositionMaximum = 0f;
            renderedSeamAngleSum = 0f;
            renderedSeamAngleMaximum = 0f;
        }

        private int RequireKnownCause(PlayableOnlineLocalPathEchoExitCause cause)
        {
            int index = (int)cause;
            if (index <= 0 || index >= exitCounts.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(cause), cause, "Unknown echo exit cause.");
            }
            return index;
        }

        /// <summary>
        /// An empty window averages to 0 instead of NaN.
        /// </summary>
        private static float Average(float sum, uint count)
        {
            return count == 0 ? 0f : sum / count;
        }

        private static void RequireMetric(float value, string name)
        {
            // Rejects NaN, infinities and negative values, naming the offending argument.
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
            {
                throw new ArgumentOutOfRangeException(name);
            }
        }
    }
}
