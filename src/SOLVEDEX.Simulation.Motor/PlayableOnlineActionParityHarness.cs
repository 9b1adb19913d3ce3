/*
 * Checks, tick by tick, that a server and a client simulation of a player's attack, lunge and
 * charge-throw state agree. PlayableOnlineActionParityState flattens the action, charge and motor
 * state and the tick's transition flags into one snapshot that can be compared. The harness takes
 * frames through Observe, which requires consecutive ticks and compares the server and client
 * snapshots before the tick and then after it. It stops at the first difference and keeps it with
 * a one-line reproduction string holding the tick, the field, both values, the tick's input and
 * the server's pre-tick state. AssertNoDivergence turns that record into an exception until Reset
 * clears it.
 */
namespace SOLVEDEX.Simulation.Motor
{
    using System;
    using System.Globalization;
    using System.Runtime.CompilerServices;
    using System.Text;
    using UnityEngine;

    /// <summary>
    /// Flat snapshot of everything the harness compares: booleans, counters and ticks must match
    /// exactly, while the float and vector fields are compared within FloatTolerance.
    /// </summary>
    [Serializable]
    public struct PlayableOnlineActionParityState
    {
        public bool isCoolingAttack;
        public float attackCooldownTimer;
        public float meleeTimer;
        public float lungeCooldownTimer;
        public float lungeTimer;
        public Vector2 lungeDirection;
        public bool stopLungeOnHazards;
        public int attacksLeft;
        public float retrieveCharge;
        public bool aimHeld;
        public bool throwBlocked;
        /// <summary>
        /// Tick on which the current aim opened, compared exactly like the accumulated tick count
        /// rather than with the float tolerance.
        /// </summary>
        public uint aimStartTick;
        public uint aimAccumulatedTicks;
        public bool isAiming;
        public bool isLunging;
        public bool canWalk;
        public bool canRotate;
        /// <summary>
        /// Bit set of the one-tick events in the tick result, so two sides that reach the same
        /// state through different events still count as different.
        /// </summary>
        public PlayableOnlineActionTransitionBits transitions;

        /// <summary>
        /// Copies the listed fields from the three state structs and folds the tick result into
        /// transition bits; action.lastAimDirection has no field here, so it never takes part in
        /// comparison.
        /// </summary>
        public static PlayableOnlineActionParityState Capture(
            in PlayableOnlineActionState action,
            in PlayableOnlineChargeThrowState charge,
            in PlayerMotorState motor,
            in PlayableOnlineSimTickResult result)
        {
            return new PlayableOnlineActionParityState
            {
                isCoolingAttack = action.isCoolingAttack,
                attackCooldownTimer = action.attackCooldownTimer,
                meleeTimer = action.meleeTimer,
                lungeCooldownTimer = action.lungeCooldownTimer,
                lungeTimer = action.lungeTimer,
                lungeDirection = action.lungeDirection,
                stopLungeOnHazards = action.stopLungeOnHazards,
                attacksLeft = action.attacksLeft,
                retrieveCharge = action.retrieveCharge,
                aimHeld = charge.aimHeld,
                throwBlocked = charge.throwBlocked,
                aimStartTick = charge.aimStartTick,
                aimAccumulatedTicks = charge.aimAccumulatedTicks,
                isAiming = motor.isAiming,
                isLunging = motor.isLunging,
                canWalk = motor.canWalk,
                canRotate = motor.canRotate,
                transitions = CaptureTransitions(in result)
            };
        }

