/*
 * Feeds a remote actor playhead a snapshot every second frame and steps it every frame at 60 Hz.
 * It then checks smooth motion, the lag of the facing, holding during starvation and snapping to a
 * far sample. The shared Play helper runs the first 60 frames. It asserts that no frame is held
 * and that each frame after frame 10 advances about one unit.
 */
using SOLVEDEX.Simulation.Motor;
using UnityEngine;
using Xunit;

namespace SOLVEDEX.Tests
{
    public class PlayableOnlineRemoteActorPlayheadTests
    {
        private const float FrameDelta = 1f / 60f;
        private static readonly Vector2 Velocity = new Vector2(60f, 0f);

        // Snapshots every second tick of an actor moving one unit and turning one degree a tick, drawn every frame.
        private static PlayableOnlineRemoteActorPlayheadModel Play(int frames, out Vector2 rendered)
        {
            var playhead = new PlayableOnlineRemoteActorPlayheadModel();
            rendered = Vector2.zero;
            for (int frame = 0; frame < frames; frame++)
            {
                // Each snapshot puts the actor at x = frame with tick 100 + frame, so one tick is
                // one unit, which agrees with the velocity of 60 units per second.
                if (frame % 2 == 0) playhead.Observe(100u + (uint)frame, new Vector2(frame, 0f), Velocity, frame, frame * FrameDelta, out _);
                Vector2 previous = rendered;
                rendered = playhead.Step(frame * FrameDelta, FrameDelta, out bool held);
                Assert.False(held);
                if (frame > 10) Assert.Equal(1f, rendered.x - previous.x, 1);
            }
            return playhead;
        }

        [Fact]
        public void PlayheadDrawsARemoteActorSmoothlyBetweenSparseSnapshots()
        {
            PlayableOnlineRemoteActorPlayheadModel playhead = Play(60, out Vector2 rendered);
            // The rendered x equals the playhead position in ticks minus the base tick of 100.
            Assert.Equal(playhead.PlayheadTicks - 100d, rendered.x, 3);
            Assert.Equal(0f, rendered.y);
            // The turret is drawn from its own cursor, some keyframe intervals behind the newest rotation (58 degrees).
            Assert.InRange(playhead.FacingDegrees, 58f - 2f * PlayableOnlineRemoteActorPlayheadModel.FacingCursorDepthIntervals - 1f, 57f);
        }

        [Fact]
        public void StarvationHoldsAtTheExtrapolationCeilingAndAFarSampleSnaps()
        {
            PlayableOnlineRemoteActorPlayheadModel playhead = Play(60, out _);
            float margin = playhead.MarginTicks;
            Vector2 rendered = Vector2.zero;
            bool held = false;
            // Ten frames with no snapshot run past the last sample at x = 58. The playhead holds
            // at the extrapolation limit beyond that sample.
            for (int frame = 60; frame < 70; frame++) rendered = playhead.Step(frame * FrameDelta, FrameDelta, out held);
            Assert.True(held);
            Assert.Equal(58f + PlayableOnlineRemoteActorPlayheadModel.MaxExtrapolationTicks, rendered.x, 3);
            // Raised once for the starved tick, not once a frame.
            Assert.Equal(margin + PlayableOnlineRemoteActorPlayheadModel.MarginAttackTicks, playhead.MarginTicks, 2);

            // A sample 50 units away at tick 170 snaps the playhead straight to that tick.
            Assert.True(playhead.Observe(170u, new Vector2(0f, 50f), Velocity, 0f, 70 * FrameDelta, out bool snapped));
            Assert.True(snapped);
            Assert.Equal(170d, playhead.PlayheadTicks);
        }
    }
}
