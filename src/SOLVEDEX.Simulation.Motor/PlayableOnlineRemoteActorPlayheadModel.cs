/*
 * Smooths a remote actor's body position and turret facing between server snapshots. Observe takes
 * each snapshot, keeps the two newest for the body and pushes facing changes into a small keyframe
 * buffer. Step, called once per drawn frame, advances a body playhead and a separate facing cursor
 * and returns the position to draw. Observe also compares the body position before and after a new
 * snapshot at the same playhead, and stores the difference in an offset that Step decays, so
 * accepted data does not make the body jump. Non-finite input, a large position mismatch or a
 * large playhead error fall back to snapping.
 */
namespace SOLVEDEX.Simulation.Motor
{
    using System;
    using UnityEngine;

    /// <summary>
    /// Interpolation model for a remote actor in online play. Server ticks are
    /// authoritative. A local playhead servos toward the newest sample's tick,
    /// less an adaptive margin. It lerps between the two latest samples and
    /// extrapolates by velocity for up to a few ticks when starved. Starvation
    /// raises the margin once per received tick, and the margin decays while
    /// samples keep arriving.
    ///
    /// Turret rotation is buffered as keyframes on the server-tick timeline. It
    /// is sampled by its own cursor at
    /// `newestTick - observedIntervalTicks * FacingCursorDepthIntervals`. That
    /// cursor has its own slew limit and is never shifted by `smoothOffset`,
    /// which corrects the body position only.
    /// </summary>
    public sealed class PlayableOnlineRemoteActorPlayheadModel
    {
        public const float TickRate = 60f;
        public const float TickInterval = 1f / TickRate;
        /// <summary>
        /// Serves as both gain and clamp of the body servo: rate = 1 + clamp(error × 0.1, −0.1,
        /// 0.1), so an error of 0.5 ticks plays at 1.05× and any error of 1 tick or more at 1.1×;
        /// the facing cursor uses the same gain.
        /// </summary>
        public const float ServoGainPerErrorTick = 0.1f;
        public const float MaxRateSlew = 0.1f;
        /// <summary>
        /// Starting at 1, three starved episodes at 0.5 each reach 2.5 and a fourth is held at 3;
        /// decaying at 0.25 per second, 3 returns to the 0.25 floor in 11 seconds.
        /// </summary>
        public const float MarginInitTicks = 1f;
        public const float MarginFloorTicks = 0.25f;
        public const float MarginMaxTicks = 3f;
        public const float MarginAttackTicks = 0.5f;
        public const float MarginDecayPerSecond = 0.25f;
        /// <summary>
        /// Step clamps the body playhead to newest tick + 3, so extrapolation by velocity goes at
        /// most 3 ticks past the newest sample.
        /// </summary>
        public const float MaxExtrapolationTicks = 3f;
        /// <summary>
        /// A body playhead error above this, of either sign, jumps the playhead to its target; the
        /// facing cursor jumps only when it lags by more than this.
        /// </summary>
        public const float PlayheadSnapErrorTicks = 6f;
        /// <summary>
        /// World distance between a received position and the one extrapolated from the newest
        /// sample beyond which Observe restarts from the new sample.
        /// </summary>
        public const float SnapDistance = 4f;
        /// <summary>
        /// If the accumulated correction offset grows longer than this, it is dropped and Observe
        /// reports snapped.
        /// </summary>
        public const float MaxCorrectionOffset = 3f;
        /// <summary>
        /// Step scales the offset by exp(−dt / 0.08): one frame at 60 per second keeps about 81%,
        /// and 0.08 s keeps about 37%.
        /// </summary>
        public const float OffsetTimeConstantSeconds = 0.08f;
        /// <summary>
        /// Neighbouring keyframes more than 45° apart on the shortest angle are held, not blended,
        /// unless the later one is marked continuous.
        /// </summary>
        public const float FacingSnapDegrees = 45f;
        /// <summary>
        /// Both of two successive same-sign turns must be at least this large for the later
        /// keyframe to count as continuous.
        /// </summary>
        public const float FacingContinuityMinDegrees = 10f;
        /// <summary>
        /// When the buffer is full the oldest keyframe is shifted out.
        /// </summary>
        public const int FacingKeyframeCapacity = 8;
        // Turret cursor depth, in observed keyframe intervals behind the newest tick.
        public const float FacingCursorDepthIntervals = 1.75f;
        /// <summary>
        /// Upper bound of the interval estimate, and also the gap beyond which turn continuity is
        /// broken.
        /// </summary>
        public const float MaximumObservedFacingIntervalTicks = 4f;
        /// <summary>
        /// Facing cursor rate clamp, ±25% against the body's ±10%; with gain 0.1 it is reached at
        /// 2.5 ticks of error.
        /// </summary>
        public const float FacingCursorMaxRateSlew = 0.25f;
        // Ignore sub-epsilon rotation changes so a still turret holds constant.
        public const float FacingKeyframeEpsilonDegrees = 0.05f;

