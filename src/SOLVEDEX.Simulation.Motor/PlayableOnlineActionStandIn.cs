/*
 * Holds the client-side pieces of action prediction: a charge-throw state machine stepped once per
 * tick, tunable action settings, the action timers, and a lock that limits how many attacks may be
 * predicted before the server confirms them. PlayableOnlineChargeThrowState.Step turns one tick of
 * input into an updated aim state plus transition flags. The confirmation lock holds at most two
 * reservations: TryReserve adds one per predicted attack, Confirm attaches a server event id, and
 * ObserveAuthoritativeSnapshot expires stale reservations and clears the cycle once the server's
 * state shows it finished.
 */
namespace SOLVEDEX.Simulation.Motor
{
    using System;
    using UnityEngine;

    /// <summary>
    /// throwBlocked set means the button must go up before a new aim can start.
    /// </summary>
    [Serializable]
    public struct PlayableOnlineChargeThrowState
    {
        public bool aimHeld;
        public bool throwBlocked;
        public uint aimStartTick;
        public uint aimAccumulatedTicks;

        /// <summary>
        /// Runs four phases in a fixed order: resolve a release edge into a throw outcome, start or
        /// extend aim, close aim on an accepted dash, then close aim on release. The throw outcome
        /// uses the block flag from before this tick, and the aim phase sees the flag as a release
        /// has just cleared it.
        /// </summary>
        public PlayableOnlineChargeThrowTransition Step(in PlayableOnlineChargeThrowInput input)
        {
            var transition = default(PlayableOnlineChargeThrowTransition);

            // A release while blocked only clears the block and predicts no throw; otherwise the
            // throw is refused when there is no budget or the sim is frozen, and predicted when
            // neither applies. Exactly one of the three flags is set on any release edge.
            if (input.releaseEdge)
            {
                if (throwBlocked)
                {
                    throwBlocked = false;
                    transition.throwUnblocked = true;
                }
                else if (!input.throwBudgetAvailable || input.frozen)
                {
                    transition.throwRefusedByServerGates = true;
                }
                else
                {
                    transition.throwPredicted = true;
                }
            }

            // Aim needs the button held, no block, a disc to throw and no retrieve in progress.
            if (input.held && !throwBlocked
                && input.discAvailable && !input.retrieveActive)
            {
                // The first eligible tick records the start tick and zeroes the count, so
                // aimStartTick is the tick aim opened.
                if (!aimHeld)
                {
                    aimHeld = true;
                    aimStartTick = input.tick;
                    aimAccumulatedTicks = 0;
                    transition.aimStarted = true;
                }

                // Frozen ticks open aim but add no time: held for five ticks with the middle two
                // frozen gives aimAccumulatedTicks 3.
                if (!input.frozen)
                {
                    aimAccumulatedTicks++;
                    transition.aimAccumulated = true;
                }
            }

            // A dash ends aim in the same tick it may have been extended; if the button is still
            // held, the block stops aim from restarting until a release.
            if (input.dashAccepted)
            {
                if (aimHeld)
                {
                    transition.aimClosedByDash = true;
                }

                aimHeld = false;
                if (input.held)
                {
                    throwBlocked = true;
                }
            }

            // A release edge with held still true also blocks, so the held level must drop before
            // aim can reopen.
            if (input.releaseEdge)
            {
                if (aimHeld)
                {
                    transition.aimClosedByRelease = true;
                }

                aimHeld = false;
                if (input.held)
                {
                    throwBlocked = true;
                }
            }

            return transition;
        }

        /// <summary>
        /// Visible once the accumulated ticks times the interval times timeScale reach
        /// aimStartSeconds; with interval 0.025, scale 1 and start 0.1, four ticks are needed.
        /// Always false while aim is not held, whatever the count.
        /// </summary>
        public bool IsAimVisible(
            float tickIntervalSeconds,
            float timeScale,
            float aimStartSeconds)
        {
            if (!aimHeld)
            {
                return false;
            }

            return aimAccumulatedTicks * tickIntervalSeconds * timeScale
                >= aimStartSeconds;
        }

        public void NotifyDiscRecoveredWhileHeld()
        {
            throwBlocked = true;
        }

        /// <summary>
        /// Clears aim and its counters entirely; heldLevel true also blocks until the button goes
        /// up.
        /// </summary>
        public void NotifyInterruption(bool heldLevel)
        {
            aimHeld = false;
            aimStartTick = 0;
            aimAccumulatedTicks = 0;
            if (heldLevel)
            {
                throwBlocked = true;
            }
        }

