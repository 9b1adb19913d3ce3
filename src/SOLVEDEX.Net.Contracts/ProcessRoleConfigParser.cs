/*
 * Turns command-line tokens into a validated ProcessRoleConfig for a networked process, or into a
 * failed result that carries one error code. Both public entry points first copy and size-check
 * the input. A single left-to-right pass then records each recognised option in a
 * ParseAccumulator, keeping the first value and counting repeats. ResolveConfiguration applies the
 * cross-option rules in a fixed order (conflicts, duplicates, role, environment, allowed options,
 * endpoint, transport) and builds the result. NetVerboseLogging, further down, reads the verbose
 * switch straight from the process command line, separately from this parser.
 */
using System;

namespace SOLVEDEX.Net.Contracts
{
    public static class ProcessRoleConfigParser
    {
        /// <summary>
        /// TryValidateAndCopy checks these limits before any parsing. MaxTokenCount counts only
        /// payload tokens, so an argv array may hold one extra entry for the executable.
        /// MaxTokenLength and MaxTotalCharacters also apply to that executable entry.
        /// </summary>
        public const int MaxTokenCount = 128;
        public const int MaxTokenLength = 4096;
        public const int MaxTotalCharacters = 32767;

        /// <summary>
        /// ResolveConfiguration uses this endpoint, in place of an explicit address and port, when
        /// the development loopback switch is present.
        /// </summary>
        private const ushort DevelopmentLoopbackPort = 7777;
        private const string DevelopmentLoopbackAddress = "127.0.0.1";
        /// <summary>
        /// OptionEquals matches option names whole and case-insensitively. Any other token that
        /// starts with the shared prefix is rejected as an unknown reserved option and is not
        /// offered to the policy.
        /// </summary>
        private const string RoleOption = "-solvedex-net-role";
        private const string EnvironmentOption = "-solvedex-net-environment";
        private const string AddressOption = "-solvedex-net-address";
        private const string PortOption = "-solvedex-net-port";
        private const string SideOption = "-solvedex-net-side";
        private const string TransportOption = "-solvedex-net-transport";
        private const string WebSocketListenOption = "-solvedex-net-ws-listen";
        private const string DevelopmentLoopbackOption = "-solvedex-net-dev-loopback";
        private const string DevCombatOption = "-solvedex-net-devcombat";
        private const string WalkingSkeletonOption = "-solvedex-net-skeleton";
        private const string PlayableOnlineOption = "-solvedex-net-playable";
        /// <summary>
        /// The parser counts this switch only for duplicate detection and does not record it in
        /// Source or in the config. NetVerboseLogging.Option holds the same text and reads the
        /// command line on its own.
        /// </summary>
        public const string VerboseLoggingOption = "-solvedex-net-verbose";
        /// <summary>
        /// Legacy aliases add ProcessRoleConfigSource.LegacyAlias to Source. -server and -client
        /// set a role directly, -port takes a value like the canonical port option, and -connect
        /// takes an address with an optional port.
        /// </summary>
        private const string LegacyServerOption = "-server";
        private const string LegacyClientOption = "-client";
        private const string LegacyDevCombatOption = "-devcombat";
        private const string LegacyConnectOption = "-connect";
        private const string LegacyPortOption = "-port";

        /// <summary>
        /// Parses a bare token list that has no executable entry. A null policy, a null array, a
        /// null element or oversized input fails before any option is examined.
        /// </summary>
        public static ProcessRoleParseResult Parse(string[] tokens, ProcessRoleParsePolicy policy)
        {
            if (policy == null)
            {
                return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.INVALID_INPUT);
            }

            // Parsing works on this copy, not on the caller's array.
            string[] snapshot;
            ProcessRoleParseErrorCode error;
            if (!TryValidateAndCopy(tokens, false, out snapshot, out error))
            {
                return ProcessRoleParseResult.Failed(error);
            }

            return ParseValidatedTokens(snapshot, policy);
        }

        /// <summary>
        /// Parses an argv-style array whose first entry is the executable path. That entry must be
        /// present and non-empty and is checked for length, then dropped before option parsing.
        /// Example: {"game.exe", "-server"} is parsed as the single token "-server".
        /// </summary>
        public static ProcessRoleParseResult ParseCommandLineArguments(string[] argv,
                                                                       ProcessRoleParsePolicy policy)
        {
            if (policy == null)
            {
                return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.INVALID_INPUT);
            }

            string[] snapshot;
            ProcessRoleParseErrorCode error;
            if (!TryValidateAndCopy(argv, true, out snapshot, out error))
            {
                return ProcessRoleParseResult.Failed(error);
            }

