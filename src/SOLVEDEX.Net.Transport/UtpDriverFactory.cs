/*
 * Builds Unity Transport network drivers, each with five named pipelines, and hands every finished
 * set over as a UtpDriverOwner. Each Create call fills a private UtpTarget through the shared
 * UtpDriverPlan steps. The steps read the profile and simulator settings into temporary
 * NetworkSettings, create a UDP or WebSocket driver, add one pipeline per catalog entry, check the
 * handles and payload room, and then commit. If any step fails, the plan calls Rollback, which
 * releases the settings and any created driver before the exception goes on. CreateServer builds
 * one or two such owners from the server selection and disposes any it cannot return.
 */
using System;
using SOLVEDEX.Net.Contracts;
using Unity.Collections;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Utilities;
using UnityEngine;

namespace SOLVEDEX.Net.Transport
{
    public static class UtpDriverFactory
    {
        /// <summary>
        /// Client entry point; the transport kind comes from
        /// TransportSelection.PlatformClientDefault.
        /// </summary>
        public static UtpDriverOwner Create()
        {
            return Create(TransportSelection.PlatformClientDefault);
        }

        /// <summary>
        /// Always uses the Canonical profile. On success the target gives its committed owner to
        /// the caller. On failure the plan has already rolled the target back and the exception
        /// reaches the caller, so there is nothing to dispose here.
        /// </summary>
        public static UtpDriverOwner Create(TransportKind transportKind)
        {
            var target = new UtpTarget(
                UtpDriverProfile.Canonical,
                transportKind);

            UtpDriverPlan.Execute(target);
            return target.TakeCommittedOwner();
        }

        /// <summary>
        /// Builds the primary driver from kind 0 of the selected plan. When the plan has a
        /// secondary, it builds a second driver from kind 1 and returns the result of
        /// UtpDriverOwner.AttachSecondary. The two locals act as cleanup markers: any owner still
        /// referenced when the finally block runs is disposed, so a throw from the second Create or
        /// from AttachSecondary frees what was built so far.
        /// </summary>
        public static UtpDriverOwner CreateServer(bool enableWebSocketListener)
        {
            TransportMultiplexerPlan plan =
                TransportSelection.SelectServer(enableWebSocketListener);

            UtpDriverOwner primary = null;
            UtpDriverOwner secondary = null;

            try
            {
                primary = Create(plan.GetDriverKind(0));
                if (!plan.HasSecondary)
                {
                    // Clearing primary before returning stops the finally block from disposing the
                    // owner handed to the caller.
                    UtpDriverOwner singleDriver = primary;
                    primary = null;
                    return singleDriver;
                }

                secondary = Create(plan.GetDriverKind(1));

                UtpDriverOwner multiplexer = UtpDriverOwner.AttachSecondary(
                    primary,
                    secondary);

                // Both locals are cleared only after AttachSecondary returns; if it throws, both
                // owners are still referenced and the finally block disposes them.
                primary = null;
                secondary = null;
                return multiplexer;
            }
            finally
            {
                // This runs only for owners that were not handed out, and it releases the
                // secondary before the primary, the reverse of creation order.
                secondary?.Dispose();
                primary?.Dispose();
            }
        }

        /// <summary>
        /// One-shot target for a single plan run. It holds the settings, driver and pipeline
        /// handles while they are built, plus flags that let settings disposal, commit and rollback
        /// each happen at most once. After Commit it keeps no driver of its own, and the owner
        /// waits in _committedOwner until TakeCommittedOwner collects it.
        /// </summary>
        private sealed class UtpTarget : IUtpDriverPlanTarget
        {
            private readonly UtpDriverProfile _profile;
            private readonly TransportKind _transportKind;

            /// <summary>
            /// Allocated with Allocator.Temp in Configure and released by CreateDriver or Rollback;
            /// _settingsAllocated records whether Dispose is still owed, so the two release paths
            /// never dispose it twice.
            /// </summary>
            private NetworkSettings _settings;
            private bool _settingsAllocated;
            private NetworkDriver _driver;
            private NetworkPipeline _controlReliable;
            private NetworkPipeline _commandStream;
            private NetworkPipeline _snapshotStream;
            private NetworkPipeline _eventStream;
            private NetworkPipeline _timeStream;
            private UtpDriverOwner _committedOwner;
            private bool _rollbackInvoked;
            /// <summary>
            /// Read once in Configure and reused by CreatePipeline, so pipelines get the simulator
            /// stage only when the settings also received simulator parameters.
            /// </summary>
            private UtpSimulatorConfiguration _simulatorConfiguration;