        /// <summary>
        /// Clears the block without producing any throw outcome.
        /// </summary>
        public void NotifyReleaseWhileUnavailable()
        {
            throwBlocked = false;
        }
    }

    [Serializable]
    public struct PlayableOnlineActionConfig
    {
        public float attackDuration;
        public float attackCooldownDuration;
        public float lungeCooldownDuration;
        public float lungeDuration;
        public float lungeSpeed;
        public float slimedFactor;
        public float wadeFactor;
        public float aimSpeed;
        public float retrieveSpeed;
        public float aimStartTime;
        public float aimMoveLagDuration;
        public float attackDistance;

        /// <summary>
        /// Fixed baseline values; aimSpeed and retrieveSpeed are zero here.
        /// </summary>
        public static PlayableOnlineActionConfig CreateLegacyDefaults()
        {
            return new PlayableOnlineActionConfig
            {
                attackDuration = 0.2f,
                attackCooldownDuration = 0.66f,
                lungeCooldownDuration = 0.5f,
                lungeDuration = 0.1125f,
                lungeSpeed = 800f,
                slimedFactor = 0.33f,
                wadeFactor = 1f,
                aimSpeed = 0f,
                retrieveSpeed = 0f,
                aimStartTime = 0.1f,
                aimMoveLagDuration = 0.5f,
                attackDistance = 4.4f
            };
        }

        /// <summary>
        /// Requires each listed value to be strictly positive; wadeFactor, aimSpeed, retrieveSpeed
        /// and aimStartTime are not checked, so the zero aimSpeed and retrieveSpeed of the defaults
        /// still pass.
        /// </summary>
        public bool IsValid()
        {
            return attackDuration > 0f
                && attackCooldownDuration > 0f
                && lungeCooldownDuration > 0f
                && lungeDuration > 0f
                && lungeSpeed > 0f
                && slimedFactor > 0f
                && aimMoveLagDuration > 0f
                && attackDistance > 0f;
        }
    }

    [Serializable]
    public struct PlayableOnlineActionState
    {
        public bool isCoolingAttack;
        public float attackCooldownTimer;
        public float meleeTimer;
        public float lungeCooldownTimer;
        public float lungeTimer;
        public Vector2 lungeDirection;
        public bool stopLungeOnHazards;
        public Vector2 lastAimDirection;
        public int attacksLeft;
        public float retrieveCharge;

        /// <summary>
        /// False if any float or vector component is NaN or infinite; the confirmation lock uses
        /// this to decide whether a snapshot's action may release a cycle.
        /// </summary>
        public bool HasFiniteValues()
        {
            return IsFinite(attackCooldownTimer)
                && IsFinite(meleeTimer)
                && IsFinite(lungeCooldownTimer)
                && IsFinite(lungeTimer)
                && IsFinite(lungeDirection.x)
                && IsFinite(lungeDirection.y)
                && IsFinite(lastAimDirection.x)
                && IsFinite(lastAimDirection.y)
                && IsFinite(retrieveCharge);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }

    /// <summary>
    /// Tracks up to two predicted attacks in one cycle and holds back further prediction until the
    /// server has confirmed and finished them, or until they expire.
    /// </summary>
    public sealed class PlayableOnlinePredictedAttackConfirmationLock
    {
        /// <summary>
        /// Counted in acked input ticks: an unconfirmed reservation at tick 100 expires once the
        /// acked tick reaches 130.
        /// </summary>
        public const uint ConfirmationExpiryTicks = 30;
        /// <summary>
        /// A fully confirmed cycle whose first reservation is this many acked ticks old is released
        /// even if the server timers are still running.
        /// </summary>
        public const uint CoveredCycleRecycleTicks = 12;

        /// <summary>
        /// Two fixed slots; reservation0 is always the older live one, and reservation1 means
        /// something only when reservationCount is 2.
        /// </summary>
        private Reservation reservation0;
        private Reservation reservation1;
        private int reservationCount;
        /// <summary>
        /// Attack budget when the first reservation was taken, 1 or 2; a cycle with budget 1 blocks
        /// after a single reservation.
        /// </summary>
        private int cycleCapacity;
        private uint latestAuthoritativeCriticalWatermark;
        private PlayableOnlineActionState latestAuthoritativeAction;
        private bool hasAuthoritativeAction;
        private uint latestAckedInputTick;
        /// <summary>
        /// Not cleared by Reset, so it counts expiries across cycles for the life of the object.
        /// </summary>
        private int expiredReleaseCount;

