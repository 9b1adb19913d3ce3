/*
 * Exercises the fixed-step player motor against a shared test arena: plain steps, the separate
 * dash entry point, refusal of a bad config and of stale input, checksum determinism, and the
 * comparator that classifies a legacy state against a shadow one. The Step helper builds each
 * input for the tick after the state's current tick, which is the tick StepFixed accepts.
 */
using SOLVEDEX.Simulation.Motor;
using UnityEngine;
using Xunit;

namespace SOLVEDEX.Tests
{
    public class PlayerMotorStepTests
    {
        private static readonly MotorTestArena Arena = new MotorTestArena();

        /// <summary>
        /// Dash defaults to false because StepFixed refuses a dash request. The input carries
        /// state.fixedTick + 1 and state.fixedTick as its ticks.
        /// </summary>
        private static PlayerMotorResult Step(in PlayerMotorConfig config, in PlayerMotorState state, Vector2 move, bool dash = false)
        {
            var input = new PlayerMotorInput(move, dash, state.fixedTick + 1u, state.fixedTick);
            return PlayerMotorStep.StepFixed(in config, in state, in input, Arena);
        }

        [Fact]
        public void StepMovesTheStateByItsInputAndAdvancesTheTick()
        {
            PlayerMotorConfig config = MotorTestArena.Config();
            PlayerMotorResult result = Step(config, MotorTestArena.State(), Vector2.right);

            Assert.Equal(PlayerMotorExecutionStatus.Success, result.status);
            Assert.Equal(1u, result.state.fixedTick);
            Assert.True(result.state.position.x > 0f);
            Assert.Equal(0f, result.state.position.y, 5);
        }

        [Fact]
        public void DashIsAcceptedOnceThenRefusedByItsRules()
        {
            PlayerMotorConfig config = MotorTestArena.Config();
            PlayerMotorState state = MotorTestArena.State();
            var dash = new PlayerMotorInput(Vector2.up, true, 1u, 0u);

            // From the initial state the dash is accepted, and its direction is taken from the
            // move.
            PlayerMotorResult accepted = PlayerMotorStep.TryDash(in config, in state, in dash, Arena);
            Assert.Equal(PlayerMotorDashDecision.Accepted, accepted.dashDecision);
            Assert.True(accepted.state.isDashing);
            Assert.Equal(Vector2.up, accepted.state.dashDirection);

            PlayerMotorState after = accepted.state;
            // A second dash from the dashing state is a normal outcome, Success with
            // RejectedCannotDash. A frozen state instead fails with UnsupportedContamination.
            PlayerMotorResult again = PlayerMotorStep.TryDash(in config, in after, in dash, Arena);
            Assert.Equal(PlayerMotorExecutionStatus.Success, again.status);
            Assert.Equal(PlayerMotorDashDecision.RejectedCannotDash, again.dashDecision);

            PlayerMotorState frozen = state;
            frozen.isFrozen = true;
            PlayerMotorResult refused = PlayerMotorStep.TryDash(in config, in frozen, in dash, Arena);
            Assert.Equal(PlayerMotorExecutionStatus.UnsupportedContamination, refused.status);
            Assert.Equal(PlayerMotorDashDecision.RejectedFrozen, refused.dashDecision);

            // A dash request never goes through the fixed step.
            PlayerMotorResult inStep = Step(config, state, Vector2.up, dash: true);
            Assert.Equal(PlayerMotorExecutionStatus.InputPhaseMismatch, inStep.status);
            Assert.Equal(PlayerMotorFailure.DashMustUseTryDash, inStep.failure);
        }