        /// <summary>
        /// One accepted server snapshot; ReceivedAt is the caller's local clock value, used by Step
        /// to project how far the server has moved on since.
        /// </summary>
        private struct Sample
        {
            public uint Tick;
            public Vector2 Position;
            public Vector2 Velocity;
            public float RotationDegrees;
            public float ReceivedAt;
        }

        // Turret rotation keyframe for one server tick (newest last in the buffer).
        private struct FacingKeyframe
        {
            public uint Tick;
            public float RotationDegrees;
            /// <summary>
            /// Lets SampleFacing blend across a jump larger than FacingSnapDegrees instead of
            /// holding.
            /// </summary>
            public bool ContinuousWithPrevious;
        }

        /// <summary>
        /// False until the first finite Observe and again after Reset; Step does nothing while
        /// false.
        /// </summary>
        private bool hasSample;
        /// <summary>
        /// After the first sample or a snap both hold the same sample, so SamplePosition holds or
        /// extrapolates rather than interpolating.
        /// </summary>
        private Sample previous;
        private Sample newest;
        private double playheadTicks;
        private float marginTicks = MarginInitTicks;
        /// <summary>
        /// Set when Step first clamps at the extrapolation ceiling and cleared by each accepted
        /// non-first sample, so the margin grows at most once per received tick.
        /// </summary>
        private bool starvedLatch;
        /// <summary>
        /// Added to the body output only; built by Observe, decayed by Step, never applied to
        /// facing.
        /// </summary>
        private Vector2 smoothOffset;
        private Vector2 lastRendered;
        /// <summary>
        /// Observe builds smoothOffset only after a Step has drawn something, since before that
        /// there is no drawn position to keep continuous.
        /// </summary>
        private bool hasRendered;
        /// <summary>
        /// Oldest at index 0, newest at facingKeyframeCount − 1, ticks strictly increasing.
        /// </summary>
        private readonly FacingKeyframe[] facingKeyframes = new FacingKeyframe[FacingKeyframeCapacity];
        private float lastFacingDegrees;
        private int facingKeyframeCount;
        private double facingCursorTicks;
        /// <summary>
        /// Estimated ticks between stored keyframes, kept in [1, 4]; sets how far the facing cursor
        /// trails the newest tick.
        /// </summary>
        private float observedFacingIntervalTicks = 1f;
        /// <summary>
        /// Signed angle of the last stored turn, used to test continuity of the next; zero breaks
        /// the chain.
        /// </summary>
        private float lastPushedFacingDeltaDegrees;

        public bool Active
        {
            get { return this.hasSample; }
        }

        public double PlayheadTicks
        {
            get { return this.playheadTicks; }
        }

        public float MarginTicks
        {
            get { return this.marginTicks; }
        }

        public Vector2 SmoothOffset
        {
            get { return this.smoothOffset; }
        }

        public float FacingDegrees
        {
            get { return this.lastFacingDegrees; }
        }

        /// <summary>
        /// The next finite Observe is treated as a first sample and snaps; keyframe slots keep old
        /// data but a count of zero hides them.
        /// </summary>
        public void Reset()
        {
            this.hasSample = false;
            this.previous = default(Sample);
            this.newest = default(Sample);
            this.playheadTicks = 0d;
            this.marginTicks = MarginInitTicks;
            this.starvedLatch = false;
            this.smoothOffset = Vector2.zero;
            this.lastRendered = Vector2.zero;
            this.hasRendered = false;
            this.lastFacingDegrees = 0f;
            this.facingKeyframeCount = 0;
            this.facingCursorTicks = 0d;
            this.observedFacingIntervalTicks = 1f;
            this.lastPushedFacingDeltaDegrees = 0f;
        }

        /// <summary>
        /// One keyframe, with the cursor 1.75 ticks behind it (interval 1 ×
        /// FacingCursorDepthIntervals), where Step's facing target will be; tick 100 puts the
        /// cursor at 98.25.
        /// </summary>
        private void SeedFacingTimeline(uint tick, float rotationDegrees)
        {
            this.facingKeyframeCount = 1;
            this.facingKeyframes[0] = new FacingKeyframe
            {
                Tick = tick,
                RotationDegrees = rotationDegrees
            };
            this.observedFacingIntervalTicks = 1f;
            this.facingCursorTicks = tick - FacingCursorDepthIntervals;
            this.lastPushedFacingDeltaDegrees = 0f;
        }

