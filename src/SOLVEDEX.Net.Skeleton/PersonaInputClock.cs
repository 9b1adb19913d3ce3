using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Deterministic fixed-tick logical clock for player-like input personas.
    ///
    /// It deliberately owns no socket, Animator, presentation or match state. A
    /// caller may advance it only with validated authoritative ticks and publish
    /// the resulting acknowledgement through an existing ordered input queue.
    /// The private random stream is derived from the harness seed, not from
    /// gameplay RNG, so browser/Animator timing cannot change the simulation.
    /// </summary>
    public sealed class PersonaInputClock
    {
        /// <summary>
        /// All limits below are in ticks. The chance values are out of 10000 draws.
        /// </summary>
        public const int MinimumStartOffsetTicks = 3;
        public const int MaximumStartOffsetTicks = 12;
        public const int MinimumQueueTicks = 1;
        public const int TargetQueueTicks = 2;
        public const int MaximumSteadyQueueTicks = 5;
        public const int MaximumQueueTicks = 14;
        public const int StallChancePerTenThousand = 15;
        public const int DriftChancePerTenThousand = 300;
        public const int CatchUpChancePerTenThousand = 7000;
        public const int MaximumSteppedTicksPerCall = 600;

        private readonly BotPrivateRandom random;
        private uint commandTick;
        private uint lastServerTick;
        private int queue;
        private int stallRemaining;

        public PersonaInputClock(uint seed, uint serverTick)
        {
            random = new BotPrivateRandom(seed, 3uL);
            // Range excludes its upper bound, so the +1 makes the offset 3..12 inclusive.
            StartOffsetTicks = random.Range(
                MinimumStartOffsetTicks,
                MaximumStartOffsetTicks + 1);
            // Floors at 0 so an early server tick cannot wrap the unsigned command tick. For
            // example, server tick 100 with offset 5 gives 95.
            commandTick = serverTick > (uint)StartOffsetTicks
                ? serverTick - (uint)StartOffsetTicks
                : 0;
            lastServerTick = serverTick;
            queue = TargetQueueTicks;
        }

        public int StartOffsetTicks { get; }
        public uint CommandTick => commandTick;
        public int QueueTicks => queue;

        public uint NextAck(uint publishedAck, uint serverTick)
        {
            // The unchecked signed difference tolerates uint wraparound. A repeated or older
            // server tick gives a value of 0 or less and steps nothing, but it still becomes the
            // new baseline.
            int ticksToStep = unchecked((int)(serverTick - lastServerTick));
            lastServerTick = serverTick;
            if (ticksToStep > 0)
            {
                // Only the first 600 ticks of a jump are sampled through StepQueue.
                int finiteSteps = ticksToStep < MaximumSteppedTicksPerCall
                    ? ticksToStep
                    : MaximumSteppedTicksPerCall;
                for (int step = 0; step < finiteSteps; step += 1)
                {
                    commandTick += 1;
                    StepQueue();
                }

                // A broken socket or debugger pause must not spend seconds
                // replaying sampling. After the bounded tick window, advance
                // the command tick without sampling.
                if (ticksToStep > finiteSteps)
                {
                    commandTick += (uint)(ticksToStep - finiteSteps);
                }
            }

            // The ack trails the command tick by the queue depth, floored at 0. Command tick 95
            // with queue 2 gives 93.
            uint desired = commandTick > (uint)queue
                ? commandTick - (uint)queue
                : 0;
            // This is a wrap-aware comparison, so the returned ack never falls behind the
            // published one.
            uint ack = unchecked((int)(desired - publishedAck)) > 0
                ? desired
                : publishedAck;
            // 0 is never returned; an ack of 0 becomes 1.
            return ack == 0 ? 1 : ack;
        }

        /// <summary>
        /// Service an offline sequenced Action without consuming the movement
        /// cadence. The action ack is the published ack plus one, capped at the
        /// server tick, and never regresses.
        /// </summary>
        public uint OnAction(uint publishedAck, uint serverTick)
        {
            uint actionAck = unchecked(publishedAck + 1);
            // Caps at the server tick, again comparing wrap-aware.
            if (unchecked((int)(actionAck - serverTick)) > 0)
            {
                actionAck = serverTick;
            }
            // When the published ack is already at or past the server tick, nothing advances. The
            // stall is not cleared and Actions is not counted.
            if (unchecked((int)(actionAck - publishedAck)) <= 0)
            {
                return publishedAck;
            }
            // An accepted action ends any stall immediately.
            stallRemaining = 0;
            Actions += 1;
            return actionAck;
        }

        public int Actions { get; private set; }
        public bool IsStalled => stallRemaining > 0;

        private void StepQueue()
        {
            // While stalled, the queue grows by one tick per step, up to MaximumQueueTicks, and no
            // random draw is consumed.
            if (stallRemaining > 0)
            {
                stallRemaining -= 1;
                if (queue < MaximumQueueTicks)
                {
                    queue += 1;
                }
                return;
            }

            // Draw bands: below 15 stalls. Above the steady maximum, 15..7014 catches up.
            // Otherwise 15..314 drifts up and 9700..9999 drifts down.
            int draw = random.Range(0, 10000);
            if (draw < StallChancePerTenThousand)
            {
                // Include the current tick: one more 2..8-tick hold is +1..7.
                stallRemaining = random.Range(2, 9) - 1;
                if (queue < MaximumQueueTicks)
                {
                    queue += 1;
                }
            }
            else if (queue > MaximumSteadyQueueTicks)
            {
                // Above the steady maximum only catch-up applies, and other draws leave the queue
                // unchanged.
                if (draw < StallChancePerTenThousand + CatchUpChancePerTenThousand)
                {
                    int removal = random.Range(1, 3);
                    int maximumRemoval = queue - TargetQueueTicks;
                    // Removes 1 or 2 ticks but never goes below the target. For example, queue 6
                    // with removal 2 gives 4.
                    queue -= removal < maximumRemoval ? removal : maximumRemoval;
                }
            }
            else if (draw < StallChancePerTenThousand + DriftChancePerTenThousand)
            {
                // Upward drift stops at the steady maximum, not at MaximumQueueTicks.
                if (queue < MaximumSteadyQueueTicks)
                {
                    queue += 1;
                }
            }
            else if (draw >= 10000 - DriftChancePerTenThousand
                && queue > MinimumQueueTicks)
            {
                queue -= 1;
            }
        }
    }
}
