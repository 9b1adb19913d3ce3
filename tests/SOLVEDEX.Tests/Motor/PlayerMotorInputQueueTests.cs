/*
 * Checks the motor input consumption queue, using a test observer to tally how many inputs it
 * drops for each cause and how often it starves. One test walks through priming, overflow, resync
 * and starvation with exact ticks. The other holds the queue at a fixed depth and compares the
 * drops made by the three drain modes.
 */
using System.Collections.Generic;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;
using Xunit;

namespace SOLVEDEX.Tests
{
    public class PlayerMotorInputQueueTests
    {
        /// <summary>
        /// Sums the dropped counts per cause. A cause that never fires gets no key, which the
        /// drain-mode asserts rely on.
        /// </summary>
        private sealed class DropLog : IPlayerMotorInputQueueObserver
        {
            public readonly Dictionary<PlayerMotorInputDropCause, int> Drops = new Dictionary<PlayerMotorInputDropCause, int>();
            public int Starved;
            public void OnInputEnqueued(uint tick) { }
            public void OnInputConsumed(uint tick, int depth) { }
            public void OnInputStarved() { Starved++; }
            public void OnInputDropped(PlayerMotorInputDropCause cause, int count)
            {
                Drops.TryGetValue(cause, out int total);
                Drops[cause] = total + count;
            }
        }

        [Fact]
        public void QueuePrimesDrainsInOrderResyncsAndStarves()
        {
            var log = new DropLog();
            var queue = new PlayerMotorInputConsumptionQueue { Observer = log };
            queue.Enqueue(1u, Vector2.right);
            // A single queued input is not consumed. The second enqueue lets tick 1 out.
            Assert.False(queue.TryConsume(out _, out _));
            queue.Enqueue(2u, Vector2.up);
            Assert.True(queue.TryConsume(out uint tick, out Vector2 move));
            Assert.Equal(1u, tick);
            Assert.Equal(Vector2.right, move);

            // With tick 2 still queued, 18 more inputs make 19, and three are dropped as overflow.
            // The later asserts show that the newest inputs, up to tick 20, were kept.
            for (uint t = 3u; t <= 20u; t++) queue.Enqueue(t, new Vector2(t, 0f));
            Assert.Equal(3, log.Drops[PlayerMotorInputDropCause.Overflow]);
            // The next consume drops six inputs to resync and returns tick 11. That leaves one
            // fewer than ResyncDepth and marks a hole since the last snapshot.
            Assert.True(queue.TryConsume(out tick, out _));
            Assert.Equal(PlayerMotorInputConsumptionQueue.ResyncDepth - 1, queue.Count);
            Assert.Equal(6, log.Drops[PlayerMotorInputDropCause.Resync]);
            Assert.Equal(11u, tick);
            Assert.True(queue.HoleSinceSnapshot);

            // Draining to empty starves exactly once, on the consume that finds nothing.
            while (queue.TryConsume(out _, out _)) { }
            Assert.Equal(20u, queue.LastConsumedTick);
            Assert.Equal(1, log.Starved);
            Assert.Equal(1L, queue.StarvationCount);
        }

        /// <summary>
        /// Fills the queue to the given depth, then after each consume enqueues the next rightward
        /// inputs to restore it. The queue is topped back up to that depth after every consume, and
        /// every move repeats the one before it.
        /// </summary>
        private static DropLog RunAtDepth(PlayerMotorInputDrainMode mode, int depth, int consumes)
        {
            var log = new DropLog();
            var queue = new PlayerMotorInputConsumptionQueue { Observer = log };
            queue.SetDrainMode(mode);
            uint next = 1u;
            for (; next <= depth; next++) queue.Enqueue(next, Vector2.right);
            for (int i = 0; i < consumes; i++)
            {
                Assert.True(queue.TryConsume(out _, out _));
                while (queue.Count < depth) queue.Enqueue(next++, Vector2.right);
            }
            return log;
        }

        [Fact]
        public void EachDrainModeDropsAsItSays()
        {
            // Historique: one oldest input per full window above the target depth.
            DropLog historique = RunAtDepth(PlayerMotorInputDrainMode.Historique, 6, PlayerMotorInputConsumptionQueue.DecayWindowTicks);
            Assert.Equal(1, historique.Drops[PlayerMotorInputDropCause.Decay]);
            Assert.False(historique.Drops.ContainsKey(PlayerMotorInputDropCause.Repetition));

            // Rapide: repeated moves above the target, over the configured drain window.
            DropLog rapide = RunAtDepth(PlayerMotorInputDrainMode.Rapide, 6, PlayerMotorInputConsumptionQueue.DrainWindowTicks);
            Assert.Equal(6 - 3, rapide.Drops[PlayerMotorInputDropCause.Repetition]);
            Assert.False(rapide.Drops.ContainsKey(PlayerMotorInputDropCause.Decay));

            // Fraicheur: at once, leaving a repeated run shorter than the minimum run.
            DropLog fraicheur = RunAtDepth(PlayerMotorInputDrainMode.Fraicheur, 6, 1);
            Assert.Equal(6 - (PlayerMotorInputConsumptionQueue.DrainMinimumRunTicks - 1), fraicheur.Drops[PlayerMotorInputDropCause.Repetition]);
        }
    }
}
