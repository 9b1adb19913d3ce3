/*
 * Holds a validated network endpoint and a process role configuration, and turns the configuration
 * into a one-line key=value diagnostic string. ProcessEndpointConfig checks its address and port
 * when it is built. ProcessRoleConfig stores whatever it is given without checks. Both
 * constructors are internal, so only code in this assembly can create instances. The diagnostic
 * always writes role, environment, side, endpoint and devCombat, adds the other flags only when
 * they are set, and ends with the source names. The name helpers throw on enum values they do not
 * list, and a Source with none of the three known bits also throws.
 */
using System;
using System.Text;

namespace SOLVEDEX.Net.Contracts
{
    public sealed class ProcessEndpointConfig
    {
        /// <summary>
        /// A null address throws ArgumentNullException and an empty one throws ArgumentException.
        /// Port 0 is rejected, so any port from 1 to 65535 is accepted. The address text is not
        /// checked beyond being non-empty, so whitespace or a malformed host still gets through.
        /// </summary>
        internal ProcessEndpointConfig(string address, ushort port, bool isIpv6)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            if (address.Length == 0)
            {
                throw new ArgumentException(
                    "An endpoint address cannot be empty.",
                    "address");
            }

            if (port == 0)
            {
                throw new ArgumentOutOfRangeException("port");
            }

            Address = address;
            Port = port;
            // IsIpv6 is stored as given and is not compared with the address; in the diagnostic it
            // only decides whether the address is wrapped in brackets.
            IsIpv6 = isIpv6;
        }