        private void PushFacingKeyframe(uint tick, float rotationDegrees)
        {
            if (this.facingKeyframeCount == 0)
            {
                this.SeedFacingTimeline(tick, rotationDegrees);
                return;
            }

            FacingKeyframe last = this.facingKeyframes[this.facingKeyframeCount - 1];
            // Tick order in the buffer is what SampleFacing's backward search relies on, so
            // out-of-order or repeated ticks are ignored.
            if (tick <= last.Tick)
            {
                return;
            }

            // A skipped small change stores nothing, so the next interval is measured from the
            // last stored keyframe, not the last received tick.
            if (Mathf.Abs(Mathf.DeltaAngle(last.RotationDegrees, rotationDegrees)) < FacingKeyframeEpsilonDegrees)
            {
                return;
            }

            // The estimate rises at once to a longer interval but falls only 10% per push: from 4,
            // keyframes 1 tick apart give 3.6, 3.24, 2.92 and on down to 1; a 6-tick gap counts as
            // 4.
            float orderedInterval = Mathf.Min((float)(tick - last.Tick), MaximumObservedFacingIntervalTicks);
            this.observedFacingIntervalTicks = Mathf.Clamp(
                Mathf.Max(orderedInterval, this.observedFacingIntervalTicks * 0.9f),
                1f,
                MaximumObservedFacingIntervalTicks);
            // After a gap over 4 ticks the previous turn no longer counts, so the new keyframe
            // cannot be continuous.
            if ((float)(tick - last.Tick) > MaximumObservedFacingIntervalTicks)
            {
                this.lastPushedFacingDeltaDegrees = 0f;
            }

            // Two consecutive large turns in the same direction mark the new
            // keyframe as continuous with the previous one.
            float pushedDelta = Mathf.DeltaAngle(last.RotationDegrees, rotationDegrees);
            float previousPushedDelta = this.lastPushedFacingDeltaDegrees;
            // Turns of +15° then +20° make the second continuous; +15° then −20°, or +5° then
            // +20°, do not.
            bool continuous = Mathf.Abs(pushedDelta) >= FacingContinuityMinDegrees
                && Mathf.Abs(previousPushedDelta) >= FacingContinuityMinDegrees
                && Mathf.Sign(pushedDelta) == Mathf.Sign(previousPushedDelta);

            this.lastPushedFacingDeltaDegrees = pushedDelta;
            // Shifting everything down one slot drops the oldest keyframe and frees the last slot
            // for the append below.
            if (this.facingKeyframeCount == FacingKeyframeCapacity)
            {
                for (int i = 1; i < FacingKeyframeCapacity; i++)
                {
                    this.facingKeyframes[i - 1] = this.facingKeyframes[i];
                }

                this.facingKeyframeCount--;
            }

            this.facingKeyframes[this.facingKeyframeCount] = new FacingKeyframe
            {
                Tick = tick,
                RotationDegrees = rotationDegrees,
                ContinuousWithPrevious = continuous
            };
            this.facingKeyframeCount++;
        }