        /// <summary>
        /// With capacity 2, the first reservation leaves prediction open and the second closes it.
        /// </summary>
        public bool BlocksNewPrediction =>
            reservationCount > 0 && reservationCount >= cycleCapacity;
        public int ReservationCount => reservationCount;
        public int ExpiredReleaseCount => expiredReleaseCount;

        public int UnconfirmedCount
        {
            get
            {
                int count = 0;
                if (reservationCount > 0
                    && reservation0.confirmationEventId == 0)
                    count++;
                if (reservationCount > 1
                    && reservation1.confirmationEventId == 0)
                    count++;
                return count;
            }
        }

        /// <summary>
        /// Clears reservations and authoritative data; expiredReleaseCount is kept.
        /// </summary>
        public void Reset()
        {
            reservation0 = default;
            reservation1 = default;
            reservationCount = 0;
            cycleCapacity = 0;
            latestAuthoritativeCriticalWatermark = 0;
            latestAuthoritativeAction = default;
            hasAuthoritativeAction = false;
            latestAckedInputTick = 0;
        }

        /// <summary>
        /// Rejects tick 0, budgets outside 1..2, a full cycle and a tick already reserved. The
        /// first reservation fixes the cycle capacity; a later one goes into the second slot and
        /// leaves the capacity unchanged.
        /// </summary>
        public bool TryReserve(uint causalTick, int attackBudgetBefore)
        {
            if (causalTick == 0
                || attackBudgetBefore < 1
                || attackBudgetBefore > 2
                || BlocksNewPrediction)
            {
                return false;
            }

            if ((reservationCount > 0 && reservation0.causalTick == causalTick)
                || (reservationCount > 1 && reservation1.causalTick == causalTick))
            {
                return false;
            }

            if (reservationCount == 0)
            {
                cycleCapacity = attackBudgetBefore;
                reservation0 = new Reservation
                {
                    causalTick = causalTick
                };
            }
            else
            {
                reservation1 = new Reservation
                {
                    causalTick = causalTick
                };
            }

            reservationCount++;
            return true;
        }

        /// <summary>
        /// Matches the reservation with the same tick first, and only then tries the nearest
        /// unconfirmed one within the drift window. A later confirmation for the same tick
        /// overwrites the stored id, and each success also tries to release the cycle.
        /// </summary>
        public bool Confirm(uint causalTick, uint eventId)
        {
            if (causalTick == 0 || eventId == 0)
            {
                return false;
            }

            bool confirmed = false;
            if (reservationCount > 0 && reservation0.causalTick == causalTick)
            {
                reservation0.confirmationEventId = eventId;
                confirmed = true;
            }
            else if (reservationCount > 1
                     && reservation1.causalTick == causalTick)
            {
                reservation1.confirmationEventId = eventId;
                confirmed = true;
            }

            // Event causalTick remains the authoritative transition tick; a
            // bounded fallback covers host scheduler/rounding boundary ticks.
            if (!confirmed)
            {
                confirmed = TryConfirmNearest(causalTick, eventId);
            }

            if (confirmed)
            {
                TryReleaseCompletedCycle();
            }

            return confirmed;
        }

        /// <summary>
        /// Picks the unconfirmed reservation closest to the event tick, at most 21 ticks away, and
        /// on a tie the first slot wins. Reservations at 100 and 110 with event tick 108 give
        /// distances 8 and 2, so slot 1 is confirmed; an event at 132 confirms neither.
        /// </summary>
        private bool TryConfirmNearest(uint causalTick, uint eventId)
        {
            const uint maximumBoundaryDrift = 21u;
            uint bestDistance = maximumBoundaryDrift + 1u;
            int bestIndex = -1;
            if (reservationCount > 0 && reservation0.confirmationEventId == 0u)
            {
                uint first = reservation0.causalTick;
                // Subtracts the smaller value from the larger so the unsigned distance cannot
                // wrap.
                uint distance = first > causalTick
                    ? first - causalTick
                    : causalTick - first;
                if (distance <= maximumBoundaryDrift && distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = 0;
                }
            }

            if (reservationCount > 1 && reservation1.confirmationEventId == 0u)
            {
                uint second = reservation1.causalTick;
                uint distance = second > causalTick
                    ? second - causalTick
                    : causalTick - second;
                if (distance <= maximumBoundaryDrift && distance < bestDistance)
                {
                    bestIndex = 1;
                }
            }

            if (bestIndex < 0)
            {
                return false;
            }

            if (bestIndex == 0)
            {
                reservation0.confirmationEventId = eventId;
            }
            else
            {
                reservation1.confirmationEventId = eventId;
            }
            return true;
        }

