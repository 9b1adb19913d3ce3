using SOLVEDEX.Simulation.Motor;
using UnityEngine;
using Xunit;

namespace SOLVEDEX.Tests
{
    public class PlayableOnlineDiscCueTests
    {
        private const float FixedDelta = 1f / 60f;
        private const float ConfirmationBudget = 0.25f;

        [Fact]
        public void CueHeadBridgesTheThrowThenHandsOffToTheFirstAuthoritySample()
        {
            // The press: the head leaves the predicted hand and runs out along the aim.
            Vector3 origin = PlayableOnlineDiscCuePolicy.ResolvePredictedThrowOrigin(Vector2.right, Vector2.zero, new Vector3(0.5f, 0f, -1f));
            // The origin lies one unit further along x than the hand offset (0.5 + 1 = 1.5), and z
            // passes through unchanged.
            Assert.Equal(new Vector3(1.5f, 0f, -1f), origin);
            float head = PlayableOnlineDiscCuePolicy.CalculateSafeHeadDistance(
                PlayableOnlineDiscCuePolicy.CalculateMaximumHeadDistance(1f), false, false, 0f, 0.2f);
            // With no wall hit and no confirmation the safe distance is the whole maximum.
            Assert.Equal(PlayableOnlineDiscCuePolicy.MaximumHeadDistance, head);
            float elapsed = 5 * FixedDelta;
            Vector2 cueHead = (Vector2)origin + Vector2.right * PlayableOnlineDiscCuePolicy.EvaluateHeadTravel(head, elapsed);
            // Travel is linear in elapsed time over VisualBridgeDuration; after five sixtieths the
            // head has covered head × elapsed / VisualBridgeDuration.
            Assert.Equal(1.5f + head * elapsed / PlayableOnlineDiscCuePolicy.VisualBridgeDuration, cueHead.x, 4);

            // The first authority sample lands behind the head: the disc is first drawn at the head, then converges onto authority.
            var launch = new PlayableOnlineDiscLaunchOffsetModel();
            Assert.True(launch.TryBegin(cueHead, elapsed, PlayableOnlineDiscCuePolicy.CalculateMaximumLaunchOffsetDistance(ConfirmationBudget, 0.1f)));
            Vector2 authority = (Vector2)origin + new Vector2(0.5f, 0f);
            Vector2 offset = launch.Step(authority, FixedDelta);
            // The first step returns head minus authority, so the disc is drawn exactly where the
            // cue head was.
            Assert.Equal(cueHead.x, (authority + offset).x, 4);
            int frames = 0;
            // The frame cap ends the loop after ten steps, so a model that never settles fails the
            // Active assert instead of hanging.
            while (launch.Active && frames++ < 10)
            {
                authority += Vector2.right;
                Vector2 next = launch.Step(authority, FixedDelta);
                // Every step must strictly shrink the offset, not merely hold it.
                Assert.True(next.magnitude < offset.magnitude);
                offset = next;
            }
            Assert.False(launch.Active);
            Assert.Equal(Vector2.zero, launch.Step(authority, FixedDelta));
            // Once the crossfade frames are reached the cue head is no longer drawn.
            Assert.False(PlayableOnlineDiscCuePolicy.ShouldRenderCueHead(true, true, PlayableOnlineDiscCuePolicy.AuthorityCrossfadeFrames));
        }

        [Fact]
        public void CueFailsSafeAtAWallOnTimeoutAndOnAnImplausibleOffset()
        {
            // A confirmed static wall stops the head short of contact; an unconfirmed hit gives no head.
            Assert.Equal(1f - PlayableOnlineDiscCuePolicy.HeadSafetyEpsilon,
                PlayableOnlineDiscCuePolicy.CalculateSafeHeadDistance(2f, true, true, 1.2f, 0.2f), 4);
            Assert.Equal(0f, PlayableOnlineDiscCuePolicy.CalculateSafeHeadDistance(2f, true, false, 1.2f, 0.2f));

            // The budget ends an unconfirmed cue, but not one whose authority is already rendered.
            Assert.True(PlayableOnlineDiscCuePolicy.ShouldApplyHardTimeout(ConfirmationBudget, false, ConfirmationBudget));
            Assert.False(PlayableOnlineDiscCuePolicy.ShouldApplyHardTimeout(ConfirmationBudget, true, ConfirmationBudget));

            // An authority sample beyond the launch corridor is drawn where it is.
            var launch = new PlayableOnlineDiscLaunchOffsetModel();
            // The corridor is given directly here; a 5-unit offset lies outside it, so Step
            // returns zero and ends the model at once.
            Assert.True(launch.TryBegin(Vector2.zero, 1f));
            Assert.Equal(Vector2.zero, launch.Step(new Vector2(5f, 0f), FixedDelta));
            Assert.False(launch.Active);
        }
    }
}