            // A one-element argv gives an empty payload. It still goes through
            // ResolveConfiguration and can succeed as an implicit local configuration when the
            // policy allows it.
            string[] payload = new string[snapshot.Length - 1];
            if (payload.Length != 0)
            {
                Array.Copy(snapshot, 1, payload, 0, payload.Length);
            }
            return ParseValidatedTokens(payload, policy);
        }

        /// <summary>
        /// Validates the input and copies its references into a new array. On any failure snapshot
        /// is reset to null and errorCode gives the reason. Checks run in this order: null input or
        /// missing executable, token count, null elements, empty executable, then each token's
        /// length and the running total.
        /// </summary>
        private static bool TryValidateAndCopy(string[] input, bool containsExecutable,
                                               out string[] snapshot,
                                               out ProcessRoleParseErrorCode errorCode)
        {
            snapshot = null;
            if (input == null || (containsExecutable && input.Length == 0))
            {
                errorCode = ProcessRoleParseErrorCode.INVALID_INPUT;
                return false;
            }

            // The executable entry is left out of the count. With containsExecutable, an array of
            // 129 entries passes (128 payload tokens) and one of 130 fails with INPUT_TOO_LARGE.
            int payloadCount = containsExecutable ? input.Length - 1 : input.Length;
            if (payloadCount > MaxTokenCount)
            {
                errorCode = ProcessRoleParseErrorCode.INPUT_TOO_LARGE;
                return false;
            }

            // Null elements are rejected here, before any length is read, so the length loop below
            // can dereference every entry.
            snapshot = new string[input.Length];
            for (int i = 0; i < input.Length; i++)
            {
                string token = input[i];
                if (token == null)
                {
                    snapshot = null;
                    errorCode = ProcessRoleParseErrorCode.INVALID_INPUT;
                    return false;
                }
                snapshot[i] = token;
            }

            if (containsExecutable && snapshot[0].Length == 0)
            {
                snapshot = null;
                errorCode = ProcessRoleParseErrorCode.INVALID_INPUT;
                return false;
            }

            // The total includes the executable entry. Each token is capped at MaxTokenLength and
            // there are at most MaxTokenCount plus one tokens, so the running int sum stays far
            // below overflow before the limit check stops it.
            int totalCharacters = 0;
            for (int i = 0; i < snapshot.Length; i++)
            {
                int length = snapshot[i].Length;
                if (length > MaxTokenLength)
                {
                    snapshot = null;
                    errorCode = ProcessRoleParseErrorCode.INPUT_TOO_LARGE;
                    return false;
                }
                totalCharacters += length;
                if (totalCharacters > MaxTotalCharacters)
                {
                    snapshot = null;
                    errorCode = ProcessRoleParseErrorCode.INPUT_TOO_LARGE;
                    return false;
                }
            }

            errorCode = ProcessRoleParseErrorCode.NONE;
            return true;
        }

        /// <summary>
        /// Walks the tokens once, left to right. Each token is tested against the known options in
        /// a fixed order, and the first match handles it. An option that takes a value consumes the
        /// following token through TryTakeValue, which advances tokenIndex. The first bad value or
        /// unrecognised token ends parsing with an error, so only a complete pass reaches
        /// ResolveConfiguration.
        /// </summary>
        private static ProcessRoleParseResult ParseValidatedTokens(string[] tokens,
                                                                   ProcessRoleParsePolicy policy)
        {
            ParseAccumulator parsed = new ParseAccumulator();

            for (int tokenIndex = 0; tokenIndex < tokens.Length; tokenIndex++)
            {
                string token = tokens[tokenIndex];
                string value;
                ForeignArgumentSpec foreignSpec;

                if (OptionEquals(token, RoleOption))
                {
                    // Source is a set of flags, so mixing canonical and legacy options leaves both
                    // bits set.
                    parsed.Source |= ProcessRoleConfigSource.Canonical;
                    if (!TryTakeValue(tokens, ref tokenIndex, false, out value))
                    {
                        return ProcessRoleParseResult.Failed(
                            ProcessRoleParseErrorCode.MISSING_VALUE);
                    }
                    ProcessRole role;
                    if (!TryParseRole(value, out role))
                    {
                        return ProcessRoleParseResult.Failed(
                            ProcessRoleParseErrorCode.INVALID_ROLE);
                    }
                    // AddRole keeps the first role. A different later role sets RoleConflict, and
                    // the same role given again raises RoleOccurrences, which later yields
                    // DUPLICATE_OPTION.
                    parsed.AddRole(role);
                    continue;
                }

                // Legacy role switches take no value and feed the same role accumulator. So
                // "-server -solvedex-net-role server" counts two roles and fails as a duplicate,
                // while "-server -client" fails as a conflict.
                if (OptionEquals(token, LegacyServerOption))
                {
                    parsed.Source |= ProcessRoleConfigSource.LegacyAlias;
                    parsed.AddRole(ProcessRole.DedicatedServer);
                    continue;
                }

                if (OptionEquals(token, LegacyClientOption))
                {
                    parsed.Source |= ProcessRoleConfigSource.LegacyAlias;
                    parsed.AddRole(ProcessRole.OnlineClient);
                    continue;
                }

                if (OptionEquals(token, EnvironmentOption))
                {
                    parsed.Source |= ProcessRoleConfigSource.Canonical;
                    if (!TryTakeValue(tokens, ref tokenIndex, false, out value))
                    {
                        return ProcessRoleParseResult.Failed(
                            ProcessRoleParseErrorCode.MISSING_VALUE);
                    }

                    DeploymentEnvironment environment;
                    if (!TryParseEnvironment(value, out environment))
                    {
                        return ProcessRoleParseResult.Failed(
                            ProcessRoleParseErrorCode.INVALID_ENVIRONMENT);
                    }
                    parsed.AddEnvironment(environment);
                    continue;
                }

                if (OptionEquals(token, AddressOption))
                {
                    parsed.Source |= ProcessRoleConfigSource.Canonical;
                    if (!TryTakeValue(tokens, ref tokenIndex, false, out value))
                    {
                        return ProcessRoleParseResult.Failed(
                            ProcessRoleParseErrorCode.MISSING_VALUE);
                    }
                    ParsedAddress address;
                    if (!TryParseCanonicalAddress(value, out address))
                    {
                        return ProcessRoleParseResult.Failed(
                            ProcessRoleParseErrorCode.INVALID_ADDRESS);
                    }
                    parsed.AddAddress(address);
                    continue;
                }

                if (OptionEquals(token, PortOption))
                {
                    parsed.Source |= ProcessRoleConfigSource.Canonical;
                    if (!TryTakeValue(tokens, ref tokenIndex, false, out value))
                    {
                        return ProcessRoleParseResult.Failed(
                            ProcessRoleParseErrorCode.MISSING_VALUE);
                    }
                    ushort port;
                    if (!TryParsePort(value, out port))
                    {
                        return ProcessRoleParseResult.Failed(
                            ProcessRoleParseErrorCode.INVALID_PORT);
                    }
                    parsed.AddPort(port);
                    continue;
                }

                // -port shares PortOccurrences with the canonical port option, so giving both
                // fails as a duplicate.
                if (OptionEquals(token, LegacyPortOption))
                {
                    parsed.Source |= ProcessRoleConfigSource.LegacyAlias;
                    if (!TryTakeValue(tokens, ref tokenIndex, false, out value))
                    {
                        return ProcessRoleParseResult.Failed(
                            ProcessRoleParseErrorCode.MISSING_VALUE);
                    }
                    ushort port;
                    if (!TryParsePort(value, out port))
                    {
                        return ProcessRoleParseResult.Failed(
                            ProcessRoleParseErrorCode.INVALID_PORT);
                    }
                    parsed.AddPort(port);
                    continue;
                }

                if (OptionEquals(token, SideOption))
                {
                    parsed.Source |= ProcessRoleConfigSource.Canonical;
                    if (!TryTakeValue(tokens, ref tokenIndex, false, out value))
                    {
                        return ProcessRoleParseResult.Failed(
                            ProcessRoleParseErrorCode.MISSING_VALUE);
                    }
                    ProcessTransportSide side;
                    if (!TryParseTransportSide(value, out side))
                    {
                        return ProcessRoleParseResult.Failed(
                            ProcessRoleParseErrorCode.INVALID_TRANSPORT_SIDE);
                    }
                    parsed.AddSide(side);
                    continue;
                }

                // Flag options take no value, and only their count is kept. IsOptionNotAllowed and
                // ResolveConfiguration decide whether the flag fits the resolved role.
                if (OptionEquals(token, DevelopmentLoopbackOption))
                {
                    parsed.Source |= ProcessRoleConfigSource.Canonical;
                    parsed.DevelopmentLoopbackOccurrences++;
                    continue;
                }

                if (OptionEquals(token, DevCombatOption))
                {
                    parsed.Source |= ProcessRoleConfigSource.Canonical;
                    parsed.DevCombatOccurrences++;
                    continue;
                }

                // The transport kind is parsed for any role but accepted only in the narrow cases
                // checked by IsOptionNotAllowed.
                if (OptionEquals(token, TransportOption))
                {
                    parsed.Source |= ProcessRoleConfigSource.Canonical;
                    if (!TryTakeValue(tokens, ref tokenIndex, false, out value))
                    {
                        return ProcessRoleParseResult.Failed(
                            ProcessRoleParseErrorCode.MISSING_VALUE);
                    }

                    TransportKind transportKind;
                    if (!TryParseTransportKind(value, out transportKind))
                    {
                        return ProcessRoleParseResult.Failed(
                            ProcessRoleParseErrorCode.INVALID_TRANSPORT_KIND);
                    }
                    parsed.AddTransportKind(transportKind);
                    continue;
                }

                if (OptionEquals(token, WebSocketListenOption))
                {
                    parsed.Source |= ProcessRoleConfigSource.Canonical;
                    parsed.WebSocketListenOccurrences++;
                    continue;
                }

                if (OptionEquals(token, WalkingSkeletonOption))
                {
                    parsed.Source |= ProcessRoleConfigSource.Canonical;
                    parsed.WalkingSkeletonOccurrences++;
                    continue;
                }

                if (OptionEquals(token, PlayableOnlineOption))
                {
                    parsed.Source |= ProcessRoleConfigSource.Canonical;
                    parsed.PlayableOnlineOccurrences++;
                    continue;
                }

                // Every other recognised option adds a flag to Source, but the verbose switch does
                // not.
                if (OptionEquals(token, VerboseLoggingOption))
                {
                    parsed.VerboseLoggingOccurrences++;
                    continue;
                }

                if (OptionEquals(token, LegacyDevCombatOption))
                {
                    parsed.Source |= ProcessRoleConfigSource.LegacyAlias;
                    parsed.DevCombatOccurrences++;
                    continue;
                }

                // -connect accepts "a.b.c.d", "a.b.c.d:port", a bare IPv6 address, or "[ipv6]"
                // with an optional ":port". The address and any port go to the same counters as
                // the canonical options. So -connect together with an address option fails as a
                // duplicate, and so does a port option when the connect value already carries a
                // port.
                if (OptionEquals(token, LegacyConnectOption))
                {
                    parsed.Source |= ProcessRoleConfigSource.LegacyAlias;
                    if (!TryTakeValue(tokens, ref tokenIndex, false, out value))
                    {
                        return ProcessRoleParseResult.Failed(
                            ProcessRoleParseErrorCode.MISSING_VALUE);
                    }
                    ParsedAddress address;
                    bool hasPort;
                    ushort port;
                    ProcessRoleParseErrorCode errorCode;
                    if (!TryParseConnectValue(value, out address, out hasPort,
                        out port, out errorCode))
                    {
                        return ProcessRoleParseResult.Failed(errorCode);
                    }
                    // IsOptionNotAllowed uses this flag to limit -connect to the online client
                    // role.
                    parsed.UsedConnectAlias = true;
                    parsed.AddAddress(address);
                    if (hasPort)
                    {
                        parsed.AddPort(port);
                    }
                    continue;
                }

                // This check comes after every known reserved option and before the policy lookup.
                // An unrecognised name with the reserved prefix is therefore always an error and
                // cannot be claimed as a foreign argument. The prefix match ignores case, like
                // OptionEquals.
                if (token.StartsWith("-solvedex-net-", StringComparison.OrdinalIgnoreCase))
                {
                    return ProcessRoleParseResult.Failed(
                        ProcessRoleParseErrorCode.UNKNOWN_RESERVED_OPTION);
                }

                // Arguments the policy recognises are skipped. For a spec with Arity 1 the next
                // token is consumed and discarded, and AllowSingleDashValue lets that value be a
                // lone "-". No other arity consumes a value.
                if (policy.TryGetForeignArgument(token, out foreignSpec))
                {
                    if (foreignSpec.Arity == 1)
                    {
                        if (!TryTakeValue(tokens, ref tokenIndex,
                            foreignSpec.AllowSingleDashValue, out value))
                        {
                            return ProcessRoleParseResult.Failed(
                                ProcessRoleParseErrorCode.MISSING_VALUE);
                        }
                    }
                    continue;
                }

                // A token that is neither a reserved option nor known to the policy fails the
                // whole parse.
                return ProcessRoleParseResult.Failed(
                    ProcessRoleParseErrorCode.UNKNOWN_OPTION);
            }

            return ResolveConfiguration(parsed, policy);
        }

        /// <summary>
        /// Turns the accumulated options into a config. The order of checks decides which error is
        /// reported when several apply: conflict before duplicates, role and environment presence
        /// before compatibility, the NetLab side before option permissions, then the endpoint.
        /// Example: "-solvedex-net-role server -solvedex-net-environment staging" with no address
        /// reaches the endpoint step and fails with ENDPOINT_REQUIRED.
        /// </summary>
        private static ProcessRoleParseResult ResolveConfiguration(ParseAccumulator parsed,
                                                                   ProcessRoleParsePolicy policy)
        {
            // This is checked before duplicates because a conflict also leaves RoleOccurrences
            // above one.
            if (parsed.RoleConflict)
            {
                return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.ROLE_CONFLICT);
            }
            if (parsed.HasDuplicateOption())
            {
                return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.DUPLICATE_OPTION);
            }

            bool explicitRole = parsed.RoleOccurrences != 0;
            ProcessRole role;
            ProcessRoleConfigSource source = parsed.Source;
            if (explicitRole)
            {
                role = parsed.Role;
            }
            else
            {
                // With no role option, the process may fall back to LocalAuthority only when the
                // policy allows it. The DefaultLocal flag records that fallback.
                if (!policy.AllowImplicitLocal)
                {
                    return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.ROLE_REQUIRED);
                }
                role = ProcessRole.LocalAuthority;
                source |= ProcessRoleConfigSource.DefaultLocal;
            }

            DeploymentEnvironment environment;
            // An explicit role must come with an explicit environment, and only the defaulted
            // local role gets Local implicitly. So "-solvedex-net-role local" given alone fails
            // with ENVIRONMENT_REQUIRED.
            if (parsed.EnvironmentOccurrences == 0)
            {
                if (explicitRole)
                {
                    return ProcessRoleParseResult.Failed(
                        ProcessRoleParseErrorCode.ENVIRONMENT_REQUIRED);
                }
                environment = DeploymentEnvironment.Local;
            }
            else
            {
                environment = parsed.Environment;
            }

            // This also catches an environment given without a role. For example,
            // "-solvedex-net-environment staging" alone defaults to LocalAuthority and fails here,
            // because LocalAuthority accepts only Local.
            if (!IsEnvironmentAllowed(role, environment))
            {
                return ProcessRoleParseResult.Failed(
                    ProcessRoleParseErrorCode.INVALID_ENVIRONMENT);
            }
            // NetLab is the one role whose side is not implied, so the side must be given.
            // IsOptionNotAllowed rejects a side option for every other role.
            if (role == ProcessRole.NetLab && parsed.SideOccurrences == 0)
            {
                return ProcessRoleParseResult.Failed(
                    ProcessRoleParseErrorCode.TRANSPORT_SIDE_REQUIRED);
            }

            ProcessTransportSide transportSide;
            // The three standard roles have fixed sides. The default branch takes the parsed side,
            // and after IsEnvironmentAllowed only NetLab can reach it.
            switch (role)
            {
                case ProcessRole.LocalAuthority:
                    transportSide = ProcessTransportSide.None;
                    break;
                case ProcessRole.DedicatedServer:
                    transportSide = ProcessTransportSide.Listener;
                    break;
                case ProcessRole.OnlineClient:
                    transportSide = ProcessTransportSide.Connector;
                    break;
                default:
                    transportSide = parsed.Side;
                    break;
            }

            if (IsOptionNotAllowed(parsed, role, environment, policy))
            {
                return ProcessRoleParseResult.Failed(
                    ProcessRoleParseErrorCode.OPTION_NOT_ALLOWED_FOR_ROLE);
            }

            // LocalAuthority gets no endpoint. IsOptionNotAllowed has already rejected address,
            // port and loopback options for it.
            ProcessEndpointConfig endpoint = null;
            if (role != ProcessRole.LocalAuthority)
            {
                // The loopback switch replaces the explicit endpoint. HasDuplicateOption has
                // already rejected it together with an address or port, and IsOptionNotAllowed
                // limits it to Development.
                if (parsed.DevelopmentLoopbackOccurrences != 0)
                {
                    endpoint = new ProcessEndpointConfig(DevelopmentLoopbackAddress,
                        DevelopmentLoopbackPort, false);
                }
                else
                {
                    // Both parts are needed. An address from -connect without a port still
                    // requires a separate port option.
                    if (parsed.AddressOccurrences == 0 || parsed.PortOccurrences == 0)
                    {
                        return ProcessRoleParseResult.Failed(
                            ProcessRoleParseErrorCode.ENDPOINT_REQUIRED);
                    }
                    if (!IsAddressClassAllowed(parsed.Address, transportSide, environment))
                    {
                        return ProcessRoleParseResult.Failed(
                            ProcessRoleParseErrorCode.INVALID_ADDRESS);
                    }
                    endpoint = new ProcessEndpointConfig(parsed.Address.Normalized,
                        parsed.Port, parsed.Address.IsIpv6);
                }
            }

            bool skeleton = parsed.WalkingSkeletonOccurrences != 0;
            // This expression must stay the same as the one in IsOptionNotAllowed, which has
            // already used it to decide which transport and playable options are allowed. It is
            // true for LocalAuthority in Local under a permissive policy even when the local role
            // was given explicitly, provided neither skeleton nor dev combat is set.
            bool implicitLocal = policy.AllowImplicitLocal &&
                                 role == ProcessRole.LocalAuthority &&
                                 environment == DeploymentEnvironment.Local &&
                                 parsed.WalkingSkeletonOccurrences == 0 &&
                                 parsed.DevCombatOccurrences == 0;

            TransportKind transportKind;
            // Only the online client and an implicit local run choose a transport. They use an
            // explicit kind if one was given and allowed, otherwise the platform default. Every
            // other case uses native UDP.
            if (role == ProcessRole.OnlineClient ||
                (role == ProcessRole.LocalAuthority && implicitLocal))
            {
                transportKind = parsed.TransportKindOccurrences == 0
                    ? TransportSelection.PlatformClientDefault
                    : parsed.TransportKind;
            }
            else
            {
                transportKind = TransportKind.UdpNative;
            }
            bool webSocketListen = parsed.WebSocketListenOccurrences != 0;
            // IsOptionNotAllowed accepts the playable flag for implicit local runs, but this
            // expression turns it off for them. The flag therefore only takes effect for
            // development skeleton server or client runs.
            bool playableOnline = parsed.PlayableOnlineOccurrences != 0 &&
                                  !implicitLocal;

            ProcessRoleConfig config = new ProcessRoleConfig(role, environment,
                transportSide, endpoint, parsed.DevCombatOccurrences != 0,
                skeleton, implicitLocal, playableOnline, transportKind,
                webSocketListen, source);
            return ProcessRoleParseResult.Succeeded(config);
        }

        /// <summary>
        /// Maps role to environment: local runs only in Local, server and client in Development or
        /// Staging, NetLab only in Development. Any other role value is refused.
        /// </summary>
        private static bool IsEnvironmentAllowed(ProcessRole role,
                                                 DeploymentEnvironment environment)
        {
            switch (role)
            {
                case ProcessRole.LocalAuthority:
                    return environment == DeploymentEnvironment.Local;
                case ProcessRole.DedicatedServer:
                case ProcessRole.OnlineClient:
                    return environment == DeploymentEnvironment.Development ||
                           environment == DeploymentEnvironment.Staging;
                case ProcessRole.NetLab:
                    return environment == DeploymentEnvironment.Development;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns true when an option that is present does not fit the resolved role and
        /// environment. Each rule applies only when its option appeared, so an absent option never
        /// fails. It is called once role, environment and the NetLab side are known.
        /// </summary>
        private static bool IsOptionNotAllowed(ParseAccumulator parsed, ProcessRole role,
                                               DeploymentEnvironment environment,
                                               ProcessRoleParsePolicy policy)
        {
            if (parsed.SideOccurrences != 0 && role != ProcessRole.NetLab)
            {
                return true;
            }
            if (parsed.UsedConnectAlias && role != ProcessRole.OnlineClient)
            {
                return true;
            }
            // Dev combat is limited to the local and dedicated server roles.
            if (parsed.DevCombatOccurrences != 0 &&
                role != ProcessRole.LocalAuthority &&
                role != ProcessRole.DedicatedServer)
            {
                return true;
            }
            // Loopback needs a networked role in Development. For example, a server in Staging
            // with the loopback switch is refused.
            if (parsed.DevelopmentLoopbackOccurrences != 0)
            {
                if (role == ProcessRole.LocalAuthority ||
                    environment != DeploymentEnvironment.Development)
                {
                    return true;
                }
            }
            // The walking skeleton switch requires Development and a server or client role.
            if (parsed.WalkingSkeletonOccurrences != 0)
            {
                if (environment != DeploymentEnvironment.Development ||
                    (role != ProcessRole.DedicatedServer &&
                     role != ProcessRole.OnlineClient))
                {
                    return true;
                }
            }
            // An explicit transport kind is accepted only for a skeleton online client or an
            // implicit local run. These are the two cases in which ResolveConfiguration reads it.
            bool walkingSkeletonTransport = role == ProcessRole.OnlineClient &&
                parsed.WalkingSkeletonOccurrences != 0;
            bool implicitLocal = policy.AllowImplicitLocal &&
                                 role == ProcessRole.LocalAuthority &&
                                 environment == DeploymentEnvironment.Local &&
                                 parsed.WalkingSkeletonOccurrences == 0 &&
                                 parsed.DevCombatOccurrences == 0;
            if (parsed.TransportKindOccurrences != 0 &&
                !walkingSkeletonTransport && !implicitLocal)
            {
                return true;
            }
            // WebSocket listening is allowed only on a dedicated server that also runs the walking
            // skeleton.
            if (parsed.WebSocketListenOccurrences != 0)
            {
                if (role != ProcessRole.DedicatedServer ||
                    parsed.WalkingSkeletonOccurrences == 0)
                {
                    return true;
                }
            }
            if (parsed.PlayableOnlineOccurrences != 0)
            {
                bool developmentSkeleton = parsed.WalkingSkeletonOccurrences != 0 &&
                    environment == DeploymentEnvironment.Development &&
                    (role == ProcessRole.DedicatedServer ||
                     role == ProcessRole.OnlineClient);
                if (!implicitLocal && !developmentSkeleton)
                {
                    return true;
                }
            }
            // LocalAuthority has no endpoint, so any endpoint option is refused for it. For other
            // roles, reaching this line means all rules have passed.
            return role == ProcessRole.LocalAuthority &&
                   (parsed.AddressOccurrences != 0 ||
                    parsed.PortOccurrences != 0 ||
                    parsed.DevelopmentLoopbackOccurrences != 0);
        }

        /// <summary>
        /// Reads the token after the option as its value. A missing, empty or dash-led candidate is
        /// refused, so an option cannot swallow the next option as its value. The only dash-led
        /// value accepted is exactly "-", and only when allowSingleDash is set. optionIndex moves
        /// to the value only on success, so the caller's loop then skips it.
        /// </summary>
        private static bool TryTakeValue(string[] tokens, ref int optionIndex,
                                         bool allowSingleDash, out string value)
        {
            value = null;
            int valueIndex = optionIndex + 1;
            if (valueIndex >= tokens.Length)
            {
                return false;
            }

            string candidate = tokens[valueIndex];
            if (candidate.Length == 0)
            {
                return false;
            }
            if (candidate[0] == '-')
            {
                if (!allowSingleDash || !string.Equals(candidate, "-", StringComparison.Ordinal))
                {
                    return false;
                }
            }

            optionIndex = valueIndex;
            value = candidate;
            return true;
        }

        /// <summary>
        /// Enumerated values match case-insensitively through ValueEquals. On failure the out value
        /// is a placeholder, and the caller returns an error without using it.
        /// </summary>
        private static bool TryParseRole(string value, out ProcessRole role)
        {
            if (ValueEquals(value, "local"))
            {
                role = ProcessRole.LocalAuthority;
                return true;
            }
            if (ValueEquals(value, "server"))
            {
                role = ProcessRole.DedicatedServer;
                return true;
            }
            if (ValueEquals(value, "client"))
            {
                role = ProcessRole.OnlineClient;
                return true;
            }
            if (ValueEquals(value, "netlab"))
            {
                role = ProcessRole.NetLab;
                return true;
            }
            role = ProcessRole.LocalAuthority;
            return false;
        }

        private static bool TryParseEnvironment(string value,
                                                out DeploymentEnvironment environment)
        {
            if (ValueEquals(value, "local"))
            {
                environment = DeploymentEnvironment.Local;
                return true;
            }
            if (ValueEquals(value, "development"))
            {
                environment = DeploymentEnvironment.Development;
                return true;
            }
            if (ValueEquals(value, "staging"))
            {
                environment = DeploymentEnvironment.Staging;
                return true;
            }
            environment = DeploymentEnvironment.Local;
            return false;
        }

        private static bool TryParseTransportSide(string value, out ProcessTransportSide side)
        {
            if (ValueEquals(value, "listener"))
            {
                side = ProcessTransportSide.Listener;
                return true;
            }
            if (ValueEquals(value, "connector"))
            {
                side = ProcessTransportSide.Connector;
                return true;
            }
            side = ProcessTransportSide.None;
            return false;
        }

        private static bool TryParseTransportKind(string value,
                                                  out TransportKind transportKind)
        {
            if (ValueEquals(value, "udp"))
            {
                transportKind = TransportKind.UdpNative;
                return true;
            }
            if (ValueEquals(value, "websocket"))
            {
                transportKind = TransportKind.WebSocket;
                return true;
            }
            transportKind = TransportKind.UdpNative;
            return false;
        }

        /// <summary>
        /// Accepts only ASCII digits, with no sign or spaces, for values from 1 to 65535. Leading
        /// zeros are allowed, so "0080" gives 80. The range check after each digit stops the sum
        /// from growing: "65536" fails at its last digit and a long digit string cannot overflow.
        /// "0" is refused.
        /// </summary>
        private static bool TryParsePort(string value, out ushort port)
        {
            port = 0;
            if (value == null || value.Length == 0)
            {
                return false;
            }

            int total = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c < '0' || c > '9')
                {
                    return false;
                }
                total = total * 10 + (c - '0');
                if (total > ushort.MaxValue)
                {
                    return false;
                }
            }

            if (total == 0)
            {
                return false;
            }
            port = (ushort)total;
            return true;
        }

        /// <summary>
        /// Any colon selects the IPv6 parser. Canonical addresses carry no port and no brackets.
        /// </summary>
        private static bool TryParseCanonicalAddress(string value, out ParsedAddress address)
        {
            if (value.IndexOf(':') >= 0)
            {
                return TryParseStrictIpv6(value, out address);
            }
            return TryParseStrictIpv4(value, out address);
        }

        /// <summary>
        /// Parses a -connect value into an address and an optional port. value is never empty here
        /// because TryTakeValue refuses empty tokens, so value[0] can be read. errorCode starts as
        /// INVALID_ADDRESS and becomes INVALID_PORT only when the address part has parsed but the
        /// port has not.
        /// </summary>
        private static bool TryParseConnectValue(string value, out ParsedAddress address,
                                                 out bool hasIntegratedPort,
                                                 out ushort integratedPort,
                                                 out ProcessRoleParseErrorCode errorCode)
        {
            address = null;
            hasIntegratedPort = false;
            integratedPort = 0;
            errorCode = ProcessRoleParseErrorCode.INVALID_ADDRESS;

            // In the bracketed form, '[' appears only at the start and there is exactly one ']',
            // with something between them. After ']' there may be nothing, or ':' and a port with
            // no further colons or brackets. Example: "[::1]:7000" gives address ::1 and port
            // 7000, while "[::1]7000" fails as an invalid address.
            if (value[0] == '[')
            {
                int close = value.IndexOf(']');
                if (close <= 1 || value.LastIndexOf(']') != close ||
                    value.IndexOf('[', 1) >= 0)
                {
                    return false;
                }
                if (!TryParseStrictIpv6(value.Substring(1, close - 1), out address))
                {
                    return false;
                }
                if (close == value.Length - 1)
                {
                    errorCode = ProcessRoleParseErrorCode.NONE;
                    return true;
                }

                int portSeparator = close + 1;
                if (value[portSeparator] != ':' ||
                    value.IndexOf(':', portSeparator + 1) >= 0 ||
                    value.IndexOf('[', portSeparator + 1) >= 0 ||
                    value.IndexOf(']', portSeparator + 1) >= 0)
                {
                    address = null;
                    return false;
                }
                if (!TryParsePort(value.Substring(portSeparator + 1), out integratedPort))
                {
                    address = null;
                    errorCode = ProcessRoleParseErrorCode.INVALID_PORT;
                    return false;
                }
                hasIntegratedPort = true;
                errorCode = ProcessRoleParseErrorCode.NONE;
                return true;
            }

            // Unbracketed values may not contain stray brackets.
            if (value.IndexOf('[') >= 0 || value.IndexOf(']') >= 0)
            {
                return false;
            }

            int colonCount = 0;
            int lastColon = -1;
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == ':')
                {
                    colonCount++;
                    lastColon = i;
                }
            }
            if (colonCount == 0)
            {
                if (!TryParseStrictIpv4(value, out address))
                {
                    return false;
                }
                errorCode = ProcessRoleParseErrorCode.NONE;
                return true;
            }
            if (colonCount == 1)
            {
                if (!TryParseStrictIpv4(value.Substring(0, lastColon), out address))
                {
                    return false;
                }
                if (!TryParsePort(value.Substring(lastColon + 1), out integratedPort))
                {
                    address = null;
                    errorCode = ProcessRoleParseErrorCode.INVALID_PORT;
                    return false;
                }
                hasIntegratedPort = true;
                errorCode = ProcessRoleParseErrorCode.NONE;
                return true;
            }
            if (!TryParseStrictIpv6(value, out address))
            {
                return false;
            }
            errorCode = ProcessRoleParseErrorCode.NONE;
            return true;
        }

        private static bool TryParseStrictIpv4(string value, out ParsedAddress address)
        {
            address = null;
            if (value == null || value.Length == 0)
            {
                return false;
            }

            int segments = 0;
            int segmentStart = 0;
            for (int i = 0; i <= value.Length; i++)
            {
                if (i == value.Length || value[i] == '.')
                {
                    int length = i - segmentStart;
                    // segments >= 4 catches a fifth segment as soon as it closes. length <= 0
                    // catches empty segments from leading, trailing or doubled dots.
                    if (length <= 0 || length > 3 || segments >= 4)
                    {
                        return false;
                    }
                    if (length > 1 && value[segmentStart] == '0')
                    {
                        return false;
                    }
                    int segment = 0;
                    for (int j = segmentStart; j < i; j++)
                    {
                        char c = value[j];
                        if (c < '0' || c > '9')
                        {
                            return false;
                        }
                        segment = segment * 10 + (c - '0');
                    }
                    if (segment > 255)
                    {
                        return false;
                    }
                    segments++;
                    segmentStart = i + 1;
                }
            }
            if (segments != 4)
            {
                return false;
            }

            System.Net.IPAddress parsed;
            if (!System.Net.IPAddress.TryParse(value, out parsed))
            {
                return false;
            }
            byte[] bytes = parsed.GetAddressBytes();
            if (bytes.Length != 4)
            {
                return false;
            }
            address = new ParsedAddress(parsed.ToString(), bytes, false);
            return true;
        }

        private static bool TryParseStrictIpv6(string value, out ParsedAddress address)
        {
            address = null;
            if (value == null || value.Length == 0 || value.IndexOf(':') < 0)
            {
                return false;
            }
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') ||
                           (c >= 'A' && c <= 'F');
                if (!hex && c != ':' && c != '.')
                {
                    return false;
                }
            }
            if (value.IndexOf('.') >= 0)
            {
                // The dotted part is the text after the last colon and must not be empty, so a
                // trailing colon fails.
                int ipv4Start = value.LastIndexOf(':') + 1;
                if (ipv4Start <= 0 || ipv4Start >= value.Length)
                {
                    return false;
                }
                ParsedAddress embeddedIpv4;
                if (!TryParseStrictIpv4(value.Substring(ipv4Start), out embeddedIpv4))
                {
                    return false;
                }
            }

            System.Net.IPAddress parsed;
            if (!System.Net.IPAddress.TryParse(value, out parsed))
            {
                return false;
            }
            byte[] bytes = parsed.GetAddressBytes();
            if (bytes.Length != 16)
            {
                return false;
            }
            address = new ParsedAddress(parsed.ToString(), bytes, true);
            return true;
        }

        private static bool IsAddressClassAllowed(ParsedAddress address,
                                                  ProcessTransportSide side,
                                                  DeploymentEnvironment environment)
        {
            byte[] bytes = address.Bytes;
            if (IsIpv4MappedIpv6(bytes) || IsMulticast(bytes) || IsBroadcast(bytes))
            {
                return false;
            }

            bool unspecified = IsUnspecified(bytes);
            bool loopback = IsLoopback(bytes);
            if (side == ProcessTransportSide.Connector && unspecified)
            {
                return false;
            }
            if (environment == DeploymentEnvironment.Staging && (unspecified || loopback))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The mapped form is ten zero bytes, then two 0xff bytes, then the IPv4 address.
        /// </summary>
        private static bool IsIpv4MappedIpv6(byte[] bytes)
        {
            if (bytes.Length != 16 || bytes[10] != 0xff || bytes[11] != 0xff)
            {
                return false;
            }
            for (int i = 0; i < 10; i++)
            {
                if (bytes[i] != 0)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IsMulticast(byte[] bytes)
        {
            if (bytes.Length == 4)
            {
                return bytes[0] >= 224 && bytes[0] <= 239;
            }
            return bytes.Length == 16 && bytes[0] == 0xff;
        }

        private static bool IsBroadcast(byte[] bytes)
        {
            return bytes.Length == 4 && bytes[0] == 255 && bytes[1] == 255 &&
                   bytes[2] == 255 && bytes[3] == 255;
        }

        private static bool IsUnspecified(byte[] bytes)
        {
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] != 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Any 127.x.x.x address counts as IPv4 loopback, but for IPv6 only ::1 does.
        /// </summary>
        private static bool IsLoopback(byte[] bytes)
        {
            if (bytes.Length == 4)
            {
                return bytes[0] == 127;
            }
            if (bytes.Length != 16 || bytes[15] != 1)
            {
                return false;
            }
            for (int i = 0; i < 15; i++)
            {
                if (bytes[i] != 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Options and values both compare ordinally and ignore case, so "-SERVER" and "Staging"
        /// are accepted.
        /// </summary>
        private static bool OptionEquals(string left, string right)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        private static bool ValueEquals(string left, string right)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Result of a strict address parse. Normalized is the IPAddress text used as the endpoint
        /// host, Bytes drives the class checks, and IsIpv6 is passed on to the endpoint config.
        /// </summary>
        private sealed class ParsedAddress
        {
            internal readonly string Normalized;
            internal readonly byte[] Bytes;
            internal readonly bool IsIpv6;

            internal ParsedAddress(string normalized, byte[] bytes, bool isIpv6)
            {
                Normalized = normalized;
                Bytes = bytes;
                IsIpv6 = isIpv6;
            }
        }

        /// <summary>
        /// Holds mutable state for one parse. Each option that takes a value keeps its first value
        /// and counts every occurrence, while flag options only count. Nothing here rejects input;
        /// ResolveConfiguration reads RoleConflict and HasDuplicateOption after the pass.
        /// </summary>
        private sealed class ParseAccumulator
        {
            internal int RoleOccurrences;
            internal ProcessRole Role;
            internal bool RoleConflict;
            internal int EnvironmentOccurrences;
            internal DeploymentEnvironment Environment;
            internal int AddressOccurrences;
            internal ParsedAddress Address;
            internal int PortOccurrences;
            internal ushort Port;
            internal int SideOccurrences;
            internal ProcessTransportSide Side;
            internal int TransportKindOccurrences;
            internal TransportKind TransportKind;
            internal int DevelopmentLoopbackOccurrences;
            internal int DevCombatOccurrences;
            internal int WalkingSkeletonOccurrences;
            internal int PlayableOnlineOccurrences;
            internal int VerboseLoggingOccurrences;
            internal int WebSocketListenOccurrences;
            internal bool UsedConnectAlias;
            internal ProcessRoleConfigSource Source;

            /// <summary>
            /// Repeating the same role is only a duplicate, not a conflict. A different role is
            /// both, and the conflict is reported first.
            /// </summary>
            internal void AddRole(ProcessRole role)
            {
                if (RoleOccurrences == 0)
                {
                    Role = role;
                }
                else if (Role != role)
                {
                    RoleConflict = true;
                }
                RoleOccurrences++;
            }

            /// <summary>
            /// Later values are counted but not stored, so they never replace the first one, and
            /// any repeat fails in HasDuplicateOption.
            /// </summary>
            internal void AddEnvironment(DeploymentEnvironment environment)
            {
                if (EnvironmentOccurrences == 0)
                {
                    Environment = environment;
                }
                EnvironmentOccurrences++;
            }

            internal void AddAddress(ParsedAddress address)
            {
                if (AddressOccurrences == 0)
                {
                    Address = address;
                }
                AddressOccurrences++;
            }

            internal void AddPort(ushort port)
            {
                if (PortOccurrences == 0)
                {
                    Port = port;
                }
                PortOccurrences++;
            }

            internal void AddSide(ProcessTransportSide side)
            {
                if (SideOccurrences == 0)
                {
                    Side = side;
                }
                SideOccurrences++;
            }

            internal void AddTransportKind(TransportKind transportKind)
            {
                if (TransportKindOccurrences == 0)
                {
                    TransportKind = transportKind;
                }
                TransportKindOccurrences++;
            }

            /// <summary>
            /// Any option given twice counts as a duplicate, including the verbose switch. The last
            /// clause is grouped by &amp;&amp; binding tighter than ||, so it also treats the
            /// loopback switch together with an address or port as a duplicate. UsedConnectAlias is
            /// not counted here; -connect reaches these counters through AddAddress and AddPort.
            /// </summary>
            internal bool HasDuplicateOption()
            {
                return RoleOccurrences > 1 || EnvironmentOccurrences > 1 ||
                       AddressOccurrences > 1 || PortOccurrences > 1 ||
                       SideOccurrences > 1 || TransportKindOccurrences > 1 ||
                       DevelopmentLoopbackOccurrences > 1 || DevCombatOccurrences > 1 ||
                       WalkingSkeletonOccurrences > 1 || PlayableOnlineOccurrences > 1 ||
                       VerboseLoggingOccurrences > 1 ||
                       WebSocketListenOccurrences > 1 ||
                       DevelopmentLoopbackOccurrences != 0 &&
                       (AddressOccurrences != 0 || PortOccurrences != 0);
            }
        }
    }

    /// <summary>
    /// Global verbose-diagnostics flag, enabled by '-solvedex-net-verbose' on the
    /// process command line.
    /// </summary>
    public static class NetVerboseLogging
    {
        /// <summary>
        /// Must have the same text as ProcessRoleConfigParser.VerboseLoggingOption. Nothing ties
        /// the two together, and this copy is the one that decides Enabled.
        /// </summary>
        public const string Option = "-solvedex-net-verbose";

        private static bool initialized;
        private static bool enabled;

        /// <summary>
        /// True when the verbose-diagnostics switch was passed on the command line.
        /// </summary>
        public static bool Enabled
        {
            get
            {
                // The command line is scanned on the first read, and the result is cached in the
                // static fields. The executable entry is scanned too, and the switch may appear
                // anywhere, in any letter case.
                if (!initialized)
                {
                    initialized = true;
                    string[] args = System.Environment.GetCommandLineArgs();
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (string.Equals(args[i], Option, StringComparison.OrdinalIgnoreCase))
                        {
                            enabled = true;
                            break;
                        }
                    }
                }
                return enabled;
            }
        }
    }
}