        [Fact]
        public void InvalidConfigAndStaleInputAreRefusedWithTheirFailure()
        {
            PlayerMotorConfig config = MotorTestArena.Config();
            PlayerMotorState state = MotorTestArena.State(5u);

            PlayerMotorConfig broken = config;
            // A negative dash duration fails validation even on a plain step, and the state comes
            // back with its position unchanged.
            broken.dashDuration = -1f;
            PlayerMotorResult invalid = Step(broken, state, Vector2.right);
            Assert.Equal(PlayerMotorExecutionStatus.InvalidConfig, invalid.status);
            Assert.Equal(PlayerMotorFailure.ConfigValidation, invalid.failure);
            Assert.Equal(state.position, invalid.state.position);

            // The state is at tick 5, so an input for tick 4 is stale. The tick stays at 5, and
            // TryDash reports the same failure.
            var stale = new PlayerMotorInput(Vector2.right, false, 4u, 4u);
            PlayerMotorResult refused = PlayerMotorStep.StepFixed(in config, in state, in stale, Arena);
            Assert.Equal(PlayerMotorExecutionStatus.InputPhaseMismatch, refused.status);
            Assert.Equal(PlayerMotorFailure.InputTickMismatch, refused.failure);
            Assert.Equal(5u, refused.state.fixedTick);

            var staleDash = new PlayerMotorInput(Vector2.right, true, 4u, 4u);
            PlayerMotorResult dashRefused = PlayerMotorStep.TryDash(in config, in state, in staleDash, Arena);
            Assert.Equal(PlayerMotorDashDecision.RejectedInvalidState, dashRefused.dashDecision);
            Assert.Equal(PlayerMotorFailure.InputTickMismatch, dashRefused.failure);
        }

        [Fact]
        public void SameInputsGiveTheSameChecksum()
        {
            // Runs 30 steps, moving for the first 15 and idling for the rest. It checks the last
            // result's checksum against one recomputed from the final state.
            uint Run(Vector2 move)
            {
                PlayerMotorConfig config = MotorTestArena.Config();
                PlayerMotorState state = MotorTestArena.State();
                PlayerMotorResult result = default;
                for (int i = 0; i < 30; i++)
                {
                    result = Step(config, state, i < 15 ? move : Vector2.zero);
                    state = result.state;
                }
                Assert.Equal(PlayerMotorStep.ComputeStateChecksum(in state), result.stateChecksum);
                return result.stateChecksum;
            }

            Assert.Equal(Run(new Vector2(0.6f, 0.8f)), Run(new Vector2(0.6f, 0.8f)));
            // Swapping the components keeps the same speed in another direction, and the checksums
            // still differ.
            Assert.NotEqual(Run(new Vector2(0.6f, 0.8f)), Run(new Vector2(0.8f, 0.6f)));
        }

        [Fact]
        public void ComparatorClassifiesMatchDivergenceAndUnsupportedShadow()
        {
            PlayerMotorState legacy = MotorTestArena.State(3u);
            PlayerMotorState shadow = legacy;

            Assert.Equal(PlayerMotorComparisonClassification.Match,
                PlayerMotorComparator.Compare(in legacy, in shadow, PlayerMotorExecutionStatus.Success, PlayerMotorFailure.None).classification);

            // Half a unit of position is enough to count as a divergence. It is flagged in the
            // mask and named as the first mismatched field.
            shadow.position += new Vector2(0.5f, 0f);
            PlayerMotorComparison divergence = PlayerMotorComparator.Compare(in legacy, in shadow, PlayerMotorExecutionStatus.Success, PlayerMotorFailure.None);
            Assert.Equal(PlayerMotorComparisonClassification.Divergence, divergence.classification);
            Assert.Equal(PlayerMotorStateMismatch.Position, divergence.mismatchMask);
            Assert.Equal("position", divergence.firstMismatchField);

            // Identical states still classify as Unsupported when the shadow run did not succeed.
            PlayerMotorComparison unsupported = PlayerMotorComparator.Compare(in legacy, in legacy,
                PlayerMotorExecutionStatus.InputPhaseMismatch, PlayerMotorFailure.InputTickMismatch);
            Assert.Equal(PlayerMotorComparisonClassification.Unsupported, unsupported.classification);
        }
    }
}
