/*
 * Runs one side of a two-client remote play scenario over a UTP driver: a server that applies
 * inputs from slot 0 to a player motor and sends state snapshots to both slots, or a client that
 * sends a fixed input pattern (slot 0) or watches snapshots (slot 1). Server and client each run a
 * polling loop of pump, drain events, time-driven sends, flush and a 1 ms sleep until they finish
 * or hit the 45 s scenario timeout. Slot 0 inputs pass through ReadAndApplyInput into
 * PlayerMotorStep and the resulting state goes out through SendSnapshot. Heartbeats and a Done
 * handshake on the reliable control pipeline decide when each side may stop. Any protocol
 * violation throws InvalidOperationException instead of returning the failure code.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Transport;
using SOLVEDEX.Simulation.Motor;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SOLVEDEX.Net.Skeleton
{
    internal static class RemotePlaySliceProcess
    {
        /// <summary>
        /// Written as the first byte on the reliable control pipeline; Heartbeat and
        /// HeartbeatAcknowledged are followed by a uint sequence (5 bytes total), while Done and
        /// DoneAcknowledged are the single byte alone.
        /// </summary>
        private enum ControlMessage : byte
        {
            Heartbeat = 40,
            HeartbeatAcknowledged = 41,
            Done = 42,
            DoneAcknowledged = 43
        }

        /// <summary>
        /// First byte of every command-stream and snapshot-stream payload; each reader checks it
        /// and throws on a mismatch.
        /// </summary>
        private enum StreamMessage : byte
        {
            Input = 32,
            Snapshot = 33
        }

        /// <summary>
        /// Per-connection state the server keeps for one client; slot 0 is the input owner and slot
        /// 1 the spectator, and the slot also indexes runtime.SnapshotsSent.
        /// </summary>
        private sealed class ServerPeer
        {
            public readonly NetworkConnection Connection;
            public readonly int Slot;
            /// <summary>
            /// Restarted on any data event from this peer; the silence check uses it only for slot
            /// 1, because slot 0 is judged by runtime.InputActivity.
            /// </summary>
            public readonly Stopwatch Activity = Stopwatch.StartNew();
            /// <summary>
            /// Starts at 1 because the client increments its counter before sending, so its first
            /// heartbeat carries 1; each received heartbeat must equal this value, which then
            /// advances.
            /// </summary>
            public uint ExpectedHeartbeat = 1u;
            /// <summary>
            /// Done is set once the peer's Done passes validation, and Disconnected on a transport
            /// disconnect or on the input-owner timeout; either one exempts the peer from the
            /// silence check.
            /// </summary>
            public bool Done;
            public bool Disconnected;
            /// <summary>
            /// Allows exactly one lobby Ping straggler per peer; a second one throws.
            /// </summary>
            public bool LobbyPingTolerated;

            public ServerPeer(NetworkConnection connection, int slot)
            {
                Connection = connection;
                Slot = slot;
            }
        }

        /// <summary>
        /// Server-wide simulation state and counters shared by the main loop, input handling,
        /// control handling and the summary log.
        /// </summary>
        private sealed class ServerRuntime
        {
            public readonly Stopwatch Clock;
            /// <summary>
            /// Restarted only when an input is actually applied, so slot 0 counts as silent even if
            /// heartbeats keep arriving without inputs.
            /// </summary>
            public readonly Stopwatch InputActivity;
            public readonly PlayerMotorConfig Config;
            public readonly IPlayerMotorEnvironment Environment;
            /// <summary>
            /// Two counters indexed by peer slot, incremented once per snapshot actually written to
            /// that peer.
            /// </summary>
            public readonly int[] SnapshotsSent;
            public PlayerMotorState State;
            public bool SimulationActive;
            public string StopReason;
            /// <summary>
            /// Sequence of the last applied input; zero means none yet, and inputs dropped after
            /// the stop do not advance it.
            /// </summary>
            public uint LastInputSequence;
            /// <summary>
            /// Counts SendSnapshot calls, not recipients, so both peers see the same tick on a
            /// given snapshot.
            /// </summary>
            public uint SnapshotTick;
            public int InputsConsumed;
            public int MotorSteps;
            public int DashRequested;
            public int DashAccepted;
            public int InputSequenceGaps;
            public int InputsDroppedAfterStop;
            /// <summary>
            /// Copied from MotorSteps when the simulation stops, so the summary can report how many
            /// steps happened afterwards.
            /// </summary>
            public int MotorStepsAtStop;
            public double MaxSnapshotDriftMilliseconds;
            public float Travel;
            public bool FinalSnapshotSent;
            public bool InputOwnerDone;
            public bool InputOwnerDisconnected;
            public bool SpectatorDone;
            /// <summary>
            /// Clock time of the stop in milliseconds; the server summary uses it as the duration
            /// and rate base.
            /// </summary>
            public long StopAtMilliseconds;

            public ServerRuntime()
            {
                Clock = Stopwatch.StartNew();
                InputActivity = Stopwatch.StartNew();
                Environment = new OpenArenaEnvironment();
                SnapshotsSent = new int[2];
                // The simulation begins active, and StopSimulation is the only code that turns it
                // off.
                SimulationActive = true;
                StopReason = "running";
                Config = PlayerMotorConfig.CreateLegacyDefaults(
                    0.016666f,
                    0.66f,
                    1.33f);
                State = PlayerMotorState.CreateReference(
                    Vector2.zero,
                    Vector2.right,
                    in Config);
            }
        }

        /// <summary>
        /// Environment with no obstacles: sweeps never hit, overlaps resolve to the given position,
        /// every point has floor, no hazards and is in bounds, so motor results depend only on
        /// inputs, config and state.
        /// </summary>
        private sealed class OpenArenaEnvironment : IPlayerMotorEnvironment
        {
            public PlayerMotorSweepResult SweepStaticCircle(
                Vector2 start,
                float radius,
                Vector2 delta,
                int layerMask)
            {
                return PlayerMotorSweepResult.NoHit();
            }

            public PlayerMotorOverlapResult ResolveStaticOverlap(
                Vector2 position,
                float radius,
                int layerMask)
            {
                return PlayerMotorOverlapResult.Clear(position);
            }

            public PlayerMotorBooleanQuery IsFloorAt(Vector2 position, float radius)
            {
                return PlayerMotorBooleanQuery.Supported(true);
            }

            public PlayerMotorBooleanQuery IsHazardAt(Vector2 position, float radius)
            {
                return PlayerMotorBooleanQuery.Supported(false);
            }

            public PlayerMotorBooleanQuery IsInBounds(Vector2 position)
            {
                return PlayerMotorBooleanQuery.Supported(true);
            }
        }

        /// <summary>
        /// Returned by both loops on normal completion; failure is returned only when the scenario
        /// timeout runs out, while protocol errors throw instead.
        /// </summary>
        private const int SuccessExitCode = 0;
        private const int FailureExitCode = 70;
        /// <summary>
        /// Slot 0 may not finish, and the server will not accept its Done, before this many
        /// milliseconds; 1800 inputs at about 16.67 ms each also take about 30 s.
        /// </summary>
        private const int RemoteDurationMilliseconds = 30000;
        private const int ScenarioTimeoutMilliseconds = 45000;
        /// <summary>
        /// Longest silence allowed from a peer or from the server before it is treated as lost.
        /// </summary>
        private const int PeerTimeoutMilliseconds = 3000;
        private const int HeartbeatIntervalMilliseconds = 250;
        private const int TargetInputCount = 1800;
        /// <summary>
        /// The server accepts a nominal Done only after at least this many inputs, which leaves
        /// room for up to 100 of the 1800 sent to go missing.
        /// </summary>
        private const int MinimumNominalInputCount = 1700;
        /// <summary>
        /// An input-owner loss counts as a tolerated stop, not a failure, only after this many
        /// inputs have been applied.
        /// </summary>
        private const int MinimumKillInputCount = 120;
        /// <summary>
        /// 1 type byte + 4 sequence + 4 client tick + 4 + 4 for the two move floats + 1 dash byte =
        /// 18.
        /// </summary>
        private const int InputPayloadLength = 18;
        /// <summary>
        /// 1 type byte + 4 snapshot tick + 4 motor tick + 4 input sequence + 16 for four floats + 1
        /// active byte = 30.
        /// </summary>
        private const int SnapshotPayloadLength = 30;

        /// <summary>
        /// Server loop: per iteration it pumps the driver, drains both peers (which may apply
        /// inputs, answer control and stop the simulation), checks silence, sends at most one
        /// snapshot, flushes, and returns success once the stop, final snapshot and both clients'
        /// completion are all seen.
        /// </summary>
        public static int RunServer(
            UtpDriverOwner owner,
            NetworkConnection inputOwnerConnection,
            NetworkConnection spectatorConnection)
        {
            // Array position equals slot, which the code relies on when it reads peers[0] and
            // peers[1] directly.
            ServerPeer[] peers =
            {
                new ServerPeer(inputOwnerConnection, 0),
                new ServerPeer(spectatorConnection, 1)
            };
            ServerRuntime runtime = new ServerRuntime();
            string rateOverride;
            bool accepted;
            // accepted reports whether an environment override was usable; rateOverride is null
            // when none was given, which picks the source shown in the start log.
            int snapshotRateHz = PlayableOnlineSnapshotRate.ReadEnvironment(
                out rateOverride,
                out accepted);
            double nominalInterval = PlayableOnlineSnapshotRate.IntervalMilliseconds(
                snapshotRateHz);
            // The first active snapshot goes out one interval after the clock starts, not at time
            // zero.
            double nextSnapshot = nominalInterval;
            if (!accepted)
            {
                Debug.LogWarning("[SOLVEDEXNet] REMOTE_SNAPSHOT_RATE_REJECTED fallbackHz=60");
            }
            Debug.Log("[SOLVEDEXNet] REMOTE_SERVER_START inputHz=60" +
                " snapshotHz=" + snapshotRateHz +
                " snapshotIntervalMs=" + nominalInterval.ToString("F3",
                CultureInfo.InvariantCulture) +
                " source=" + (rateOverride == null ? "default" : accepted ? "environment" :
                    "fallback") +
                " durationMs=" + RemoteDurationMilliseconds +
                " motor=PlayerMotorStep");
            // Bounded by the scenario timeout; only a full completion returns early, and protocol
            // errors escape as exceptions.
            while (runtime.Clock.ElapsedMilliseconds < ScenarioTimeoutMilliseconds)
            {
                // Pump must come before draining so the events popped in this iteration include
                // what the driver just received.
                owner.Pump();
                bool pendingSend = false;
                for (int i = 0; i < peers.Length; i++)
                {
                    DrainServerPeer(owner, peers[i], runtime, ref pendingSend);
                }
                for (int i = 0; i < peers.Length; i++)
                {
                    ServerPeer peer = peers[i];
                    // For slot 0, silence counts only while the simulation is active and is
                    // measured from the last applied input; after the stop slot 0 can never be
                    // judged silent. Other slots are measured from any received data.
                    bool crucialPeerSilent =
                        (peer.Slot == 0 && runtime.SimulationActive &&
                            runtime.InputActivity.ElapsedMilliseconds >=
                                PeerTimeoutMilliseconds) ||
                        (peer.Slot != 0 && peer.Activity.ElapsedMilliseconds >=
                            PeerTimeoutMilliseconds);
                    if (!peer.Done && !peer.Disconnected && crucialPeerSilent)
                    {
                        // Losing the input owner after at least 120 applied inputs becomes a
                        // tolerated stop, marked on the peer and runtime so completion can treat
                        // it as its exit; earlier silence, or a silent spectator, aborts the run.
                        if (peer.Slot == 0 && runtime.SimulationActive &&
                            runtime.InputsConsumed >= MinimumKillInputCount)
                        {
                            peer.Disconnected = true;
                            runtime.InputOwnerDisconnected = true;
                            Debug.LogWarning("[SOLVEDEXNet] REMOTE_INPUT_OWNER_LOST " +
                                "detectedBy=activity-timeout timeoutMs=" +
                                PeerTimeoutMilliseconds);
                            StopSimulation(runtime, "input-owner-disconnect");
                        }
                        else
                        {
                            throw new InvalidOperationException(
                                "Remote peer timeout for slot " + peer.Slot + ".");
                        }
                    }
                }
                double elapsedMilliseconds = runtime.Clock.Elapsed.TotalMilliseconds;
                // Final snapshots keep repeating while either the spectator has not both finished
                // and disconnected, or the input owner is still connected.
                bool clientsStillRequired = (!runtime.SpectatorDone &&
                    !peers[1].Disconnected) || !peers[0].Disconnected;
                // After the stop, the first final snapshot is sent at once regardless of schedule,
                // and later ones at the nominal interval, e.g. a stop at 12,345 ms sends then and
                // next at 12,345 ms plus one interval.
                if ((!runtime.SimulationActive && clientsStillRequired) &&
                    (!runtime.FinalSnapshotSent || elapsedMilliseconds >= nextSnapshot))
                {
                    SendSnapshot(owner, peers, runtime, false, snapshotRateHz);
                    runtime.FinalSnapshotSent = true;
                    nextSnapshot = elapsedMilliseconds + nominalInterval;
                    pendingSend = true;
                }
                // This block and the final-snapshot block cannot both run in one iteration, since
                // SimulationActive does not change between them.
                if (runtime.SimulationActive && elapsedMilliseconds >= nextSnapshot)
                {
                    // Drift records how late this send is against its scheduled slot, keeping the
                    // largest value for the summary.
                    runtime.MaxSnapshotDriftMilliseconds = Math.Max(
                        runtime.MaxSnapshotDriftMilliseconds,
                        elapsedMilliseconds - nextSnapshot);
                    SendSnapshot(owner, peers, runtime, true, snapshotRateHz);
                    pendingSend = true;
                    // Skips any slots already missed instead of sending a burst: with a 20 ms
                    // interval, nextSnapshot 20 and elapsed 65, one snapshot is sent and the
                    // schedule moves to 40, 60, then 80.
                    do
                    {
                        nextSnapshot += nominalInterval;
                    }
                    while (nextSnapshot <= elapsedMilliseconds);
                }
                // One flush per iteration covers snapshots and any control replies queued while
                // draining peers.
                if (pendingSend)
                {
                    owner.FlushSend();
                }
                bool noActiveSimulation = !runtime.SimulationActive;
                bool finalSnapshotComplete = noActiveSimulation && runtime.FinalSnapshotSent;
                // The spectator must have both sent an accepted Done and disconnected before the
                // server can finish.
                bool allExpectedClientsComplete = runtime.SpectatorDone &&
                    peers[1].Disconnected;
                // The input owner's side is complete either through a tolerated loss, or through
                // an accepted Done followed by its disconnect.
                if (finalSnapshotComplete && allExpectedClientsComplete &&
                    (runtime.InputOwnerDisconnected ||
                     (runtime.InputOwnerDone && peers[0].Disconnected)))
                {
                    LogServerSummary(runtime);
                    return SuccessExitCode;
                }
                // A 1 ms sleep keeps the loop from spinning; it also limits how precisely snapshot
                // and input schedules can be met, which the drift figures capture.
                Thread.Sleep(1);
            }
            Debug.LogWarning("[SOLVEDEXNet] REMOTE_SERVER_TIMEOUT timeoutMs=" +
                ScenarioTimeoutMilliseconds);
            return FailureExitCode;
        }

        /// <summary>
        /// Client loop for slot 0 or 1: it drains server events, sends slot 0 inputs on schedule,
        /// sends heartbeats until Done is acknowledged, sends Done when its role's condition is
        /// met, and returns success once Done is acknowledged and a final snapshot has been seen.
        /// </summary>
        public static int RunClient(
            UtpDriverOwner owner,
            NetworkConnection connection,
            int slot)
        {
            if (slot < 0 || slot > 1)
            {
                throw new InvalidOperationException("Remote client slot is invalid.");
            }
            Stopwatch clock = Stopwatch.StartNew();
            Stopwatch activity = Stopwatch.StartNew();
            // Fixed input period in milliseconds; the server log reports the input rate as 60 Hz.
            const double inputInterval = 16.666000708937645;
            double nextInput = inputInterval;
            // Zero makes the first heartbeat go out on the first iteration; later ones follow
            // every 250 ms on the same clock.
            long nextHeartbeat = 0L;
            uint inputsSent = 0u;
            uint heartbeatsSent = 0u;
            uint heartbeatAcknowledged = 0u;
            uint lastSnapshotTick = 0u;
            uint lastMotorTick = 0u;
            uint lastProcessedInput = 0u;
            int snapshotsReceivedCount = 0;
            int snapshotGaps = 0;
            double maxInputDrift = 0.0;
            bool finalSnapshotSeen = false;
            bool doneSent = false;
            bool doneAcknowledged = false;
            bool serverDisconnected = false;
            bool lobbyPongTolerated = false;
            Debug.Log("[SOLVEDEXNet] REMOTE_CLIENT_START slot=" + slot +
                " role=" + (slot == 0 ? "input-owner" : "spectator"));
            DataStreamReader reader = default;
            NetworkPipeline pipeline = default;
            while (clock.ElapsedMilliseconds < ScenarioTimeoutMilliseconds)
            {
                owner.Pump();
                NetworkEvent.Type eventType;
                while ((eventType = owner.PopEventForConnection(
                    connection,
                    out reader,
                    out pipeline)) != NetworkEvent.Type.Empty)
                {
                    // A disconnect is only recorded here; it throws after this iteration's sends
                    // and completion check, so a run that completes in the same iteration still
                    // succeeds.
                    if (eventType == NetworkEvent.Type.Disconnect)
                    {
                        serverDisconnected = true;
                    }
                    else if (eventType == NetworkEvent.Type.Data)
                    {
                        // Any data, including heartbeat acknowledgements, counts as server
                        // activity for the 3000 ms timeout.
                        activity.Restart();
                        if (pipeline == owner.SnapshotStream)
                        {
                            ReadSnapshot(
                                ref reader,
                                slot,
                                ref lastSnapshotTick,
                                ref lastMotorTick,
                                ref lastProcessedInput,
                                ref snapshotsReceivedCount,
                                ref snapshotGaps,
                                ref finalSnapshotSeen);
                        }
                        else if (pipeline == owner.ControlReliable)
                        {
                            ReadClientControl(
                                ref reader,
                                doneSent,
                                ref heartbeatAcknowledged,
                                ref doneAcknowledged,
                                ref lobbyPongTolerated);
                        }
                        else
                        {
                            throw new InvalidOperationException(
                                "Remote client received an unexpected pipeline.");
                        }
                    }
                }
                bool pendingSend = false;
                bool inputSent = false;
                double elapsedMilliseconds = clock.Elapsed.TotalMilliseconds;
                // Slot 0 sends at most one input per iteration and stops at 1800 or once Done has
                // been sent.
                if (slot == 0 && !doneSent && inputsSent < TargetInputCount &&
                    elapsedMilliseconds >= nextInput)
                {
                    // clientTick is the zero-based index and the sequence is one higher, matching
                    // the server's check that clientTick equals sequence minus 1.
                    uint clientTick = inputsSent;
                    PatternForTick(clientTick, out Vector2 move, out bool dash);
                    inputsSent++;
                    SendInput(owner, connection, inputsSent, clientTick, move, dash);
                    maxInputDrift = Math.Max(
                        maxInputDrift,
                        elapsedMilliseconds - nextInput);
                    nextInput += inputInterval;
                    // When the loop falls more than one period behind, the schedule restarts from
                    // now so backlog is dropped rather than sent in a burst. With period 16.666,
                    // nextInput 16.666 and elapsed 60, nextInput first becomes 33.332; 60 minus
                    // that is at least 16.666, so it becomes 76.666.
                    if (elapsedMilliseconds - nextInput >= inputInterval)
                    {
                        nextInput = elapsedMilliseconds + inputInterval;
                    }
                    inputSent = true;
                    pendingSend = true;
                    if (NetVerboseLogging.Enabled && ShouldLogInput(inputsSent, dash))
                    {
                        Debug.Log("[SOLVEDEXNet] REMOTE_INPUT_SENT seq=" + inputsSent +
                            " clientTick=" + clientTick +
                            " moveX=" + F(move.x) +
                            " moveY=" + F(move.y) +
                            " dash=" + (dash ? 1 : 0));
                    }
                }
                // Heartbeats stop once Done is acknowledged; until then the server acknowledges
                // each one, which keeps data flowing back to this client.
                if (!doneAcknowledged && clock.ElapsedMilliseconds >= nextHeartbeat)
                {
                    heartbeatsSent++;
                    SendControl(
                        owner,
                        connection,
                        ControlMessage.Heartbeat,
                        heartbeatsSent);
                    nextHeartbeat += HeartbeatIntervalMilliseconds;
                    pendingSend = true;
                }
                // The server's proof window opens after the MATCH_START that starts this clock:
                // one heartbeat interval of margin keeps Done inside it.
                bool nominalComplete = slot == 0 && !doneSent && !inputSent &&
                    inputsSent >= TargetInputCount &&
                    clock.ElapsedMilliseconds >= RemoteDurationMilliseconds + HeartbeatIntervalMilliseconds;
                // The spectator sends Done as soon as it has seen any final snapshot, which the
                // server accepts only after stopping and sending one.
                bool spectatorComplete = slot == 1 && finalSnapshotSeen && !doneSent;
                if (nominalComplete)
                {
                    SendControl(
                        owner,
                        connection,
                        ControlMessage.Done,
                        0u);
                    doneSent = true;
                    pendingSend = true;
                    Debug.Log("[SOLVEDEXNet] REMOTE_DONE_SENT slot=0 reason=nominal " +
                        "inputsSent=" + inputsSent +
                        " durationMs=" + clock.ElapsedMilliseconds);
                }
                else if (spectatorComplete)
                {
                    SendControl(
                        owner,
                        connection,
                        ControlMessage.Done,
                        0u);
                    doneSent = true;
                    pendingSend = true;
                    Debug.Log("[SOLVEDEXNet] REMOTE_DONE_SENT slot=1 " +
                        "reason=final-snapshot snapshotsReceived=" +
                        snapshotsReceivedCount);
                }
                if (pendingSend)
                {
                    owner.FlushSend();
                }
                // Both conditions are needed for either slot: a Done acknowledgement alone does
                // not end the client without a final snapshot.
                if (doneAcknowledged && finalSnapshotSeen)
                {
                    LogClientSummary(
                        slot,
                        clock.ElapsedMilliseconds,
                        inputsSent,
                        snapshotsReceivedCount,
                        snapshotGaps,
                        lastSnapshotTick,
                        lastMotorTick,
                        lastProcessedInput,
                        maxInputDrift);
                    return SuccessExitCode;
                }
                if (serverDisconnected)
                {
                    throw new InvalidOperationException(
                        "Remote server disconnected before client completion.");
                }
                // Measured from the last data event, so if all server data stops for 3000 ms the
                // client aborts instead of waiting for the scenario timeout.
                if (activity.ElapsedMilliseconds >= PeerTimeoutMilliseconds)
                {
                    throw new InvalidOperationException(
                        "Remote server activity timed out for slot " + slot + ".");
                }
                Thread.Sleep(1);
            }
            Debug.LogWarning("[SOLVEDEXNet] REMOTE_CLIENT_TIMEOUT slot=" + slot +
                " timeoutMs=" + ScenarioTimeoutMilliseconds);
            return FailureExitCode;
        }

        /// <summary>
        /// Pops every queued event for one peer, marks disconnects, and routes data by pipeline:
        /// command stream to input handling, reliable control to control handling; any other
        /// pipeline throws.
        /// </summary>
        private static void DrainServerPeer(
            UtpDriverOwner owner,
            ServerPeer peer,
            ServerRuntime runtime,
            ref bool sendPending)
        {
            DataStreamReader reader = default;
            NetworkPipeline pipeline = default;
            NetworkEvent.Type eventType;
            while ((eventType = owner.PopEventForConnection(
                peer.Connection,
                out reader,
                out pipeline)) != NetworkEvent.Type.Empty)
            {
                if (eventType == NetworkEvent.Type.Disconnect)
                {
                    peer.Disconnected = true;
                    // Slot 0 disconnecting while active is tolerated only after 120 applied inputs
                    // and then stops the simulation; after the stop it is just recorded. The
                    // spectator may disconnect only after its Done was accepted.
                    if (peer.Slot == 0 && runtime.SimulationActive)
                    {
                        if (runtime.InputsConsumed < MinimumKillInputCount)
                        {
                            throw new InvalidOperationException(
                                "Input owner disconnected before remote flow proof.");
                        }
                        runtime.InputOwnerDisconnected = true;
                        StopSimulation(runtime, "input-owner-disconnect");
                    }
                    else if (peer.Slot == 1 && !runtime.SpectatorDone)
                    {
                        throw new InvalidOperationException(
                            "Spectator disconnected before remote completion.");
                    }
                }
                else if (eventType == NetworkEvent.Type.Data)
                {
                    peer.Activity.Restart();
                    if (pipeline == owner.CommandStream)
                    {
                        ReadAndApplyInput(ref reader, peer, runtime);
                    }
                    else if (pipeline == owner.ControlReliable)
                    {
                        ReadServerControl(owner, ref reader, peer, runtime);
                        // Set for every control message, including ones that queue no reply, so
                        // the caller's flush also covers heartbeat and Done acknowledgements.
                        sendPending = true;
                    }
                    else
                    {
                        throw new InvalidOperationException(
                            "Remote server received an unexpected pipeline from slot " +
                            peer.Slot + ".");
                    }
                }
            }
        }

        /// <summary>
        /// Validates one input from slot 0, checks it against the shared deterministic pattern, and
        /// while the simulation is active runs an optional dash and then one fixed motor step,
        /// updating state and counters.
        /// </summary>
        private static void ReadAndApplyInput(
            ref DataStreamReader reader,
            ServerPeer peer,
            ServerRuntime runtime)
        {
            if (peer.Slot != 0)
            {
                throw new InvalidOperationException(
                    "Only authoritative slot 0 may send RemoteInput.");
            }
            // Exact length is required, so a payload shorter or longer than 18 bytes throws before
            // any read.
            RequireLength(reader, InputPayloadLength, "RemoteInput");
            if (reader.ReadByte() != (byte)StreamMessage.Input)
            {
                throw new InvalidOperationException(
                    "CommandStream payload is not RemoteInput.");
            }
            uint sequence = reader.ReadUInt();
            uint clientTick = reader.ReadUInt();
            Vector2 move = new Vector2(reader.ReadFloat(), reader.ReadFloat());
            byte dashFlag = reader.ReadByte();
            // Sequences must strictly increase and each tick must be its sequence minus 1; a
            // repeated or older sequence throws rather than being ignored.
            if (dashFlag > 1 ||
                sequence <= runtime.LastInputSequence ||
                clientTick != sequence - 1u)
            {
                throw new InvalidOperationException(
                    "RemoteInput sequence, tick or dash flag is invalid.");
            }
            // The server recomputes the expected move and dash from the tick, so any payload that
            // differs from PatternForTick aborts the run.
            PatternForTick(clientTick, out Vector2 expectedMove, out bool expectedDash);
            bool dashRequested = dashFlag == 1;
            if (move != expectedMove || dashRequested != expectedDash)
            {
                throw new InvalidOperationException(
                    "RemoteInput does not match the deterministic pattern.");
            }
            // Checked after validation, so inputs arriving after the stop still have to be well
            // formed but no longer change state or LastInputSequence.
            if (!runtime.SimulationActive)
            {
                runtime.InputsDroppedAfterStop++;
                Debug.LogWarning("[SOLVEDEXNet] REMOTE_INPUT_DROPPED_AFTER_STOP seq=" +
                    sequence + " stopReason=" + runtime.StopReason);
                return;
            }
            // Because the sequence already exceeds LastInputSequence, any difference here is a
            // forward gap: last 5 and received 8 adds 2.
            uint expectedSequence = runtime.LastInputSequence == 0u
                ? 1u
                : runtime.LastInputSequence + 1u;
            if (sequence != expectedSequence)
            {
                runtime.InputSequenceGaps += (int)(sequence - expectedSequence);
            }
            runtime.InputActivity.Restart();
            PlayerMotorDashDecision dashDecision = PlayerMotorDashDecision.NotRequested;
            // A requested dash first goes through TryDash, and its resulting state becomes the
            // base for the movement step below, so a dash and its movement share one input.
            if (dashRequested)
            {
                runtime.DashRequested++;
                PlayerMotorInput dashRequest = new PlayerMotorInput(
                    move,
                    true,
                    sequence,
                    runtime.State.fixedTick,
                    true,
                    true,
                    true,
                    Vector2.zero,
                    false);
                PlayerMotorResult dashResult = PlayerMotorStep.TryDash(
                    in runtime.Config,
                    in runtime.State,
                    in dashRequest,
                    runtime.Environment);
                if (!dashResult.Succeeded)
                {
                    throw new InvalidOperationException(
                        "PlayerMotorStep.TryDash failed with " +
                        dashResult.status + "/" + dashResult.failure + ".");
                }
                runtime.State = dashResult.state;
                dashDecision = dashResult.dashDecision;
                if (dashDecision == PlayerMotorDashDecision.Accepted)
                {
                    runtime.DashAccepted++;
                }
            }
            // The movement input carries whether a dash was requested and whether it was accepted,
            // plus the post-dash fixedTick.
            PlayerMotorInput movement = new PlayerMotorInput(
                move,
                false,
                sequence,
                runtime.State.fixedTick,
                dashRequested,
                dashRequested,
                dashDecision == PlayerMotorDashDecision.Accepted,
                Vector2.zero,
                false);
            PlayerMotorResult motorResult = PlayerMotorStep.StepFixed(
                in runtime.Config,
                in runtime.State,
                in movement,
                runtime.Environment);
            if (!motorResult.Succeeded)
            {
                throw new InvalidOperationException(
                    "PlayerMotorStep.StepFixed failed with " +
                    motorResult.status + "/" + motorResult.failure + ".");
            }
            runtime.State = motorResult.state;
            runtime.LastInputSequence = sequence;
            runtime.InputsConsumed++;
            runtime.MotorSteps++;
            // Travel sums step lengths, not net displacement, so moving right then left still adds
            // both distances.
            runtime.Travel += motorResult.positionDelta.magnitude;
            if (NetVerboseLogging.Enabled && ShouldLogInput(sequence, dashRequested))
            {
                Debug.Log("[SOLVEDEXNet] REMOTE_INPUT_APPLIED seq=" + sequence +
                    " clientTick=" + clientTick +
                    " motorTick=" + runtime.State.fixedTick +
                    " moveX=" + F(move.x) +
                    " moveY=" + F(move.y) +
                    " dash=" + (dashRequested ? 1 : 0) +
                    " dashDecision=" + dashDecision +
                    " deltaX=" + F(motorResult.positionDelta.x) +
                    " deltaY=" + F(motorResult.positionDelta.y) +
                    " posX=" + F(runtime.State.position.x) +
                    " posY=" + F(runtime.State.position.y) +
                    " checksum=" + motorResult.stateChecksum);
            }
        }

        /// <summary>
        /// Handles one reliable control message from a peer: a single tolerated lobby Ping
        /// straggler (kind 4), heartbeats echoed back with their sequence, or a Done that is
        /// checked against the peer's role and acknowledged.
        /// </summary>
        private static void ReadServerControl(
            UtpDriverOwner owner,
            ref DataStreamReader reader,
            ServerPeer peer,
            ServerRuntime runtime)
        {
            if (reader.Length < 1)
            {
                throw new InvalidOperationException("Remote control payload is empty.");
            }
            byte kind = reader.ReadByte();
            if (kind == 4)
            {
                RequireLength(
                    reader,
                    5,
                    "LobbyPingStraggler");
                uint lobbySequence = reader.ReadUInt();
                if (peer.LobbyPingTolerated)
                {
                    throw new InvalidOperationException(
                        "A second lobby Ping straggler arrived for slot " +
                        peer.Slot + ".");
                }
                peer.LobbyPingTolerated = true;
                Debug.Log("[SOLVEDEXNet] REMOTE_LOBBY_PING_TOLERATED slot=" +
                    peer.Slot + " sequence=" + lobbySequence);
                return;
            }
            ControlMessage message = (ControlMessage)kind;
            if (message == ControlMessage.Heartbeat)
            {
                RequireLength(reader, 5, "RemoteHeartbeat");
                uint sequence = reader.ReadUInt();
                // The comparison uses the old value and then advances it, so heartbeats must
                // arrive exactly as 1, 2, 3 with no gaps or repeats.
                if (sequence != peer.ExpectedHeartbeat++)
                {
                    throw new InvalidOperationException(
                        "Remote heartbeat sequence is invalid.");
                }
                SendControl(
                    owner,
                    peer.Connection,
                    ControlMessage.HeartbeatAcknowledged,
                    sequence);
                return;
            }
            if (message != ControlMessage.Done)
            {
                throw new InvalidOperationException(
                    "Remote server received unexpected control " + message + ".");
            }
            // Done must be the lone type byte; any extra bytes throw.
            RequireLength(reader, 1, "RemoteDone");
            if (peer.Done)
            {
                throw new InvalidOperationException("RemoteDone was duplicated.");
            }
            if (peer.Slot == 0)
            {
                // Both the inputs applied and the server's own clock are checked; the server clock
                // starts earlier than the client's, so the client's 250 ms margin lets its Done
                // pass this check.
                if (runtime.InputsConsumed < MinimumNominalInputCount ||
                    runtime.Clock.ElapsedMilliseconds < RemoteDurationMilliseconds)
                {
                    throw new InvalidOperationException(
                        "Input owner completed before the nominal proof window.");
                }
                peer.Done = true;
                runtime.InputOwnerDone = true;
                StopSimulation(runtime, "nominal-complete");
            }
            else
            {
                // The spectator may only finish after the stop and at least one final snapshot,
                // mirroring the client's wait for a snapshot with the active flag cleared.
                if (runtime.SimulationActive || !runtime.FinalSnapshotSent)
                {
                    throw new InvalidOperationException(
                        "Spectator completed before observing the final snapshot.");
                }
                peer.Done = true;
                runtime.SpectatorDone = true;
                Debug.Log("[SOLVEDEXNet] REMOTE_SPECTATOR_HEALTHY " +
                    "snapshotsReceivedAck=1 stopReason=" + runtime.StopReason);
            }
            // Sent only after a Done passes all checks, so a client receives at most one
            // DoneAcknowledged.
            SendControl(
                owner,
                peer.Connection,
                ControlMessage.DoneAcknowledged,
                0u);
            Debug.Log("[SOLVEDEXNet] REMOTE_DONE_ACK side=server slot=" + peer.Slot);
        }

        /// <summary>
        /// Returns early when already stopped, so a later reason never replaces the first reason,
        /// stop time or step count.
        /// </summary>
        private static void StopSimulation(ServerRuntime runtime, string reason)
        {
            if (!runtime.SimulationActive)
            {
                return;
            }
            runtime.SimulationActive = false;
            runtime.StopReason = reason;
            runtime.StopAtMilliseconds = runtime.Clock.ElapsedMilliseconds;
            runtime.MotorStepsAtStop = runtime.MotorSteps;
            Debug.Log("[SOLVEDEXNet] REMOTE_SIM_STOP reason=" + reason +
                " motorTick=" + runtime.State.fixedTick +
                " lastInputSeq=" + runtime.LastInputSequence +
                " posX=" + F(runtime.State.position.x) +
                " posY=" + F(runtime.State.position.y));
        }

        /// <summary>
        /// Writes the 18-byte input payload on the command stream in the exact field order
        /// ReadAndApplyInput reads.
        /// </summary>
        private static void SendInput(
            UtpDriverOwner owner,
            NetworkConnection connection,
            uint sequence,
            uint clientTick,
            Vector2 move,
            bool dash)
        {
            DataStreamWriter writer = default;
            if (owner.BeginSendCommandStream(connection, out writer) != 0)
            {
                throw new InvalidOperationException(
                    "UTP BeginSend failed for RemoteInput.");
            }
            writer.WriteByte((byte)StreamMessage.Input);
            writer.WriteUInt(sequence);
            writer.WriteUInt(clientTick);
            writer.WriteFloat(move.x);
            writer.WriteFloat(move.y);
            writer.WriteByte(dash ? (byte)1 : (byte)0);
            CompleteSend(owner, writer, "RemoteInput");
        }

        /// <summary>
        /// Advances the snapshot tick once, then writes the same 30-byte state snapshot to each
        /// connected peer; active false marks a final snapshot sent after the stop.
        /// </summary>
        private static void SendSnapshot(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            ServerRuntime runtime,
            bool active,
            int snapshotRateHz)
        {
            // Incremented even if no peer receives it, so a disconnected peer shows up as a gap on
            // the other side's tick sequence.
            runtime.SnapshotTick++;
            int recipients = 0;
            DataStreamWriter writer = default;
            for (int i = 0; i < peers.Length; i++)
            {
                ServerPeer peer = peers[i];
                if (peer.Disconnected)
                {
                    continue;
                }
                if (owner.BeginSendSnapshotStream(
                    peer.Connection,
                    out writer) != 0)
                {
                    throw new InvalidOperationException(
                        "UTP BeginSend failed for RemoteSnapshot.");
                }
                writer.WriteByte((byte)StreamMessage.Snapshot);
                writer.WriteUInt(runtime.SnapshotTick);
                writer.WriteUInt(runtime.State.fixedTick);
                writer.WriteUInt(runtime.LastInputSequence);
                writer.WriteFloat(runtime.State.position.x);
                writer.WriteFloat(runtime.State.position.y);
                writer.WriteFloat(runtime.State.velocity.x);
                writer.WriteFloat(runtime.State.velocity.y);
                writer.WriteByte(active ? (byte)1 : (byte)0);
                CompleteSend(owner, writer, "RemoteSnapshot");
                // Slot doubles as the counter index; the summary's snapshot rate uses slot 1's
                // count.
                runtime.SnapshotsSent[peer.Slot]++;
                recipients++;
            }
            // Verbose logging covers final snapshots, the first snapshot, and every
            // snapshotRateHz-th tick, roughly one line per second while active.
            if (NetVerboseLogging.Enabled && (!active ||
                runtime.SnapshotTick == 1u ||
                runtime.SnapshotTick % (uint)snapshotRateHz == 0u))
            {
                Debug.Log("[SOLVEDEXNet] REMOTE_SNAPSHOT_EMITTED tick=" +
                    runtime.SnapshotTick +
                    " motorTick=" + runtime.State.fixedTick +
                    " inputSeq=" + runtime.LastInputSequence +
                    " active=" + (active ? 1 : 0) +
                    " recipients=" + recipients +
                    " posX=" + F(runtime.State.position.x) +
                    " posY=" + F(runtime.State.position.y));
            }
        }

        /// <summary>
        /// Parses and checks one snapshot on the client, updating the caller's running ticks,
        /// counts, gaps and final flag.
        /// </summary>
        private static void ReadSnapshot(
            ref DataStreamReader reader,
            int slot,
            ref uint lastSnapshotTick,
            ref uint lastMotorTick,
            ref uint lastProcessedInput,
            ref int snapshotsReceived,
            ref int snapshotGaps,
            ref bool finalSnapshotSeen)
        {
            RequireLength(reader, SnapshotPayloadLength, "RemoteSnapshot");
            if (reader.ReadByte() != (byte)StreamMessage.Snapshot)
            {
                throw new InvalidOperationException(
                    "SnapshotStream payload is not RemoteSnapshot.");
            }
            uint snapshotTick = reader.ReadUInt();
            uint motorTick = reader.ReadUInt();
            uint inputSequence = reader.ReadUInt();
            float x = reader.ReadFloat();
            float y = reader.ReadFloat();
            float velocityX = reader.ReadFloat();
            float velocityY = reader.ReadFloat();
            byte activeFlag = reader.ReadByte();
            // Snapshot ticks must strictly increase, while motor tick and input sequence may
            // repeat but never go backwards; any non-finite float is rejected.
            if (activeFlag > 1 ||
                snapshotTick <= lastSnapshotTick ||
                motorTick < lastMotorTick ||
                inputSequence < lastProcessedInput ||
                !IsFinite(x) || !IsFinite(y) ||
                !IsFinite(velocityX) || !IsFinite(velocityY))
            {
                throw new InvalidOperationException(
                    "RemoteSnapshot ordering or values are invalid.");
            }
            // Counts skipped snapshot ticks: last 3 and received 6 adds 2 to the gap count.
            uint expectedSnapshot = lastSnapshotTick == 0u
                ? 1u
                : lastSnapshotTick + 1u;
            if (snapshotTick != expectedSnapshot)
            {
                snapshotGaps += (int)(snapshotTick - expectedSnapshot);
            }
            bool active = activeFlag == 1;
            // Once a final snapshot arrives no active one may follow, although further final
            // snapshots are accepted.
            if (finalSnapshotSeen && active)
            {
                throw new InvalidOperationException(
                    "An active snapshot followed the final snapshot.");
            }
            finalSnapshotSeen |= !active;
            lastSnapshotTick = snapshotTick;
            lastMotorTick = motorTick;
            lastProcessedInput = inputSequence;
            snapshotsReceived++;
            if (NetVerboseLogging.Enabled)
            {
                Debug.Log("[SOLVEDEXNet] REMOTE_SNAPSHOT_RECEIVED slot=" + slot +
                    " tick=" + snapshotTick +
                    " motorTick=" + motorTick +
                    " inputSeq=" + inputSequence +
                    " active=" + activeFlag +
                    " posX=" + F(x) + " posY=" + F(y) +
                    " velX=" + F(velocityX) + " velY=" + F(velocityY));
            }
        }

        /// <summary>
        /// Writes one reliable control message; the sequence argument is sent only for heartbeat
        /// types and ignored for Done and DoneAcknowledged.
        /// </summary>
        private static void SendControl(
            UtpDriverOwner owner,
            NetworkConnection connection,
            ControlMessage message,
            uint sequence)
        {
            DataStreamWriter writer = default;
            if (owner.BeginSendControlReliable(connection, out writer) != 0)
            {
                throw new InvalidOperationException(
                    "UTP BeginSend failed for remote control " + message + ".");
            }
            writer.WriteByte((byte)message);
            // This keeps heartbeat messages at 5 bytes and Done messages at 1 byte, matching the
            // exact lengths both readers require.
            if (message == ControlMessage.Heartbeat ||
                message == ControlMessage.HeartbeatAcknowledged)
            {
                writer.WriteUInt(sequence);
            }
            CompleteSend(owner, writer, "remote control " + message);
        }

        /// <summary>
        /// Handles one reliable control message on the client: a single tolerated lobby Pong
        /// straggler (kind 5), heartbeat acknowledgements that must strictly increase, or a single
        /// DoneAcknowledged after Done was sent.
        /// </summary>
        private static void ReadClientControl(
            ref DataStreamReader reader,
            bool doneSent,
            ref uint heartbeatAcknowledged,
            ref bool doneAcknowledged,
            ref bool lobbyPongTolerated)
        {
            if (reader.Length < 1)
            {
                throw new InvalidOperationException(
                    "Remote client control payload is empty.");
            }
            byte kind = reader.ReadByte();
            if (kind == 5)
            {
                RequireLength(
                    reader,
                    5,
                    "LobbyPongStraggler");
                uint lobbySequence = reader.ReadUInt();
                if (lobbyPongTolerated)
                {
                    throw new InvalidOperationException(
                        "A second lobby Pong straggler arrived.");
                }
                lobbyPongTolerated = true;
                Debug.Log("[SOLVEDEXNet] REMOTE_LOBBY_PONG_TOLERATED sequence=" + lobbySequence);
                return;
            }
            ControlMessage message = (ControlMessage)kind;
            if (message == ControlMessage.HeartbeatAcknowledged)
            {
                RequireLength(
                    reader,
                    5,
                    "RemoteHeartbeatAcknowledged");
                uint sequence = reader.ReadUInt();
                // Only strictly increasing is required, so a skipped acknowledgement is accepted
                // but a repeated or older one throws.
                if (sequence <= heartbeatAcknowledged)
                {
                    throw new InvalidOperationException(
                        "Remote heartbeat acknowledgement is not increasing.");
                }
                heartbeatAcknowledged = sequence;
                return;
            }
            // Every remaining kind is length-checked before the type check, so an unknown kind
            // with more than one byte fails on its length.
            RequireLength(
                reader,
                1,
                "RemoteDoneAcknowledged");
            if (message != ControlMessage.DoneAcknowledged || !doneSent || doneAcknowledged)
            {
                throw new InvalidOperationException(
                    "Remote Done acknowledgement is invalid.");
            }
            doneAcknowledged = true;
            Debug.Log("[SOLVEDEXNet] REMOTE_DONE_ACK side=client");
        }

        /// <summary>
        /// Ends a send started by a BeginSend call: a writer with failed writes is aborted before
        /// throwing, and a negative EndSend result throws.
        /// </summary>
        private static void CompleteSend(
            UtpDriverOwner owner,
            DataStreamWriter writer,
            string label)
        {
            if (writer.HasFailedWrites)
            {
                owner.AbortSend(writer);
                throw new InvalidOperationException(
                    "UTP writer rejected " + label + ".");
            }
            if (owner.EndSend(writer) < 0)
            {
                throw new InvalidOperationException(
                    "UTP EndSend failed for " + label + ".");
            }
        }

        /// <summary>
        /// Deterministic input pattern shared by client and server: the move direction changes
        /// every 120 ticks, cycling right, up, left, down. Tick 130 gives 130/120 = 1, so up, and
        /// tick 500 gives 4 % 4 = 0, so right again.
        /// </summary>
        private static void PatternForTick(uint tick, out Vector2 move, out bool dash)
        {
            switch ((tick / 120u) % 4u)
            {
                case 0u:
                    move = Vector2.right;
                    break;
                case 1u:
                    move = Vector2.up;
                    break;
                case 2u:
                    move = Vector2.left;
                    break;
                default:
                    move = Vector2.down;
                    break;
            }
            // A dash falls once per 480-tick cycle, on ticks 30, 510, 990 and so on, so 1800
            // inputs contain four dash requests.
            dash = tick % 480u == 30u;
        }

        /// <summary>
        /// Verbose input logs are limited to the first sequence, every 60th, and any dash.
        /// </summary>
        private static bool ShouldLogInput(uint sequence, bool dash)
        {
            return sequence == 1u || sequence % 60u == 0u || dash;
        }

        /// <summary>
        /// Requires an exact length, not a minimum; the label only shapes the error message.
        /// </summary>
        private static void RequireLength(
            DataStreamReader reader,
            int expected,
            string label)
        {
            if (reader.Length != expected)
            {
                throw new InvalidOperationException(
                    label + " has length " + reader.Length +
                    " instead of " + expected + ".");
            }
        }

        /// <summary>
        /// Writes one summary line; rates use the stop time, not the moment the server loop
        /// returned, and appliedAfterStop shows steps taken after the stop.
        /// </summary>
        private static void LogServerSummary(ServerRuntime runtime)
        {
            // A 1 ms floor keeps the rate divisions finite when the stop time is zero.
            double seconds = Math.Max(runtime.StopAtMilliseconds / 1000.0, 0.001);
            Debug.Log("[SOLVEDEXNet] REMOTE_SERVER_SUMMARY reason=" + runtime.StopReason +
                " durationMs=" + runtime.StopAtMilliseconds +
                " inputsConsumed=" + runtime.InputsConsumed +
                " motorSteps=" + runtime.MotorSteps +
                " dashRequested=" + runtime.DashRequested +
                " dashAccepted=" + runtime.DashAccepted +
                " inputGaps=" + runtime.InputSequenceGaps +
                " inputRate=" + D(runtime.InputsConsumed / seconds) +
                " snapshots0=" + runtime.SnapshotsSent[0] +
                " snapshots1=" + runtime.SnapshotsSent[1] +
                " snapshotRate=" + D(runtime.SnapshotsSent[1] / seconds) +
                " maxSnapshotDriftMs=" + D(runtime.MaxSnapshotDriftMilliseconds) +
                " motorTick=" + runtime.State.fixedTick +
                " lastInputSeq=" + runtime.LastInputSequence +
                " travel=" + F(runtime.Travel) +
                " droppedAfterStop=" + runtime.InputsDroppedAfterStop +
                " appliedAfterStop=" + (runtime.MotorSteps - runtime.MotorStepsAtStop));
        }

        /// <summary>
        /// Writes the client summary, with rates based on the client's own elapsed time at
        /// completion and the same 1 ms floor.
        /// </summary>
        private static void LogClientSummary(
            int slot,
            long durationMilliseconds,
            uint inputsSent,
            int snapshotsReceived,
            int snapshotGaps,
            uint lastSnapshotTick,
            uint lastMotorTick,
            uint lastProcessedInput,
            double maxInputDriftMilliseconds)
        {
            double seconds = Math.Max(durationMilliseconds / 1000.0, 0.001);
            Debug.Log("[SOLVEDEXNet] REMOTE_CLIENT_SUMMARY slot=" + slot +
                " durationMs=" + durationMilliseconds +
                " inputsSent=" + inputsSent +
                " inputRate=" + D(inputsSent / seconds) +
                " snapshotsReceived=" + snapshotsReceived +
                " snapshotRate=" + D(snapshotsReceived / seconds) +
                " snapshotGaps=" + snapshotGaps +
                " lastSnapshotTick=" + lastSnapshotTick +
                " lastMotorTick=" + lastMotorTick +
                " lastProcessedInput=" + lastProcessedInput +
                " maxInputDriftMs=" + D(maxInputDriftMilliseconds));
        }

        /// <summary>
        /// True only for ordinary numbers; NaN and both infinities are rejected.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Round-trip float text with invariant culture, so logged values keep full precision and
        /// the same decimal separator on every locale.
        /// </summary>
        private static string F(float value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Three fixed decimals with invariant culture for rates and drift values.
        /// </summary>
        private static string D(double value)
        {
            return value.ToString("F3", CultureInfo.InvariantCulture);
        }
    }
}
