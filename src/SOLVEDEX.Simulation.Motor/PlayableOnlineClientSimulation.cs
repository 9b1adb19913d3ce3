/*
 * Predicts one player's motor and action state on the client and rolls it back when authoritative
 * snapshots arrive. Each local input is stored in a 128-slot ring keyed by tick, and
 * RecordAndSimulate advances the prediction one tick at a time while ticks stay contiguous.
 * ApplyAuthoritativeState rebuilds the state at the acknowledged tick, replays the stored inputs
 * up to the current tick, and compares the result with the prediction to choose a correction band.
 * SimulateTick is the shared per-tick pipeline: it acts on the previous tick's action edges,
 * retries recently failed attack and dash presses, steps the charge-throw state, then integrates
 * movement against environment queries. Any gap in the stored inputs or states clears the seeded
 * flag, and only a later snapshot can seed the simulation again.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    public sealed class PlayableOnlineClientSimulation
    {
        /// <summary>
        /// Both rings are indexed by tick modulo 128, so a slot is valid only while its stored tick
        /// matches the one asked for. A snapshot whose replay window is 128 ticks or longer is
        /// rejected.
        /// </summary>
        public const int RingCapacity = 128;
        /// <summary>
        /// After replay, an error within both retain thresholds keeps the predicted pose. A larger
        /// error adopts the replayed pose, and a position error above TeleportPositionThreshold is
        /// reported as Teleport instead of Adopted.
        /// </summary>
        public const float RetainPositionThreshold = 0.15f;
        public const float RetainRotationThresholdDegrees = 5f;
        public const float TeleportPositionThreshold = 12f;
        /// <summary>
        /// Kinds of failed action presses kept for retry. Kind 0 marks an empty slot.
        /// </summary>
        private const byte FailedActionNone = 0;
        private const byte FailedActionAttackNoLunge = 1;
        private const byte FailedActionDash = 2;
        /// <summary>
        /// Matches the eight inline slots failed0 to failed7 in SimTickState.
        /// </summary>
        private const int FailedActionInputCapacity = 8;
        /// <summary>
        /// Retry windows in time-scaled seconds. AgeFailedInputs drops every entry older than the
        /// attack window, so a dash entry aged between 0.25 and 0.35 stays in its slot but is
        /// skipped by the retry loop.
        /// </summary>
        private const float PreservedDashEdgeSeconds = 0.25f;
        private const float PreservedAttackEdgeSeconds = 0.35f;
        /// <summary>
        /// Variant codes reported in result.attackVariant by TryApplyAttackVerdict.
        /// </summary>
        private const int ActionAttackSingleVariant = 1;
        private const int ActionAttackBackToBackVariant = 2;
        private const int ActionAttackMeleeDisarmVariant = 3;
        /// <summary>
        /// Static hook shared by all instances. It is called once for each predicted attack that
        /// the confirmation lock accepts.
        /// </summary>
        private static Action<uint, Vector2, Vector2, bool> attackKickDirectionDiagnostic;

        private readonly PlayerMotorConfig motorConfig;
        private readonly PlayableOnlineActionConfig actionConfig;
        /// <summary>
        /// zoneEnvironment and dynamicMapEnvironment are the same object as environment when it
        /// implements those interfaces, and null otherwise. A null value skips the matching steps
        /// in StepFixedExtended.
        /// </summary>
        private readonly IPlayerMotorEnvironment environment;
        private readonly IPlayerMotorZoneEnvironment zoneEnvironment;
        private readonly IPlayerMotorDynamicMapEnvironment dynamicMapEnvironment;
        /// <summary>
        /// inputRing and stateRing share RingIndex. Each entry carries its own tick (input.tick or
        /// motor.fixedTick), so an entry left from 128 ticks earlier is detected as stale.
        /// </summary>
        private readonly StoredInput[] inputRing = new StoredInput[RingCapacity];
        private readonly SimTickState[] stateRing = new SimTickState[RingCapacity];
        /// <summary>
        /// Tracks attacks predicted here until the server confirms them. While it blocks, new
        /// attack presses are recorded with blockAttackPrediction set.
        /// </summary>
        private readonly PlayableOnlinePredictedAttackConfirmationLock predictedAttackLock =
            new PlayableOnlinePredictedAttackConfirmationLock();
        /// <summary>
        /// Ticks at which the disc was recovered while the throw was held. They are kept so that
        /// replays after a snapshot can apply the recovery again on the same tick.
        /// </summary>
        private const int ChargeRecoveryEventCapacity = 16;
        private readonly uint[] chargeRecoveryEventTicks = new uint[ChargeRecoveryEventCapacity];
        private int chargeRecoveryEventCount;
        /// <summary>
        /// FIFO of up to ten aim headings sampled while aim is held. rotationQueueHead is the
        /// oldest entry, and rotationQueueClearPending lets the queue survive one tick without aim
        /// before it is emptied.
        /// </summary>
        private const int RotationQueueCapacity = 10;
        private readonly Vector2[] rotationQueue = new Vector2[RotationQueueCapacity];
        private int rotationQueueCount;
        private int rotationQueueHead;
        private bool rotationQueueClearPending;
        /// <summary>
        /// Passing null turns the diagnostic off for every instance.
        /// </summary>
        public static void ConfigureAttackKickDirectionDiagnostic(
            Action<uint, Vector2, Vector2, bool> diagnostic)
        {
            attackKickDirectionDiagnostic = diagnostic;
        }
        /// <summary>
        /// seeded is true only while stateRing at lastSimulatedTick is a valid base for the next
        /// prediction.
        /// </summary>
        private bool seeded;
        private uint lastSimulatedTick;
        private bool dynamicObstacleActive;
        private Vector2 dynamicObstaclePosition;
        /// <summary>
        /// Anchor pair that maps input ticks to server ticks for moving-map queries. It is set on
        /// each accepted snapshot, and a zero server tick leaves it off.
        /// </summary>
        private bool hasDynamicServerTickAnchor;
        private uint dynamicInputTickAnchor;
        private uint dynamicServerTickAnchor;

        /// <summary>
        /// Starts unseeded, so inputs are only recorded until the first authoritative snapshot
        /// seeds the simulation.
        /// </summary>
        public PlayableOnlineClientSimulation(in PlayerMotorConfig motorConfig,
            in PlayableOnlineActionConfig actionConfig, IPlayerMotorEnvironment environment)
        {
            this.motorConfig = motorConfig;
            this.actionConfig = actionConfig;
            this.environment = environment;
            zoneEnvironment = environment as IPlayerMotorZoneEnvironment;
            dynamicMapEnvironment = environment as IPlayerMotorDynamicMapEnvironment;
            Reset();
        }

        public bool IsSeeded => seeded;
        public uint LastSimulatedTick => lastSimulatedTick;
        /// <summary>
        /// Returns the simulation to the unseeded state. Zeroing the counts is enough to empty the
        /// recovery event list and the rotation queue, because their arrays are read only up to
        /// those counts.
        /// </summary>
        public void Reset()
        {
            Array.Clear(inputRing, 0, inputRing.Length);
            Array.Clear(stateRing, 0, stateRing.Length);
            chargeRecoveryEventCount = 0;
            seeded = false;
            lastSimulatedTick = 0;
            dynamicObstacleActive = false;
            dynamicObstaclePosition = Vector2.zero;
            hasDynamicServerTickAnchor = false;
            dynamicInputTickAnchor = 0;
            dynamicServerTickAnchor = 0;
            rotationQueueCount = 0;
            rotationQueueHead = 0;
            predictedAttackLock.Reset();
        }

        public int PendingPredictedAttackCount => predictedAttackLock.ReservationCount;
        public int UnconfirmedPredictedAttackCount => predictedAttackLock.UnconfirmedCount;
        /// <summary>
        /// Passes a server confirmation for the attack predicted at causalTick to the lock. The
        /// result is the lock's answer.
        /// </summary>
        public bool ConfirmPredictedAttack(uint causalTick, uint eventId)
        {
            return predictedAttackLock.Confirm(causalTick, eventId);
        }
        /// <summary>
        /// Lets the lock compare its reservations against the server's action state and the latest
        /// critical event watermark.
        /// </summary>
        public bool ObserveAuthoritativeAttackState(uint latestCriticalEventWatermark,
            in PlayableOnlineActionState action, uint ackedInputTick)
        {
            return predictedAttackLock.ObserveAuthoritativeSnapshot(
                latestCriticalEventWatermark, in action, ackedInputTick);
        }
        public int ExpiredPredictedAttackReleases => predictedAttackLock.ExpiredReleaseCount;

        /// <summary>Current client-simulated retrieve charge at the latest tick, for the predicted
        /// retrieve HUD. Returns 0 when unseeded so the HUD falls back to the authoritative snapshot.</summary>
        public float CurrentRetrieveCharge
        {
            get
            {
                if (!seeded)
                {
                    return 0f;
                }
                // Reads the newest predicted tick. A negative charge is reported as 0.
                SimTickState state = stateRing[RingIndex(lastSimulatedTick)];
                return state.occupied ? Mathf.Max(0f, state.action.retrieveCharge) : 0f;
            }
        }

        /// <summary>
        /// Returns -1 when unseeded or when the tip slot is empty, which no real attack count can
        /// be.
        /// </summary>
        public int CurrentAttacksLeft
        {
            get
            {
                if (!seeded)
                {
                    return -1;
                }
                SimTickState state = stateRing[RingIndex(lastSimulatedTick)];
                return state.occupied ? state.action.attacksLeft : -1;
            }
        }

        /// <summary>
        /// Applies the recovery to the newest predicted state and records its tick. Snapshot
        /// replays then apply it again at the same tick instead of losing it.
        /// </summary>
        public void NotifyDiscRecoveredWhileHeld()
        {
            if (!seeded)
            {
                return;
            }
            int slot = RingIndex(lastSimulatedTick);
            if (!stateRing[slot].occupied)
            {
                return;
            }
            stateRing[slot].charge.NotifyDiscRecoveredWhileHeld();
            RecordChargeRecoveryEvent(lastSimulatedTick);
        }

        /// <summary>
        /// False while unseeded, so the throw is only blocked by a prediction that exists.
        /// </summary>
        public bool CurrentThrowBlocked
        {
            get
            {
                if (!seeded)
                {
                    return false;
                }
                SimTickState state = stateRing[RingIndex(lastSimulatedTick)];
                return state.occupied && state.charge.throwBlocked;
            }
        }

        /// <summary>
        /// Appends the tick. When all 16 entries are used, every entry shifts down one place first,
        /// which drops the oldest. For example, a seventeenth event discards the entry at index 0
        /// and lands at index 15.
        /// </summary>
        private void RecordChargeRecoveryEvent(uint tick)
        {
            if (chargeRecoveryEventCount == ChargeRecoveryEventCapacity)
            {
                for (int i = 1; i < ChargeRecoveryEventCapacity; i++)
                {
                    chargeRecoveryEventTicks[i - 1] = chargeRecoveryEventTicks[i];
                }
                chargeRecoveryEventCount--;
            }
            chargeRecoveryEventTicks[chargeRecoveryEventCount++] = tick;
        }

        /// <summary>
        /// Keeps only events strictly after acknowledgedTick and no more than 128 ticks past it,
        /// using wrapping subtraction. With ack 100: event 100 gives delta 0 and is dropped, event
        /// 105 gives 5 and is kept, and event 90 wraps to about 4.29e9 and is dropped.
        /// </summary>
        private void PurgeChargeRecoveryEventsThrough(uint acknowledgedTick)
        {
            int kept = 0;
            for (int i = 0; i < chargeRecoveryEventCount; i++)
            {
                uint delta = unchecked(chargeRecoveryEventTicks[i] - acknowledgedTick);
                if (delta != 0u && delta <= RingCapacity)
                {
                    chargeRecoveryEventTicks[kept++] = chargeRecoveryEventTicks[i];
                }
            }
            chargeRecoveryEventCount = kept;
        }

        /// <summary>
        /// True when any event lies at acknowledgedTick or up to 128 ticks before it. With ack 100,
        /// event 90 gives 10 and counts, while event 105 wraps to a huge value and does not.
        /// </summary>
        private bool HasCoveredChargeRecoveryEvent(uint acknowledgedTick)
        {
            for (int i = 0; i < chargeRecoveryEventCount; i++)
            {
                if (unchecked(acknowledgedTick - chargeRecoveryEventTicks[i]) <= RingCapacity)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Exact tick match, used during replay to apply recovery on the tick where it first
        /// happened.
        /// </summary>
        private bool HasChargeRecoveryEventAt(uint tick)
        {
            for (int i = 0; i < chargeRecoveryEventCount; i++)
            {
                if (chargeRecoveryEventTicks[i] == tick)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// After a replay is abandoned and the simulation is reseeded at the acknowledged tick, the
        /// tip gets one recovery notification, however many events are stored.
        /// </summary>
        private void ReapplyChargeRecoveryEventsToTip()
        {
            if (chargeRecoveryEventCount == 0)
            {
                return;
            }
            int slot = RingIndex(lastSimulatedTick);
            if (stateRing[slot].occupied)
            {
                stateRing[slot].charge.NotifyDiscRecoveredWhileHeld();
            }
        }

        /// <summary>
        /// A non-finite position turns the obstacle off and keeps the previous position.
        /// </summary>
        public void SetDynamicObstacle(Vector2 position, bool active)
        {
            if (!IsFinite(position))
            {
                dynamicObstacleActive = false;
                return;
            }
            dynamicObstaclePosition = position;
            dynamicObstacleActive = active;
        }

        /// <summary>
        /// The input is always stored first, even while unseeded or out of order, so a later
        /// snapshot can replay it. The lock's blocking verdict is captured now and stored with it,
        /// so replays make the same attack decision this tick did.
        /// </summary>
        public PlayableOnlineSimTickResult RecordAndSimulate(in PlayableOnlineSimInput input)
        {
            int inputSlot = RingIndex(input.tick);
            bool blockAttackPrediction = predictedAttackLock.BlocksNewPrediction;
            inputRing[inputSlot] = new StoredInput
            {
                occupied = true,
                input = input,
                blockAttackPrediction = blockAttackPrediction,
            };
            PlayableOnlineSimTickResult result = new PlayableOnlineSimTickResult { tick = input.tick };
            if (!seeded)
            {
                return result;
            }

            // Only the tick right after the tip can be predicted, and wrapping makes 0 follow
            // 0xFFFFFFFF. Any gap or repeat unseeds the simulation until the next snapshot.
            uint expectedTick = unchecked(lastSimulatedTick + 1u);
            if (input.tick != expectedTick)
            {
                seeded = false;
                return result;
            }
            int previousSlot = RingIndex(lastSimulatedTick);
            SimTickState previous = stateRing[previousSlot];
            if (!previous.occupied)
            {
                seeded = false;
                return result;
            }

            // SimulateTick works on a copy. A failed step leaves the ring untouched apart from the
            // unseed.
            SimTickState current = previous;
            result = SimulateTick(ref current, input, blockAttackPrediction);
            if (!result.simulated)
            {
                seeded = false;
                return result;
            }
            // The new state is committed before the attack reservation. If the reservation then
            // fails, the state stays in the ring but seeded is cleared, so the next input forces a
            // snapshot replay.
            stateRing[inputSlot] = current;
            lastSimulatedTick = input.tick;
            if (result.attackAccepted)
            {
                if (!predictedAttackLock.TryReserve(
                        result.attackCausalTick, result.attackBudgetBefore))
                {
                    // Preserve the committed lock and require a clean replay before the next input.
                    seeded = false;
                    result.attackAccepted = false;
                    return result;
                }
                // The diagnostic runs only after a successful reservation, so rejected predictions
                // are never reported.
                if (attackKickDirectionDiagnostic != null)
                {
                    attackKickDirectionDiagnostic(
                        result.attackCausalTick,
                        result.attackLegacyExpectedDirection,
                        result.attackDirection,
                        result.attackCanWalkAtKick);
                }
            }
            // Runs only for ticks that were actually predicted. Replays do not feed the rotation
            // queue.
            SampleRotationQueue(in current, in input);
            return result;
        }

        /// <summary>
        /// Records headings only once aim has been held for more than half of aimStartTime. With
        /// fixedDelta 0.02 and aimStartTime 0.3, seven held ticks give 0.14, which is not above
        /// 0.15, and the eighth gives 0.16, which starts sampling. Without aim, the first tick only
        /// marks the queue for clearing and the second consecutive tick empties it.
        /// </summary>
        private void SampleRotationQueue(in SimTickState state, in PlayableOnlineSimInput input)
        {
            float holdTime = state.charge.aimHeld
                ? state.charge.aimAccumulatedTicks * motorConfig.fixedDelta
                : 0f;
            if (!state.charge.aimHeld || holdTime <= actionConfig.aimStartTime * 0.5f)
            {
                if (rotationQueueClearPending)
                {
                    rotationQueueCount = 0;
                    rotationQueueHead = 0;
                    rotationQueueClearPending = false;
                }
                else if (rotationQueueCount > 0)
                {
                    rotationQueueClearPending = true;
                }
                return;
            }
            rotationQueueClearPending = false;
            // An explicit non-zero aim wins. Otherwise the last move direction is used, then the
            // last rotation, then up.
            Vector2 heading = input.aimExplicit && input.aim.sqrMagnitude > 0.0001f
                ? input.aim.normalized
                : SafeNormalized(state.motor.lastInputMove, state.motor.lastRotation);
            // When the queue is full, the write overwrites the oldest slot and the head moves
            // forward, so the queue always holds the latest ten headings.
            int tailSlot = (rotationQueueHead + rotationQueueCount) % RotationQueueCapacity;
            rotationQueue[tailSlot] = heading;
            if (rotationQueueCount < RotationQueueCapacity)
            {
                rotationQueueCount++;
            }
            else
            {
                rotationQueueHead = (rotationQueueHead + 1) % RotationQueueCapacity;
            }
        }

        /// <summary>
        /// Returns the signed angle from the oldest queued heading to semanticAim, clamped to ±90
        /// degrees. The sign comes from the z component of the 2D cross product: for aim (1,0) and
        /// history (0,1) z is 1 and the result is 90, and for aim (0,1) and history (1,0) it is
        /// -90.
        /// </summary>
        public float PredictSpinAngle(Vector2 semanticAim)
        {
            if (rotationQueueCount == 0 || semanticAim.sqrMagnitude <= 0.0001f)
            {
                return 0f;
            }
            Vector2 historical = rotationQueue[rotationQueueHead];
            Vector2 normalized = semanticAim.normalized;
            float angle = Vector2.Angle(normalized, historical);
            if (Vector3.Cross(normalized, historical).z < 0f)
            {
                angle = -angle;
            }
            return Mathf.Clamp(angle, -90f, 90f);
        }

        /// <summary>
        /// A NaN cooldown stands for a missing action packet. When HasFiniteValues rejects it, no
        /// authoritative action fields are copied and ReconcileActionWithAuthority may synthesize
        /// lunge timers from the motor's lunging flag.
        /// </summary>
        public PlayableOnlineSimSnapshotResult ApplyAuthoritativeState(
            in PlayerMotorState authoritativeMotor, uint acknowledgedTick, uint currentTick)
        {
            PlayableOnlineActionState missingAction = default;
            missingAction.attackCooldownTimer = float.NaN;
            return ApplyAuthoritativeState(
                in authoritativeMotor, missingAction, acknowledgedTick, currentTick);
        }

        /// <summary>
        /// The motor's own fixedTick serves as the server tick for moving-map queries. When it is
        /// zero, the acknowledged input tick is used instead.
        /// </summary>
        public PlayableOnlineSimSnapshotResult ApplyAuthoritativeState(
            in PlayerMotorState authoritativeMotor, in PlayableOnlineActionState authoritativeAction,
            uint acknowledgedTick, uint currentTick)
        {
            uint dynamicServerTick = authoritativeMotor.fixedTick != 0u
                ? authoritativeMotor.fixedTick
                : acknowledgedTick;
            return ApplyAuthoritativeState(
                in authoritativeMotor, in authoritativeAction, acknowledgedTick, currentTick,
                dynamicServerTick);
        }

        /// <summary>
        /// Returns accepted false with band None when the snapshot is unusable. Otherwise it
        /// rebuilds the state at acknowledgedTick, replays the stored inputs to currentTick, and
        /// reports whether the prediction was kept, adopted, teleported or reseeded.
        /// </summary>
        public PlayableOnlineSimSnapshotResult ApplyAuthoritativeState(
            in PlayerMotorState authoritativeMotor, in PlayableOnlineActionState authoritativeAction,
            uint acknowledgedTick, uint currentTick, uint authoritativeServerTick)
        {
            PlayableOnlineSimSnapshotResult result = new PlayableOnlineSimSnapshotResult
            {
                acknowledgedTick = acknowledgedTick,
                band = PlayableOnlineSimCorrectionBand.None,
            };
            // Non-finite motor values or a timeScaler of zero or less reject the snapshot before
            // any state changes.
            if (!authoritativeMotor.HasFiniteCoreValues() ||
                authoritativeMotor.timeScaler <= 0f)
            {
                return result;
            }
            // An acknowledgement ahead of the current tick cannot be replayed forward. IsAfter
            // uses a signed difference, so the comparison still holds across wraparound.
            if (IsAfter(acknowledgedTick, currentTick))
            {
                return result;
            }
            // For example, ack 1000 with current 1127 replays 127 ticks, while current 1128 gives
            // 128 and is rejected, because those inputs may already have been overwritten.
            uint replayTicks = unchecked(currentTick - acknowledgedTick);
            if (replayTicks >= RingCapacity)
            {
                return result;
            }

            // From here on, DynamicServerTickForInput turns input tick T into
            // authoritativeServerTick + (T - acknowledgedTick).
            hasDynamicServerTickAnchor = authoritativeServerTick != 0u;
            dynamicInputTickAnchor = acknowledgedTick;
            dynamicServerTickAnchor = authoritativeServerTick;

            // Only the motor comes from the snapshot. The action, charge, failed presses and
            // support are taken from local history or from authority below.
            SimTickState restored = new SimTickState
            {
                occupied = true,
                motor = authoritativeMotor,
            };
            // The motor is stamped with the input tick, so ring validity checks compare against
            // input numbering and not the server's own tick.
            restored.motor.fixedTick = acknowledgedTick;
            // Prefer the historical action co-located with the exact authoritative motor frame.
            // The separate authoritative action packet lags the motor by one render interval.
            SimTickState historical = stateRing[RingIndex(acknowledgedTick)];
            // The local history is used only when that slot still holds exactly the acknowledged
            // tick.
            bool ownsAuthoritativeTick = historical.occupied &&
                                         historical.motor.fixedTick == acknowledgedTick;
            if (ownsAuthoritativeTick)
            {
                restored.action = historical.action;
                restored.charge = historical.charge;
                restored.failed0 = historical.failed0;
                restored.failed1 = historical.failed1;
                restored.failed2 = historical.failed2;
                restored.failed3 = historical.failed3;
                restored.failed4 = historical.failed4;
                restored.failed5 = historical.failed5;
                restored.failed6 = historical.failed6;
                restored.failed7 = historical.failed7;
                restored.disarmsLeft = historical.disarmsLeft;
                restored.movingSupportId = historical.movingSupportId;
            }
            else if (HasCoveredChargeRecoveryEvent(acknowledgedTick))
            {
                restored.charge.NotifyDiscRecoveredWhileHeld();
            }
            if (authoritativeAction.HasFiniteValues())
            {
                // Keeps the local cooldown when the predicted state is mid-cooldown with fewer
                // attacks left than the server reports, since a predicted attack has used one that
                // authority has not counted yet. For example, local cooling with 1 left against
                // server 2 keeps the local values, while any other case takes the server's three
                // attack fields.
                if (!(ownsAuthoritativeTick && historical.action.isCoolingAttack &&
                      historical.action.attackCooldownTimer > 0f &&
                      historical.action.attacksLeft < authoritativeAction.attacksLeft))
                {
                    restored.action.isCoolingAttack = authoritativeAction.isCoolingAttack;
                    restored.action.attackCooldownTimer = authoritativeAction.attackCooldownTimer;
                    restored.action.attacksLeft = authoritativeAction.attacksLeft;
                }
                restored.action.meleeTimer = authoritativeAction.meleeTimer;
                restored.action.lungeCooldownTimer = authoritativeAction.lungeCooldownTimer;
                restored.action.lungeTimer = authoritativeAction.lungeTimer;
                restored.action.stopLungeOnHazards = authoritativeAction.stopLungeOnHazards;
                restored.action.retrieveCharge = authoritativeAction.retrieveCharge;
                // A zero server lunge direction keeps the direction already in the restored
                // action.
                if (authoritativeAction.lungeDirection.sqrMagnitude > 0.0001f)
                {
                    restored.action.lungeDirection = authoritativeAction.lungeDirection;
                }
            }
            // The authoritative motor's lunging flag overrides the lunge timers. Synthesis is
            // allowed only when the action packet was missing.
            ReconcileActionWithAuthority(
                ref restored.action, authoritativeMotor, !authoritativeAction.HasFiniteValues());
            // Events at or before the acknowledged tick are now inside authoritative state and
            // must not be applied again.
            PurgeChargeRecoveryEventsThrough(acknowledgedTick);

            // authoritativeReplay advances while restored stays as the base for seeding or commit.
            uint replayTick = acknowledgedTick;
            SimTickState authoritativeReplay = restored;
            int step;
            bool dashStartedDuringReplay = false;
            Vector2 replayDashDirection = Vector2.zero;
            uint replayDashCausalTick = 0u;
            for (step = 0; step < (int)replayTicks; step++)
            {
                replayTick++;
                StoredInput storedInput = inputRing[RingIndex(replayTick)];
                // A missing or stale input stops the replay. The state is reseeded at the
                // acknowledged tick itself, any prediction past it is dropped, and the band is
                // Seeded with replayedTicks left at 0.
                if (!storedInput.occupied || storedInput.input.tick != replayTick)
                {
                    SeedFrom(restored, acknowledgedTick);
                    ReapplyChargeRecoveryEventsToTip();
                    result.accepted = true;
                    result.band = PlayableOnlineSimCorrectionBand.Seeded;
                    return result;
                }

                PlayableOnlineSimTickResult replayResult = SimulateTick(
                    ref authoritativeReplay, storedInput.input, storedInput.blockAttackPrediction);
                if (!replayResult.simulated)
                {
                    SeedFrom(restored, acknowledgedTick);
                    ReapplyChargeRecoveryEventsToTip();
                    result.accepted = true;
                    result.band = PlayableOnlineSimCorrectionBand.Seeded;
                    return result;
                }
                // Recovery is applied after the tick is simulated, in the same order the live
                // notification had relative to that tick's prediction.
                if (HasChargeRecoveryEventAt(replayTick))
                {
                    authoritativeReplay.charge.NotifyDiscRecoveredWhileHeld();
                }
                // A dash is reported only when replay starts one on a tick where the stored
                // prediction did not. The last such dash in the window is the one reported.
                if (replayResult.dashStartedThisTick)
                {
                    SimTickState storedTick = stateRing[RingIndex(replayTick)];
                    bool predictedDash = storedTick.occupied &&
                                         storedTick.motor.fixedTick == replayTick &&
                                         storedTick.dashStartedThisTick;
                    if (!predictedDash)
                    {
                        dashStartedDuringReplay = true;
                        replayDashDirection = replayResult.dashDirection;
                        replayDashCausalTick = replayResult.dashCausalTick;
                    }
                }
            }
            result.replayedTicks = (uint)step;
            if (dashStartedDuringReplay)
            {
                result.dashStartedDuringReplay = true;
                result.replayDashDirection = replayDashDirection;
                result.replayDashCausalTick = replayDashCausalTick;
            }

            // With no comparable prediction at currentTick, the replay is written to the ring and
            // the band is Seeded.
            if (!seeded || lastSimulatedTick != currentTick ||
                !stateRing[RingIndex(currentTick)].occupied)
            {
                CommitReplay(restored, acknowledgedTick, authoritativeReplay, currentTick);
                result.accepted = true;
                result.band = PlayableOnlineSimCorrectionBand.Seeded;
                return result;
            }

            // The prediction made at currentTick is compared with the replayed state for the same
            // tick. Rotation error is the absolute z-angle difference in degrees.
            SimTickState committed = stateRing[RingIndex(currentTick)];
            float positionError = Vector2.Distance(committed.motor.position, authoritativeReplay.motor.position);
            float rotationError = Mathf.Abs(Mathf.DeltaAngle(
                committed.motor.rotation.eulerAngles.z,
                authoritativeReplay.motor.rotation.eulerAngles.z));
            result.positionError = positionError;
            result.rotationErrorDegrees = rotationError;
            result.accepted = true;
            // For example, errors of 0.1 and 3 degrees keep the predicted motor, failed presses
            // and dash flag, but take action, charge, support and disarms from the replay. An
            // error of 0.2 falls through to adoption.
            if (positionError <= RetainPositionThreshold &&
                rotationError <= RetainRotationThresholdDegrees)
            {
                SimTickState retained = stateRing[RingIndex(currentTick)];
                retained.action = authoritativeReplay.action;
                retained.charge = authoritativeReplay.charge;
                retained.movingSupportId = authoritativeReplay.movingSupportId;
                retained.disarmsLeft = authoritativeReplay.disarmsLeft;
                stateRing[RingIndex(currentTick)] = retained;
                result.band = PlayableOnlineSimCorrectionBand.Retained;
                return result;
            }

            // The returned offsets run from the corrected pose back to the old prediction:
            // position is predicted minus replayed, and rotation is DeltaAngle from replayed to
            // predicted.
            result.renderedPositionDelta = committed.motor.position - authoritativeReplay.motor.position;
            result.renderedRotationDelta = Mathf.DeltaAngle(
                authoritativeReplay.motor.rotation.eulerAngles.z,
                committed.motor.rotation.eulerAngles.z);
            // CommitReplay simulates again from restored so that every intermediate tick in the
            // ring is rewritten, not just the final one.
            CommitReplay(restored, acknowledgedTick, authoritativeReplay, currentTick);
            result.band = positionError > TeleportPositionThreshold
                ? PlayableOnlineSimCorrectionBand.Teleport
                : PlayableOnlineSimCorrectionBand.Adopted;
            return result;
        }

        /// <summary>
        /// The slot is copied into state even when the method returns false. Only a true result
        /// means it belongs to that tick and the simulation is seeded.
        /// </summary>
        public bool TryGetTickState(uint tick, out SimTickState state)
        {
            state = stateRing[RingIndex(tick)];
            return seeded && state.occupied && state.motor.fixedTick == tick;
        }

        /// <summary>
        /// Blends from the previous tick to the tip by interTickFraction, clamped to [0,1], when
        /// the previous slot holds exactly tip minus 1. For example, 0.25 gives a position a
        /// quarter of the way from the previous tick. Otherwise the tip pose is returned as is.
        /// </summary>
        public bool TryGetCurrentPose(float interTickFraction, out Vector2 position, out Quaternion rotation, out PlayerMotorState motorState)
        {
            position = Vector2.zero;
            rotation = Quaternion.identity;
            motorState = default;
            if (!seeded)
            {
                return false;
            }
            SimTickState current = stateRing[RingIndex(lastSimulatedTick)];
            if (!current.occupied)
            {
                return false;
            }
            motorState = current.motor;
            uint previousTick = unchecked(lastSimulatedTick - 1u);
            SimTickState previous = stateRing[RingIndex(previousTick)];
            float fraction = Mathf.Clamp01(interTickFraction);
            if (previous.occupied && previous.motor.fixedTick == previousTick)
            {
                position = Vector2.LerpUnclamped(previous.motor.position, current.motor.position, fraction);
                rotation = Quaternion.SlerpUnclamped(previous.motor.rotation, current.motor.rotation, fraction);
            }
            else
            {
                position = current.motor.position;
                rotation = current.motor.rotation;
            }
            return true;
        }

        /// <summary>
        /// Returns simulated false and leaves state unchanged when anything is non-finite or the
        /// config is invalid. Action edges are read from the previous tick's stored input, so a
        /// press recorded at tick N is handled while simulating N+1 and attributed to causal tick
        /// N. A missing previous input means no edges this tick.
        /// </summary>
        private PlayableOnlineSimTickResult SimulateTick(ref SimTickState state, in PlayableOnlineSimInput input, bool blockAttackPrediction)
        {
            PlayableOnlineSimTickResult result = new PlayableOnlineSimTickResult
            {
                tick = input.tick,
            };

            if (!state.motor.HasFiniteCoreValues() || state.motor.timeScaler <= 0f ||
                !state.action.HasFiniteValues() || !actionConfig.IsValid() ||
                !IsFinite(input.move) || !IsFinite(input.aim))
            {
                return result;
            }

            PlayableOnlineSimInput actionInput = default;
            uint failedTick = unchecked(input.tick - 1u);
            StoredInput failedRecord = inputRing[RingIndex(failedTick)];
            if (failedRecord.occupied && failedRecord.input.tick == failedTick)
            {
                actionInput = failedRecord.input;
            }

            float deltaSeconds = motorConfig.fixedDelta;
            float timeScaler = state.motor.timeScaler;
            // A successful attack clears every pending failed press. A rejected one is queued for
            // retry within PreservedAttackEdgeSeconds.
            if (actionInput.attackEdge)
            {
                if (TryApplyAttackVerdict(
                        ref state, actionInput, failedTick, blockAttackPrediction, ref result))
                {
                    ClearFailedInputs(ref state);
                }
                else
                {
                    PushFailedInput(ref state, FailedActionAttackNoLunge, failedTick);
                }
            }
            bool dashRecovered = false;
            // The dash is tried after the attack on the same tick, so an attack that set isLunging
            // makes this dash fail and get queued.
            if (actionInput.dashEdge)
            {
                dashRecovered = TryApplyDashMirror(ref state, actionInput, ref result);
                if (dashRecovered)
                {
                    result.dashCausalTick = failedTick;
                    ClearFailedInputs(ref state);
                }
                else
                {
                    PushFailedInput(ref state, FailedActionDash, failedTick);
                }
            }

            // Held state comes from this tick's input, while the release, attack edge and throw
            // budget come from the previous tick, matching the edge lag above.
            PlayableOnlineChargeThrowInput chargeInput = new PlayableOnlineChargeThrowInput
            {
                tick = input.tick,
                held = input.throwHeld,
                heldPreviousTick = input.throwHeldPreviousTick,
                releaseEdge = actionInput.throwReleaseEdge,
                dashAccepted = dashRecovered,
                frozen = state.motor.isFrozen,
                discAvailable = input.discAvailable,
                attackEdge = actionInput.attackEdge,
                throwBudgetAvailable = actionInput.throwBudgetAvailable,
                retrieveActive = state.action.retrieveCharge > 0f,
            };
            PlayableOnlineChargeThrowTransition transition = state.charge.Step(chargeInput);
            result.chargeTransition = transition;

            // Match CharacterMotor.Update's own aim predicate: held flag, live disc, frozen flag, a
            // strictly greater charge threshold, and attack presses forbidden while aiming.
            bool aiming = state.charge.IsAimVisible(
                deltaSeconds, timeScaler, actionConfig.aimStartTime);
            // Closing aim while moving sets aimMoveLag to 1. ComputeMoveSpeedMirror then eases
            // speed back from aim speed as the lag decays.
            if (transition.aimClosedByDash || transition.aimClosedByRelease)
            {
                if (state.motor.isAiming && input.move.sqrMagnitude > 0f)
                {
                    state.motor.aimMoveLag = 1f;
                }
            }
            state.motor.isAiming = aiming;

            // Retrieve charge grows at 0.25 per scaled second while the throw is held without a
            // disc and no dash or lunge is running, capped at 1.4. With fixedDelta 0.02 and
            // timeScaler 1 that is 0.005 per tick, or 280 ticks from 0 to the cap. Any other tick
            // resets it to 0.
            if (input.throwHeld && !input.discAvailable &&
                !state.motor.isDashing && !state.motor.isLunging)
            {
                if (state.action.retrieveCharge < 1.4f)
                {
                    state.action.retrieveCharge += deltaSeconds * 0.25f * timeScaler;
                    if (state.action.retrieveCharge > 1.4f)
                    {
                        state.action.retrieveCharge = 1.4f;
                    }
                }
            }
            else
            {
                state.action.retrieveCharge = 0f;
            }

            // A predicted throw with explicit aim snaps facing at once instead of turning.
            if (transition.throwPredicted && actionInput.aimExplicit && actionInput.aim.sqrMagnitude > 0.0001f)
            {
                Vector2 direction = actionInput.aim.normalized;
                state.motor.rotation = RotationFor(direction);
                state.motor.lastRotation = direction;
            }
            // Failed presses age by scaled time, and the aging clears any entry older than 0.35
            // seconds.
            AgeFailedInputs(ref state, deltaSeconds * timeScaler);
            // Retries run only on ticks with no new action edge and only while the actor is Alive.
            // They use this tick's input, not the previous one. Slots are scanned from 0 to 7, a
            // failed dash retry moves on to the next slot, and the first success clears all
            // entries and stops.
            if (!actionInput.attackEdge && !actionInput.dashEdge && !actionInput.throwReleaseEdge &&
                state.motor.actorState == PlayerMotorActorState.Alive)
            {
                for (int slot = 0; slot < FailedActionInputCapacity; slot++)
                {
                    SimFailedInput failed = GetFailedInput(state, slot);
                    if (failed.kind == FailedActionDash && failed.age <= PreservedDashEdgeSeconds)
                    {
                        if (TryApplyDashMirror(ref state, input, ref result))
                        {
                            dashRecovered = true;
                            result.dashCausalTick = failed.causalTick;
                            ClearFailedInputs(ref state);
                            break;
                        }
                        continue;
                    }
                    if (failed.kind == FailedActionAttackNoLunge &&
                        failed.age <= PreservedAttackEdgeSeconds &&
                        TryApplyAttackVerdict(
                            ref state, input, failed.causalTick, blockAttackPrediction, ref result))
                    {
                        ClearFailedInputs(ref state);
                        break;
                    }
                }
            }
            // Outside an attack cooldown, the attack budget is refilled from the held disc count,
            // clamped to 0..2, and one melee disarm is granted again.
            if (!state.action.isCoolingAttack)
            {
                state.action.attacksLeft = Mathf.Clamp(input.heldDiscCount, 0, 2);
                state.disarmsLeft = 1;
            }

            // Cooldowns run before the motor step so that a lunge cooldown still running can lock
            // walking and rotation inside it.
            bool lungeCooldownHeld = CooldownAttackFixedMirror(ref state, deltaSeconds);
            StepFixedExtended(
                ref state, input, lungeCooldownHeld, DynamicServerTickForInput(input.tick));
            // Stamping the tick marks this state as valid for its ring slot.
            state.motor.fixedTick = input.tick;
            state.dashStartedThisTick = result.dashStartedThisTick;
            result.dashAccepted = dashRecovered;
            result.simulated = true;
            return result;
        }

        /// <summary>
        /// Runs the attack, melee and lunge timers down by scaled time and snaps each to 0 once it
        /// is within a quarter tick. With fixedDelta 0.02 the threshold is 0.005, so a timer at
        /// 0.004 becomes 0 at once. Returns true while the lunge cooldown is still running.
        /// </summary>
        private static bool CooldownAttackFixedMirror(ref SimTickState state, float deltaSeconds)
        {
            float elapsed = deltaSeconds * state.motor.timeScaler;
            float epsilon = deltaSeconds * 0.25f;
            if (state.action.attackCooldownTimer > epsilon)
            {
                state.action.attackCooldownTimer -= elapsed;
            }
            else
            {
                state.action.attackCooldownTimer = 0f;
                if (state.action.isCoolingAttack)
                {
                    state.action.isCoolingAttack = false;
                }
            }
            if (state.action.meleeTimer <= epsilon)
            {
                state.action.meleeTimer = 0f;
            }
            else
            {
                state.action.meleeTimer -= elapsed;
            }
            if (state.action.lungeCooldownTimer > epsilon)
            {
                state.action.lungeCooldownTimer -= elapsed;
                state.motor.canWalk = false;
                state.motor.canRotate = false;
                return true;
            }
            state.action.lungeCooldownTimer = 0f;
            // Walk and rotate are given back only when a lunge was actually running, so lockouts
            // from other sources are left as they are.
            if (state.motor.isLunging)
            {
                state.motor.canWalk = true;
                state.motor.canRotate = true;
            }
            state.motor.isLunging = false;
            return false;
        }

        /// <summary>
        /// Rejects the press while prediction is blocked, while stunned, showing off, aiming or
        /// frozen, when not Alive, or when no attacks remain and no melee disarm is possible. A
        /// melee disarm is possible only with no disc available and a disarm left.
        /// </summary>
        private bool TryApplyAttackVerdict(
            ref SimTickState state, in PlayableOnlineSimInput attackInput, uint causalTick,
            bool blockAttackPrediction, ref PlayableOnlineSimTickResult result)
        {
            float deltaSeconds = motorConfig.fixedDelta;
            bool aimVisible = state.charge.IsAimVisible(
                deltaSeconds, state.motor.timeScaler, actionConfig.aimStartTime);
            bool allowMeleeDisarm = !attackInput.discAvailable && state.disarmsLeft > 0;
            if (blockAttackPrediction || state.motor.isStunned || state.motor.isShowingOff ||
                aimVisible || state.motor.isFrozen ||
                state.action.attacksLeft <= 0 && !allowMeleeDisarm ||
                state.motor.actorState != PlayerMotorActorState.Alive)
            {
                return false;
            }

            // A melee disarm has a budget of 1. Otherwise the budget is the smaller of attacksLeft
            // and the held disc count, clamped to 1..2. For example, attacksLeft 2 with one held
            // disc gives budget 1 but still the back-to-back variant, since the variant depends
            // only on attacksLeft.
            result.attackBudgetBefore = allowMeleeDisarm
                ? 1
                : Mathf.Clamp(
                    Mathf.Min(state.action.attacksLeft, attackInput.heldDiscCount), 1, 2);
            result.attackVariant = allowMeleeDisarm
                ? ActionAttackMeleeDisarmVariant
                : state.action.attacksLeft >= 2 ? ActionAttackBackToBackVariant : ActionAttackSingleVariant;
            ApplyAttackMirror(
                ref state, attackInput, out Vector2 legacyExpectedDirection,
                out bool canWalkAtKick);
            // A melee disarm shortens the lunge cooldown to 85 percent and uses up all attacks.
            // Either path uses up the disarm.
            if (allowMeleeDisarm)
            {
                state.action.lungeCooldownTimer *= 0.85f;
                state.action.attacksLeft = 0;
                state.disarmsLeft = 0;
            }
            else
            {
                state.action.attacksLeft = Mathf.Max(0, state.action.attacksLeft - 1);
                state.disarmsLeft = 0;
            }
            result.attackAccepted = true;
            result.attackCausalTick = causalTick;
            result.attackDirection = state.action.lungeDirection;
            result.attackLegacyExpectedDirection = legacyExpectedDirection;
            result.attackCanWalkAtKick = canWalkAtKick;
            return true;
        }

        /// <summary>
        /// Any slot above 6, or below 0, returns failed7.
        /// </summary>
        private static SimFailedInput GetFailedInput(in SimTickState state, int slot)
        {
            switch (slot)
            {
                case 0: return state.failed0;
                case 1: return state.failed1;
                case 2: return state.failed2;
                case 3: return state.failed3;
                case 4: return state.failed4;
                case 5: return state.failed5;
                case 6: return state.failed6;
                default: return state.failed7;
            }
        }

        /// <summary>
        /// The new entry takes the lowest empty slot, so once aging frees a slot, slot order no
        /// longer follows push order. When all eight are full, slots shift down one place, failed0
        /// is dropped and the new entry goes last.
        /// </summary>
        private static void PushFailedInput(ref SimTickState state, byte kind, uint causalTick)
        {
            SimFailedInput failed = new SimFailedInput { kind = kind, age = 0f, causalTick = causalTick };
            if (state.failed0.kind == FailedActionNone) { state.failed0 = failed; return; }
            if (state.failed1.kind == FailedActionNone) { state.failed1 = failed; return; }
            if (state.failed2.kind == FailedActionNone) { state.failed2 = failed; return; }
            if (state.failed3.kind == FailedActionNone) { state.failed3 = failed; return; }
            if (state.failed4.kind == FailedActionNone) { state.failed4 = failed; return; }
            if (state.failed5.kind == FailedActionNone) { state.failed5 = failed; return; }
            if (state.failed6.kind == FailedActionNone) { state.failed6 = failed; return; }
            if (state.failed7.kind == FailedActionNone) { state.failed7 = failed; return; }

            state.failed0 = state.failed1;
            state.failed1 = state.failed2;
            state.failed2 = state.failed3;
            state.failed3 = state.failed4;
            state.failed4 = state.failed5;
            state.failed5 = state.failed6;
            state.failed6 = state.failed7;
            state.failed7 = failed;
        }

        private static void ClearFailedInputs(ref SimTickState state)
        {
            state.failed0 = default;
            state.failed1 = default;
            state.failed2 = default;
            state.failed3 = default;
            state.failed4 = default;
            state.failed5 = default;
            state.failed6 = default;
            state.failed7 = default;
        }

        /// <summary>
        /// Each age is incremented inside the condition itself. Both kinds expire at
        /// PreservedAttackEdgeSeconds, which is longer than the dash window.
        /// </summary>
        private static void AgeFailedInputs(ref SimTickState state, float deltaSeconds)
        {
            if (state.failed0.kind != FailedActionNone && (state.failed0.age += deltaSeconds) > PreservedAttackEdgeSeconds)
            {
                state.failed0 = default;
            }
            if (state.failed1.kind != FailedActionNone && (state.failed1.age += deltaSeconds) > PreservedAttackEdgeSeconds)
            {
                state.failed1 = default;
            }
            if (state.failed2.kind != FailedActionNone && (state.failed2.age += deltaSeconds) > PreservedAttackEdgeSeconds)
            {
                state.failed2 = default;
            }
            if (state.failed3.kind != FailedActionNone && (state.failed3.age += deltaSeconds) > PreservedAttackEdgeSeconds)
            {
                state.failed3 = default;
            }
            if (state.failed4.kind != FailedActionNone && (state.failed4.age += deltaSeconds) > PreservedAttackEdgeSeconds)
            {
                state.failed4 = default;
            }
            if (state.failed5.kind != FailedActionNone && (state.failed5.age += deltaSeconds) > PreservedAttackEdgeSeconds)
            {
                state.failed5 = default;
            }
            if (state.failed6.kind != FailedActionNone && (state.failed6.age += deltaSeconds) > PreservedAttackEdgeSeconds)
            {
                state.failed6 = default;
            }
            if (state.failed7.kind != FailedActionNone && (state.failed7.age += deltaSeconds) > PreservedAttackEdgeSeconds)
            {
                state.failed7 = default;
            }
        }

        /// <summary>
        /// Sets the attack and lunge timers from config and picks a lunge direction: explicit aim
        /// via ResolveAimMirror, else the last move while walking is allowed, else the last
        /// rotation. It then faces that way and adds an impulse of 0.66 × speedLimit, scaled by
        /// timeScaler and slideFactor. velocityStored is estimated with one tick of drag.
        /// </summary>
        private void ApplyAttackMirror(
            ref SimTickState state, in PlayableOnlineSimInput input, out Vector2 legacyExpectedDirection,
            out bool canWalkAtKick)
        {
            float deltaSeconds = motorConfig.fixedDelta;

            canWalkAtKick = state.motor.canWalk;
            // The condition holds exactly when the dash is unfinished. The unspent dash time is
            // taken off the dash cooldown: with dashDuration 0.2 and dashTimer 0.05, the cooldown
            // drops by 0.15 and the timer jumps to 0.2.
            if ((state.motor.isDashing || state.motor.dashTimer < motorConfig.dashDuration) &&
                state.motor.dashTimer < motorConfig.dashDuration)
            {
                state.motor.dashCooldownTimer -= motorConfig.dashDuration - state.motor.dashTimer;
                state.motor.dashTimer = motorConfig.dashDuration;
            }
            state.action.isCoolingAttack = true;
            state.action.attackCooldownTimer = actionConfig.attackCooldownDuration;
            state.action.meleeTimer = actionConfig.attackDuration;
            state.motor.isLunging = true;
            state.action.lungeCooldownTimer = actionConfig.lungeCooldownDuration;
            state.action.lungeTimer = actionConfig.lungeDuration;
            Vector2 direction;
            if (input.aimExplicit)
            {
                direction = ResolveAimMirror(ref state.action, input, state.motor);
                legacyExpectedDirection = direction;
            }
            else if (state.motor.canWalk)
            {
                direction = state.motor.lastInputMove.normalized;
                legacyExpectedDirection = direction;
            }
            else
            {
                direction = state.motor.lastRotation.normalized;
                legacyExpectedDirection = direction;
            }
            state.action.lungeDirection = direction;
            state.motor.rotation = RotationFor(direction);
            state.motor.lastRotation = direction;
            state.motor.lastInputMove = direction;
            // stopLungeOnHazards is set whenever the lunge path is not confirmed hazard-free,
            // including when there is no environment or a query is unsupported.
            state.action.stopLungeOnHazards = !EvaluateLungeSafety(state.motor.position, direction);
            state.motor.velocity += motorConfig.speedLimit * 0.66f * direction *
                                    state.motor.timeScaler * state.motor.slideFactor;
            state.motor.velocityStored = state.motor.velocity * Mathf.Clamp01(
                1f - state.motor.drag * deltaSeconds);
        }

        /// <summary>
        /// Fails without changing state when dashing is not allowed, or while stunned, lunging,
        /// showing off, frozen, falling or not Alive. The direction is the clamped move, else
        /// explicit aim, else the last rotation, else up. The hazard check runs before any state
        /// changes, so it sees the velocity from before the dash.
        /// </summary>
        private bool TryApplyDashMirror(
            ref SimTickState state, in PlayableOnlineSimInput input,
            ref PlayableOnlineSimTickResult result)
        {
            if (!state.motor.canDash || state.motor.isStunned ||
                state.motor.isLunging || state.motor.isShowingOff ||
                state.motor.isFrozen || state.motor.actorState != PlayerMotorActorState.Alive ||
                state.motor.isFalling)
            {
                return false;
            }
            Vector2 analogMove = Vector2.ClampMagnitude(input.move, 1f);
            Vector2 direction = analogMove.magnitude > 0f
                ? analogMove.normalized
                : input.aimExplicit && input.aim.sqrMagnitude > 0.0001f
                    ? input.aim.normalized
                    : SafeNormalized(state.motor.lastRotation, Vector2.up);
            bool safety = EvaluateDashSafetyMirror(state.motor, direction);

            state.motor.dashDirection = direction;
            state.motor.canWalk = false;
            state.motor.canRotate = false;
            state.motor.canDash = false;
            state.motor.isAiming = false;
            state.motor.dashTimer = 0f;
            state.motor.dashCooldownTimer = motorConfig.dashCooldown;
            state.motor.dashForce = motorConfig.dashSpeed;
            state.motor.stopDashOnHazards = !safety;
            state.motor.isDashing = true;
            // The dash impulse is 1.5 × speedLimit in the dash direction, scaled by timeScaler
            // and, unlike the attack impulse, not by slideFactor.
            state.motor.velocity += motorConfig.speedLimit * 1.5f *
                                    direction * state.motor.timeScaler;
            state.motor.velocityStored = state.motor.velocity * Mathf.Clamp01(
                1f - state.motor.drag * motorConfig.fixedDelta);
            state.motor.lastRotation = direction;
            state.motor.rotation = RotationFor(direction);
            state.motor.lastInputMove = direction;
            result.dashDirection = direction;
            result.dashStartedThisTick = true;
            return true;
        }

        /// <summary>
        /// Integrates one tick in a fixed order: moving-support transport, floor zones, facing
        /// input, walking force, dash force, dash hazard stop, dash cooldown, lunge lockout, lunge
        /// force, turning, drag, moving contact, static overlap, speed clamp, swept collision,
        /// dynamic obstacle, then position. Velocity is scaled by timeScaler for the step and
        /// divided back at the end, while velocityStored keeps the scaled value.
        /// </summary>
        private void StepFixedExtended(
            ref SimTickState state, in PlayableOnlineSimInput input, bool lungeCooldownHeld,
            uint dynamicServerTick)
        {
            float deltaSeconds = motorConfig.fixedDelta;
            ref PlayerMotorState motor = ref state.motor;
            Vector2 analogMove = Vector2.ClampMagnitude(input.move, 1f);

            // Moving-map steps need a server tick. Before any snapshot anchor exists they are
            // skipped.
            if (dynamicMapEnvironment != null && dynamicServerTick != 0u)
            {
                PlayerMotorMovingSupportResult support = dynamicMapEnvironment.ResolveMovingSupport(
                    motor.position, motorConfig.physicsRadius, dynamicServerTick, state.movingSupportId);
                if (support.status == PlayerMotorEnvironmentQueryStatus.Supported &&
                    support.supportId >= 0 && IsFinite(support.transportedPosition) &&
                    IsFinite(support.deltaRotationDegrees))
                {
                    motor.position = support.transportedPosition;
                    if (Mathf.Abs(support.deltaRotationDegrees) > 0.0001f)
                    {
                        motor.rotation = Quaternion.AngleAxis(
                            support.deltaRotationDegrees, Vector3.forward) * motor.rotation;
                    }
                    state.movingSupportId = support.supportId;
                }
            }

            if (zoneEnvironment != null)
            {
                PlayerMotorBooleanQuery wet = zoneEnvironment.IsWetFloorAt(motor.position);
                if (wet.status == PlayerMotorEnvironmentQueryStatus.Supported)
                {
                    // Wet floor applies a slideFactor of 0.25 and a drag of 1, except during the
                    // first 80 percent of a dash. Otherwise slide and drag recover at 7 per second
                    // and snap to their defaults within 0.1. With fixedDelta 0.02 the lerp weight
                    // is 0.14, so slide goes from 0.25 to 0.355 in one tick.
                    if ((!motor.isDashing || motor.dashTimer > motorConfig.dashDuration * 0.8f) &&
                        wet.value)
                    {
                        motor.slideFactor = 0.25f;
                        motor.drag = 1f;
                    }
                    else
                    {
                        if (1f - motor.slideFactor < 0.1f)
                        {
                            motor.slideFactor = 1f;
                            motor.drag = motorConfig.defaultDrag;
                        }
                        else
                        {
                            float lerp = deltaSeconds * 7f;
                            motor.slideFactor = Mathf.Lerp(motor.slideFactor, 1f, lerp);
                            motor.drag = Mathf.Lerp(motor.drag, motorConfig.defaultDrag, lerp);
                        }
                    }
                    // Frozen overrides drag to 2, but only when the wet-floor query is supported.
                    if (motor.isFrozen)
                    {
                        motor.drag = 2f;
                    }
                }
                PlayerMotorBooleanQuery wading = zoneEnvironment.IsWadingPlantAt(
                    motor.position, motorConfig.physicsRadius);
                if (wading.status == PlayerMotorEnvironmentQueryStatus.Supported)
                {
                    // Dashing always clears wading.
                    motor.isWading = !motor.isDashing && wading.value;
                }
            }

            // A non-zero move is remembered for later facing, and no move resets the aim-move lag.
            // ResolveAimMirror is called here only for its update of lastAimDirection.
            if (motor.canRotate)
            {
                if (analogMove.magnitude > 0f)
                {
                    motor.lastInputMove = analogMove;
                }
                else
                {
                    motor.aimMoveLag = 0f;
                }
                if (input.aimExplicit)
                {
                    ResolveAimMirror(ref state.action, input, motor);
                }
            }

            // Walking force is added only when free to act. It comes from ComputeMoveSpeedMirror,
            // which can also decay aimMoveLag.
            if (motor.canWalk && !motor.isStunned && !motor.isShowingOff && !motor.isFrozen &&
                !motor.isLunging && motor.actorState == PlayerMotorActorState.Alive &&
                !motor.isSpawningIn)
            {
                float speed = ComputeMoveSpeedMirror(ref motor);
                motor.velocity += AddForce(analogMove * speed) * motor.timeScaler * motor.slideFactor;
            }

            // Dash force eases from dashForce down to 0 over dashDuration. Halfway through,
            // EaseIn(0.5) is about 0.293, so about 70.7 percent of dashForce is applied.
            if (motor.dashTimer < motorConfig.dashDuration)
            {
                float normalized = motor.dashTimer / motorConfig.dashDuration;
                motor.currentDashAmt = Mathf.Lerp(motor.dashForce, 0f, EaseIn(normalized));
                motor.dashTimer += deltaSeconds * motor.timeScaler;
                motor.velocity += AddForce(motor.dashDirection * motor.currentDashAmt) *
                                  motor.timeScaler * motor.slideFactor;
            }
            else if (motor.isDashing)
            {
                motor.isDashing = false;
                motor.dashTimer = motorConfig.dashDuration;
            }
            // After half the dash, a dash flagged for hazards ends early when the next step would
            // enter a hazard. The rest of the dash is credited off the cooldown, and velocity is
            // reversed at half of its magnitude clamped to half of speedLimit.
            if (motor.stopDashOnHazards && !motor.canWalk && !motor.isStunned &&
                motor.dashTimer > motorConfig.dashDuration * 0.5f &&
                ApproximateWillMoveIntoHazard(motor))
            {
                if (motor.dashTimer < motorConfig.dashDuration)
                {
                    motor.dashCooldownTimer -= motorConfig.dashDuration - motor.dashTimer;
                    motor.dashTimer = motorConfig.dashDuration;
                }
                motor.velocity = -0.5f * Vector2.ClampMagnitude(
                    motor.velocity, motorConfig.speedLimit * 0.5f);
            }

            // Above dashCooldownMoveThreshold × dashCooldown, movement stays locked, and below
            // dashDuration walking, turning and dashing are given back. Between the two, the flags
            // keep their current values. With cooldown 1, threshold 0.5 and dashDuration 0.2:
            // above 0.5 is locked, below 0.2 is released.
            if (motor.dashCooldownTimer > 0f)
            {
                motor.dashCooldownTimer -= deltaSeconds * motor.timeScaler;
                if (motor.dashCooldownTimer > motorConfig.dashCooldownMoveThreshold *
                    motorConfig.dashCooldown)
                {
                    motor.canWalk = false;
                    motor.canRotate = false;
                }
                else if (motor.dashCooldownTimer < motorConfig.dashDuration)
                {
                    motor.canWalk = true;
                    motor.canRotate = true;
                    motor.canDash = true;
                }
            }
            else
            {
                motor.dashCooldownTimer = 0f;
            }

            // A running lunge cooldown keeps walking and turning locked even after the dash
            // cooldown releases them above.
            if ((lungeCooldownHeld || state.action.lungeCooldownTimer > 0f) &&
                (motor.isLunging || state.action.lungeCooldownTimer > 0f))
            {
                motor.canWalk = false;
                motor.canRotate = false;
            }

            // Lunge speed follows the cube of the remaining lunge fraction, so it is strongest at
            // the start. With half the lunge left, 0.125 × lungeSpeed is applied. A hazard ahead
            // ends the lunge and leaves 15 percent of the velocity clamped to speedLimit.
            if (state.action.lungeTimer > 0f)
            {
                float normalized = Mathf.Clamp01(state.action.lungeTimer / actionConfig.lungeDuration);
                float lungeSpeed = Mathf.Lerp(0f, actionConfig.lungeSpeed, CubicIn(normalized));
                if (motor.isSlimed)
                {
                    lungeSpeed *= actionConfig.slimedFactor;
                }
                state.action.lungeTimer -= deltaSeconds * motor.timeScaler;
                motor.velocity += AddForce(state.action.lungeDirection * lungeSpeed) *
                                  motor.timeScaler * motor.slideFactor;
                if (motor.isLunging && state.action.stopLungeOnHazards &&
                    ApproximateWillMoveIntoHazard(motor))
                {
                    state.action.lungeTimer = 0f;
                    motor.velocity = Vector2.ClampMagnitude(motor.velocity, motorConfig.speedLimit * motor.timeScaler) * 0.5f;
                    motor.velocity *= 0.3f;
                }
            }

            // Faces the last rotation while stunned or showing off, otherwise the resolved aim or
            // the last move. The turn toward it is a partial slerp of deltaSeconds × timeScaler ×
            // turningSpeed.
            if (motor.canRotate && !motor.isLunging && !motor.isFrozen &&
                motor.actorState == PlayerMotorActorState.Alive)
            {
                Vector2 target;
                if (motor.isStunned || motor.isShowingOff)
                {
                    target = motor.lastRotation;
                }
                else if (input.aimExplicit)
                {
                    target = ResolveAimMirror(ref state.action, input, motor);
                }
                else
                {
                    target = motor.lastInputMove;
                }
                motor.lastRotation = target;
                Quaternion targetRotation = RotationFor(target);
                motor.rotation = Quaternion.Slerp(motor.rotation, targetRotation,
                    deltaSeconds * motor.timeScaler * motorConfig.turningSpeed);
            }

            // Drag uses timeScaler clamped to 1..4, and the factor is clamped to [0,1] so large
            // drag stops the player instead of reversing direction.
            motor.velocity *= motor.timeScaler;
            if (motor.velocity.magnitude > 0f)
            {
                motor.velocity *= Mathf.Clamp01(1f - motor.drag * deltaSeconds *
                    Mathf.Clamp(motor.timeScaler, 1f, 4f));
            }
            else
            {
                motor.velocity = Vector2.zero;
            }

            // Moving contacts are accepted only when supported, with a processed depth between 0
            // and 6 and finite values.
            if (dynamicMapEnvironment != null && dynamicServerTick != 0u)
            {
                PlayerMotorMovingContactResult contact = dynamicMapEnvironment.ResolveMovingContact(
                    motor.position, motorConfig.physicsRadius, dynamicServerTick);
                if (contact.status == PlayerMotorEnvironmentQueryStatus.Supported &&
                    contact.processedDepth >= 0 && contact.processedDepth <= 6 &&
                    IsFinite(contact.resolvedPosition) && IsFinite(contact.velocityDelta))
                {
                    motor.position = contact.resolvedPosition;
                    motor.velocity += contact.velocityDelta;
                }
            }

            // The overlap radius is inset from physicsRadius, and results past
            // overlapMaxProcessedDepth or non-finite are ignored.
            if (environment != null)
            {
                PlayerMotorOverlapResult overlap = environment.ResolveStaticOverlap(
                    motor.position, motorConfig.physicsRadius - motorConfig.overlapRadiusInset,
                    motorConfig.obstacleMask);
                if (overlap.status == PlayerMotorOverlapStatus.Resolved &&
                    overlap.processedDepth >= 0 &&
                    overlap.processedDepth <= motorConfig.overlapMaxProcessedDepth &&
                    IsFinite(overlap.resolvedPosition))
                {
                    motor.position = overlap.resolvedPosition;
                }
            }

            // Speed is capped at speedLimit, doubled while dashing, times timeScaler.
            motor.velocity = Vector2.ClampMagnitude(motor.velocity, motorConfig.speedLimit *
                (motor.isDashing ? 2f : 1f) * motor.timeScaler);
            if (environment != null && motor.velocity.magnitude > 0f)
            {
                motor.velocity = ResolveCollisionMirror(motor.position, motor.velocity, 1);
            }

            // Treats the obstacle as a circle of twice the player radius. If the next position
            // would fall inside it, the velocity component toward it is removed and the player is
            // placed on its edge. The normal falls back to the projected offset, then to up.
            if (dynamicObstacleActive && motor.actorState == PlayerMotorActorState.Alive &&
                motor.velocity.magnitude > 0f)
            {
                float blockerRadius = motorConfig.physicsRadius * 2f;
                Vector2 projected = motor.position + motor.velocity * deltaSeconds -
                                    dynamicObstaclePosition;
                if (projected.sqrMagnitude < blockerRadius * blockerRadius)
                {
                    Vector2 away = motor.position - dynamicObstaclePosition;
                    Vector2 normal = away.sqrMagnitude > 0.000001f
                        ? away.normalized
                        : projected.sqrMagnitude > 0.000001f ? projected.normalized : Vector2.up;
                    float inward = Vector2.Dot(motor.velocity, -normal);
                    if (inward > 0f)
                    {
                        motor.velocity += normal * inward;
                    }
                    float distance = away.magnitude;
                    if (distance < blockerRadius && distance > 0.0001f)
                    {
                        motor.position = dynamicObstaclePosition + normal * blockerRadius;
                    }
                }
            }

            // velocityStored keeps the scaled velocity used for this step, and velocity goes back
            // to its unscaled form for the next tick.
            motor.position += motor.velocity * deltaSeconds;
            motor.velocityStored = motor.velocity;
            motor.velocity /= motor.timeScaler;
        }

        /// <summary>
        /// Maps an input tick onto the server's tick numbers with wrapping arithmetic. An anchor of
        /// input 500 with server 9000 maps input 503 to 9003, and without an anchor the result is
        /// 0.
        /// </summary>
        private uint DynamicServerTickForInput(uint inputTick)
        {
            return hasDynamicServerTickAnchor
                ? unchecked(dynamicServerTickAnchor + (inputTick - dynamicInputTickAnchor))
                : 0u;
        }

        /// <summary>
        /// GoldenDisc alone gives 0.8 × speed and MoveFaster alone gives 1.4 ×; together they
        /// cancel out. Aiming replaces the speed with aimSpeed, and a decaying aimMoveLag blends
        /// toward aimSpeed with weight EaseOut(lag). Retrieve then overrides both, after which
        /// slide, wading and slime multiply in, and the result is scaled by timeScaler clamped to
        /// 1..1.75.
        /// </summary>
        private float ComputeMoveSpeedMirror(ref PlayerMotorState post)
        {
            float speed = post.isDisarmed ? motorConfig.walkSpeedUnarmed : motorConfig.walkSpeed;
            PlayerMotorContaminationFlags flags = post.contaminationFlags;
            if ((flags & PlayerMotorContaminationFlags.GoldenDisc) != 0 &&
                (flags & PlayerMotorContaminationFlags.MoveFaster) == 0)
            {
                speed *= 0.8f;
            }
            if ((flags & PlayerMotorContaminationFlags.MoveFaster) != 0 &&
                (flags & PlayerMotorContaminationFlags.GoldenDisc) == 0)
            {
                speed *= 1.4f;
            }
            if (post.isAiming)
            {
                speed = actionConfig.aimSpeed;
            }
            else if (post.aimMoveLag > 0f)
            {
                // This decrement changes the motor state passed by ref. A negative lag gives
                // EaseOut weight 0, which is the plain walk speed.
                post.aimMoveLag -= motorConfig.fixedDelta * post.timeScaler *
                    (1f / actionConfig.aimMoveLagDuration);
                speed = Mathf.Lerp(speed, actionConfig.aimSpeed, EaseOut(post.aimMoveLag));
            }
            if ((flags & PlayerMotorContaminationFlags.Retrieve) != 0)
            {
                speed = actionConfig.retrieveSpeed;
            }
            if (post.slideFactor < 1f)
            {
                speed *= post.slideFactor;
            }
            if (post.isWading)
            {
                speed *= actionConfig.wadeFactor;
            }
            if (post.isSlimed)
            {
                speed *= actionConfig.slimedFactor;
            }
            return speed * Mathf.Clamp(post.timeScaler, 1f, 1.75f);
        }

        /// <summary>
        /// Without explicit aim the move vector is the source. A non-zero source replaces
        /// lastAimDirection, and a zero source keeps it, except that an unset direction falls back
        /// to the last rotation or up.
        /// </summary>
        private Vector2 ResolveAimMirror(
            ref PlayableOnlineActionState action, in PlayableOnlineSimInput input,
            in PlayerMotorState motor)
        {
            Vector2 source = input.aimExplicit ? input.aim : input.move;
            if (source.sqrMagnitude > 0.0001f)
            {
                action.lastAimDirection = source.normalized;
            }
            else if (action.lastAimDirection.sqrMagnitude <= 0.0001f)
            {
                action.lastAimDirection = motor.lastRotation.sqrMagnitude > 0.0001f
                    ? motor.lastRotation.normalized
                    : Vector2.up;
            }
            return action.lastAimDirection;
        }

        /// <summary>
        /// Returns true only when the predicted dash path is confirmed clear of hazards. It is
        /// false with no environment, on a slippery floor, or when any query is unsupported. The
        /// near point lies at dashDistanceInvulnerable plus carried velocity decayed by drag over
        /// the dash ticks, times 0.8. With drag 5, fixedDelta 0.02 and dashDuration 0.2, that decay
        /// is 0.9^10, about 0.349.
        /// </summary>
        private bool EvaluateDashSafetyMirror(in PlayerMotorState state, Vector2 direction)
        {
            if (environment == null || state.slideFactor < 1f)
            {
                return false;
            }
            Vector2 normalizedDirection = direction.normalized;
            float dragFactor = Mathf.Pow(Mathf.Clamp01(
                1f - state.drag * motorConfig.fixedDelta),
                motorConfig.dashDuration / motorConfig.fixedDelta);
            Vector2 carryVelocity = state.velocity * dragFactor * 0.8f;
            Vector2 destination = state.position + normalizedDirection *
                motorConfig.dashDistanceInvulnerable + carryVelocity;
            Vector2 farDestination = state.position + normalizedDirection *
                motorConfig.dashDistance + carryVelocity;
            Vector2 delta = normalizedDirection * (farDestination - state.position).magnitude;
            PlayerMotorSweepResult terrain = environment.SweepStaticCircle(
                state.position, motorConfig.physicsRadius, delta, motorConfig.obstacleMask);
            if (terrain.status != PlayerMotorEnvironmentQueryStatus.Supported)
            {
                return false;
            }
            // When the sweep hits terrain, both the hit point and a point one unit before it must
            // be floor. The remaining movement then slides along the hit surface to give new near
            // and far points.
            if (terrain.hit)
            {
                PlayerMotorBooleanQuery hitFloor = environment.IsFloorAt(terrain.point, 0f);
                PlayerMotorBooleanQuery beforeFloor = environment.IsFloorAt(terrain.point - normalizedDirection, 0f);
                if (hitFloor.status != PlayerMotorEnvironmentQueryStatus.Supported ||
                    beforeFloor.status != PlayerMotorEnvironmentQueryStatus.Supported ||
                    !hitFloor.value || !beforeFloor.value)
                {
                    return false;
                }
                Vector2 originalMovement = destination - state.position;
                Vector2 safeNormal = Vector2.Lerp(-terrain.normal, state.velocity.normalized, 0.5f);
                Vector2 safePoint = terrain.point - safeNormal * motorConfig.physicsRadius * 1.05f;
                Vector2 firstMovement = safePoint - state.position;
                Vector2 remaining = originalMovement - firstMovement;
                Vector2 projected = remaining - terrain.normal * Vector2.Dot(remaining, terrain.normal);
                destination = safePoint + projected;
                farDestination = destination + projected.normalized *
                    (motorConfig.dashDistance - motorConfig.dashDistanceInvulnerable);
            }
            else
            {
                PlayerMotorSweepResult bounced = environment.SweepStaticCircle(
                    state.position, motorConfig.physicsRadius,
                    normalizedDirection * (farDestination - state.position).magnitude,
                    motorConfig.obstacleMask);
                if (bounced.status != PlayerMotorEnvironmentQueryStatus.Supported)
                {
                    return false;
                }
                // A hit here moves the far point 1.5 radii off the surface along the reflected
                // direction.
                if (bounced.hit)
                {
                    farDestination = bounced.point + Vector2.Reflect(
                        normalizedDirection, bounced.normal) * motorConfig.physicsRadius * 1.5f;
                }
            }
            // The near, middle and far points are each checked at 1.15 radii, and any hazard or
            // unsupported answer makes the result false.
            Vector2 middle = (destination + farDestination) * 0.5f;
            float hazardRadius = motorConfig.physicsRadius * 1.15f;
            PlayerMotorBooleanQuery firstHazard = environment.IsHazardAt(destination, hazardRadius);
            PlayerMotorBooleanQuery middleHazard = environment.IsHazardAt(middle, hazardRadius);
            PlayerMotorBooleanQuery farHazard = environment.IsHazardAt(farDestination, hazardRadius);
            if (firstHazard.status != PlayerMotorEnvironmentQueryStatus.Supported ||
                middleHazard.status != PlayerMotorEnvironmentQueryStatus.Supported ||
                farHazard.status != PlayerMotorEnvironmentQueryStatus.Supported)
            {
                return false;
            }
            return !firstHazard.value && !middleHazard.value && !farHazard.value;
        }

        /// <summary>
        /// Sweeps a half-radius circle for attackDistance and stops at the first hit. The end point
        /// must report no hazard within 1.15 radii, and no environment or an unsupported query
        /// counts as not clear.
        /// </summary>
        private bool EvaluateLungeSafety(Vector2 position, Vector2 direction)
        {
            if (environment == null)
            {
                return false;
            }
            Vector2 projected = position + direction * actionConfig.attackDistance;
            PlayerMotorSweepResult terrain = environment.SweepStaticCircle(position,
                motorConfig.physicsRadius * 0.5f, direction * actionConfig.attackDistance,
                motorConfig.obstacleMask);
            if (terrain.status == PlayerMotorEnvironmentQueryStatus.Supported && terrain.hit)
            {
                projected = terrain.point;
            }
            PlayerMotorBooleanQuery hazard = environment.IsHazardAt(
                projected,
                motorConfig.physicsRadius * 1.15f);
            if (hazard.status != PlayerMotorEnvironmentQueryStatus.Supported)
            {
                return false;
            }
            return !hazard.value;
        }

        /// <summary>
        /// True only when both the next-tick position, at 0.95 radii, and a point two radii ahead
        /// along the velocity or last rotation, at 1.15 radii, report hazards.
        /// </summary>
        private bool ApproximateWillMoveIntoHazard(in PlayerMotorState state)
        {
            if (environment == null)
            {
                return false;
            }
            Vector2 projected = state.position + state.velocity * motorConfig.fixedDelta;
            PlayerMotorBooleanQuery current = environment.IsHazardAt(
                projected, motorConfig.physicsRadius * 0.95f);
            if (current.status != PlayerMotorEnvironmentQueryStatus.Supported || !current.value)
            {
                return false;
            }
            Vector2 forward = state.position + SafeNormalized(
                state.velocity, state.lastRotation) *
                motorConfig.physicsRadius * 2f;
            PlayerMotorBooleanQuery future = environment.IsHazardAt(
                forward, motorConfig.physicsRadius * 1.15f);
            return future.status == PlayerMotorEnvironmentQueryStatus.Supported && future.value;
        }

        /// <summary>
        /// Each cast sweeps from the same start. Hits on anything but static obstacles keep the
        /// velocity. On a static hit the normal component is removed and a small epsilon along the
        /// old direction is taken off. With collisionMaxCasts 3, a third hit in a row returns zero
        /// velocity.
        /// </summary>
        private Vector2 ResolveCollisionMirror(Vector2 start, Vector2 moveVelocity, int castNumber)
        {
            PlayerMotorSweepResult result = environment.SweepStaticCircle(start,
                motorConfig.physicsRadius,
                moveVelocity * motorConfig.fixedDelta,
                motorConfig.collisionMask | motorConfig.destructablesMask);
            if (result.status != PlayerMotorEnvironmentQueryStatus.Supported)
            {
                return moveVelocity;
            }
            if (!result.hit)
            {
                return moveVelocity;
            }
            if (result.colliderKind != PlayerMotorColliderKind.StaticObstacle)
            {
                return moveVelocity;
            }
            if (castNumber >= motorConfig.collisionMaxCasts)
            {
                return Vector2.zero;
            }
            Vector2 slideVelocity = moveVelocity - result.normal *
                Vector2.Dot(moveVelocity, result.normal) -
                (moveVelocity.normalized *
                    motorConfig.collisionSlideEpsilon);
            return ResolveCollisionMirror(start, slideVelocity, castNumber + 1);
        }

        /// <summary>
        /// When the server says no lunge is running, the local lunge timer is cleared, and so is
        /// its cooldown if the server allows walking and turning. When the server is lunging, the
        /// packet was missing and no local lunge timers are running, full lunge timers are started,
        /// facing the last rotation if no direction is known.
        /// </summary>
        private void ReconcileActionWithAuthority(
            ref PlayableOnlineActionState action, in PlayerMotorState authoritative,
            bool allowMissingActionSynthesis)
        {
            if (!authoritative.isLunging)
            {
                if (action.lungeTimer > 0f)
                {
                    action.lungeTimer = 0f;
                }
                if (authoritative.canWalk && authoritative.canRotate && action.lungeCooldownTimer > 0f)
                {
                    action.lungeCooldownTimer = 0f;
                    return;
                }
            }
            else if (allowMissingActionSynthesis &&
                     action.lungeTimer <= 0f && action.lungeCooldownTimer <= 0f)
            {
                action.lungeTimer = actionConfig.lungeDuration;
                action.lungeCooldownTimer = actionConfig.lungeCooldownDuration;
                if (action.lungeDirection.sqrMagnitude <= 0.0001f)
                {
                    action.lungeDirection = SafeNormalized(authoritative.lastRotation, Vector2.up);
                }
            }
        }

        /// <summary>
        /// Makes the restored state the only valid tip. Later inputs must start from the tick after
        /// it.
        /// </summary>
        private void SeedFrom(in SimTickState restored, uint tick)
        {
            stateRing[RingIndex(tick)] = restored;
            lastSimulatedTick = tick;
            seeded = true;
        }

        /// <summary>
        /// Writes restored at the acknowledged tick and simulates again through currentTick,
        /// storing each tick. It stops at the first missing input or failed step, so
        /// lastSimulatedTick can end before currentTick.
        /// </summary>
        private void CommitReplay(
            in SimTickState restored, uint acknowledgedTick,
            in SimTickState replayedFinal, uint currentTick)
        {
            uint end = currentTick;
            stateRing[RingIndex(acknowledgedTick)] = restored;
            SimTickState replay = restored;
            uint replayTick = acknowledgedTick;
            uint replayTicks = unchecked(end - acknowledgedTick);
            for (uint step = 0; step < replayTicks; step++)
            {
                replayTick++;
                StoredInput input = inputRing[RingIndex(replayTick)];
                if (!input.occupied || input.input.tick != replayTick ||
                    !SimulateTick(ref replay, input.input, input.blockAttackPrediction).simulated)
                {
                    break;
                }
                if (HasChargeRecoveryEventAt(replayTick))
                {
                    replay.charge.NotifyDiscRecoveredWhileHeld();
                }
                stateRing[RingIndex(replayTick)] = replay;
            }
            lastSimulatedTick = replayTick;
            seeded = true;
        }

        /// <summary>
        /// Turns a force into a one-tick velocity change: force / mass × fixedDelta.
        /// </summary>
        private Vector2 AddForce(Vector2 amount)
        {
            return amount * (1f / motorConfig.forceMass) * motorConfig.fixedDelta;
        }

        /// <summary>
        /// Maps 0 to 0 and 1 to 1, starting slowly. It is not clamped, which callers rely on only
        /// for inputs below 1.
        /// </summary>
        private static float EaseIn(float value)
        {
            return 1f - Mathf.Cos((Mathf.PI / 2f) * value);
        }

        private static float EaseOut(float value)
        {
            return Mathf.Sin(Mathf.Clamp01(value) * Mathf.PI / 2f);
        }

        private static float CubicIn(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * value;
        }

        /// <summary>
        /// Converts atan2 to degrees and subtracts 90, so direction (0,1) maps to no rotation and
        /// (1,0) to -90 degrees about z.
        /// </summary>
        private static Quaternion RotationFor(Vector2 direction)
        {
            return Quaternion.AngleAxis(Mathf.Atan2(direction.y, direction.x) * 57.29578f - 90f, Vector3.forward);
        }

        /// <summary>
        /// Falls back to the fallback vector, then to up, when vectors are near zero.
        /// </summary>
        private static Vector2 SafeNormalized(Vector2 value, Vector2 fallback)
        {
            if (value.sqrMagnitude > 0.0001f)
            {
                return value.normalized;
            }
            return fallback.sqrMagnitude > 0.0001f ? fallback.normalized : Vector2.up;
        }

        /// <summary>
        /// 128 divides 2^32, so slots stay in sequence across wraparound: tick 0xFFFFFFFF maps to
        /// 127 and the next tick, 0, maps to 0.
        /// </summary>
        private static int RingIndex(uint tick)
        {
            return (int)(tick % RingCapacity);
        }

        /// <summary>
        /// Signed difference, valid while the ticks are less than 2^31 apart. left 5 and right
        /// 0xFFFFFFFE give 7, so 5 counts as after.
        /// </summary>
        private static bool IsAfter(uint left, uint right)
        {
            return unchecked((int)(left - right)) > 0;
        }

        private static bool IsFinite(Vector2 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                   !float.IsNaN(value.y) && !float.IsInfinity(value.y);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// age is in time-scaled seconds since the press, and causalTick is the tick on which the
        /// press was recorded.
        /// </summary>
        [Serializable]
        public struct SimFailedInput
        {
            public byte kind;
            public float age;
            public uint causalTick;
        }

        /// <summary>
        /// The eight inline failed slots keep the struct a pure value type, so every copy taken
        /// during prediction and replay carries its own failed presses.
        /// </summary>
        [Serializable]
        public struct SimTickState
        {
            public bool occupied;
            public PlayerMotorState motor;
            public PlayableOnlineActionState action;
            public PlayableOnlineChargeThrowState charge;
            public SimFailedInput failed0;
            public SimFailedInput failed1;
            public SimFailedInput failed2;
            public SimFailedInput failed3;
            public SimFailedInput failed4;
            public SimFailedInput failed5;
            public SimFailedInput failed6;
            public SimFailedInput failed7;
            /// <summary>
            /// Lets a replay tell whether a dash it starts had already been predicted on that tick.
            /// </summary>
            public bool dashStartedThisTick;
            public int movingSupportId;
            public int disarmsLeft;
        }

        /// <summary>
        /// blockAttackPrediction is the lock's verdict when the input was recorded, reused on every
        /// replay of that input.
        /// </summary>
        private struct StoredInput
        {
            public bool occupied;
            public PlayableOnlineSimInput input;
            public bool blockAttackPrediction;
        }
    }
}
