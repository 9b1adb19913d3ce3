using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Asks the Edgegap platform to stop this dedicated server instance. It
    /// sends an authenticated DELETE to the URL, with the token, that the
    /// platform puts in the environment. It never runs inside the Editor,
    /// runs at most once per process, and gives up silently when the
    /// variables are absent.
    /// </summary>
    public static class EdgegapSelfStop
    {
        public const string UrlVariable = "ARBITRIUM_DELETE_URL";
        public const string TokenVariable = "ARBITRIUM_DELETE_TOKEN";
        public const double HttpTimeoutSeconds = 3.0;
        public const int WaitMilliseconds = 3500;

        /// <summary>
        /// Test boundary: reads the process environment by default.
        /// </summary>
        internal static Func<string, string> environmentForTests;
        internal static IEdgegapSelfStopTransport transportForTests;

        /// <summary>
        /// Test boundary for the Editor check.
        /// </summary>
        internal static Func<bool> isEditorForTests;
        /// <summary>
        /// The first RequestOnce outside the Editor sets this before attempting, so a failed or
        /// refused attempt is never retried.
        /// </summary>
        private static int requested;

        public static bool Requested { get { return Volatile.Read(ref requested) != 0; } }

        /// <summary>
        /// Logs once per process whether the URL and the token are present,
        /// never their values.
        /// </summary>
        public static void LogPresenceOnce()
        {
            // Exchange tests and sets in one step, so concurrent callers log only once.
            if (Interlocked.Exchange(ref presenceLogged, 1) != 0)
            {
                return;
            }
            string url = Lire(UrlVariable);
            string token = Lire(TokenVariable);
            Debug.Log("[SOLVEDEXNet] EDGEGAP_SELF_STOP_ARMED url="
                + (string.IsNullOrWhiteSpace(url) ? 0 : 1)
                + " token=" + (string.IsNullOrWhiteSpace(token) ? 0 : 1));
        }
        private static int presenceLogged;

        /// <summary>
        /// Requests the self-stop at most once per process, and never inside
        /// the Editor. The <paramref name="marker"/> only appears in the trace.
        /// </summary>
        public static bool RequestOnce(string marker)
        {
            // The Editor check precedes the flag, so a call inside the Editor does not use up the
            // process's one request.
            bool editor = isEditorForTests != null ? isEditorForTests() : Application.isEditor;
            if (editor)
            {
                return false;
            }
            if (Interlocked.Exchange(ref requested, 1) != 0)
            {
                return false;
            }
            try
            {
                return Request(marker);
            }
            catch (Exception exception)
            {
                // Admissible exit: the liberation is an attempt, not an obligation.
                Debug.LogWarning("[SOLVEDEXNet] EDGEGAP_SELF_STOP resultat=echec cause="
                    + exception.GetType().Name);
                return false;
            }
        }

        private static bool Request(string marker)
        {
            string rawUrl = Lire(UrlVariable);
            string rawToken = Lire(TokenVariable);
            string tag = string.IsNullOrEmpty(marker) ? "none" : marker;
            // Values that are only whitespace count as absent.
            if (string.IsNullOrWhiteSpace(rawUrl) || string.IsNullOrWhiteSpace(rawToken))
            {
                Debug.Log("[SOLVEDEXNet] EDGEGAP_SELF_STOP resultat=absent marker=" + tag);
                return false;
            }
            Uri url;
            // Only an absolute https URL is accepted. Any other value is refused before the token
            // leaves the process.
            if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out url)
                || !string.Equals(url.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                Debug.LogWarning("[SOLVEDEXNet] EDGEGAP_SELF_STOP resultat=url-refusee marker=" + tag);
                return false;
            }
            // Without an injected transport, requests go through the shared client of
            // SeatAppearanceHttpTransportV27.
            IEdgegapSelfStopTransport transport = transportForTests ?? new HttpSelfStopTransport();
            TimeSpan deadline = TimeSpan.FromSeconds(HttpTimeoutSeconds);
            // The token is trimmed before sending and never written to the trace.
            string secret = rawToken.Trim();
            var watch = Stopwatch.StartNew();
            // Task.Run keeps the request off the main-thread SynchronizationContext,
            // so the bounded Wait() below cannot deadlock on it.
            Task<int> task = Task.Run(() => transport.SupprimerAsync(url, secret, deadline));
            bool accepted;
            bool completed;
            try
            {
                // The 3500 ms wait exceeds the 3 s HTTP timeout, so a timed-out request normally
                // surfaces as a failure rather than as an expired wait. On expiry the task is left
                // running.
                completed = task.Wait(WaitMilliseconds);
            }
            catch (AggregateException aggregate)
            {
                // A failed attempt leaves the server running; the cause goes to the trace.
                Exception cause = aggregate.GetBaseException();
                Debug.LogWarning("[SOLVEDEXNet] EDGEGAP_SELF_STOP resultat=echec cause="
                    + cause.GetType().Name + " ms=" + watch.ElapsedMilliseconds + " marker=" + tag);
                return false;
            }
            if (!completed)
            {
                Debug.LogWarning("[SOLVEDEXNet] EDGEGAP_SELF_STOP resultat=delai-depasse ms="
                    + watch.ElapsedMilliseconds + " marker=" + tag);
                return false;
            }
            int status = task.Result;
            // Only a 2xx status counts as accepted. Any other status is logged as a warning and
            // returns false.
            accepted = status >= 200 && status < 300;
            string line = "[SOLVEDEXNet] EDGEGAP_SELF_STOP statut=" + status
                + " ms=" + watch.ElapsedMilliseconds + " marker=" + tag;
            if (accepted)
                Debug.Log(line);
            else
                Debug.LogWarning(line);
            return accepted;
        }

        private static string Lire(string nom)
        {
            // The field is copied once, so a change during the call cannot mix two sources.
            Func<string, string> lecture = environmentForTests;
            return lecture != null ? lecture(nom) : Environment.GetEnvironmentVariable(nom);
        }

        private sealed class HttpSelfStopTransport : IEdgegapSelfStopTransport
        {
            public async Task<int> SupprimerAsync(Uri url, string secret, TimeSpan deadline)
            {
                using (var timeout = new CancellationTokenSource(deadline))
                using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Delete, url))
                {
                    // The token goes verbatim into the authorization header.
                    request.Headers.TryAddWithoutValidation("authorization", secret);
                    // ResponseHeadersRead completes once the headers arrive. Only the status code
                    // is used, and the response is disposed without reading the body.
                    System.Net.Http.HttpResponseMessage response = await SeatAppearanceHttpTransportV27.ClientPartage
                        .SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                        .ConfigureAwait(false);
                    using (response)
                    {
                        return (int)response.StatusCode;
                    }
                }
            }
        }
    }
}