            internal UtpTarget(
                UtpDriverProfile profile,
                TransportKind transportKind)
            {
                _profile = profile;
                _transportKind = transportKind;
            }

            /// <summary>
            /// Must run first. It calls the profile's Validate before anything is allocated, so a
            /// throw there leaves nothing to release. It then writes the profile's connection,
            /// queue, message size and reliable window values into the settings, which stay
            /// allocated until CreateDriver or Rollback disposes them.
            /// </summary>
            public void Configure()
            {
                _profile.Validate();
                _simulatorConfiguration = UtpSimulatorConfiguration.ReadEnvironment();
                _settings = new NetworkSettings(Allocator.Temp);
                _settingsAllocated = true;

                _settings.WithNetworkConfigParameters(
                    _profile.ConnectTimeoutMs,
                    _profile.MaxConnectAttempts,
                    _profile.DisconnectTimeoutMs,
                    _profile.HeartbeatTimeoutMs,
                    _profile.ReconnectionTimeoutMs,
                    _profile.MaxFrameTimeMs,
                    _profile.FixedFrameTimeMs,
                    _profile.ReceiveQueueCapacity,
                    _profile.SendQueueCapacity,
                    _profile.MaxMessageSize,
                    _profile.PerformPathMtuDiscovery);

                _settings.WithReliableStageParameters(
                    _profile.ReliableWindowSize,
                    _profile.ReliableMinimumResendTimeMs,
                    _profile.ReliableMaximumResendTimeMs);

                // Simulator stage parameters are written only when the environment enables the
                // simulator; the maximum packet count of 100 is the same value the log line below
                // reports.
                if (_simulatorConfiguration.Enabled)
                {
                    _settings.WithSimulatorStageParameters(
                        100,
                        _profile.MaxMessageSize,
                        ApplyMode.SentPacketsOnly,
                        _simulatorConfiguration.OneWayLatencyMs,
                        _simulatorConfiguration.JitterMs,
                        0,
                        _simulatorConfiguration.LossPercent);

                    // Logged once per driver built, so a server that also builds a secondary
                    // driver logs it twice.
                    UnityEngine.Debug.Log(
                        "[SOLVEDEXNet] NET_SIMULATOR_ENABLED" +
                        " oneWayMs=" + _simulatorConfiguration.OneWayLatencyMs +
                        " expectedRttMs=" + _simulatorConfiguration.ExpectedRoundTripMs +
                        " jitterMs=" + _simulatorConfiguration.JitterMs +
                        " lossPct=" + _simulatorConfiguration.LossPercent +
                        " mode=" + ApplyMode.SentPacketsOnly +
                        " maxPacketCount=" + 100);
                }
            }

            /// <summary>
            /// Requires the settings that Configure allocated. They are disposed in the finally
            /// block whether creation succeeds or throws, so a second call fails the allocation
            /// check. A driver that reports IsCreated false is rejected here, and Rollback's
            /// DisposeCandidateDriver then skips it because it disposes only created drivers.
            /// </summary>
            public void CreateDriver()
            {
                if (!_settingsAllocated)
                {
                    throw new InvalidOperationException(
                        "Settings must be configured before driver creation.");
                }

                try
                {
                    switch (_transportKind)
                    {
                        case TransportKind.UdpNative:
                            _driver = NetworkDriver.Create(_settings);
                            break;
                        case TransportKind.WebSocket:
                            // The WebSocket interface is passed as its default value, while
                            // UdpNative above uses the overload that takes only the settings.
                            _driver = NetworkDriver.Create<WebSocketNetworkInterface>(
                                default(WebSocketNetworkInterface),
                                _settings);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(
                                nameof(_transportKind),
                                _transportKind,
                                "Unknown transport kind.");
                    }

                    if (!_driver.IsCreated)
                    {
                        throw new InvalidOperationException(
                            "UTP returned an uncreated driver.");
                    }
                }
                finally
                {
                    DisposeSettings();
                }
            }

