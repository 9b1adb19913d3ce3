/*
 * Wraps one UTP NetworkDriver, plus an optional second one taken over by AttachSecondary, behind a
 * single set of server and client calls. Bind, Listen, Pump and FlushSend act on the primary first
 * and then on the secondary when it exists. Accept asks the primary before the secondary and
 * records the connections the secondary hands out, and every per-connection call is routed by that
 * record to the driver that accepted the connection. A send takes two steps: BeginSend remembers
 * the driver it used, and the matching EndSend or AbortSend must reach that same driver.
 * Disconnect events seen while popping are remembered so that a later local Disconnect reports 0.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Contracts;
using Unity.Collections;
using Unity.Networking.Transport;

namespace SOLVEDEX.Net.Transport
{
    /// <summary>
    /// Sole owner of a committed UTP driver and its pipelines. A server may carry a second driver
    /// (the WebSocket listener) bound to the same endpoint; its connections are served through the
    /// same calls.
    /// </summary>
    public sealed class UtpDriverOwner : IDisposable
    {
        /// <summary>
        /// Connections accepted by the secondary driver. DriverFor sends any connection not in this
        /// set to the primary, including those made by Connect, and Disconnect removes the entry.
        /// </summary>
        private readonly HashSet<NetworkConnection> _secondaryConnections = new HashSet<NetworkConnection>();
        /// <summary>
        /// Connections whose Disconnect event has already been popped. Disconnect consumes the
        /// entry and then returns 0, whatever the driver itself answered.
        /// </summary>
        private readonly HashSet<NetworkConnection> _remoteDisconnects = new HashSet<NetworkConnection>();

        private NetworkDriver _driver;
        /// <summary>
        /// Stays default, with IsCreated false, until AttachSecondary fills it, so every secondary
        /// step below is skipped on a lone driver.
        /// </summary>
        private NetworkDriver _secondary;
        /// <summary>
        /// The driver used by the latest BeginSend. A writer must be ended or aborted before
        /// another BeginSend on a connection of the other driver, because that call replaces this
        /// field.
        /// </summary>
        private NetworkDriver _sendDriver;

        public UtpDriverOwner(
            NetworkDriver driver,
            UtpDriverProfile profile,
            TransportKind transportKind,
            NetworkPipeline controlReliable,
            NetworkPipeline commandStream,
            NetworkPipeline snapshotStream,
            NetworkPipeline eventStream,
            NetworkPipeline timeStream)
        {
            _driver = driver;
            ControlReliable = controlReliable;
            CommandStream = commandStream;
            SnapshotStream = snapshotStream;
        }

        public NetworkPipeline ControlReliable { get; }
        public NetworkPipeline CommandStream { get; }
        public NetworkPipeline SnapshotStream { get; }

        public bool IsCreated
        {
            get { return _driver.IsCreated; }
        }

        /// <summary>
        /// Takes the secondary's driver into the primary; both were built from the same pipeline catalog.
        /// </summary>
        public static UtpDriverOwner AttachSecondary(
            UtpDriverOwner primary,
            UtpDriverOwner secondary)
        {
            // A primary can take only one secondary: a second attach finds _secondary already
            // created and throws.
            if (primary == null || secondary == null || !primary.IsCreated || !secondary.IsCreated ||
                primary._secondary.IsCreated)
            {
                throw new InvalidOperationException(
                    "Two created drivers are required to attach a secondary.");
            }

            // BeginSend passes the primary's pipeline values to whichever driver owns the
            // connection, so both drivers must hold the same pipelines.
            if (primary.ControlReliable != secondary.ControlReliable ||
                primary.CommandStream != secondary.CommandStream ||
                primary.SnapshotStream != secondary.SnapshotStream)
            {
                throw new InvalidOperationException(
                    "Secondary driver pipelines differ from the primary's.");
            }

            // The driver moves rather than being shared. The secondary owner is left with a
            // default driver and reports IsCreated false from then on.
            primary._secondary = secondary._driver;
            secondary._driver = default;
            return primary;
        }

        public int Bind(NetworkEndpoint endpoint)
        {
            int result = _driver.Bind(endpoint);
            // If the primary returns 0, the result is the secondary's own Bind result. If the
            // primary returns a negative code, that code is returned and the secondary is never
            // bound.
            return result == 0 && _secondary.IsCreated ? _secondary.Bind(endpoint) : result;
        }

        public int Listen()
        {
            int result = _driver.Listen();
            return result == 0 && _secondary.IsCreated ? _secondary.Listen() : result;
        }

        public NetworkConnection Accept()
        {
            NetworkConnection connection = _driver.Accept();
            // A created connection from the primary returns at once. An invalid one is returned as
            // is when there is no secondary to ask.
            if (connection.IsCreated || !_secondary.IsCreated)
                return connection;

            connection = _secondary.Accept();
            if (connection.IsCreated)
                _secondaryConnections.Add(connection);
            return connection;
        }

        public NetworkConnection Connect(NetworkEndpoint endpoint)
        {
            return _driver.Connect(endpoint);
        }

        public void Pump()
        {
            // Complete blocks until the update job has run, so the events are ready to pop when
            // Pump returns.
            _driver.ScheduleUpdate().Complete();
            if (_secondary.IsCreated)
                _secondary.ScheduleUpdate().Complete();
        }

        public void FlushSend()
        {
            _driver.ScheduleFlushSend().Complete();
            if (_secondary.IsCreated)
                _secondary.ScheduleFlushSend().Complete();
        }

        public NetworkEvent.Type PopEventForConnection(
            NetworkConnection connection,
            out DataStreamReader reader,
            out NetworkPipeline pipeline)
        {
            NetworkEvent.Type type = DriverFor(connection).PopEventForConnection(
                connection,
                out reader,
                out pipeline);
            // Recorded so that Disconnect can report success for a connection the remote side
            // closed first.
            if (type == NetworkEvent.Type.Disconnect)
                _remoteDisconnects.Add(connection);
            return type;
        }

        public int BeginSendControlReliable(NetworkConnection connection, out DataStreamWriter writer)
        {
            return BeginSend(ControlReliable, connection, out writer);
        }

        public int BeginSendCommandStream(NetworkConnection connection, out DataStreamWriter writer)
        {
            return BeginSend(CommandStream, connection, out writer);
        }

        public int BeginSendSnapshotStream(NetworkConnection connection, out DataStreamWriter writer)
        {
            return BeginSend(SnapshotStream, connection, out writer);
        }

        /// <summary>
        /// Bytes queued, or a negative UTP status code.
        /// </summary>
        public int EndSend(DataStreamWriter writer)
        {
            // Before any BeginSend, or after Dispose, _sendDriver is default and the send-handle
            // status code is returned instead.
            return _sendDriver.IsCreated
                ? _sendDriver.EndSend(writer)
                : (int)Error.StatusCode.NetworkSendHandleInvalid;
        }

        public void AbortSend(DataStreamWriter writer)
        {
            if (_sendDriver.IsCreated)
                _sendDriver.AbortSend(writer);
        }

        /// <summary>
        /// 0 once the connection is closed, also when the remote closed it first.
        /// </summary>
        public int Disconnect(NetworkConnection connection)
        {
            int result = DriverFor(connection).Disconnect(connection);
            _secondaryConnections.Remove(connection);
            // The entry is removed from both sets either way, so a reused connection value starts
            // with no leftover state.
            return _remoteDisconnects.Remove(connection) ? 0 : result;
        }

        public NetworkEndpoint GetRemoteEndpoint(NetworkConnection connection)
        {
            return DriverFor(connection).GetRemoteEndpoint(connection);
        }

        public void Dispose()
        {
            NetworkDriver driver = _driver;
            NetworkDriver secondary = _secondary;
            // The fields are cleared before the drivers are disposed. Afterwards IsCreated reads
            // false and EndSend returns the invalid-handle code.
            _driver = default;
            _secondary = default;
            _sendDriver = default;
            driver.Dispose();
            secondary.Dispose();
        }

        private int BeginSend(
            NetworkPipeline pipeline,
            NetworkConnection connection,
            out DataStreamWriter writer)
        {
            _sendDriver = DriverFor(connection);
            return _sendDriver.BeginSend(pipeline, connection, out writer);
        }

        private NetworkDriver DriverFor(NetworkConnection connection)
        {
            // Membership is checked on every call, so a connection removed by Disconnect falls
            // back to the primary.
            return _secondaryConnections.Contains(connection) ? _secondary : _driver;
        }
    }
}