        /// <summary>
        /// Maps each true flag of the tick result, and of its nested charge transition, onto its
        /// own bit. With no flag set the result is None; with only dashAccepted and aimClosedByDash
        /// set it is DashAccepted | AimClosedByDash.
        /// </summary>
        public static PlayableOnlineActionTransitionBits CaptureTransitions(
            in PlayableOnlineSimTickResult result)
        {
            var transitions = PlayableOnlineActionTransitionBits.None;
            if (result.attackAccepted)
            {
                transitions |= PlayableOnlineActionTransitionBits.AttackAccepted;
            }

            if (result.dashAccepted)
            {
                transitions |= PlayableOnlineActionTransitionBits.DashAccepted;
            }

            if (result.dashStartedThisTick)
            {
                transitions |= PlayableOnlineActionTransitionBits.DashStarted;
            }

            var charge = result.chargeTransition;
            if (charge.throwPredicted)
            {
                transitions |= PlayableOnlineActionTransitionBits.ThrowPredicted;
            }

            if (charge.throwUnblocked)
            {
                transitions |= PlayableOnlineActionTransitionBits.ThrowUnblocked;
            }

            if (charge.throwRefusedByServerGates)
            {
                transitions |= PlayableOnlineActionTransitionBits.ThrowRefusedByServerGates;
            }

            if (charge.aimStarted)
            {
                transitions |= PlayableOnlineActionTransitionBits.AimStarted;
            }

            if (charge.aimAccumulated)
            {
                transitions |= PlayableOnlineActionTransitionBits.AimAccumulated;
            }

            if (charge.aimClosedByDash)
            {
                transitions |= PlayableOnlineActionTransitionBits.AimClosedByDash;
            }

            if (charge.aimClosedByRelease)
            {
                transitions |= PlayableOnlineActionTransitionBits.AimClosedByRelease;
            }

            return transitions;
        }
    }

    /// <summary>
    /// Stateful checker fed one frame per tick; after the first divergence it ignores further
    /// frames, so the report always describes the earliest point where the sides split.
    /// </summary>
    public sealed class PlayableOnlineActionParityHarness
    {
        /// <summary>
        /// Absolute, not relative, tolerance: 0.1f and 0.100005f count as equal because they differ
        /// by about 5e-6, while 0.1f and 0.10002f do not.
        /// </summary>
        public const float FloatTolerance = 0.00001f;

        /// <summary>
        /// False until the first frame, so the first frame may carry any tick and sets the baseline
        /// for the contiguity check.
        /// </summary>
        private bool observed;
        private uint previousTick;
        /// <summary>
        /// Default value means no divergence; it is written once per run and cleared only by Reset.
        /// </summary>
        private PlayableOnlineActionParityDivergence firstDivergence;

        /// <summary>
        /// Read HasDivergence before FirstDivergence; with no divergence the struct's string fields
        /// are unset.
        /// </summary>
        public bool HasDivergence => firstDivergence.hasDivergence;
        public PlayableOnlineActionParityDivergence FirstDivergence => firstDivergence;

        /// <summary>
        /// Must be called between runs; without it a recorded divergence makes every later Observe
        /// return false.
        /// </summary>
        public void Reset()
        {
            observed = false;
            previousTick = 0;
            firstDivergence = default;
        }

