using System;
using System.Collections.Generic;
using System.IO;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

namespace SOLVEDEX.Net.Bootstrap
{
    /// <summary>
    /// What the command line allows this process to do: start a transport, or exit at once.
    /// </summary>
    public sealed class ProcessBootstrapDecision
    {
        internal ProcessBootstrapDecision(bool transportStartAllowed, bool exitRequested,
            ProcessRoleConfig config)
        {
            TransportStartAllowed = transportStartAllowed;
            ExitRequested = exitRequested;
            Config = config;
        }

        public bool TransportStartAllowed { get; }
        public bool ExitRequested { get; }
        public ProcessRoleConfig Config { get; }
    }

    /// <summary>
    /// The start of the player: parses the command line, publishes the process environments and
    /// the cast catalog, then runs the walking skeleton when the command line asks for it.
    /// </summary>
    public static class ProcessBootstrap
    {
        public const string CastCatalogFileName = "OnlineCastCatalog.txt";
        /// <summary>
        /// Returned only when the command line fails to parse.
        /// </summary>
        private const int FailureExitCode = 70;

        /// <summary>
        /// Runs before the first scene loads, so a bad command line quits the player before any
        /// scene starts.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void OnLoad()
        {
            int? exitCode = Run(Environment.GetCommandLineArgs());
            if (exitCode.HasValue)
            {
                Application.Quit(exitCode.Value);
            }
        }

        /// <summary>
        /// Returns the exit code, or null when the process goes on (no network role asked, or a
        /// playable lease handed to gameplay).
        /// </summary>
        internal static int? Run(string[] commandLine)
        {
            ProcessRoleParseResult parsed = ProcessRoleConfigParser.ParseCommandLineArguments(
                commandLine, PlayerRuntimeForeignArguments.CreatePolicy("player", true));
            ProcessBootstrapDecision decision = Decide(parsed);
            if (decision.ExitRequested)
            {
                // Only the safe diagnostic form of the parse result reaches the log.
                Debug.LogError("[SOLVEDEXNet] " + parsed.ToSafeDiagnosticString());
                return FailureExitCode;
            }
            Debug.Log("[SOLVEDEXNet] " + parsed.ToSafeDiagnosticString());
            // These environments are initialised even when no transport starts.
            MatchmakingLobbyEnvironment.InitializeCurrentProcess();
            HostedAttestationEnvironment.InitializeCurrentProcess();
            if (!decision.TransportStartAllowed)
            {
                return null;
            }
            IReadOnlyList<string> slugs = LoadCastCatalog();
            // Published before the skeleton runs, from the same ordered list the fingerprint is
            // computed on.
            OnlineCastCatalogSlugs.Publish(slugs);
            if (decision.Config.PlayableOnline)
            {
                // Armed before the skeleton runs; the flag is true only on the listener side.
                PlayableOnlineHandoff.Arm(
                    decision.Config.TransportSide == ProcessTransportSide.Listener);
            }
            // The skeleton receives the highest catalog index; an empty catalog passes -1.
            int exitCode = WalkingSkeletonProcess.Run(decision, slugs.Count - 1,
                OnlineCastCatalogFingerprint.Compute(slugs));
            // Once gameplay holds the playable lease the process keeps running, so no exit code is
            // returned.
            if (PlayableOnlineHandoff.IsPublished)
            {
                return null;
            }
            if (decision.Config.PlayableOnline && decision.Config.TransportSide == ProcessTransportSide.Listener)
            {
                // The dedicated server's exit: the close reason the lobby recorded, else the exit code's.
                ServerCloseReason reason = DedicatedLobbyOutcome.CloseReason;
                PlayableOnlineDedicatedServerExit.Quit(exitCode, "skeleton-exit",
                    reason != ServerCloseReason.Unspecified ? reason : ServerCloseReasonCodes.ForUnnamedExit(exitCode));
            }
            return exitCode;
        }

        private static ProcessBootstrapDecision Decide(ProcessRoleParseResult parsed)
        {
            if (!parsed.IsSuccess)
            {
                // A failed parse forbids the transport and requests an exit, with no config.
                return new ProcessBootstrapDecision(false, true, null);
            }
            // The transport starts only when the walking skeleton is requested.
            return new ProcessBootstrapDecision(parsed.Config.WalkingSkeleton, false, parsed.Config);
        }

        /// <summary>The ordered cast slugs the build ships, one a line.</summary>
        internal static IReadOnlyList<string> LoadCastCatalog()
        {
            var slugs = new List<string>();
            // ReadAllLines throws if the file is missing. Blank lines are skipped and the rest
            // trimmed, keeping file order, which the fingerprint and slug indices depend on.
            foreach (string line in File.ReadAllLines(
                Path.Combine(AppContext.BaseDirectory, CastCatalogFileName)))
            {
                if (line.Trim().Length > 0)
                {
                    slugs.Add(line.Trim());
                }
            }
            return slugs;
        }
    }
}