        /// <summary>
        /// Returns true when the sample is taken, false when stale or non-finite; snapped tells the
        /// caller to treat the actor as teleported (first sample, non-finite reset, large mismatch
        /// or dropped offset).
        /// </summary>
        public bool Observe(uint serverTick, Vector2 position, Vector2 velocity, float rotationDegrees, float receivedAtSeconds, out bool snapped)
        {
            snapped = false;
            // NaN or infinity clears all state, so the next good sample starts fresh.
            if (!Finite(position) || !Finite(velocity) || !Finite(rotationDegrees) || !Finite(receivedAtSeconds))
            {
                this.Reset();
                snapped = true;
                return false;
            }

            Sample sample = new Sample
            {
                Tick = serverTick,
                Position = position,
                Velocity = velocity,
                RotationDegrees = rotationDegrees,
                ReceivedAt = receivedAtSeconds
            };

            // Margin and latch keep whatever Reset or construction left.
            if (!this.hasSample)
            {
                this.hasSample = true;
                this.previous = sample;
                this.newest = sample;
                this.playheadTicks = serverTick;
                this.smoothOffset = Vector2.zero;
                this.hasRendered = false;
                this.lastFacingDegrees = rotationDegrees;
                this.SeedFacingTimeline(serverTick, rotationDegrees);
                snapped = true;
                return true;
            }

            // This guard also keeps the uint subtraction below positive.
            if (serverTick <= this.newest.Tick)
            {
                return false;
            }

            // Newest tick 100 at (0,0) with velocity (60,0) and a new tick 102: gap 2/60 s
            // predicts (2,0); a received (7,0) is 5 units off, over SnapDistance, so the model
            // restarts from it.
            float gapSeconds = (serverTick - this.newest.Tick) * TickInterval;
            Vector2 extrapolated = this.newest.Position + this.newest.Velocity * gapSeconds;
            // Keeps marginTicks; clearing hasRendered stops the next sample building an offset
            // against the old position.
            if (Vector2.Distance(position, extrapolated) > SnapDistance)
            {
                this.previous = sample;
                this.newest = sample;
                this.playheadTicks = serverTick;
                this.smoothOffset = Vector2.zero;
                this.hasRendered = false;
                this.starvedLatch = false;
                this.lastFacingDegrees = rotationDegrees;
                this.SeedFacingTimeline(serverTick, rotationDegrees);
                snapped = true;
                return true;
            }

            // Must be sampled before the window shifts below, at the same playhead as newBody.
            Vector2 currentBody = this.SamplePosition(this.playheadTicks);
            this.previous = this.newest;
            this.newest = sample;
            // Fresh data ends the starved episode so the margin may grow again on the next one.
            this.starvedLatch = false;
            this.PushFacingKeyframe(serverTick, rotationDegrees);

            if (this.hasRendered)
            {
                Vector2 newBody = this.SamplePosition(this.playheadTicks);
                // Cancels what the new sample changed at this playhead: at 101.5 between tick 100
                // (0,0) and 102 (2,0) the body is (1.5,0); after tick 104 arrives the window is
                // 102–104, 101.5 holds (2,0), so (−0.5,0) is added and the drawn point stays put.
                this.smoothOffset += currentBody - newBody;
                if (this.smoothOffset.magnitude > MaxCorrectionOffset)
                {
                    this.smoothOffset = Vector2.zero;
                    snapped = true;
                }
            }

            return true;
        }

        /// <summary>
        /// Advances both playheads by one frame of unscaled time; held is true when the body sat at
        /// the extrapolation ceiling. No sample, non-finite time or negative delta returns the last
        /// drawn position unchanged.
        /// </summary>
        public Vector2 Step(float nowSeconds, float unscaledDeltaTime, out bool held)
        {
            held = false;
            if (!this.hasSample || !Finite(nowSeconds) || !Finite(unscaledDeltaTime) || unscaledDeltaTime < 0f)
            {
                return this.lastRendered;
            }

            // Newest tick 200 received at 10.00 s, now 10.05 s, margin 1: 200 + 3 − 1 = 202.
            double targetTicks = (double)(this.newest.Tick + (nowSeconds - this.newest.ReceivedAt) * TickRate) - this.marginTicks;
            double error = targetTicks - this.playheadTicks;
            if (Math.Abs(error) > PlayheadSnapErrorTicks)
            {
                this.playheadTicks = targetTicks;
                this.smoothOffset = Vector2.zero;
            }
            else
            {
                // Plays at 60 ticks per second scaled between 0.9 and 1.1, so the playhead
                // converges without jumping.
                double rateScale = 1.0 + Math.Max(-ServoGainPerErrorTick, Math.Min(ServoGainPerErrorTick, error * ServoGainPerErrorTick));
                this.playheadTicks += unscaledDeltaTime * TickRate * rateScale;
            }

            double ceiling = this.newest.Tick + MaxExtrapolationTicks;
            // Widens the margin once per starved episode: 1 → 1.5, then 2.0 if starvation recurs
            // after the next tick arrives.
            if (this.playheadTicks > ceiling)
            {
                this.playheadTicks = ceiling;
                held = true;
                if (!this.starvedLatch)
                {
                    this.marginTicks = Mathf.Min(this.marginTicks + MarginAttackTicks, MarginMaxTicks);
                    this.starvedLatch = true;
                }
            }
            else
            {
                // The margin shrinks only while not held.
                this.marginTicks = Mathf.Max(MarginFloorTicks, this.marginTicks - MarginDecayPerSecond * unscaledDeltaTime);
            }

            if (this.smoothOffset != Vector2.zero && unscaledDeltaTime > 0f)
            {
                this.smoothOffset *= Mathf.Exp(-unscaledDeltaTime / OffsetTimeConstantSeconds);
                // Below a length of 0.01 the offset is cleared so the decay ends.
                if (this.smoothOffset.sqrMagnitude < 0.0001f)
                {
                    this.smoothOffset = Vector2.zero;
                }
            }

            // Turret cursor: its own servo toward newest - intervalEstimate *
            // FacingCursorDepthIntervals, outside the body's margin governor,
            // with its own slew limit and no smoothOffset.
            double facingTargetTicks = newest.Tick - observedFacingIntervalTicks * FacingCursorDepthIntervals;
            double facingError = facingTargetTicks - facingCursorTicks;
            // Only a lag of over 6 ticks snaps the cursor forward; a cursor ahead of target is
            // slowed, down to 0.75×.
            if (facingError > PlayheadSnapErrorTicks)
            {
                facingCursorTicks = facingTargetTicks;
            }
            else
            {
                double rateScale = 1.0 + Math.Max(-FacingCursorMaxRateSlew, Math.Min(FacingCursorMaxRateSlew, facingError * ServoGainPerErrorTick));
                facingCursorTicks += unscaledDeltaTime * TickRate * rateScale;
            }

            this.lastRendered = this.SamplePosition(this.playheadTicks) + this.smoothOffset;
            this.lastFacingDegrees = this.SampleFacing(this.facingCursorTicks);
            this.hasRendered = true;
            return this.lastRendered;
        }