        /// <summary>
        /// Returns true only when the frame's tick follows the previous one and both the pre-tick
        /// and post-tick snapshots match. The order is sequence first, then pre, then post, and the
        /// first failure is recorded and ends the check.
        /// </summary>
        public bool Observe(in PlayableOnlineActionParityFrame frame)
        {
            if (firstDivergence.hasDivergence)
            {
                return false;
            }

            // A gap or a repeat, for example previous tick 41 followed by 43 or by 41 again, is a
            // sequence divergence with expected value 42; previousTick is not advanced in that
            // case.
            if (observed && frame.tick != previousTick + 1)
            {
                RecordSequenceDivergence(in frame, previousTick + 1);
                return false;
            }

            // The baseline is advanced before the state comparison, so a state divergence still
            // reports the tick that was reached.
            observed = true;
            previousTick = frame.tick;

            // Server values are the expected side and client values the actual side throughout.
            var preField = FindFirstMismatch(in frame.serverPre, in frame.clientPre);
            if (!string.IsNullOrEmpty(preField))
            {
                RecordStateDivergence(in frame, "pre", preField, in frame.serverPre, in frame.clientPre);
                return false;
            }

            var postField = FindFirstMismatch(in frame.serverPost, in frame.clientPost);
            if (!string.IsNullOrEmpty(postField))
            {
                // Post-tick states are compared only after the pre-tick states matched, so a post
                // divergence means identical starting states were simulated into different
                // results.
                RecordStateDivergence(in frame, "post", postField, in frame.serverPost, in frame.clientPost);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The message is the fixed prefix followed by the reproduction string, so a test log holds
        /// everything needed to replay the failing tick.
        /// </summary>
        public void AssertNoDivergence()
        {
            if (firstDivergence.hasDivergence)
            {
                throw new InvalidOperationException("PLAYABLE_ACTION_PARITY_DIVERGENCE:" + firstDivergence.reproduction);
            }
        }

        /// <summary>
        /// Records a contiguity failure; "tickContiguity" is a label for the report and not a
        /// member of the snapshot.
        /// </summary>
        private void RecordSequenceDivergence(
            in PlayableOnlineActionParityFrame frame,
            uint expectedTick)
        {
            firstDivergence = new PlayableOnlineActionParityDivergence
            {
                hasDivergence = true,
                tick = frame.tick,
                phase = "sequence",
                firstMismatchField = "tickContiguity",
                expectedValue = expectedTick.ToString(CultureInfo.InvariantCulture),
                actualValue = frame.tick.ToString(CultureInfo.InvariantCulture),
                reproduction = BuildReproduction(
                    in frame,
                    "sequence",
                    "tickContiguity",
                    expectedTick.ToString(CultureInfo.InvariantCulture),
                    frame.tick.ToString(CultureInfo.InvariantCulture))
            };
        }

        /// <summary>
        /// Formats only the mismatching field from each side, so the report's expected and actual
        /// values are that one field, not the whole state.
        /// </summary>
        private void RecordStateDivergence(
            in PlayableOnlineActionParityFrame frame,
            string phase,
            string field,
            in PlayableOnlineActionParityState expected,
            in PlayableOnlineActionParityState actual)
        {
            var expectedValue = FormatField(field, in expected);
            var actualValue = FormatField(field, in actual);
            firstDivergence = new PlayableOnlineActionParityDivergence
            {
                hasDivergence = true,
                tick = frame.tick,
                phase = phase,
                firstMismatchField = field,
                expectedValue = expectedValue,
                actualValue = actualValue,
                reproduction = BuildReproduction(in frame, phase, field, expectedValue, actualValue)
            };
        }

        /// <summary>
        /// Checks the fields in declaration order and returns the name of the first that differs,
        /// or an empty string when all match, which is what Observe tests for. When several fields
        /// differ, only the earliest in this order is reported.
        /// </summary>
        private static string FindFirstMismatch(
            in PlayableOnlineActionParityState expected,
            in PlayableOnlineActionParityState actual)
        {
            if (expected.isCoolingAttack != actual.isCoolingAttack) return nameof(PlayableOnlineActionParityState.isCoolingAttack);
            if (!Close(expected.attackCooldownTimer, actual.attackCooldownTimer)) return nameof(PlayableOnlineActionParityState.attackCooldownTimer);
            if (!Close(expected.meleeTimer, actual.meleeTimer)) return nameof(PlayableOnlineActionParityState.meleeTimer);
            if (!Close(expected.lungeCooldownTimer, actual.lungeCooldownTimer)) return nameof(PlayableOnlineActionParityState.lungeCooldownTimer);
            if (!Close(expected.lungeTimer, actual.lungeTimer)) return nameof(PlayableOnlineActionParityState.lungeTimer);
            if (!Close(expected.lungeDirection, actual.lungeDirection)) return nameof(PlayableOnlineActionParityState.lungeDirection);
            if (expected.stopLungeOnHazards != actual.stopLungeOnHazards) return nameof(PlayableOnlineActionParityState.stopLungeOnHazards);
            if (expected.attacksLeft != actual.attacksLeft) return nameof(PlayableOnlineActionParityState.attacksLeft);
            if (!Close(expected.retrieveCharge, actual.retrieveCharge)) return nameof(PlayableOnlineActionParityState.retrieveCharge);
            if (expected.aimHeld != actual.aimHeld) return nameof(PlayableOnlineActionParityState.aimHeld);
            if (expected.throwBlocked != actual.throwBlocked) return nameof(PlayableOnlineActionParityState.throwBlocked);
            if (expected.aimStartTick != actual.aimStartTick) return nameof(PlayableOnlineActionParityState.aimStartTick);
            if (expected.aimAccumulatedTicks != actual.aimAccumulatedTicks) return nameof(PlayableOnlineActionParityState.aimAccumulatedTicks);
            if (expected.isAiming != actual.isAiming) return nameof(PlayableOnlineActionParityState.isAiming);
            if (expected.isLunging != actual.isLunging) return nameof(PlayableOnlineActionParityState.isLunging);
            if (expected.canWalk != actual.canWalk) return nameof(PlayableOnlineActionParityState.canWalk);
            if (expected.canRotate != actual.canRotate) return nameof(PlayableOnlineActionParityState.canRotate);
            if (expected.transitions != actual.transitions) return nameof(PlayableOnlineActionParityState.transitions);

            return string.Empty;
        }

        /// <summary>
        /// Absolute comparison; a NaN on either side is never close, since the difference is NaN
        /// and the comparison is false.
        /// </summary>
        private static bool Close(float left, float right)
        {
            return Mathf.Abs(left - right) <= FloatTolerance;
        }

        /// <summary>
        /// Component-wise, so each axis must be within the tolerance on its own.
        /// </summary>
        private static bool Close(Vector2 left, Vector2 right)
        {
            return Close(left.x, right.x) && Close(left.y, right.y);
        }

        /// <summary>
        /// Case labels use nameof, the same names FindFirstMismatch returns, so the two stay in
        /// step; an unknown name yields "?".
        /// </summary>
        private static string FormatField(string field, in PlayableOnlineActionParityState state)
        {
            switch (field)
            {
                case nameof(PlayableOnlineActionParityState.isCoolingAttack): return Bool(state.isCoolingAttack);
                case nameof(PlayableOnlineActionParityState.attackCooldownTimer): return Float(state.attackCooldownTimer);
                case nameof(PlayableOnlineActionParityState.meleeTimer): return Float(state.meleeTimer);
                case nameof(PlayableOnlineActionParityState.lungeCooldownTimer): return Float(state.lungeCooldownTimer);
                case nameof(PlayableOnlineActionParityState.lungeTimer): return Float(state.lungeTimer);
                case nameof(PlayableOnlineActionParityState.lungeDirection): return Vector(state.lungeDirection);
                case nameof(PlayableOnlineActionParityState.stopLungeOnHazards): return Bool(state.stopLungeOnHazards);
                case nameof(PlayableOnlineActionParityState.attacksLeft): return state.attacksLeft.ToString(CultureInfo.InvariantCulture);
                case nameof(PlayableOnlineActionParityState.retrieveCharge): return Float(state.retrieveCharge);
                case nameof(PlayableOnlineActionParityState.aimHeld): return Bool(state.aimHeld);
                case nameof(PlayableOnlineActionParityState.throwBlocked): return Bool(state.throwBlocked);
                case nameof(PlayableOnlineActionParityState.aimStartTick): return state.aimStartTick.ToString(CultureInfo.InvariantCulture);
                case nameof(PlayableOnlineActionParityState.aimAccumulatedTicks): return state.aimAccumulatedTicks.ToString(CultureInfo.InvariantCulture);
                case nameof(PlayableOnlineActionParityState.isAiming): return Bool(state.isAiming);
                case nameof(PlayableOnlineActionParityState.isLunging): return Bool(state.isLunging);
                case nameof(PlayableOnlineActionParityState.canWalk): return Bool(state.canWalk);
                case nameof(PlayableOnlineActionParityState.canRotate): return Bool(state.canRotate);
                // Transition bits are written as the integer of the combined flags rather than as
                // flag names.
                case nameof(PlayableOnlineActionParityState.transitions): return ((ushort)state.transitions).ToString(CultureInfo.InvariantCulture);
                default: return "?";
            }
        }

        /// <summary>
        /// Builds a semicolon-separated record such as
        /// "tick=43;phase=sequence;field=tickContiguity;expected=42;actual=43", followed by
        /// input={...} and seed={...} groups. The seed is the server's pre-tick snapshot, the state
        /// a replay starts from.
        /// </summary>
        private static string BuildReproduction(
            in PlayableOnlineActionParityFrame frame,
            string phase,
            string field,
            string expected,
            string actual)
        {
            // Initial capacity only; the builder grows if the text runs longer.
            var builder = new StringBuilder(384);
            builder.Append("tick=")
                .Append(frame.tick.ToString(CultureInfo.InvariantCulture));
            builder.Append(";phase=").Append(phase);
            builder.Append(";field=").Append(field);
            builder.Append(";expected=").Append(expected);
            builder.Append(";actual=").Append(actual);
            AppendInput(builder, in frame.input);
            AppendSeed(builder, in frame.serverPre);
            return builder.ToString();
        }

        /// <summary>
        /// Writes the tick's input with booleans as 1 or 0 and vectors as (x,y), using the same
        /// formatters as the seed.
        /// </summary>
        private static void AppendInput(StringBuilder builder, in PlayableOnlineSimInput input)
        {
            builder.Append(";input={tick=")
                .Append(input.tick.ToString(CultureInfo.InvariantCulture));
            builder.Append(",move=").Append(Vector(input.move));
            builder.Append(",aim=").Append(Vector(input.aim));
            builder.Append(",explicit=").Append(Bool(input.aimExplicit));
            builder.Append(",dash=").Append(Bool(input.dashEdge));
            builder.Append(",attack=").Append(Bool(input.attackEdge));
            builder.Append(",release=").Append(Bool(input.throwReleaseEdge));
            builder.Append(",held=").Append(Bool(input.throwHeld));
            builder.Append(",heldPrev=").Append(Bool(input.throwHeldPreviousTick));
            builder.Append(",discs=")
                .Append(input.heldDiscCount.ToString(CultureInfo.InvariantCulture));
            builder.Append('}');
        }

        /// <summary>
        /// Short keys for the pre-tick state; stopLungeOnHazards and the transition bits are not
        /// written in this group.
        /// </summary>
        private static void AppendSeed(StringBuilder builder, in PlayableOnlineActionParityState seed)
        {
            builder.Append(";seed={cool=").Append(Bool(seed.isCoolingAttack));
            builder.Append(",attackCd=").Append(Float(seed.attackCooldownTimer));
            builder.Append(",melee=").Append(Float(seed.meleeTimer));
            builder.Append(",lungeCd=").Append(Float(seed.lungeCooldownTimer));
            builder.Append(",lunge=").Append(Float(seed.lungeTimer));
            builder.Append(",lungeDir=").Append(Vector(seed.lungeDirection));
            builder.Append(",attacks=").Append(seed.attacksLeft.ToString(CultureInfo.InvariantCulture));
            builder.Append(",retrieve=").Append(Float(seed.retrieveCharge));
            builder.Append(",aimHeld=").Append(Bool(seed.aimHeld));
            builder.Append(",blocked=").Append(Bool(seed.throwBlocked));
            builder.Append(",aimStart=").Append(seed.aimStartTick.ToString(CultureInfo.InvariantCulture));
            builder.Append(",aimTicks=").Append(seed.aimAccumulatedTicks.ToString(CultureInfo.InvariantCulture));
            builder.Append(",aiming=").Append(Bool(seed.isAiming));
            builder.Append(",lunging=").Append(Bool(seed.isLunging));
            builder.Append(",walk=").Append(Bool(seed.canWalk));
            builder.Append(",rotate=").Append(Bool(seed.canRotate));
            builder.Append('}');
        }

        private static string Bool(bool value)
        {
            return value ? "1" : "0";
        }

        /// <summary>
        /// "R" round-trip formatting prints enough digits for the text to parse back to the same
        /// float, which an exact replay needs; the invariant culture keeps the decimal separator a
        /// dot.
        /// </summary>
        private static string Float(float value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Produces text such as (0.5,-1).
        /// </summary>
        private static string Vector(Vector2 value)
        {
            return "(" + Float(value.x) + "," + Float(value.y) + ")";
        }
    }
}