        public string Address
        {
            get;
        }
        public ushort Port
        {
            get;
        }
        public bool IsIpv6
        {
            get;
        }
    }

    public sealed class ProcessRoleConfig
    {
        /// <summary>
        /// No argument is checked here. A null endpoint is allowed and is printed as "none". Source
        /// must contain at least one of the three known bits, or ToSafeDiagnosticString throws.
        /// </summary>
        internal ProcessRoleConfig(
            ProcessRole role,
            DeploymentEnvironment environment,
            ProcessTransportSide transportSide,
            ProcessEndpointConfig endpoint,
            bool devCombat,
            bool walkingSkeleton,
            bool networkMenu,
            bool playableOnline,
            TransportKind transportKind,
            bool webSocketListen,
            ProcessRoleConfigSource source)
        {
            Role = role;
            Environment = environment;
            TransportSide = transportSide;
            Endpoint = endpoint;
            DevCombat = devCombat;
            WalkingSkeleton = walkingSkeleton;
            NetworkMenu = networkMenu;
            PlayableOnline = playableOnline;
            TransportKind = transportKind;
            WebSocketListen = webSocketListen;
            Source = source;
        }

        public ProcessRole Role
        {
            get;
        }
        public DeploymentEnvironment Environment
        {
            get;
        }
        public ProcessTransportSide TransportSide
        {
            get;
        }
        public ProcessEndpointConfig Endpoint
        {
            get;
        }
        public bool DevCombat
        {
            get;
        }
        public bool WalkingSkeleton
        {
            get;
        }
        public bool NetworkMenu
        {
            get;
        }
        public bool PlayableOnline
        {
            get;
        }
        public TransportKind TransportKind
        {
            get;
        }
        public bool WebSocketListen
        {
            get;
        }
        public ProcessRoleConfigSource Source
        {
            get;
        }

        /// <summary>
        /// Example: LocalAuthority, Local, None, null endpoint, devCombat false and Source
        /// DefaultLocal produce "PROCESS_ROLE_CONFIG status=SUCCESS role=LocalAuthority
        /// environment=Local side=None endpoint=none devCombat=false source=DefaultLocal". The 192
        /// is only an initial capacity, and the builder grows if the text is longer.
        /// </summary>
        public string ToSafeDiagnosticString()
        {
            var diagnostic = new StringBuilder(192);
            diagnostic
                .Append("PROCESS_ROLE_CONFIG status=SUCCESS role=")
                .Append(GetRoleName(Role))
                .Append(" environment=")
                .Append(GetEnvironmentName(Environment))
                .Append(" side=")
                .Append(GetTransportSideName(TransportSide))
                .Append(" endpoint=");

            if (Endpoint == null)
            {
                diagnostic.Append("none");
            }
            else
            {
                // Brackets keep the colon before the port from being confused with the colons
                // inside an IPv6 address; for example, ::1 with port 7777 is written as
                // "[::1]:7777".
                if (Endpoint.IsIpv6)
                {
                    diagnostic.Append('[').Append(Endpoint.Address).Append(']');
                }
                else
                {
                    diagnostic.Append(Endpoint.Address);
                }

                // The invariant culture keeps the port digits independent of the current culture.
                diagnostic.Append(':')
                    .Append(Endpoint.Port.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // devCombat is written as both true and false, while the flags below appear only when
            // true; a missing flag token therefore means false.
            diagnostic
                .Append(" devCombat=")
                .Append(DevCombat ? "true" : "false");

            if (WalkingSkeleton)
            {
                diagnostic.Append(" walkingSkeleton=true");
            }

            if (NetworkMenu)
            {
                diagnostic.Append(" networkMenu=true");
            }

            if (PlayableOnline)
            {
                diagnostic.Append(" playableOnline=true");
            }

            // Only the WebSocket kind produces a token, so every other transport kind leaves
            // nothing in the string.
            if (TransportKind == TransportKind.WebSocket)
            {
                diagnostic.Append(" transport=WebSocket");
            }

            if (WebSocketListen)
            {
                diagnostic.Append(" webSocketListen=true");
            }

            diagnostic.Append(" source=");
            AppendSource(diagnostic, Source);
            return diagnostic.ToString();
        }

        /// <summary>
        /// Names come from an explicit switch rather than the enum's ToString. Any value not listed
        /// throws ArgumentOutOfRangeException, so a new enum member must be added here, or the
        /// diagnostic fails for configs that use it; the environment and transport-side helpers
        /// below work the same way.
        /// </summary>
        private static string GetRoleName(ProcessRole role)
        {
            switch (role)
            {
                case ProcessRole.LocalAuthority:
                    return "LocalAuthority";
                case ProcessRole.DedicatedServer:
                    return "DedicatedServer";
                case ProcessRole.OnlineClient:
                    return "OnlineClient";
                case ProcessRole.NetLab:
                    return "NetLab";
                default:
                    throw new ArgumentOutOfRangeException(
                        "role",
                        role,
                        "Unknown process role.");
            }
        }

        private static string GetEnvironmentName(DeploymentEnvironment environment)
        {
            switch (environment)
            {
                case DeploymentEnvironment.Local:
                    return "Local";
                case DeploymentEnvironment.Development:
                    return "Development";
                case DeploymentEnvironment.Staging:
                    return "Staging";
                default:
                    throw new ArgumentOutOfRangeException(
                        "environment",
                        environment,
                        "Unknown deployment environment.");
            }
        }

        private static string GetTransportSideName(ProcessTransportSide transportSide)
        {
            switch (transportSide)
            {
                case ProcessTransportSide.None:
                    return "None";
                case ProcessTransportSide.Listener:
                    return "Listener";
                case ProcessTransportSide.Connector:
                    return "Connector";
                default:
                    throw new ArgumentOutOfRangeException(
                        "transportSide",
                        transportSide,
                        "Unknown process transport side.");
            }
        }

        /// <summary>
        /// Each bit that is set is written in a fixed order (DefaultLocal, Canonical, LegacyAlias),
        /// joined by '|'. For example, Canonical plus LegacyAlias gives "Canonical|LegacyAlias".
        /// Bits outside these three are ignored.
        /// </summary>
        private static void AppendSource(
            StringBuilder diagnostic,
            ProcessRoleConfigSource source)
        {
            var hasSource = false;

            if ((source & ProcessRoleConfigSource.DefaultLocal) != 0)
            {
                diagnostic.Append("DefaultLocal");
                hasSource = true;
            }

            if ((source & ProcessRoleConfigSource.Canonical) != 0)
            {
                if (hasSource)
                {
                    diagnostic.Append('|');
                }

                diagnostic.Append("Canonical");
                hasSource = true;
            }

            if ((source & ProcessRoleConfigSource.LegacyAlias) != 0)
            {
                if (hasSource)
                {
                    diagnostic.Append('|');
                }

                diagnostic.Append("LegacyAlias");
                hasSource = true;
            }

            // The throw comes after earlier parts have already been appended, but the exception
            // propagates out of ToSafeDiagnosticString, so the partial text is never returned.
            if (!hasSource)
            {
                throw new InvalidOperationException(
                    "A successful process role config requires at least one source bit.");
            }
        }
    }
}
