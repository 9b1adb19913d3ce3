using System;
using System.Threading;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Shutdown for dedicated playable-online server mode, with a watchdog
    /// that forces process exit if the player stays alive after quitting.
    /// </summary>
    public static class PlayableOnlineDedicatedServerExit
    {
        /// <summary>Seconds before the watchdog forces process exit.</summary>
        public const int WatchdogGraceSeconds = 10;

        /// <summary>
        /// These ints are flags driven through Interlocked and Volatile, which need an int field.
        /// </summary>
        private static int watchdogArmed;
        private static int exitRequested;
        private static int firstExitCode;
        private static string firstMarker;
        private static Action<int, string> bestEffortBeforeQuit;

        /// <summary>Test hook replacing the process quit.</summary>
        internal static Action<int> terminateForTests;
        /// <summary>Defaults to Unity Editor detection.</summary>
        internal static Func<bool> isEditorForTests;

        /// <summary>True once a non-editor quit has been requested.</summary>
        public static bool ExitRequested =>
            Volatile.Read(ref exitRequested) != 0;

        /// <summary>
        /// Optional observer invoked before quit; its exceptions are logged
        /// and ignored.
        /// </summary>
        public static void ConfigureBestEffortBeforeQuit(Action<int, string> observer)
        {
            bestEffortBeforeQuit = observer;
        }

        public static void Quit(int exitCode, string marker)
        {
            Quit(exitCode, marker, ServerCloseReasonCodes.ForUnnamedExit(exitCode));
        }

        /// <summary>
        /// Request an intentional host close without changing simulation
        /// outcome. The watchdog below remains the fallback if
        /// <c>Application.Quit</c> does not end the process.
        /// </summary>
        public static void Quit(int exitCode, string marker, ServerCloseReason reason)
        {
            // A null or empty marker is logged as "none".
            string safeMarker = string.IsNullOrEmpty(marker) ? "none" : marker;
            Func<bool> editorProbe = isEditorForTests;
            // Outside the editor, only the first call gets past this point. In the editor, every
            // call proceeds and the flag is never set.
            bool isEditor = editorProbe != null ? editorProbe() : Application.isEditor;
            if (!isEditor && Interlocked.Exchange(ref exitRequested, 1) != 0)
            {
                // Already requested; never repeat the close reports.
                Debug.Log("[SOLVEDEXNet] DEDICATED_SERVER_EXIT_ALREADY_REQUESTED code="
                    + exitCode + " marker=" + safeMarker
                    + " first=" + firstExitCode + "/" + (firstMarker ?? "none"));
                return;
            }

            if (!isEditor)
            {
                // The first request's values are kept for the ALREADY_REQUESTED log on later
                // calls.
                firstExitCode = exitCode;
                firstMarker = safeMarker;
            }
            Debug.Log("[SOLVEDEXNet] DEDICATED_SERVER_EXIT code=" + exitCode
                + " marker=" + safeMarker
                + " watchdogSeconds=" + WatchdogGraceSeconds
                + " reason=" + ServerCloseReasonCodes.Label(reason));
            // The observer receives the caller's raw marker, which may be null or empty.
            InvokeBestEffortBeforeQuit(exitCode, marker);

            if (!isEditor)
            {
                // Close-reason reporting and self-stop happen only outside the editor, and only on
                // the first request.
                ServerCloseReasonReporter.ReportOnce(reason);
                EdgegapSelfStop.RequestOnce(safeMarker);
            }

            Action<int> testHook = terminateForTests;
            // With a hook installed, it replaces both the watchdog and Application.Quit entirely.
            if (testHook != null)
            {
                testHook(exitCode);
                return;
            }

            // The watchdog is armed at most once per process.
            if (!isEditor && Interlocked.Exchange(ref watchdogArmed, 1) == 0)
            {
                Thread watchdog = new Thread(() =>
                {
                    Thread.Sleep(WatchdogGraceSeconds * 1000);
                    // Runs 10 seconds after the request, whether or not Application.Quit has
                    // already finished.
                    TerminateNow(exitCode);
                });
                // As a background thread it cannot itself keep the process alive.
                watchdog.IsBackground = true;
                watchdog.Name = "SOLVEDEXNetDedicatedServerExitWatchdog";
                watchdog.Start();
            }

            Application.Quit(exitCode);
        }

        private static void InvokeBestEffortBeforeQuit(int exitCode, string marker)
        {
            Action<int, string> observer = bestEffortBeforeQuit;
            if (observer == null) return;
            try { observer(exitCode, marker); }
            catch (Exception ex)
            {
                Debug.LogWarning("[SOLVEDEXNet] DEDICATED_SERVER_EXIT_OBSERVER_SKIPPED reason="
                    + ex.GetType().Name);
            }
        }

        private static void TerminateNow(int exitCode)
        {
            System.Environment.Exit(exitCode);
        }
    }
}
