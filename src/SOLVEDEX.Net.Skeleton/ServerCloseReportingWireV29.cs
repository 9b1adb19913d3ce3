/*
 * Reports why the match server is closing to the hosted attestation endpoint, at most once per
 * process, with a bounded wait and no retry. ReportOnce maps the reason to a wire code, atomically
 * claims a process-wide flag, records the first reason and calls Deposer. Deposer builds a request
 * body from a copy of the attestation secret, the hosted match id, the code and the current UTC
 * time, then wipes the secret copy. It then posts the body to the endpoint's match-closing path
 * and blocks the caller until the response arrives or the wait runs out. The result is true only
 * when the server answers 200 or 201.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using SOLVEDEX.Net.Attestation;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Remontee best-effort de la fermeture du match, une seule fois par
    /// processus. Aucun retry; l'attente de la reponse est bornee.
    /// </summary>
    public static class ServerCloseReasonReporter
    {
        /// <summary>
        /// Passed to the transport as its own timeout; the caller's wait below is 500 ms longer,
        /// which leaves the transport room to report its timeout first.
        /// </summary>
        public const double HttpTimeoutSeconds = 2.0;
        public const int WaitMilliseconds = 2500;
        public const int ResponseCapBytes = 4096;
        /// <summary>
        /// 0 until a caller claims the report, then 1 for the rest of the process; it is read and
        /// written only through Volatile and Interlocked.
        /// </summary>
        static int reported;
        static ServerCloseReason reportedReason;

        /// <summary>Injection test du transport HTTP.</summary>
        internal static ISeatAppearanceTransportV27 transportForTests;

        /// <summary>Injection test de l'environnement d'attestation.</summary>
        internal static Func<HostedAttestationEnvironment> environmentForTests;

        /// <summary>
        /// Becomes true as soon as the claim is made, even if sending was later skipped or failed.
        /// </summary>
        public static bool HasReported => Volatile.Read(ref reported) != 0;

        public static ServerCloseReason ReportedReason => reportedReason;

        public static bool ReportOnce(ServerCloseReason reason)
        {
            // A reason with no code returns false before the claim, so it does not use up the
            // single report and a later reason can still be sent.
            string code = ServerCloseReasonCodes.Code(reason);
            if (code == null)
            {
                return false;
            }
            // An atomic 0 to 1 switch lets exactly one caller through; any later caller logs both
            // its own code and the first reason's label.
            if (Interlocked.CompareExchange(ref reported, 1, 0) != 0)
            {
                Debug.Log("[SOLVEDEXNet] SERVER_CLOSING_ALREADY_DECIDED reason=" + code +
                    " first=" + ServerCloseReasonCodes.Label(reportedReason));
                return false;
            }
            // Stored before sending so that refused duplicates can name the reason that won.
            reportedReason = reason;
            Debug.Log("[SOLVEDEXNet] SERVER_CLOSING reason=" + code);
            // Any exception while building or sending is logged by type name and returned as
            // false; the flag stays set, so nothing is retried.
            try
            {
                return Deposer(code);
            }
            catch (Exception err)
            {
                Debug.LogWarning("[SOLVEDEXNet] SERVER_CLOSING_REPORT_SKIPPED reason=" + code +
                    " cause=" + err.GetType().Name);
                return false;
            }
        }

        static bool Deposer(string code)
        {
            Func<HostedAttestationEnvironment> factory = environmentForTests;
            HostedAttestationEnvironment environment = factory != null
                ? factory() : HostedAttestationEnvironment.Current;
            // Without an armed environment and an endpoint, nothing is sent.
            if (environment == null || !environment.IsArmed ||
                environment.OnlineEndpoint == null)
            {
                Debug.Log("[SOLVEDEXNet] SERVER_CLOSING_REPORT_SKIPPED reason=" + code +
                    " cause=attestation-non-armee");
                return false;
            }

            // The secret is copied for this call only and zeroed in the finally block, whether
            // body creation succeeds, refuses or throws.
            byte[] secret = null;
            byte[] body;
            try
            {
                secret = environment.CopyAttestationSecretUtf8();
                if (!ServerMatchClosingCanonicalizer.TryCreateBody(
                    secret, environment.HostedMatchId, code, DateTimeOffset.UtcNow,
                    out body, out string refusal))
                {
                    Debug.LogWarning("[SOLVEDEXNet] SERVER_CLOSING_REPORT_SKIPPED reason=" + code +
                        " cause=" + refusal);
                    return false;
                }
            }
            finally
            {
                if (secret != null)
                {
                    Array.Clear(secret, 0, secret.Length);
                }
            }

            // Trailing slashes are trimmed before the path is appended, so a base ending in
            // "/api/" gives ".../api/server/match-closing" with one slash.
            if (!Uri.TryCreate(
                environment.OnlineEndpoint.AbsoluteUri.TrimEnd('/') + "/server/match-closing",
                UriKind.Absolute,
                out Uri target))
            {
                Debug.LogWarning("[SOLVEDEXNet] SERVER_CLOSING_REPORT_SKIPPED reason=" + code +
                    " cause=cible-invalide");
                return false;
            }

            ISeatAppearanceTransportV27 transport = transportForTests ??
                new SeatAppearanceHttpTransportV27();
            TimeSpan timeout = TimeSpan.FromSeconds(HttpTimeoutSeconds);
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Task.Run moves the transport call off the calling thread; if the wait times out, the
            // task is not cancelled and its result is dropped.
            Task<SeatAppearanceHttpReponseV27> task = Task.Run(() =>
                transport.PosterAsync(target, body, timeout, ResponseCapBytes));
            if (!task.Wait(WaitMilliseconds))
            {
                Debug.LogWarning("[SOLVEDEXNet] SERVER_CLOSING_REPORTED reason=" + code +
                    " resultat=delai-depasse ms=" + stopwatch.ElapsedMilliseconds);
                return false;
            }

            // A faulted task makes Result throw, and ReportOnce catches that.
            SeatAppearanceHttpReponseV27 response = task.Result;
            // A transport failure carries no HTTP status, so the log shows its reason text, or
            // "transport" when that is null.
            if (response.Transport)
            {
                Debug.LogWarning("[SOLVEDEXNet] SERVER_CLOSING_REPORTED reason=" + code +
                    " resultat=" + (response.Raison ?? "transport") +
                    " ms=" + stopwatch.ElapsedMilliseconds);
                return false;
            }

            bool accepted = response.Statut == 200 || response.Statut == 201;
            string line = "[SOLVEDEXNet] SERVER_CLOSING_REPORTED reason=" + code +
                " statut=" + response.Statut +
                " ms=" + stopwatch.ElapsedMilliseconds;
            if (accepted)
            {
                Debug.Log(line);
            }
            else
            {
                Debug.LogWarning(line);
            }
            return accepted;
        }
    }
}