        /// <summary>
        /// Expires stale reservations against the acked tick, stores the snapshot, then tries to
        /// release the cycle, returning true if either step changed anything. Non-finite action
        /// values mark the snapshot unusable, which keeps a cycle from completing on it.
        /// </summary>
        public bool ObserveAuthoritativeSnapshot(
            uint latestCriticalEventWatermark,
            in PlayableOnlineActionState action,
            uint ackedInputTick)
        {
            bool expiredUnconfirmed = ReleaseExpiredReservations(ackedInputTick);
            latestAuthoritativeCriticalWatermark = latestCriticalEventWatermark;
            latestAuthoritativeAction = action;
            hasAuthoritativeAction = action.HasFiniteValues();
            latestAckedInputTick = ackedInputTick;
            bool completedCycle = TryReleaseCompletedCycle();
            return expiredUnconfirmed || completedCycle;
        }

        /// <summary>
        /// Checks slot 1 before slot 0, so when slot 0 expires a still-live slot 1 can move down
        /// into it. An acked tick of 0 expires nothing.
        /// </summary>
        private bool ReleaseExpiredReservations(uint ackedInputTick)
        {
            if (reservationCount == 0 || ackedInputTick == 0)
            {
                return false;
            }

            bool changed = false;
            if (reservationCount > 1
                && IsExpiredUnconfirmed(in reservation1, ackedInputTick))
            {
                reservation1 = default;
                reservationCount = 1;
                expiredReleaseCount++;
                changed = true;
            }

            if (reservationCount > 0
                && IsExpiredUnconfirmed(in reservation0, ackedInputTick))
            {
                if (reservationCount > 1)
                {
                    reservation0 = reservation1;
                    reservation1 = default;
                    reservationCount = 1;
                }
                else
                {
                    reservation0 = default;
                    reservationCount = 0;
                }

                expiredReleaseCount++;
                changed = true;
            }

            // Emptying the lock also drops the stored capacity and the authoritative snapshot, so
            // the next reservation starts a fresh cycle.
            if (reservationCount == 0)
            {
                Reset();
            }

            return changed;
        }

        /// <summary>
        /// Confirmed reservations never expire; the acked tick must be past the causal tick, which
        /// also keeps the subtraction from wrapping.
        /// </summary>
        private static bool IsExpiredUnconfirmed(
            in Reservation reservation,
            uint ackedInputTick)
        {
            return reservation.confirmationEventId == 0
                && ackedInputTick > reservation.causalTick
                && ackedInputTick - reservation.causalTick
                    >= ConfirmationExpiryTicks;
        }

        /// <summary>
        /// Releases only when every live reservation has an event id and the server's
        /// critical-event watermark has reached the highest of those ids. Then either all server
        /// action timers must be idle, or the oldest reservation must be at least
        /// CoveredCycleRecycleTicks behind the acked tick. For example, confirmed reservations at
        /// 100 and 104, with the watermark past both ids and acked tick 112, release even
        /// mid-cooldown.
        /// </summary>
        private bool TryReleaseCompletedCycle()
        {
            if (reservationCount == 0
                || !hasAuthoritativeAction
                || reservation0.confirmationEventId == 0
                || (reservationCount > 1
                    && reservation1.confirmationEventId == 0))
            {
                return false;
            }

            uint coveringConfirmation = reservationCount > 1
                ? Math.Max(
                    reservation0.confirmationEventId,
                    reservation1.confirmationEventId)
                : reservation0.confirmationEventId;
            if (latestAuthoritativeCriticalWatermark < coveringConfirmation)
            {
                return false;
            }

            bool completed = !latestAuthoritativeAction.isCoolingAttack
                && latestAuthoritativeAction.attackCooldownTimer <= 0f
                && latestAuthoritativeAction.meleeTimer <= 0f
                && latestAuthoritativeAction.lungeCooldownTimer <= 0f
                && latestAuthoritativeAction.lungeTimer <= 0f;
            uint firstReservationTick = reservationCount > 1
                ? Math.Min(
                    reservation0.causalTick,
                    reservation1.causalTick)
                : reservation0.causalTick;
            bool coveredCycleRecycled = latestAckedInputTick > firstReservationTick
                && latestAckedInputTick - firstReservationTick
                    >= CoveredCycleRecycleTicks;
            if (!completed && !coveredCycleRecycled)
            {
                return false;
            }
            Reset();
            return true;
        }

        private struct Reservation
        {
            public uint causalTick;
            public uint confirmationEventId;
        }
    }
}
