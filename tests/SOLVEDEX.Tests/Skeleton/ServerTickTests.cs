/*
 * Covers the server's tick clock and its PlayerLoop hooks. The clock hands out server ticks one at
 * a time from fixed steps or from wall-clock frames, keeps them consecutive across both sources,
 * and caps a long frame at a given number of ticks. The loop case installs a begin marker before
 * the fixed-update scripts and a capture marker at the end of fixed update, on a copy of the loop
 * and then on the live loop, and restores the live loop in a finally block.
 */
using System;
using UnityEngine.LowLevel;
using Xunit;

namespace SOLVEDEX.Tests
{
    public class ServerTickTests
    {
        [Fact]
        public void TheTickClockReservesMonotonicTicksFromEitherSourceAndBoundsAWallClockStall()
        {
            var clock = new PlayableOnlineServerTickClock(20);
            // A fixed step with true reserves tick 1; with false it reserves nothing.
            Assert.True(clock.TryReserveFixedStep(true, out PlayableOnlineServerTickReservation first));
            Assert.Equal(1u, first.ServerTick);
            Assert.Equal(PlayableOnlineServerTickMode.FixedStep, first.Mode);
            Assert.False(clock.TryReserveFixedStep(false, out _));

            // The first wall-clock frame only reports the switch from fixed steps and yields no
            // ticks, as the count below shows.
            Assert.True(clock.ScheduleWallClockFrame(false, 0.05, 4).ModeChanged);
            PlayableOnlineWallClockSchedule frame = clock.ScheduleWallClockFrame(false, 0.05, 4);
            // 0.05 s at 60 Hz is 3 ticks, which become ticks 2, 3 and 4 after the fixed-step tick
            // 1.
            Assert.Equal(3, frame.TickCount);
            int snapshots = 0;
            uint last = first.ServerTick;
            while (clock.TryTakeWallClockTick(out PlayableOnlineServerTickReservation tick))
            {
                Assert.Equal(last + 1u, tick.ServerTick);
                Assert.Equal(PlayableOnlineServerTickMode.WallClock, tick.Mode);
                Assert.Equal(tick.ServerTick % 3u == 0u, tick.EmitSnapshot); // 20 Hz snapshots on a 60 Hz tick
                snapshots += tick.EmitSnapshot ? 1 : 0;
                last = tick.ServerTick;
            }
            Assert.Equal(4u, last);
            Assert.Equal(1, snapshots);

            // One second would be 60 ticks, but the cap of 4 limits it and the rest are dropped,
            // leaving the accumulator at zero.
            PlayableOnlineWallClockSchedule stall = clock.ScheduleWallClockFrame(false, 1.0, 4);
            Assert.Equal(4, stall.TickCount);
            Assert.True(stall.DroppedTicks > 0);
            Assert.Equal(0.0, clock.WallClockAccumulatorSeconds);
            // Scheduling again before the four stall ticks are taken throws.
            Assert.Throws<InvalidOperationException>(() => clock.ScheduleWallClockFrame(false, 0.01, 4));
        }

        [Fact]
        public void ThePlayerLoopHoldsOneTickBeginBeforeTheFixedScriptsAndOneCaptureAfterThem()
        {
            PlayerLoopSystem loop = PlayerLoop.GetCurrentPlayerLoop();
            // Removing first means the install starts from a loop without markers.
            PlayableOnlineServerTickPlayerLoop.RemoveFrom(ref loop);
            Assert.True(PlayableOnlineServerTickPlayerLoop.InstallInto(ref loop));
            // A second install leaves one marker of each kind.
            Assert.True(PlayableOnlineServerTickPlayerLoop.InstallInto(ref loop));
            Assert.Equal(1, PlayableOnlineServerTickPlayerLoop.CountMarkers(loop, typeof(PlayableOnlineServerTickPlayerLoop.TickBegin)));
            Assert.Equal(1, PlayableOnlineServerTickPlayerLoop.CountMarkers(loop, typeof(PlayableOnlineServerTickPlayerLoop.TickEndCapture)));
            // The first subsystem of the loop copy is the one the assertions treat as fixed
            // update.
            PlayerLoopSystem[] fixedUpdate = loop.subSystemList[0].subSystemList;
            Assert.Equal(typeof(PlayableOnlineServerTickPlayerLoop.TickBegin), fixedUpdate[0].type);
            Assert.Equal(typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate), fixedUpdate[1].type);
            Assert.Equal(typeof(PlayableOnlineServerTickPlayerLoop.TickEndCapture), fixedUpdate[fixedUpdate.Length - 1].type);
            Assert.True(PlayableOnlineServerTickPlayerLoop.RemoveFrom(ref loop));
            Assert.Equal(0, PlayableOnlineServerTickPlayerLoop.CountMarkers(loop, typeof(PlayableOnlineServerTickPlayerLoop.TickBegin)));
            // A leaf system with no subsystems cannot take the markers.
            Assert.False(PlayableOnlineServerTickPlayerLoop.InstallInto(ref loop.subSystemList[0].subSystemList[0]));

            string calls = string.Empty;
            PlayableOnlineServerTickPlayerLoop.InstallCurrent(() => calls += "begin ", () => calls += "capture");
            try
            {
                // Native subsystems carry no managed updateDelegate, so only the two markers add
                // text, in order.
                foreach (PlayerLoopSystem system in PlayerLoop.GetCurrentPlayerLoop().subSystemList[0].subSystemList)
                    system.updateDelegate?.Invoke();
                Assert.Equal("begin capture", calls);
            }
            finally
            {
                // The live player loop is process-wide, so it is restored even if the assertion
                // fails.
                PlayableOnlineServerTickPlayerLoop.UninstallCurrent();
            }
            Assert.Equal(0, PlayableOnlineServerTickPlayerLoop.CountMarkers(PlayerLoop.GetCurrentPlayerLoop(),
                typeof(PlayableOnlineServerTickPlayerLoop.TickEndCapture)));
        }
    }
}
