/*
 * Tests the bot's throw-aim solver, its private random streams and aim-error limits, the persona
 * input clock and the homing policy. Query fixes the shooter at the origin with aim power 1 and
 * spin reference right, so each case varies only the target's position and velocity.
 */
using SOLVEDEX.Net.Skeleton;
using UnityEngine;
using Xunit;

namespace SOLVEDEX.Tests
{
    public class BotTests
    {
        private static BotThrowAimQuery Query(Vector2 target, Vector2 targetVelocity)
        {
            return new BotThrowAimQuery
            {
                ShooterPosition = Vector2.zero, TargetPosition = target, TargetVelocity = targetVelocity,
                AimPower = 1f, SpinReference = Vector2.right
            };
        }

        [Fact]
        public void TheThrowAimLeadsAMovingTargetAndKnowsWhenItIsOutOfReach()
        {
            // A still target 6 units along x needs a direction within 2 degrees of right and a
            // positive intercept time.
            BotThrowAimSolution still = BotThrowAim.Solve(Query(new Vector2(6f, 0f), Vector2.zero));
            Assert.True(still.Reachable);
            Assert.True(Vector2.Angle(still.Direction, Vector2.right) < 2f);
            Assert.True(still.InterceptSeconds > 0f);

            // A target moving up at 15 units per second must be led, so the aim tilts upward by
            // more than 0.1 in y.
            BotThrowAimSolution moving = BotThrowAim.Solve(Query(new Vector2(6f, 0f), new Vector2(0f, 15f)));
            Assert.True(moving.Reachable);
            Assert.True(moving.Direction.y > 0.1f);

            // At 400 units along x, the target is out of reach.
            Assert.False(BotThrowAim.Solve(Query(new Vector2(400f, 0f), Vector2.zero)).Reachable);
        }

        [Fact]
        public void PrivateRandomStreamsAreReproducibleAndAimErrorsStayWithinTheirClamp()
        {
            // The same seed and stream repeat their draws, while another stream from the same seed
            // diverges.
            var first = new BotPrivateRandom(42u, BotPrivateRandom.AimStream);
            var again = new BotPrivateRandom(42u, BotPrivateRandom.AimStream);
            var other = new BotPrivateRandom(42u, BotPrivateRandom.BrainStream);
            Assert.Equal(first.NextUInt(), again.NextUInt());
            Assert.NotEqual(first.NextUInt(), other.NextUInt());

            // The bound is the clamp in standard deviations times the easy error. 500 easy draws
            // with 0 charge must all stay within plus or minus that bound.
            float limit = BotThrowAim.ErrorClampInStandardDeviations * BotThrowAim.EasyErrorDegrees;
            for (int draw = 0; draw < 500; draw++)
            {
                Assert.InRange(BotThrowAim.DrawAngularErrorDegrees(BotSeatLevel.Easy, 0f, first), -limit, limit);
            }
            // At Hard with charge 2, the deviation equals HardChargedErrorDegrees.
            Assert.Equal(BotThrowAim.HardChargedErrorDegrees, BotThrowAim.ErrorStandardDeviationDegrees(BotSeatLevel.Hard, 2f));
            // At Hard, with 0 charge and no random source, the drawn error is 0.
            Assert.Equal(0f, BotThrowAim.DrawAngularErrorDegrees(BotSeatLevel.Hard, 0f, null));
            Assert.Equal(BotSeatLevel.Medium, BotSeatProfile.Replacement().Level);
        }

        [Fact]
        public void APersonaClockAcknowledgesBehindTheServerWithinItsQueueAndNeverRegresses()
        {
            // Two clocks from seed 7 at tick 1000 must act identically. The start offset stays
            // within its bounds.
            var clock = new PersonaInputClock(7u, 1000u);
            var twin = new PersonaInputClock(7u, 1000u);
            Assert.InRange(clock.StartOffsetTicks, PersonaInputClock.MinimumStartOffsetTicks, PersonaInputClock.MaximumStartOffsetTicks);
            uint ack = 0u;
            // For each server tick from 1001 to 3000, the ack never moves back, stays below the
            // tick, matches the twin, and the queue length stays within its bounds.
            for (uint tick = 1001u; tick <= 3000u; tick++)
            {
                uint next = clock.NextAck(ack, tick);
                Assert.Equal(next, twin.NextAck(ack, tick));
                Assert.True(next >= ack && next < tick);
                Assert.InRange(clock.QueueTicks, PersonaInputClock.MinimumQueueTicks, PersonaInputClock.MaximumQueueTicks);
                ack = next;
            }
            // OnAction moves an ack below the tick forward by one. An ack already at tick 3000
            // stays at 3000.
            Assert.Equal(ack + 1u, clock.OnAction(ack, 3000u));
            Assert.Equal(3000u, clock.OnAction(3000u, 3000u));

            // Arms with these flags, seat 2 of 3 and mask 0x04. Setting the third flag true, or
            // passing 3 of 3 with mask 0x08, does not arm.
            Assert.True(PlayableOnlineBotHomingPolicy.ShouldArmBotHoming(true, true, false, 2, 3, 0x04));
            Assert.False(PlayableOnlineBotHomingPolicy.ShouldArmBotHoming(true, true, true, 2, 3, 0x04));
            Assert.False(PlayableOnlineBotHomingPolicy.ShouldArmBotHoming(true, true, false, 3, 3, 0x08));
        }
    }
}