            /// <summary>
            /// Requires a created driver. Each id must arrive with the stage kind listed for it, or
            /// the method throws before creating anything: the control pipeline is
            /// reliable-sequenced and the four streams are unreliable-sequenced. When the simulator
            /// is enabled, SimulatorPipelineStage is listed after the sequencing stage in the same
            /// CreatePipeline call, so both stages sit behind one handle.
            /// </summary>
            public void CreatePipeline(
                UtpPipelineId id,
                UtpPipelineStageKind stageKind)
            {
                if (!_driver.IsCreated)
                {
                    throw new InvalidOperationException(
                        "A created driver is required before pipeline creation.");
                }

                switch (id)
                {
                    case UtpPipelineId.ControlReliable:
                        RequireStageKind(
                            id,
                            stageKind,
                            UtpPipelineStageKind.ReliableSequenced);
                        if (_simulatorConfiguration.Enabled)
                        {
                            _controlReliable = _driver.CreatePipeline(
                                typeof(ReliableSequencedPipelineStage),
                                typeof(SimulatorPipelineStage));
                        }
                        else
                        {
                            _controlReliable = _driver.CreatePipeline(
                                typeof(ReliableSequencedPipelineStage));
                        }
                        break;
                    case UtpPipelineId.CommandStream:
                        RequireStageKind(
                            id,
                            stageKind,
                            UtpPipelineStageKind.UnreliableSequenced);
                        if (_simulatorConfiguration.Enabled)
                        {
                            _commandStream = _driver.CreatePipeline(
                                typeof(UnreliableSequencedPipelineStage),
                                typeof(SimulatorPipelineStage));
                        }
                        else
                        {
                            _commandStream = _driver.CreatePipeline(
                                typeof(UnreliableSequencedPipelineStage));
                        }
                        break;
                    case UtpPipelineId.SnapshotStream:
                        RequireStageKind(
                            id,
                            stageKind,
                            UtpPipelineStageKind.UnreliableSequenced);
                        if (_simulatorConfiguration.Enabled)
                        {
                            _snapshotStream = _driver.CreatePipeline(
                                typeof(UnreliableSequencedPipelineStage),
                                typeof(SimulatorPipelineStage));
                        }
                        else
                        {
                            _snapshotStream = _driver.CreatePipeline(
                                typeof(UnreliableSequencedPipelineStage));
                        }
                        break;
                    case UtpPipelineId.EventStream:
                        RequireStageKind(
                            id,
                            stageKind,
                            UtpPipelineStageKind.UnreliableSequenced);
                        if (_simulatorConfiguration.Enabled)
                        {
                            _eventStream = _driver.CreatePipeline(
                                typeof(UnreliableSequencedPipelineStage),
                                typeof(SimulatorPipelineStage));
                        }
                        else
                        {
                            _eventStream = _driver.CreatePipeline(
                                typeof(UnreliableSequencedPipelineStage));
                        }
                        break;
                    case UtpPipelineId.TimeStream:
                        RequireStageKind(
                            id,
                            stageKind,
                            UtpPipelineStageKind.UnreliableSequenced);
                        if (_simulatorConfiguration.Enabled)
                        {
                            _timeStream = _driver.CreatePipeline(
                                typeof(UnreliableSequencedPipelineStage),
                                typeof(SimulatorPipelineStage));
                        }
                        else
                        {
                            _timeStream = _driver.CreatePipeline(
                                typeof(UnreliableSequencedPipelineStage));
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(
                            nameof(id),
                            id,
                            "Unknown pipeline id.");
                }
            }

            /// <summary>
            /// Runs after all five pipelines exist. The checks read _driver, so they must come
            /// before _driver is cleared below. A second commit throws, so an owner that has not
            /// yet been collected is never overwritten.
            /// </summary>
            public void Commit()
            {
                if (_committedOwner != null)
                {
                    throw new InvalidOperationException(
                        "Driver ownership was already committed.");
                }

                ValidatePipelineHandles();
                ValidatePayloadCapacity(_controlReliable, UtpPipelineId.ControlReliable);
                ValidatePayloadCapacity(_commandStream, UtpPipelineId.CommandStream);
                ValidatePayloadCapacity(_snapshotStream, UtpPipelineId.SnapshotStream);
                ValidatePayloadCapacity(_eventStream, UtpPipelineId.EventStream);
                ValidatePayloadCapacity(_timeStream, UtpPipelineId.TimeStream);

                var owner = new UtpDriverOwner(
                    _driver,
                    _profile,
                    _transportKind,
                    _controlReliable,
                    _commandStream,
                    _snapshotStream,
                    _eventStream,
                    _timeStream);

                // With _driver reset to default, a later Rollback finds no created driver and
                // cannot dispose the one just passed to the owner.
                _driver = default;
                _committedOwner = owner;
            }

            /// <summary>
            /// Runs at most once; a second call throws. Settings are released first, and the driver
            /// is released in the finally so it is still freed if releasing the settings throws.
            /// Each release does nothing when CreateDriver or Commit has already cleared its field.
            /// </summary>
            public void Rollback()
            {
                if (_rollbackInvoked)
                {
                    throw new InvalidOperationException(
                        "Rollback was already invoked.");
                }

                _rollbackInvoked = true;

                try
                {
                    DisposeSettings();
                }
                finally
                {
                    DisposeCandidateDriver();
                }
            }

            /// <summary>
            /// Hands the owner out once; the field is cleared, so a second call throws instead of
            /// giving two callers the same owner.
            /// </summary>
            internal UtpDriverOwner TakeCommittedOwner()
            {
                if (_committedOwner == null)
                {
                    throw new InvalidOperationException(
                        "Driver ownership was not committed.");
                }

                UtpDriverOwner owner = _committedOwner;
                _committedOwner = null;
                return owner;
            }

            /// <summary>
            /// Rejects an id paired with a stage kind other than the one this class builds for it;
            /// the message names the id, the expected kind and the received kind.
            /// </summary>
            private static void RequireStageKind(
                UtpPipelineId id,
                UtpPipelineStageKind actual,
                UtpPipelineStageKind expected)
            {
                if (actual != expected)
                {
                    throw new InvalidOperationException(
                        "Pipeline " + id + " expected " + expected +
                        " but received " + actual + ".");
                }
            }

            /// <summary>
            /// Rejects a Null handle and any handle equal to an earlier one by comparing each entry
            /// with every entry before it. For example, at i = 3 the event stream is compared with
            /// the control, command and snapshot handles. The array follows catalog order.
            /// </summary>
            private void ValidatePipelineHandles()
            {
                NetworkPipeline[] pipelines =
                {
                    _controlReliable,
                    _commandStream,
                    _snapshotStream,
                    _eventStream,
                    _timeStream
                };

                for (int i = 0; i < pipelines.Length; ++i)
                {
                    if (pipelines[i] == NetworkPipeline.Null)
                    {
                        throw new InvalidOperationException(
                            "UTP returned a null pipeline handle.");
                    }

                    for (int j = 0; j < i; ++j)
                    {
                        if (pipelines[i] == pipelines[j])
                        {
                            throw new InvalidOperationException(
                                "UTP returned duplicate pipeline handles.");
                        }
                    }
                }
            }

            /// <summary>
            /// Room for application data is the profile's MaxMessageSize minus the header size the
            /// driver reports for this pipeline. For example, a 1400-byte message size with a
            /// 40-byte header leaves 1360, which passes a ceiling of 1360 and fails a ceiling of
            /// 1361. Header size is asked per pipeline, so each pipeline is checked on its own.
            /// </summary>
            private void ValidatePayloadCapacity(
                NetworkPipeline pipeline,
                UtpPipelineId id)
            {
                int pipelineCapacity = _profile.MaxMessageSize - _driver.MaxHeaderSize(pipeline);
                if (pipelineCapacity < _profile.ApplicationPayloadCeiling)
                {
                    throw new InvalidOperationException(
                        "Pipeline " + id + " capacity " + pipelineCapacity +
                        " is below SOLVEDEX ceiling " +
                        _profile.ApplicationPayloadCeiling + ".");
                }
            }

            /// <summary>
            /// The flag and field are cleared before Dispose. After CreateDriver has released the
            /// settings, the call from Rollback returns at once, and a Dispose that throws is not
            /// attempted again.
            /// </summary>
            private void DisposeSettings()
            {
                if (!_settingsAllocated)
                    return;

                _settingsAllocated = false;
                NetworkSettings settings = _settings;
                _settings = default;
                settings.Dispose();
            }

            /// <summary>
            /// Skips a default or uncreated driver, which covers a failed NetworkDriver.Create, a
            /// driver that reports IsCreated false, and a driver already handed to the owner by
            /// Commit.
            /// </summary>
            private void DisposeCandidateDriver()
            {
                if (!_driver.IsCreated)
                    return;

                NetworkDriver driver = _driver;
                _driver = default;
                driver.Dispose();
            }
        }
    }
}
