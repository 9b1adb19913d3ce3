/*
 * Checks the client prediction pieces: the presentation continuity that smooths a pose across a
 * source switch, the dash presentation gate, the disc throw and adoption math, the predicted
 * action ledgers for attacks, throws and world actions, the attack budget, and the harness that
 * compares server and client action state tick by tick. Each test drives one piece with
 * hand-picked ticks and values. It asserts the exact numbers and flags that the rules produce, and
 * checks that invalid arguments are refused.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;
using Xunit;

namespace SOLVEDEX.Tests
{
    /// <summary>The prediction session rules, the predicted action ledgers and the action parity harness.</summary>
    public class PlayableOnlinePredictionTests
    {
        /// <summary>
        /// One frame at 60 Hz. The decay rules are stated per such step, so a cap of 60 units per
        /// second allows one unit per step.
        /// </summary>
        private const float Sixtieth = 1f / 60f;

        [Fact]
        public void ASourceSwitchKeepsTheRenderedPoseAndTheOffsetDecaysByAQuarterPerSixtiethUpToSixtyUnitsPerSecond()
        {
            var continuity = new PlayableOnlinePresentationContinuity();
            // This first step only sets an authoritative pose at the origin for the next step to
            // switch away from.
            continuity.Step(Vector2.zero, 0f, PlayableOnlinePresentationPoseSource.Authoritative, Sixtieth);

            // Switching to Predicted at x = 1 keeps the rendered pose at 0 and records the full
            // unit as the raw delta, so the gap becomes an offset to decay.
            var switched = continuity.Step(new Vector2(1f, 0f), 90f, PlayableOnlinePresentationPoseSource.Predicted, Sixtieth);
            Assert.True(switched.sourceChanged);
            Assert.Equal(PlayableOnlinePresentationPoseSource.Authoritative, switched.previousSource);
            Assert.Equal(0f, switched.position.x, 4);
            Assert.Equal(0f, switched.rotationDegrees, 3);
            Assert.Equal(1f, switched.rawPositionDelta, 4);

            // With the source unchanged, a quarter of the offset goes: the rendered x moves from 0
            // to 0.25, and the rotation moves from 0 to 22.5 of the 90 degrees.
            var decayed = continuity.Step(new Vector2(1f, 0f), 90f, PlayableOnlinePresentationPoseSource.Predicted, Sixtieth);
            Assert.False(decayed.sourceChanged);
            Assert.Equal(0.25f, decayed.position.x, 3);
            Assert.Equal(22.5f, decayed.rotationDegrees, 2);

            // A 100-unit offset would shed 25 units in a sixtieth; the cap allows one.
            continuity.Step(new Vector2(100.25f, 0f), 22.5f, PlayableOnlinePresentationPoseSource.Authoritative, Sixtieth);
            // The switch back to Authoritative on the step above held the rendered x at 0.25, so
            // this step can only move it by the one-unit cap, to 1.25.
            var capped = continuity.Step(new Vector2(100.25f, 0f), 22.5f, PlayableOnlinePresentationPoseSource.Authoritative, Sixtieth);
            Assert.Equal(1.25f, capped.position.x, 3);
        }

        [Fact]
        public void AnInjectedRebaseSkipsOneDecayAResetSnapsToTheRawPoseAndAnInvalidStepIsRefused()
        {
            var continuity = new PlayableOnlinePresentationContinuity();
            continuity.Step(Vector2.zero, 0f, PlayableOnlinePresentationPoseSource.Authoritative, Sixtieth);
            // The injected offset of 2 units and 10 degrees is carried whole through the next step
            // before any decay starts.
            continuity.InjectOffset(new Vector2(2f, 0f), 10f);

            var carried = continuity.Step(Vector2.zero, 0f, PlayableOnlinePresentationPoseSource.Authoritative, Sixtieth);
            Assert.Equal(2f, carried.position.x, 4);
            Assert.Equal(10f, carried.rotationDegrees, 3);
            // The following step removes a quarter of 2, leaving 1.5. A zero time step is accepted
            // and leaves the offset where it was.
            Assert.Equal(1.5f, continuity.Step(Vector2.zero, 0f, PlayableOnlinePresentationPoseSource.Authoritative, Sixtieth).position.x, 3);
            Assert.Equal(1.5f, continuity.Step(Vector2.zero, 0f, PlayableOnlinePresentationPoseSource.Authoritative, 0f).position.x, 3);

            // reset: true drops the offset and shows the raw pose, even though a source change
            // would otherwise hold the old rendered pose.
            var reset = continuity.Step(new Vector2(3f, 3f), 45f, PlayableOnlinePresentationPoseSource.Predicted, Sixtieth, reset: true);
            Assert.True(reset.reset);
            Assert.True(reset.sourceChanged);
            Assert.Equal(new Vector2(3f, 3f), reset.position);

            // A NaN position, a negative time step and the None source each throw instead of
            // stepping.
            Assert.Throws<ArgumentOutOfRangeException>(() => continuity.Step(new Vector2(float.NaN, 0f), 0f, PlayableOnlinePresentationPoseSource.Predicted, Sixtieth));
            Assert.Throws<ArgumentOutOfRangeException>(() => continuity.Step(Vector2.zero, 0f, PlayableOnlinePresentationPoseSource.Predicted, -Sixtieth));
            Assert.Throws<ArgumentOutOfRangeException>(() => continuity.Step(Vector2.zero, 0f, PlayableOnlinePresentationPoseSource.None, Sixtieth));
        }

        [Fact]
        public void ADashHoldsUntilAcknowledgedEndsWithTheSnapshotAndALateReplayOfItsTickIsSuppressed()
        {
            var gate = new PlayableOnlineDashPresentationGate();
            // Beginning at tick 10 starts the dash and turns the presentation override on.
            var begun = gate.Begin(10u);
            Assert.True(begun.started && begun.overrideActive);

            // A buffered snapshot from tick 9, before the dash began, leaves it dashing.
            Assert.True(gate.ObserveBuffered(9u, false, false, false).dashing);
            var owned = gate.ObserveBuffered(10u, false, false, false, predictedPoseOwnsPresentation: true);
            Assert.True(owned.dashing && owned.overrideActive);
            // At tick 10 with the second argument true, the dash goes on but the override is
            // released. The call just before kept the override because the predicted pose owned
            // presentation.
            var acknowledged = gate.ObserveBuffered(10u, true, false, false);
            Assert.True(acknowledged.dashing);
            Assert.False(acknowledged.overrideActive);
            // A later tick with the second argument false ends the dash.
            Assert.True(gate.ObserveBuffered(12u, false, false, false).stopped);

            // After the stop, tick 13 with the second argument true is marked as a replay and does
            // not restart the dash. Begin for the same tick 10 is marked the same way, while tick
            // 11 starts a new dash.
            var replay = gate.ObserveBuffered(13u, true, false, false);
            Assert.True(replay.suppressedReplay);
            Assert.False(replay.dashing);
            var repeatedBegin = gate.Begin(10u);
            Assert.True(repeatedBegin.suppressedReplay);
            Assert.False(repeatedBegin.dashing);
            Assert.True(gate.Begin(11u).started);

            // With the third argument true the dash stops, and the override drops even though the
            // predicted pose owns presentation. Tick 0 is accepted here, while Begin(0u) throws.
            var terminal = gate.ObserveBuffered(0u, false, true, false, predictedPoseOwnsPresentation: true);
            Assert.True(terminal.stopped);
            Assert.False(terminal.overrideActive);
            Assert.Throws<ArgumentOutOfRangeException>(() => gate.Begin(0u));
        }

        [Fact]
        public void APredictedDashEndsItsEpochAndAnAcknowledgementAcrossTheTickWrapStillCounts()
        {
            var gate = new PlayableOnlineDashPresentationGate();
            gate.Begin(20u);
            // During a dash, a predicted true keeps it going and a false stops it. Another true in
            // the same epoch is then a replay.
            Assert.True(gate.ObservePredicted(true).dashing);
            Assert.True(gate.ObservePredicted(false).stopped);
            var replay = gate.ObservePredicted(true);
            Assert.True(replay.suppressedReplay);
            Assert.False(replay.dashing);

            // After Reset, a dash begun at uint.MaxValue is ended by a snapshot at tick 1, so tick
            // 1 counts as after the wrap rather than before the start.
            gate.Reset();
            gate.Begin(uint.MaxValue);
            var wrapped = gate.ObserveBuffered(1u, false, false, false);
            Assert.False(wrapped.dashing);
            Assert.False(wrapped.overrideActive);
        }

        [Fact]
        public void AimPowerFollowsAQuarterCosineAndTheThrowStartsFromItThenThrustsDragsAndCaps()
        {
            // An input of 1.5 with the other arguments at 1 gives 1 - cos(pi/4), about 0.293. The
            // power reaches 1 at an input of 3 with a last argument of 2. A negative second
            // argument or a NaN input gives 0.
            Assert.Equal(1f - Mathf.Cos(Mathf.PI / 4f), PlayableOnlineDiscParity.CalculateAimPower(1.5f, 1f, 1f, 1f), 4);
            Assert.Equal(1f, PlayableOnlineDiscParity.CalculateAimPower(3f, 1f, 1f, 2f));
            Assert.Equal(0f, PlayableOnlineDiscParity.CalculateAimPower(0f, -1f, 1f, 1f));
            Assert.Equal(0f, PlayableOnlineDiscParity.CalculateAimPower(float.NaN, 1f, 1f, 1f));
            // The trail alpha goes from 0.15 at 0.5 to 0.55 at 1, and the spin alpha is 0.6 at 2.
            Assert.Equal(0.15f, PlayableOnlineDiscParity.CalculateTrailAlpha(0.5f), 4);
            Assert.Equal(0.55f, PlayableOnlineDiscParity.CalculateTrailAlpha(1f), 4);
            Assert.Equal(0.6f, PlayableOnlineDiscParity.CalculateSpinAlpha(2f), 4);

            // Half power: strength 10 * 1.5, limit 20 * 1.25, duration 0.45 - 0.075; 15 / 60 * 9 = 2.25 upward.
            var thrown = PlayableOnlineDiscParity.CalculateInitialThrow(new Vector2(0f, 2f), 0.5f, 10f, 20f, 1f, 1f, new Vector2(1f, 0f), Sixtieth);
            // 25 is 20 * 1.25 and 0.375 is 0.45 - 0.075. The x part of 1 matches the x of the (1,
            // 0) argument.
            Assert.Equal(25f, thrown.speedLimit, 4);
            Assert.Equal(0.375f, thrown.throwDuration, 4);
            Assert.Equal(1f, thrown.initialVelocity.x, 4);
            Assert.Equal(2.25f, thrown.initialVelocity.y, 3);
            // A huge strength still yields a velocity magnitude of only 192, and a fifth argument
            // of 0 gives no throw strength at all.
            Assert.Equal(192f, PlayableOnlineDiscParity.CalculateInitialThrow(Vector2.right, 1f, 10000f, 20f, 1f, 1f, Vector2.zero, Sixtieth).initialVelocity.magnitude, 2);
            Assert.Equal(0f, PlayableOnlineDiscParity.CalculateInitialThrow(Vector2.right, 1f, 10f, 20f, 0f, 1f, Vector2.zero, Sixtieth).throwStrength);

            // Thrust halfway through the throw adds 60 * cos(pi/4) * 0.25 = 10.607.
            float timer = 0f;
            Vector2 pushed = PlayableOnlineDiscParity.StepThrow(new Vector2(10f, 0f), Vector2.right, ref timer, 60f, 0.5f, 100f, 1f, 1f, 0f, 0.25f);
            // 10 + 10.607 = 20.607, and the timer advances by the 0.25 step.
            Assert.Equal(20.607f, pushed.x, 2);
            Assert.Equal(0.25f, timer);
            // Past the throw, drag 1 with the time scaler capped at 2 halves the speed, then the limit holds.
            timer = 0.5f;
            // Halving 40 gives 20, which is under the limit of 30. With a limit of 15, the same
            // step ends at 15.
            Assert.Equal(20f, PlayableOnlineDiscParity.StepThrow(new Vector2(40f, 0f), Vector2.right, ref timer, 60f, 0.5f, 30f, 4f, 1f, 1f, 0.25f).x, 4);
            Assert.Equal(15f, PlayableOnlineDiscParity.StepThrow(new Vector2(40f, 0f), Vector2.right, ref timer, 60f, 0.5f, 15f, 4f, 1f, 1f, 0.25f).x, 4);
        }

        [Fact]
        public void AdoptionLeadKeepsOnlyTheForwardPartWithinTheLeadTimeAndDecaysAtMostAtAuthoritativeSpeed()
        {
            // An offset of (3, 4) against motion along x splits into 3 forward and 4 sideways, a
            // raw distance of 5. The forward part is cut to 2, the distance covered in the 0.2
            // lead time at 10.
            var lead = PlayableOnlineDiscParity.ProjectAdoptionLead(new Vector2(3f, 4f), new Vector2(10f, 0f), 0.2f, 10f);
            Assert.True(lead.valid);
            Assert.Equal(2f, lead.leadDistance, 4);
            Assert.Equal(4f, lead.lateralDistance, 4);
            Assert.Equal(5f, lead.rawDistance, 4);

            // An offset behind the motion is invalid. One 20 ahead, beyond that reach, is also
            // invalid but still reports its raw distance. A zero lead time gives a raw distance of
            // 0.
            Assert.False(PlayableOnlineDiscParity.ProjectAdoptionLead(new Vector2(-3f, 0f), new Vector2(10f, 0f), 0.2f, 10f).valid);
            var tooFar = PlayableOnlineDiscParity.ProjectAdoptionLead(new Vector2(20f, 0f), new Vector2(10f, 0f), 0.2f, 10f);
            Assert.False(tooFar.valid);
            Assert.Equal(20f, tooFar.rawDistance, 4);
            Assert.Equal(0f, PlayableOnlineDiscParity.ProjectAdoptionLead(new Vector2(3f, 4f), new Vector2(10f, 0f), 0f, 10f).rawDistance);

            // The decay covers 10 * 0.5 = 5 with a third argument of 2 and half that with 0.5. A
            // negative speed gives no decay.
            Assert.Equal(5f, PlayableOnlineDiscParity.CalculateAdoptionDecayDistance(10f, 0.5f, 2f), 4);
            Assert.Equal(2.5f, PlayableOnlineDiscParity.CalculateAdoptionDecayDistance(10f, 0.5f, 0.5f), 4);
            Assert.Equal(0f, PlayableOnlineDiscParity.CalculateAdoptionDecayDistance(-10f, 0.5f, 0.5f));
        }

        [Fact]
        public void APredictedActionIsConfirmedByItsVariantAndEntityAndRejectedAfterTheGraceUnlessTheDiscCountVouchesForAThrow()
        {
            var ledger = new PlayableOnlinePredictedActionLedger();
            // The ledger refuses a repeated kind and tick, a throw registered with 4 and 1, and
            // the undefined kind 0.
            Assert.True(ledger.TryRegister(PlayableOnlinePredictedActionKind.Attack, 10u, 1, 1));
            Assert.True(ledger.TryRegister(PlayableOnlinePredictedActionKind.Throw, 12u, 2, 2));
            Assert.False(ledger.TryRegister(PlayableOnlinePredictedActionKind.Attack, 10u, 1, 1));
            Assert.False(ledger.TryRegister(PlayableOnlinePredictedActionKind.Throw, 13u, 4, 1));
            Assert.False(ledger.TryRegister((PlayableOnlinePredictedActionKind)0, 14u, 1, 1));

            // The attack call gives variant 2 against a registration of 1 and fails. The throw's
            // variant matches, but it needs a nonzero entity, and entity 77 confirms it.
            Assert.False(ledger.TryConfirm(PlayableOnlinePredictedActionKind.Attack, 10u, 0u, 2, out _));
            Assert.False(ledger.TryConfirm(PlayableOnlinePredictedActionKind.Throw, 12u, 0u, 2, out _));
            Assert.True(ledger.TryConfirm(PlayableOnlinePredictedActionKind.Throw, 12u, 77u, 2, out var thrown));
            Assert.Equal(77u, thrown.entityId);
            // Only the confirmed throw can be consumed for deduplication, and consuming it leaves
            // the attack as the single entry.
            Assert.False(ledger.TryConsumeDeduplication(PlayableOnlinePredictedActionKind.Attack, 10u, out _));
            Assert.True(ledger.TryConsumeDeduplication(PlayableOnlinePredictedActionKind.Throw, 12u, out _));
            Assert.Equal(1, ledger.Count);

            var rejected = new List<PlayableOnlinePredictedActionEntry>();
            // The attack from tick 10 survives a tick of 31 and is rejected at 32, so being 21
            // ticks past its input is still within the grace. Rejected entries are appended to the
            // list.
            Assert.Equal(0, ledger.CollectRejected(31u, 1, rejected));
            Assert.Equal(1, ledger.CollectRejected(32u, 1, rejected));
            Assert.Equal(10u, rejected[0].inputTick);

            // The server holds fewer discs than before the throw: it waits out the longer guard.
            ledger.TryRegister(PlayableOnlinePredictedActionKind.Throw, 40u, 1, 2);
            // Registered at 40 with 2 and collected with 1, the throw outlasts tick 62, which is
            // already 22 ticks past it. It is rejected only by tick 106, 66 ticks on.
            Assert.Equal(0, ledger.CollectRejected(62u, 1, rejected));
            Assert.Equal(1, ledger.CollectRejected(106u, 1, rejected));
            Assert.Throws<ArgumentNullException>(() => ledger.CollectRejected(1u, 0, null));

            // Three equal ticks report no unapplied prefix. Raising either the second or the third
            // value above the first reports one.
            Assert.False(PlayableOnlinePredictedActionLedger.HasUnappliedCriticalPrefix(5u, 5u, 5u));
            Assert.True(PlayableOnlinePredictedActionLedger.HasUnappliedCriticalPrefix(5u, 6u, 5u));
            Assert.True(PlayableOnlinePredictedActionLedger.HasUnappliedCriticalPrefix(5u, 5u, 6u));
        }

        [Fact]
        public void ANearConfirmationTakesTheClosestPendingSameVariantTickAndTheLedgerHoldsThirtyTwo()
        {
            var ledger = new PlayableOnlinePredictedActionLedger();
            // Tick 21 is registered with variant 2, so a variant-1 near confirmation at 22 has to
            // pass over it.
            ledger.TryRegister(PlayableOnlinePredictedActionKind.Attack, 21u, 2, 1);
            ledger.TryRegister(PlayableOnlinePredictedActionKind.Attack, 20u, 1, 1);
            ledger.TryRegister(PlayableOnlinePredictedActionKind.Attack, 19u, 1, 1);

            // The closest same-variant entry is confirmed under the tick of 22 given here. That is
            // why deduplication is later consumed at 22 and cancelling at tick 20 finds nothing.
            Assert.True(ledger.TryConfirmNear(PlayableOnlinePredictedActionKind.Attack, 22u, 3u, 0u, 1, out var near));
            Assert.Equal(22u, near.inputTick);
            Assert.True(near.confirmed);
            Assert.False(ledger.TryConfirmNear(PlayableOnlinePredictedActionKind.Attack, 19u, 3u, 0u, 1, out _));
            Assert.True(ledger.TryConsumeDeduplication(PlayableOnlinePredictedActionKind.Attack, 22u, out _));
            Assert.False(ledger.TryCancel(PlayableOnlinePredictedActionKind.Attack, 20u, out _));

            ledger.Reset();
            // After Reset, the ledger takes Capacity registrations, one per tick.
            for (uint tick = 1u; tick <= PlayableOnlinePredictedActionLedger.Capacity; tick++)
                Assert.True(ledger.TryRegister(PlayableOnlinePredictedActionKind.Attack, tick, 1, 0));
            // Tick 100 is new, so this refusal comes from the full ledger and not from a
            // duplicate.
            Assert.False(ledger.TryRegister(PlayableOnlinePredictedActionKind.Attack, 100u, 1, 0));
        }

        [Fact]
        public void TheAttackBudgetFollowsTheHeldDiscsRefillsOnCooldownOrCountChangeAndRefusesBadInput()
        {
            var sequence = new PlayableOnlinePredictedAttackSequence();
            // The returned number counts down from the held disc count: 2 at tick 1, 1 at tick 2,
            // and nothing left at tick 3.
            Assert.True(sequence.TryConsume(1u, 2, 10u, out int first));
            Assert.Equal(2, first);
            Assert.True(sequence.TryConsume(2u, 2, 10u, out int second));
            Assert.Equal(1, second);
            Assert.False(sequence.TryConsume(3u, 2, 10u, out _));
            Assert.False(sequence.HasThrowBudget(3u, 2));
            // By tick 12, ten ticks after the last consume at tick 2, the budget has refilled.
            Assert.True(sequence.HasThrowBudget(12u, 2));

            // A change in the held count from 2 to 1 refills the budget at once, returning 1 at
            // tick 4. With 0 discs at tick 14 the value is 3.
            Assert.True(sequence.TryConsume(4u, 1, 10u, out int afterThrow));
            Assert.Equal(1, afterThrow);
            Assert.True(sequence.TryConsume(14u, 0, 10u, out int empty));
            Assert.Equal(3, empty);

            // Tick 0, a count of 3, a third argument of 0 and a negative count all throw.
            Assert.Throws<ArgumentOutOfRangeException>(() => sequence.TryConsume(0u, 1, 10u, out _));
            Assert.Throws<ArgumentOutOfRangeException>(() => sequence.TryConsume(5u, 3, 10u, out _));
            Assert.Throws<ArgumentOutOfRangeException>(() => sequence.TryConsume(5u, 1, 0u, out _));
            Assert.Throws<ArgumentOutOfRangeException>(() => sequence.HasThrowBudget(5u, -1));
        }

        [Fact]
        public void AWorldActionIsConfirmedOldestRegistrationFirstAndRefusesDuplicateOrInvalidTuples()
        {
            var ledger = new PlayableOnlinePredictedWorldActionLedger();
            // Entries are keyed by kind, target and input tick, each with a start and a deadline.
            // Tick 8 is registered after tick 10 for the same target.
            Assert.True(ledger.TryRegister(PlayableOnlinePredictedWorldActionKind.Interaction, 5, 10u, 0.0, 1.0));
            Assert.True(ledger.TryRegister(PlayableOnlinePredictedWorldActionKind.Interaction, 5, 8u, 0.0, 1.0));
            // The same tuple again, target 0, and a deadline equal to its start are each refused.
            Assert.False(ledger.TryRegister(PlayableOnlinePredictedWorldActionKind.Interaction, 5, 10u, 0.0, 1.0));
            Assert.False(ledger.TryRegister(PlayableOnlinePredictedWorldActionKind.Destruction, 0, 11u, 0.0, 1.0));
            Assert.False(ledger.TryRegister(PlayableOnlinePredictedWorldActionKind.Interaction, 6, 11u, 0.0, 0.0));

            // Confirmation takes the first registered entry, tick 10, not the lowest tick. The
            // target stays listed until its second entry is confirmed too.
            Assert.True(ledger.TryConfirm(PlayableOnlinePredictedWorldActionKind.Interaction, 5, out var oldest));
            Assert.Equal(10u, oldest.CausalInputTick);
            Assert.True(ledger.Contains(PlayableOnlinePredictedWorldActionKind.Interaction, 5));
            // A different kind does not match target 5.
            Assert.False(ledger.TryConfirm(PlayableOnlinePredictedWorldActionKind.Destruction, 5, out _));
            Assert.True(ledger.TryConfirm(PlayableOnlinePredictedWorldActionKind.Interaction, 5, out var next));
            Assert.Equal(8u, next.CausalInputTick);
            Assert.False(ledger.Contains(PlayableOnlinePredictedWorldActionKind.Interaction, 5));

            // Two destructions and one interaction share tick 12 with different targets, so all
            // three register.
            ledger.TryRegister(PlayableOnlinePredictedWorldActionKind.Destruction, 7, 12u, 0.0, 1.0);
            ledger.TryRegister(PlayableOnlinePredictedWorldActionKind.Destruction, 8, 12u, 0.0, 1.0);
            ledger.TryRegister(PlayableOnlinePredictedWorldActionKind.Interaction, 9, 12u, 0.0, 1.0);
            // RemoveKind drops only the two destructions and returns how many it removed.
            Assert.Equal(2, ledger.RemoveKind(PlayableOnlinePredictedWorldActionKind.Destruction));
            Assert.Equal(1, ledger.Count);
        }

        [Fact]
        public void AWorldActionIsRejectedByTickGraceOrDeadlineButNeverWhileAReliablePrefixIsPending()
        {
            var ledger = new PlayableOnlinePredictedWorldActionLedger();
            // Tick 10 gets a deadline of 5.0 and tick 30 a deadline of 1.0, both starting at 0.0.
            ledger.TryRegister(PlayableOnlinePredictedWorldActionKind.Interaction, 1, 10u, 0.0, 5.0);
            ledger.TryRegister(PlayableOnlinePredictedWorldActionKind.Destruction, 2, 30u, 0.0, 1.0);
            var rejected = new List<PlayableOnlinePredictedWorldActionEntry>();

            // While the third argument is true nothing is rejected, even at time 2.0, which is
            // past the second entry's deadline.
            Assert.Equal(0, ledger.CollectRejected(40u, 2.0, true, rejected));
            Assert.Equal(0, ledger.CollectRejected(31u, 0.5, false, rejected));
            // Tick 10 passes the grace at 32, 22 ticks later, the same as in the action ledger.
            // Time 0.5 is still before either deadline.
            Assert.Equal(1, ledger.CollectRejected(32u, 0.5, false, rejected));
            Assert.Equal(1, rejected[0].TargetId);
            // An acknowledged tick of zero says nothing; the deadline alone rejects.
            Assert.Equal(1, ledger.CollectRejected(0u, 1.0, false, rejected));
            // Time 1.0 reaches the deadline of tick 30's entry, which empties the ledger.
            Assert.Equal(2, rejected[1].TargetId);
            Assert.Equal(0, ledger.Count);
            Assert.Throws<ArgumentNullException>(() => ledger.CollectRejected(1u, 0.0, false, null));
        }

        [Fact]
        public void TheParityHarnessRecordsOnlyTheFirstDivergenceWithItsFieldValuesAndReproduction()
        {
            // Each variant below is a copy of this state. The later asserts show that editing a
            // copy leaves the base state in the other frames unchanged.
            var state = new PlayableOnlineActionParityState { attacksLeft = 2, canWalk = true, meleeTimer = 0.5f, lungeDirection = Vector2.right };
            var harness = new PlayableOnlineActionParityHarness();
            Assert.True(harness.Observe(Frame(5u, state, state, state, state)));
            var withinTolerance = state;
            // A shift of 0.000005 in the timer is within the comparison tolerance, so tick 6 still
            // matches.
            withinTolerance.meleeTimer += 0.000005f;
            Assert.True(harness.Observe(Frame(6u, state, state, withinTolerance, state)));

            var dashed = state;
            // CaptureTransitions turns the dash-start flag into the value 4 on the server post
            // state, against 0 on the client.
            dashed.transitions = PlayableOnlineActionParityState.CaptureTransitions(new PlayableOnlineSimTickResult { dashStartedThisTick = true });
            Assert.False(harness.Observe(Frame(7u, state, dashed, state, state)));
            // Tick 8 matches, but the result stays false and FirstDivergence still holds tick 7.
            Assert.False(harness.Observe(Frame(8u, state, state, state, state)));
            var divergence = harness.FirstDivergence;
            Assert.Equal(7u, divergence.tick);
            Assert.Equal("post", divergence.phase);
            Assert.Equal("transitions", divergence.firstMismatchField);
            Assert.Equal("4", divergence.expectedValue);
            Assert.Equal("0", divergence.actualValue);
            // The reproduction text lists the tick, phase, field and both values, then the input.
            Assert.StartsWith("tick=7;phase=post;field=transitions;expected=4;actual=0;input={tick=7", divergence.reproduction);
            // AssertNoDivergence throws once a divergence is held, and its message carries the
            // reproduction.
            var thrown = Assert.Throws<InvalidOperationException>(() => harness.AssertNoDivergence());
            Assert.Contains(divergence.reproduction, thrown.Message);
        }

        [Fact]
        public void TheParityHarnessFlagsATickGapAndComparesPreStateBeforePostState()
        {
            var state = new PlayableOnlineActionParityState { attacksLeft = 1, canRotate = true };
            var harness = new PlayableOnlineActionParityHarness();
            harness.Observe(Frame(10u, state, state, state, state));
            // Skipping tick 11 is a divergence of its own, in the sequence phase, with 11 expected
            // and 12 seen.
            Assert.False(harness.Observe(Frame(12u, state, state, state, state)));
            Assert.Equal("sequence", harness.FirstDivergence.phase);
            Assert.Equal("11", harness.FirstDivergence.expectedValue);
            Assert.Equal("12", harness.FirstDivergence.actualValue);

            // Reset clears the recorded divergence, so AssertNoDivergence passes again.
            harness.Reset();
            harness.AssertNoDivergence();
            var slower = state;
            slower.meleeTimer = 0.001f;
            var fewer = state;
            fewer.attacksLeft = 0;
            // Both client states differ here, but the pre mismatch in meleeTimer is the one
            // recorded.
            Assert.False(harness.Observe(Frame(20u, state, state, slower, fewer)));
            Assert.Equal("pre", harness.FirstDivergence.phase);
            Assert.Equal("meleeTimer", harness.FirstDivergence.firstMismatchField);
        }

        /// <summary>
        /// Builds a frame from the four states, in server-pre, server-post, client-pre, client-post
        /// order, with an input that carries only the tick.
        /// </summary>
        private static PlayableOnlineActionParityFrame Frame(
            uint tick,
            PlayableOnlineActionParityState serverPre,
            PlayableOnlineActionParityState serverPost,
            PlayableOnlineActionParityState clientPre,
            PlayableOnlineActionParityState clientPost)
        {
            return new PlayableOnlineActionParityFrame
            {
                tick = tick,
                input = new PlayableOnlineSimInput { tick = tick },
                serverPre = serverPre,
                serverPost = serverPost,
                clientPre = clientPre,
                clientPost = clientPost
            };
        }
    }
}
