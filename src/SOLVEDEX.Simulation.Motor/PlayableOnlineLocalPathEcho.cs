/*
 * Predicts the local player's motor path ahead of server snapshots, but only while every input and
 * snapshot stays inside a narrow set of plain walking conditions. RecordCommand stores each input
 * in a tick-indexed ring and, in the Echo phase, advances the echo state one tick through the
 * environment's path probe and PlayerMotorStep. ObserveSnapshot filters each snapshot and counts
 * safe ones in Arming. On the third, Bootstrap replays stored inputs from the snapshot's motor
 * tick up to the current client tick. In Echo, it instead checks the stored pose for the
 * acknowledged tick against the server's. Any unsupported condition goes through Exit, which
 * records the cause and raises a barrier tick that acknowledged input must reach before arming
 * starts again.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// Phases move from Authority or Exit to Arming on a safe snapshot, and from Arming to Echo
    /// when Bootstrap succeeds. Any failure, in any phase, moves to Exit.
    /// </summary>
    public sealed class PlayableOnlineLocalPathEcho
    {
        /// <summary>
        /// Input and pose history each hold 64 slots keyed by tick modulo 64, so an entry survives
        /// only until a tick 64 later takes its slot.
        /// </summary>
        public const int RingCapacity = 64;
        /// <summary>
        /// A snapshot whose motor tick trails the current client tick by more than 12 is refused as
        /// CatchUpLimit. This bound also caps how many states Bootstrap writes.
        /// </summary>
        public const int MaximumBootstrapTicks = 12;
        /// <summary>
        /// The snapshot that leaves Authority or Exit counts as the first, so the third consecutive
        /// safe snapshot triggers Bootstrap.
        /// </summary>
        public const int SafeSnapshotsRequired = 3;
        /// <summary>
        /// The comparisons use &gt;=, so an error exactly equal to a tolerance already counts as
        /// divergence: a 0.075 position gap exits.
        /// </summary>
        public const float AckPositionTolerance = .075f;
        public const float AckRotationToleranceDegrees = 2.5f;
        public const float AckVelocityTolerance = .5f;
        /// <summary>
        /// Input carrying any bit outside this mask is refused as QueryUnsupported before it is
        /// stored.
        /// </summary>
        private const PlayableOnlineLocalPathEchoActionFlags KnownActions =
            PlayableOnlineLocalPathEchoActionFlags.Dash | PlayableOnlineLocalPathEchoActionFlags.Attack |
            PlayableOnlineLocalPathEchoActionFlags.Throw | PlayableOnlineLocalPathEchoActionFlags.Aim |
            PlayableOnlineLocalPathEchoActionFlags.Retrieve | PlayableOnlineLocalPathEchoActionFlags.Other;

        readonly PlayerMotorConfig config;
        readonly IPlayableOnlineLocalPathEchoEnvironment environment;
        readonly StoredInput[] inputRing = new StoredInput[RingCapacity];
        readonly StoredPose[] poseRing = new StoredPose[RingCapacity];
        /// <summary>
        /// One slot holds the snapshot's own state and one holds each replayed tick. The catch-up
        /// check runs first, so at most 13 are written.
        /// </summary>
        readonly PlayerMotorState[] bootstrapStates = new PlayerMotorState[MaximumBootstrapTicks + 1];
        PlayableOnlineLocalPathEchoPhase phase;
        PlayableOnlineLocalPathEchoExitCause lastExitCause;
        /// <summary>
        /// exitBarrierTick only moves forward, wrap-aware, and is cleared only by Bootstrap or
        /// Reset. The anchor and remote fields come from the latest safe snapshot and feed
        /// server-tick estimates and path probes.
        /// </summary>
        uint exitBarrierTick, lastInputTick, lastSnapshotSequence, anchorMotorTick, anchorServerTick, remoteSampleServerTick;
        /// <summary>
        /// Every exit sets this to 0. Entering Echo sets it to SafeSnapshotsRequired.
        /// </summary>
        int safeSnapshotCount;
        /// <summary>
        /// hasEchoState is set by Bootstrap and cleared only by Reset, so an exit leaves the last
        /// echo state readable.
        /// </summary>
        bool hasLastInputTick, hasLastSnapshotSequence, hasEchoState, remoteCollidable;
        PlayerMotorState echoState;
        Vector2 remotePosition, remoteVelocity;

        public PlayableOnlineLocalPathEcho(in PlayerMotorConfig motorConfig, IPlayableOnlineLocalPathEchoEnvironment echoEnvironment)
        {
            PlayerMotorConfigValidationError error;
            // Config errors surface here as an ArgumentException naming the validation error,
            // before any field is assigned.
            if (!motorConfig.TryValidate(out error)) throw new ArgumentException("Invalid local path echo config: " + error, nameof(motorConfig));
            environment = echoEnvironment ?? throw new ArgumentNullException(nameof(echoEnvironment));
            config = motorConfig;
        }

        public PlayableOnlineLocalPathEchoPhase Phase { get { return phase; } }
        public PlayableOnlineLocalPathEchoExitCause LastExitCause { get { return lastExitCause; } }
        public uint ExitBarrierTick { get { return exitBarrierTick; } }
        public int SafeSnapshotCount { get { return safeSnapshotCount; } }
        /// <summary>
        /// Reports 0 until a bootstrap has produced an echo state. After an exit, it keeps
        /// reporting the frozen state's tick.
        /// </summary>
        public uint LastEchoTick { get { return hasEchoState ? echoState.fixedTick : 0U; } }

        public PlayableOnlineLocalPathEchoTransition RecordCommand(in PlayableOnlineLocalPathEchoInput input)
        {
            var previous = phase;
            // Tick 0 is refused because 0 serves as "no tick" for the barrier and server-tick
            // estimates.
            if (input.tick == 0U || !IsFinite(input.move) || (input.actions & ~KnownActions) != 0)
                return Exit(PlayableOnlineLocalPathEchoExitCause.QueryUnsupported, input.tick, previous);
            // The input is stored even when the gap check below fails, so a later Bootstrap can
            // still find it in the ring.
            StoreInput(input);
            // The first recorded input always counts as sequential. After that, each tick must be
            // exactly one past the previous, and a repeated tick is a gap.
            bool sequential = !hasLastInputTick || input.tick == lastInputTick + 1U;
            hasLastInputTick = true; lastInputTick = input.tick;
            if (!sequential) return Exit(PlayableOnlineLocalPathEchoExitCause.InputGap, input.tick, previous);
            var actionCause = ActionExitCause(input.actions);
            if (actionCause != PlayableOnlineLocalPathEchoExitCause.None) return Exit(actionCause, input.tick, previous);
            // Outside Echo, a valid command only feeds the history.
            if (phase != PlayableOnlineLocalPathEchoPhase.Echo) return Unchanged(previous);
            // The echo state must sit exactly one tick behind the command; anything else means the
            // prediction lost its chain.
            if (!hasEchoState || input.tick != echoState.fixedTick + 1U)
                return Exit(PlayableOnlineLocalPathEchoExitCause.InputGap, input.tick, previous);
            PlayerMotorState next; PlayableOnlineLocalPathEchoExitCause failure;
            // The server tick is extrapolated from the last safe anchor. On failure echoState
            // stays as it was.
            if (!TryStep(echoState, input, EstimateServerTick(input.tick), out next, out failure)) return Exit(failure, input.tick, previous);
            // Each predicted pose is kept so a later snapshot acknowledging that tick can be
            // compared against it.
            echoState = next; StorePose(next); return Unchanged(previous);
        }

        public PlayableOnlineLocalPathEchoTransition ObserveSnapshot(in PlayableOnlineLocalPathEchoSnapshot snapshot, uint currentClientTick)
        {
            var previous = phase;
            // A snapshot whose sequence is not newer, wrap-aware, is ignored without touching any
            // state, duplicates included.
            if (hasLastSnapshotSequence && !IsAfter(snapshot.snapshotSequence, lastSnapshotSequence)) return Unchanged(previous);
            hasLastSnapshotSequence = true; lastSnapshotSequence = snapshot.snapshotSequence;
            var cause = SnapshotExitCause(snapshot, currentClientTick);
            if (cause == PlayableOnlineLocalPathEchoExitCause.None)
            {
                var inputOffset = Vector2.zero;
                PlayableOnlineLocalPathEchoInput input;
                // The move for the tick right after the snapshot's motor tick is used as the probe
                // offset. It stays zero when that input is no longer in the ring.
                if (TryGetInput(unchecked(snapshot.motor.fixedTick + 1U), out input)) inputOffset = input.move;
                // Both server-tick arguments are the snapshot's own tick, because the remote
                // sample and the motor state come from the same snapshot.
                cause = ClearanceExitCause(environment.ProbeLocalPath(in snapshot.motor, inputOffset,
                    snapshot.serverTick, snapshot.serverTick, snapshot.remotePosition, snapshot.remoteVelocity, snapshot.remoteCollidable));
            }
            if (cause != PlayableOnlineLocalPathEchoExitCause.None) return Exit(cause, currentClientTick, previous);
            if (phase == PlayableOnlineLocalPathEchoPhase.Echo)
            {
                PlayerMotorState pose;
                // The pose for the acknowledged tick must still be in the ring, having been
                // written by Bootstrap or RecordCommand under this echo.
                if (!TryGetPoseState(snapshot.motor.fixedTick, out pose))
                    return Exit(PlayableOnlineLocalPathEchoExitCause.AckHistoryMissing, currentClientTick, previous);
                float d = Vector2.Distance(pose.position, snapshot.motor.position);
                float a = Quaternion.Angle(pose.rotation, snapshot.motor.rotation);
                float v = Vector2.Distance(pose.velocity, snapshot.motor.velocity);
                if (d >= AckPositionTolerance || a >= AckRotationToleranceDegrees || v >= AckVelocityTolerance)
                    return ExitCompared(PlayableOnlineLocalPathEchoExitCause.AckDivergence, currentClientTick, previous, d, a, v);
                // Matching snapshots refresh the anchor, so later RecordCommand estimates
                // extrapolate from the newest confirmed server tick.
                SetSafeAnchor(snapshot);
                return new PlayableOnlineLocalPathEchoTransition(previous, phase, PlayableOnlineLocalPathEchoExitCause.None, false, false, true, d, a, v);
            }
            // The anchor is refreshed even while the barrier below still blocks arming.
            SetSafeAnchor(snapshot);
            if (phase == PlayableOnlineLocalPathEchoPhase.Exit)
            {
                // Until the server has acknowledged input at or after the barrier tick, the
                // snapshot may still reflect input from before the exit, so arming cannot start.
                if (!IsAtOrAfter(snapshot.ackedInputTick, exitBarrierTick)) { safeSnapshotCount = 0; return Unchanged(previous); }
                phase = PlayableOnlineLocalPathEchoPhase.Arming; safeSnapshotCount = 1;
            }
            else if (phase == PlayableOnlineLocalPathEchoPhase.Authority) { phase = PlayableOnlineLocalPathEchoPhase.Arming; safeSnapshotCount = 1; }
            else safeSnapshotCount = unchecked(safeSnapshotCount + 1);
            if (safeSnapshotCount < SafeSnapshotsRequired) return new PlayableOnlineLocalPathEchoTransition(previous, phase, PlayableOnlineLocalPathEchoExitCause.None, false, false, false, 0, 0, 0);
            // Reaching SafeSnapshotsRequired hands off to Bootstrap, which may still exit if
            // replay fails.
            return Bootstrap(snapshot, currentClientTick, previous);
        }

        /// <summary>
        /// A causal tick of 0 leaves the barrier where it is but still forces the Exit phase.
        /// </summary>
        public PlayableOnlineLocalPathEchoTransition NotifyAuthoritativeEvent(uint causalTick, bool teleport)
        {
            var previous = phase;
            return Exit(teleport ? PlayableOnlineLocalPathEchoExitCause.Teleport : PlayableOnlineLocalPathEchoExitCause.AuthoritativeEvent, causalTick, previous);
        }

        public PlayableOnlineLocalPathEchoTransition NotifyInputGap(uint causalTick)
        {
            var previous = phase;
            return Exit(PlayableOnlineLocalPathEchoExitCause.InputGap, causalTick, previous);
        }

        /// <summary>
        /// A pose is only offered while in Echo. After an exit this returns false even though the
        /// frozen state remains.
        /// </summary>
        public bool TryGetPose(out PlayableOnlineLocalPathEchoPose pose)
        {
            pose = default(PlayableOnlineLocalPathEchoPose);
            if (phase != PlayableOnlineLocalPathEchoPhase.Echo || !hasEchoState) return false;
            pose = new PlayableOnlineLocalPathEchoPose { tick = echoState.fixedTick, position = echoState.position, rotation = echoState.rotation, velocity = echoState.velocity };
            return true;
        }

        /// <summary>
        /// Unlike TryGetPose, this ignores the phase and returns the last echo state after an exit.
        /// It returns false only before any bootstrap or after Reset.
        /// </summary>
        public bool TryGetFrozenState(out PlayerMotorState state)
        {
            state = echoState;
            return hasEchoState;
        }

        /// <summary>
        /// Reset is the only path back to Authority. It also clears the input and snapshot sequence
        /// histories, so the next input and snapshot count as first.
        /// </summary>
        public void Reset()
        {
            Array.Clear(inputRing, 0, inputRing.Length); Array.Clear(poseRing, 0, poseRing.Length);
            Array.Clear(bootstrapStates, 0, bootstrapStates.Length);
            phase = PlayableOnlineLocalPathEchoPhase.Authority; lastExitCause = PlayableOnlineLocalPathEchoExitCause.None; exitBarrierTick = 0U; safeSnapshotCount = 0;
            hasLastInputTick = hasLastSnapshotSequence = hasEchoState = remoteCollidable = false; lastInputTick = lastSnapshotSequence = anchorMotorTick = anchorServerTick = remoteSampleServerTick = 0U;
            echoState = default(PlayerMotorState); remotePosition = remoteVelocity = Vector2.zero;
        }

        /// <summary>
        /// Maps each exit cause to a fixed lowercase token. A value outside the listed cases throws
        /// instead of returning a default.
        /// </summary>
        public static string ExitCauseToken(PlayableOnlineLocalPathEchoExitCause cause)
        {
            switch (cause)
            {
                case PlayableOnlineLocalPathEchoExitCause.None: return "none";
                case PlayableOnlineLocalPathEchoExitCause.Dash: return "dash"; case PlayableOnlineLocalPathEchoExitCause.Attack: return "attack";
                case PlayableOnlineLocalPathEchoExitCause.Throw: return "throw"; case PlayableOnlineLocalPathEchoExitCause.Aim: return "aim";
                case PlayableOnlineLocalPathEchoExitCause.Retrieve: return "retrieve"; case PlayableOnlineLocalPathEchoExitCause.Action: return "action";
                case PlayableOnlineLocalPathEchoExitCause.Collision: return "collision"; case PlayableOnlineLocalPathEchoExitCause.Hazard: return "hazard";
                case PlayableOnlineLocalPathEchoExitCause.OutOfBounds: return "out-of-bounds"; case PlayableOnlineLocalPathEchoExitCause.Opponent: return "opponent";
                case PlayableOnlineLocalPathEchoExitCause.Dynamic: return "dynamic"; case PlayableOnlineLocalPathEchoExitCause.MovingSupport: return "moving-support";
                case PlayableOnlineLocalPathEchoExitCause.Status: return "status"; case PlayableOnlineLocalPathEchoExitCause.Powerup: return "powerup";
                case PlayableOnlineLocalPathEchoExitCause.AuthoritativeEvent: return "authoritative-event"; case PlayableOnlineLocalPathEchoExitCause.Teleport: return "teleport";
                case PlayableOnlineLocalPathEchoExitCause.InputGap: return "input-gap"; case PlayableOnlineLocalPathEchoExitCause.CatchUpLimit: return "catch-up-limit";
                case PlayableOnlineLocalPathEchoExitCause.QueryUnsupported: return "query-unsupported"; case PlayableOnlineLocalPathEchoExitCause.AckHistoryMissing: return "ack-history-missing";
                case PlayableOnlineLocalPathEchoExitCause.AckDivergence: return "ack-divergence"; default: throw new ArgumentOutOfRangeException("cause", cause, "Unknown echo exit cause.");
            }
        }

        PlayableOnlineLocalPathEchoTransition Bootstrap(in PlayableOnlineLocalPathEchoSnapshot snapshot, uint currentClientTick, PlayableOnlineLocalPathEchoPhase previous)
        {
            // The subtraction wraps, so a motor tick ahead of the client tick gives a huge
            // difference and also lands here.
            if (unchecked(currentClientTick - snapshot.motor.fixedTick) > MaximumBootstrapTicks)
                return Exit(PlayableOnlineLocalPathEchoExitCause.CatchUpLimit, currentClientTick, previous);
            var current = snapshot.motor; bootstrapStates[0] = current; int count = 1;
            // The loop replays ticks snapshot+1 through currentClientTick, each from a stored
            // input. If the two ticks are equal, no step runs and only the snapshot state is kept.
            for (uint tick = snapshot.motor.fixedTick; tick != currentClientTick; )
            {
                tick = unchecked(tick + 1U); PlayableOnlineLocalPathEchoInput input;
                if (!TryGetInput(tick, out input)) return Exit(PlayableOnlineLocalPathEchoExitCause.InputGap, tick, previous);
                var actionCause = ActionExitCause(input.actions);
                if (actionCause != PlayableOnlineLocalPathEchoExitCause.None) return Exit(actionCause, tick, previous);
                PlayerMotorState next; PlayableOnlineLocalPathEchoExitCause failure;
                // Estimates come from this snapshot's pair, not the stored anchor. With motor 100,
                // server 500 and client 103, ticks 101, 102 and 103 use 501, 502 and 503, and four
                // states are stored.
                uint estimated = EstimateServerTick(snapshot.motor.fixedTick, snapshot.serverTick, tick);
                if (!TryStep(current, input, estimated, out next, out failure)) return Exit(failure, tick, previous);
                current = next; bootstrapStates[count++] = current;
            }
            // The pose ring is cleared before rewriting, so poses from an earlier echo can never
            // match a later acknowledgement.
            Array.Clear(poseRing, 0, poseRing.Length);
            for (int i = 0; i < count; i++) StorePose(bootstrapStates[i]);
            echoState = current; hasEchoState = true;
            // Echo starts with the safe count already at the threshold and the barrier cleared.
            phase = PlayableOnlineLocalPathEchoPhase.Echo; lastExitCause = PlayableOnlineLocalPathEchoExitCause.None; exitBarrierTick = 0U; safeSnapshotCount = SafeSnapshotsRequired;
            return new PlayableOnlineLocalPathEchoTransition(previous, phase, PlayableOnlineLocalPathEchoExitCause.None, true, false, false, 0, 0, 0);
        }

        bool TryStep(in PlayerMotorState state, in PlayableOnlineLocalPathEchoInput input, uint estimatedServerTick,
            out PlayerMotorState next, out PlayableOnlineLocalPathEchoExitCause failure)
        {
            // next is preset so a failed step hands back the unchanged input state.
            next = state;
            // The path is probed before stepping, against the remote sample from the last safe
            // anchor.
            failure = ClearanceExitCause(environment.ProbeLocalPath(in state, input.move, estimatedServerTick,
                remoteSampleServerTick, remotePosition, remoteVelocity, remoteCollidable));
            if (failure != PlayableOnlineLocalPathEchoExitCause.None) return false;
            // The movement vector and the two ticks are passed; the remaining flags are false and
            // the vector is zero.
            var motorInput = new PlayerMotorInput(input.move, false, input.tick, state.fixedTick, false, false, false, default(Vector2), false);
            var result = PlayerMotorStep.StepFixed(in config, in state, in motorInput, environment);
            if (!result.Succeeded) { failure = ResultExitCause(result); return false; }
            // Any overlap or sweep hit aborts the echo. It is classed as Dynamic if any reported
            // collider kind is non-static, otherwise as Collision.
            if (result.overlap.status != PlayerMotorOverlapStatus.Clear || result.firstSweep.hit || result.secondSweep.hit)
            { failure = HasNonStaticHit(result) ? PlayableOnlineLocalPathEchoExitCause.Dynamic : PlayableOnlineLocalPathEchoExitCause.Collision; return false; }
            // The stepped state must land on the input's tick with finite values, no
            // contamination, and walking and rotation still allowed.
            if (result.state.fixedTick != input.tick || !result.state.HasFiniteCoreValues() ||
                result.state.GetObservedContamination() != PlayerMotorContaminationFlags.None || !result.state.canWalk || !result.state.canRotate)
            { failure = PlayableOnlineLocalPathEchoExitCause.Status; return false; }
            // The path is probed a second time from the resulting state, so a step that ends
            // somewhere unclear also fails.
            failure = ClearanceExitCause(environment.ProbeLocalPath(in result.state, input.move, estimatedServerTick,
                remoteSampleServerTick, remotePosition, remoteVelocity, remoteCollidable));
            if (failure != PlayableOnlineLocalPathEchoExitCause.None) return false;
            next = result.state; return true;
        }

        PlayableOnlineLocalPathEchoExitCause SnapshotExitCause(in PlayableOnlineLocalPathEchoSnapshot snapshot, uint currentClientTick)
        {
            // Checks run in a fixed priority order, so a snapshot with several problems reports
            // the first matching cause.
            if (snapshot.teleported) return PlayableOnlineLocalPathEchoExitCause.Teleport;
            if (snapshot.authoritativeEvent) return PlayableOnlineLocalPathEchoExitCause.AuthoritativeEvent;
            if (snapshot.powerupActive || snapshot.remotePowerupActive) return PlayableOnlineLocalPathEchoExitCause.Powerup;
            if (snapshot.remoteStatusActive) return PlayableOnlineLocalPathEchoExitCause.Status;
            if (snapshot.movingSupportActive) return PlayableOnlineLocalPathEchoExitCause.MovingSupport;
            var actionCause = ActionExitCause(snapshot.actions);
            if (actionCause != PlayableOnlineLocalPathEchoExitCause.None) return actionCause;
            var contamination = snapshot.motor.GetObservedContamination();
            // Teleport and moving-floor contamination get their own causes. Any other
            // contamination falls through to Status.
            if ((contamination & PlayerMotorContaminationFlags.Teleport) != 0) return PlayableOnlineLocalPathEchoExitCause.Teleport;
            if ((contamination & PlayerMotorContaminationFlags.MovingFloor) != 0) return PlayableOnlineLocalPathEchoExitCause.MovingSupport;
            // The echo only models an alive, visible, colliding, walking and rotating actor that
            // is not dashing, with unit time scale and slide factor and the config's default drag.
            if (snapshot.statusActive || contamination != PlayerMotorContaminationFlags.None || !snapshot.actorAlive || !snapshot.characterVisible ||
                snapshot.motor.actorState != PlayerMotorActorState.Alive || !snapshot.motor.colliderEnabled || !snapshot.motor.canWalk || !snapshot.motor.canRotate ||
                snapshot.motor.isDashing || !Approximately(snapshot.motor.timeScaler, 1f) || !Approximately(snapshot.motor.slideFactor, 1f) ||
                !Approximately(snapshot.motor.drag, config.defaultDrag))
                return PlayableOnlineLocalPathEchoExitCause.Status;
            // Tick ordering must hold: motor tick ≤ acked input tick ≤ current client tick, all
            // compared wrap-aware.
            if (snapshot.snapshotSequence == 0U || snapshot.serverTick == 0U || snapshot.motor.fixedTick == 0U || !snapshot.motor.HasFiniteCoreValues() ||
                IsAfter(snapshot.motor.fixedTick, snapshot.ackedInputTick) || IsAfter(snapshot.ackedInputTick, currentClientTick))
                return PlayableOnlineLocalPathEchoExitCause.QueryUnsupported;
            if (unchecked(currentClientTick - snapshot.motor.fixedTick) > MaximumBootstrapTicks)
                return PlayableOnlineLocalPathEchoExitCause.CatchUpLimit;
            // Remote position and velocity only need to be finite when the remote actor is
            // collidable.
            return snapshot.remoteCollidable && (!IsFinite(snapshot.remotePosition) || !IsFinite(snapshot.remoteVelocity))
                ? PlayableOnlineLocalPathEchoExitCause.QueryUnsupported
                : PlayableOnlineLocalPathEchoExitCause.None;
        }

        void SetSafeAnchor(in PlayableOnlineLocalPathEchoSnapshot snapshot)
        {
            // The remote sample is stamped with the snapshot's server tick, which TryStep passes
            // to every later probe.
            anchorMotorTick = snapshot.motor.fixedTick; anchorServerTick = snapshot.serverTick; remoteSampleServerTick = snapshot.serverTick;
            remotePosition = snapshot.remotePosition; remoteVelocity = snapshot.remoteVelocity; remoteCollidable = snapshot.remoteCollidable;
        }

        uint EstimateServerTick(uint inputTick) { return EstimateServerTick(anchorMotorTick, anchorServerTick, inputTick); }
        static uint EstimateServerTick(uint motorTick, uint serverTick, uint inputTick)
        {
            // Returns 0 when there is no anchor yet or the input tick precedes the anchor's motor
            // tick.
            if (motorTick == 0U || serverTick == 0U || IsAfter(motorTick, inputTick)) return 0U;
            // Anchor motor 100 and server 500 with input 104 give 504. The sum wraps instead of
            // throwing.
            return unchecked(serverTick + (inputTick - motorTick));
        }

        PlayableOnlineLocalPathEchoTransition ExitCompared(PlayableOnlineLocalPathEchoExitCause cause, uint causalTick,
            PlayableOnlineLocalPathEchoPhase previous, float posError, float rotError, float velError)
        {
            // Reuses Exit for the state change, then rebuilds the transition so it carries the
            // comparison flag and the three measured errors.
            var transition = Exit(cause, causalTick, previous);
            return new PlayableOnlineLocalPathEchoTransition(transition.previousPhase, transition.phase, transition.exitCause,
                transition.enteredEcho, transition.exitedEcho, true, posError, rotError, velError);
        }

        PlayableOnlineLocalPathEchoTransition Exit(PlayableOnlineLocalPathEchoExitCause cause, uint causalTick, PlayableOnlineLocalPathEchoPhase previous)
        {
            // exitedEcho is true only when this call ends an active Echo phase. Repeated exits
            // report false.
            bool exitedEcho = phase == PlayableOnlineLocalPathEchoPhase.Echo;
            phase = PlayableOnlineLocalPathEchoPhase.Exit; lastExitCause = cause; safeSnapshotCount = 0;
            // The barrier keeps the latest causal tick seen. A later exit at tick 40 after one at
            // 50 leaves it at 50, and tick 0 never moves it.
            if (causalTick != 0U && (exitBarrierTick == 0U || IsAfter(causalTick, exitBarrierTick))) exitBarrierTick = causalTick;
            return new PlayableOnlineLocalPathEchoTransition(previous, phase, cause, false, exitedEcho, false, 0, 0, 0);
        }

        PlayableOnlineLocalPathEchoTransition Unchanged(PlayableOnlineLocalPathEchoPhase previous)
        { return new PlayableOnlineLocalPathEchoTransition(previous, phase, PlayableOnlineLocalPathEchoExitCause.None, false, false, false, 0, 0, 0); }

        void StoreInput(in PlayableOnlineLocalPathEchoInput input)
        { inputRing[RingIndex(input.tick)] = new StoredInput { occupied = true, value = input }; }
        /// <summary>
        /// The stored tick must match, because ticks 66 and 130 share slot 2 and a lookup for 66
        /// after 130 was written must fail.
        /// </summary>
        bool TryGetInput(uint tick, out PlayableOnlineLocalPathEchoInput input)
        { var slot = inputRing[RingIndex(tick)]; input = slot.value; return slot.occupied && slot.value.tick == tick; }
        void StorePose(PlayerMotorState state) { poseRing[RingIndex(state.fixedTick)] = new StoredPose { occupied = true, tick = state.fixedTick, state = state }; }
        bool TryGetPoseState(uint tick, out PlayerMotorState state)
        { var slot = poseRing[RingIndex(tick)]; state = slot.state; return slot.occupied && slot.tick == tick; }
        /// <summary>
        /// Capacity 64 divides 2^32, so slot order stays continuous when the tick wraps past
        /// uint.MaxValue.
        /// </summary>
        static int RingIndex(uint tick) { return unchecked((int)(tick % RingCapacity)); }

        static PlayableOnlineLocalPathEchoExitCause ActionExitCause(PlayableOnlineLocalPathEchoActionFlags actions)
        {
            if ((actions & PlayableOnlineLocalPathEchoActionFlags.Dash) != 0) return PlayableOnlineLocalPathEchoExitCause.Dash;
            if ((actions & PlayableOnlineLocalPathEchoActionFlags.Attack) != 0) return PlayableOnlineLocalPathEchoExitCause.Attack;
            if ((actions & PlayableOnlineLocalPathEchoActionFlags.Throw) != 0) return PlayableOnlineLocalPathEchoExitCause.Throw;
            if ((actions & PlayableOnlineLocalPathEchoActionFlags.Aim) != 0) return PlayableOnlineLocalPathEchoExitCause.Aim;
            if ((actions & PlayableOnlineLocalPathEchoActionFlags.Retrieve) != 0) return PlayableOnlineLocalPathEchoExitCause.Retrieve;
            if ((actions & PlayableOnlineLocalPathEchoActionFlags.Other) != 0) return PlayableOnlineLocalPathEchoExitCause.Action;
            return PlayableOnlineLocalPathEchoExitCause.None;
        }
        static PlayableOnlineLocalPathEchoExitCause ClearanceExitCause(PlayableOnlineLocalPathEchoClearance clearance)
        {
            switch (clearance)
            {
                case PlayableOnlineLocalPathEchoClearance.Clear: return PlayableOnlineLocalPathEchoExitCause.None;
                case PlayableOnlineLocalPathEchoClearance.StaticCollision: return PlayableOnlineLocalPathEchoExitCause.Collision;
                case PlayableOnlineLocalPathEchoClearance.Hazard: return PlayableOnlineLocalPathEchoExitCause.Hazard;
                case PlayableOnlineLocalPathEchoClearance.OutOfBounds: return PlayableOnlineLocalPathEchoExitCause.OutOfBounds;
                case PlayableOnlineLocalPathEchoClearance.Opponent: return PlayableOnlineLocalPathEchoExitCause.Opponent;
                case PlayableOnlineLocalPathEchoClearance.Dynamic: return PlayableOnlineLocalPathEchoExitCause.Dynamic;
                case PlayableOnlineLocalPathEchoClearance.MovingSupport: return PlayableOnlineLocalPathEchoExitCause.MovingSupport;
                default: return PlayableOnlineLocalPathEchoExitCause.QueryUnsupported;
            }
        }
        static PlayableOnlineLocalPathEchoExitCause ResultExitCause(in PlayerMotorResult result)
        {
            // Each check also accepts a matching failure code, so either field alone is enough to
            // pick the cause.
            if (result.status == PlayerMotorExecutionStatus.UnsupportedCollision || result.failure == PlayerMotorFailure.ColliderKindUnsupported) return PlayableOnlineLocalPathEchoExitCause.Dynamic;
            if (result.status == PlayerMotorExecutionStatus.OverlapFailure || result.failure == PlayerMotorFailure.OverlapOverflow) return PlayableOnlineLocalPathEchoExitCause.Collision;
            if (result.status == PlayerMotorExecutionStatus.UnsupportedContamination) return PlayableOnlineLocalPathEchoExitCause.Status;
            return PlayableOnlineLocalPathEchoExitCause.QueryUnsupported;
        }
        static bool HasNonStaticHit(in PlayerMotorResult result)
        { return IsNonStatic(result.firstSweep.colliderKind) || IsNonStatic(result.secondSweep.colliderKind) || IsNonStatic(result.overlap.colliderKind); }
        static bool IsNonStatic(PlayerMotorColliderKind kind) { return kind != PlayerMotorColliderKind.None && kind != PlayerMotorColliderKind.StaticObstacle; }
        static bool IsAtOrAfter(uint value, uint reference) { return value == reference || IsAfter(value, reference); }
        /// <summary>
        /// The difference is read as a signed 32-bit value. Value 2 is after reference 0xFFFFFFFE
        /// (difference 4), and an equal value is never after.
        /// </summary>
        static bool IsAfter(uint value, uint reference) { return unchecked((int)(value - reference)) > 0; }
        /// <summary>
        /// An absolute tolerance of 0.0001 absorbs float rounding in the snapshot's scaler, slide
        /// and drag values.
        /// </summary>
        static bool Approximately(float value, float expected) { return Mathf.Abs(value - expected) <= .0001f; }
        static bool IsFinite(Vector2 value) { return IsFinite(value.x) && IsFinite(value.y); }
        static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// occupied separates a written slot from a cleared one whose default tick of 0 could
        /// otherwise seem valid.
        /// </summary>
        struct StoredInput { public bool occupied; public PlayableOnlineLocalPathEchoInput value; }
        struct StoredPose { public bool occupied; public uint tick; public PlayerMotorState state; }
    }
}
