/*
 * Drives a local path echo through arming, echo and exit on a shared motor test arena. The helpers
 * record rightward commands tick by tick and feed snapshots whose acknowledged input tick equals
 * the motor tick. Armed records ticks 1 to 5 and then needs three such snapshots before the echo
 * enters. The tests then check that the pose moves forward while echoing, and that a dash, a
 * teleport, a dead actor, a blocked clearance and a skipped tick each end the echo with its own
 * cause.
 */
using SOLVEDEX.Simulation.Motor;
using UnityEngine;
using Xunit;

namespace SOLVEDEX.Tests
{
    public class PlayableOnlineLocalPathEchoTests
    {
        /// <summary>
        /// Builds a snapshot that gives no reason to exit: alive, visible, with teleported left at
        /// its default, a server tick 100 ahead of the motor tick, and an acknowledged input equal
        /// to the motor tick, so Safe(3u, 3u) acknowledges tick 3.
        /// </summary>
        private static PlayableOnlineLocalPathEchoSnapshot Safe(uint sequence, uint motorTick)
        {
            return new PlayableOnlineLocalPathEchoSnapshot
            {
                snapshotSequence = sequence,
                serverTick = 100u + motorTick,
                ackedInputTick = motorTick,
                motor = MotorTestArena.State(motorTick),
                actorAlive = true,
                characterVisible = true,
            };
        }

        /// <summary>
        /// Records one command for the given tick with a unit rightward move. Callers pass
        /// consecutive ticks, because a skipped tick ends the echo, as the input-gap case shows.
        /// </summary>
        private static PlayableOnlineLocalPathEchoTransition Move(PlayableOnlineLocalPathEcho echo, uint tick,
            PlayableOnlineLocalPathEchoActionFlags actions = PlayableOnlineLocalPathEchoActionFlags.None)
        {
            return echo.RecordCommand(new PlayableOnlineLocalPathEchoInput { tick = tick, move = Vector2.right, actions = actions });
        }

        /// <summary>
        /// Returns an echo already in the Echo phase, with commands recorded up to tick 5. The
        /// first two snapshots leave it arming, and the third, sequence 3 acknowledging tick 3,
        /// reports enteredEcho. Each call builds a fresh echo on the arena it is given, so a later
        /// change to that arena's clearance reaches every echo built on it.
        /// </summary>
        private static PlayableOnlineLocalPathEcho Armed(MotorTestArena arena)
        {
            PlayerMotorConfig config = MotorTestArena.Config();
            var echo = new PlayableOnlineLocalPathEcho(in config, arena);
            for (uint tick = 1u; tick <= 5u; tick++) Move(echo, tick);
            Assert.Equal(PlayableOnlineLocalPathEchoPhase.Arming, echo.ObserveSnapshot(Safe(1u, 1u), 5u).phase);
            Assert.Equal(PlayableOnlineLocalPathEchoPhase.Arming, echo.ObserveSnapshot(Safe(2u, 2u), 5u).phase);
            PlayableOnlineLocalPathEchoTransition entered = echo.ObserveSnapshot(Safe(3u, 3u), 5u);
            Assert.True(entered.enteredEcho);
            Assert.Equal(PlayableOnlineLocalPathEchoPhase.Echo, entered.phase);
            return echo;
        }

        [Fact]
        public void EntersAfterThreeSafeSnapshotsAndExitsOnADash()
        {
            PlayableOnlineLocalPathEcho echo = Armed(new MotorTestArena());
            Assert.True(echo.TryGetPose(out PlayableOnlineLocalPathEchoPose at5));
            Assert.Equal(5u, at5.tick);

            Assert.Equal(PlayableOnlineLocalPathEchoPhase.Echo, Move(echo, 6u).phase);
            Assert.True(echo.TryGetPose(out PlayableOnlineLocalPathEchoPose at6));
            Assert.True(at6.position.x > at5.position.x);

            PlayableOnlineLocalPathEchoTransition exit = Move(echo, 7u, PlayableOnlineLocalPathEchoActionFlags.Dash);
            Assert.True(exit.exitedEcho);
            Assert.Equal(PlayableOnlineLocalPathEchoExitCause.Dash, exit.exitCause);
            // The barrier is the tick of the dashing input, and no pose can be read once the echo
            // has exited.
            Assert.Equal(7u, echo.ExitBarrierTick);
            Assert.False(echo.TryGetPose(out _));

            // Re-arming waits until the server has acknowledged the input that caused the exit.
            Assert.Equal(PlayableOnlineLocalPathEchoPhase.Exit, echo.ObserveSnapshot(Safe(4u, 6u), 7u).phase);
            Assert.Equal(PlayableOnlineLocalPathEchoPhase.Arming, echo.ObserveSnapshot(Safe(5u, 7u), 7u).phase);
        }

        [Fact]
        public void ExitsOnAuthorityCausesCollisionAndInputGap()
        {
            var arena = new MotorTestArena();
            // Each case below arms its own echo up to tick 5, so one exit does not carry into the
            // next.
            PlayableOnlineLocalPathEchoSnapshot teleported = Safe(4u, 4u);
            teleported.teleported = true;
            Assert.Equal(PlayableOnlineLocalPathEchoExitCause.Teleport, Armed(arena).ObserveSnapshot(teleported, 5u).exitCause);

            PlayableOnlineLocalPathEchoSnapshot dead = Safe(4u, 4u);
            dead.motor.actorState = PlayerMotorActorState.Dead;
            Assert.Equal(PlayableOnlineLocalPathEchoExitCause.Status, Armed(arena).ObserveSnapshot(dead, 5u).exitCause);

            PlayableOnlineLocalPathEcho blocked = Armed(arena);
            // Clearance changes only after arming, so the three safe snapshots pass and the
            // blocked move at tick 6 is what reports Collision. It is set back to Clear because
            // the last case arms on the same arena.
            arena.Clearance = PlayableOnlineLocalPathEchoClearance.StaticCollision;
            Assert.Equal(PlayableOnlineLocalPathEchoExitCause.Collision, Move(blocked, 6u).exitCause);
            arena.Clearance = PlayableOnlineLocalPathEchoClearance.Clear;

            // Tick 8 follows tick 5 with ticks 6 and 7 never recorded, and that gap ends the echo.
            Assert.Equal(PlayableOnlineLocalPathEchoExitCause.InputGap, Move(Armed(arena), 8u).exitCause);
        }
    }
}