        /// <summary>
        /// Extrapolates by velocity past the newest sample, holds at or before the previous one,
        /// and interpolates linearly between.
        /// </summary>
        private Vector2 SamplePosition(double atTicks)
        {
            if (atTicks > this.newest.Tick)
            {
                float gap = (float)(atTicks - this.newest.Tick) * TickInterval;
                return this.newest.Position + this.newest.Velocity * gap;
            }

            // Also covers the single-sample state, where equal ticks would make span zero.
            if (atTicks <= this.previous.Tick || this.newest.Tick == this.previous.Tick)
            {
                return atTicks <= this.previous.Tick ? this.previous.Position : this.newest.Position;
            }

            float span = (float)(this.newest.Tick - this.previous.Tick);
            // Previous tick 100, newest 104, atTicks 101 gives t = 0.25.
            float t = (float)((atTicks - this.previous.Tick) / span);
            return Vector2.Lerp(this.previous.Position, this.newest.Position, t);
        }

        /// <summary>
        /// Holds the first keyframe before the buffer starts and the newest after it ends, so
        /// facing is never extrapolated; otherwise blends the pair around atTicks.
        /// </summary>
        private float SampleFacing(double atTicks)
        {
            if (this.facingKeyframeCount == 0)
            {
                return this.newest.RotationDegrees;
            }

            FacingKeyframe first = this.facingKeyframes[0];
            if (atTicks <= first.Tick)
            {
                return first.RotationDegrees;
            }

            for (int i = this.facingKeyframeCount - 1; i >= 0; i--)
            {
                FacingKeyframe frame = this.facingKeyframes[i];
                if (atTicks < frame.Tick)
                {
                    continue;
                }

                if (i == this.facingKeyframeCount - 1)
                {
                    return frame.RotationDegrees;
                }

                FacingKeyframe next = this.facingKeyframes[i + 1];
                // A large jump that is not continuous with the previous turn
                // holds the earlier rotation until the next keyframe instead of
                // slewing across it.
                float wrapDelta = Mathf.Abs(Mathf.DeltaAngle(frame.RotationDegrees, next.RotationDegrees));
                if (wrapDelta > FacingSnapDegrees && !next.ContinuousWithPrevious)
                {
                    return atTicks >= next.Tick ? next.RotationDegrees : frame.RotationDegrees;
                }

                float span = (float)(next.Tick - frame.Tick);
                // Span is positive because stored ticks strictly increase; t is clamped anyway.
                float t = span > 0f ? (float)((atTicks - frame.Tick) / span) : 1f;
                // LerpAngle takes the short way, so 350° to 10° passes through 0°; 10° at tick 100
                // and 30° at 104, sampled at 101, gives 15°.
                return Mathf.LerpAngle(frame.RotationDegrees, next.RotationDegrees, Mathf.Clamp01(t));
            }

            return this.facingKeyframes[this.facingKeyframeCount - 1].RotationDegrees;
        }

        private static bool Finite(Vector2 value)
        {
            return Finite(value.x) && Finite(value.y);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
