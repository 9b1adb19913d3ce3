/*
 * Drives PlayableOnlineClientSimulation against the open MotorTestArena. It seeds an authoritative
 * state, predicts ten ticks of rightward input, and then applies server states for an earlier
 * tick. Depending on how far each state is from the stored one, the simulation adopts and replays
 * it, keeps its prediction, or teleports.
 */
using SOLVEDEX.Simulation.Motor;
using UnityEngine;
using Xunit;

namespace SOLVEDEX.Tests
{
    public class PlayableOnlineClientSimulationTests
    {
        [Fact]
        public void PredictsAheadThenReconcilesToTheAuthoritativeState()
        {
            PlayerMotorConfig config = MotorTestArena.Config();
            PlayableOnlineActionConfig actions = PlayableOnlineActionConfig.CreateLegacyDefaults();
            var simulation = new PlayableOnlineClientSimulation(in config, in actions, new MotorTestArena());

            PlayerMotorState seed = MotorTestArena.State(10u);
            // The first authoritative state has nothing to compare with, so it is reported as
            // Seeded.
            Assert.Equal(PlayableOnlineSimCorrectionBand.Seeded, simulation.ApplyAuthoritativeState(in seed, 10u, 10u).band);
            for (uint tick = 11u; tick <= 20u; tick++)
            {
                // Each input is stored by tick and simulated at once, one tick at a time after the
                // seed.
                Assert.True(simulation.RecordAndSimulate(new PlayableOnlineSimInput { tick = tick, move = Vector2.right }).simulated);
            }
            Assert.Equal(20u, simulation.LastSimulatedTick);
            Assert.True(simulation.TryGetTickState(15u, out PlayableOnlineClientSimulation.SimTickState at15));
            Assert.True(simulation.TryGetTickState(20u, out PlayableOnlineClientSimulation.SimTickState predicted));
            // With rightward input on an open floor, x grows from tick 15 to tick 20.
            Assert.True(predicted.motor.position.x > at15.motor.position.x);

            // The server saw the actor one unit higher at tick 15: the five later inputs are replayed from there.
            PlayerMotorState authoritative = at15.motor;
            authoritative.position += Vector2.up;
            PlayableOnlineSimSnapshotResult adopted = simulation.ApplyAuthoritativeState(in authoritative, 15u, 20u);
            Assert.Equal(PlayableOnlineSimCorrectionBand.Adopted, adopted.band);
            // The five replayed ticks are 16 to 20, rebuilt from the stored inputs after the
            // adopted tick-15 state.
            Assert.Equal(5u, adopted.replayedTicks);
            Assert.Equal(1f, adopted.positionError, 3);
            Assert.True(simulation.TryGetTickState(20u, out PlayableOnlineClientSimulation.SimTickState corrected));
            // No obstacle breaks the replay, so x matches the prediction and only y moves, by
            // exactly the one unit of correction.
            Assert.Equal(predicted.motor.position.x, corrected.motor.position.x, 3);
            Assert.Equal(predicted.motor.position.y + 1f, corrected.motor.position.y, 3);

            // A small difference keeps the prediction; a far one is a teleport.
            authoritative.position += new Vector2(0f, 0.05f);
            // The stored tick-15 state now already holds the adopted +1, so this state differs
            // from it by only 0.05.
            Assert.Equal(PlayableOnlineSimCorrectionBand.Retained, simulation.ApplyAuthoritativeState(in authoritative, 15u, 20u).band);
            authoritative.position += new Vector2(0f, 20f);
            // Moving the state a further 20 units away is beyond any correction, so it is classed
            // as a teleport.
            Assert.Equal(PlayableOnlineSimCorrectionBand.Teleport, simulation.ApplyAuthoritativeState(in authoritative, 15u, 20u).band);
        }
    }
}
