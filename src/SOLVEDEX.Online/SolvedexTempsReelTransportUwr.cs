/*
 * Implements the realtime transport over one long-lived GET request that asks for a server-sent
 * event stream. Unity's download callback copies each received chunk into a locked queue. Each
 * Pomper call drains that queue, checks the status and content type, feeds 200 chunks to the SSE
 * decoder and forwards decoded payloads to the receiver. Non-200 bodies are kept up to 8192 bytes.
 * Once the request is done, the receiver gets one terminal report: a refusal carrying the status,
 * reason code and Retry-After, or an end notice.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// Transport Unity du canal temps réel, fondé sur UnityWebRequest.
    /// Les blocs reçus sont mis en file puis consommés par Pomper.
    /// </summary>
    public sealed class SolvedexTempsReelTransportUwr : ISolvedexTempsReelTransport
    {
        public const int CorpsDeRefusMaxiOctets = 8192;

        public ISolvedexTempsReelConnexion Ouvrir(string baseUrl, string bearer, string deviceId)
        {
            // A missing base URL or bearer yields a null connection rather than an exception, so
            // callers must handle null.
            if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(bearer)) return null;
            return ConnexionUwr.Ouvrir(
                baseUrl.TrimEnd('/') + SolvedexTempsReelContrat.Route,
                bearer,
                deviceId);
        }

        /// <summary>
        /// Only a positive integer number of seconds counts. For example, " 30 " gives 30, while
        /// "0", "-5", a date or an empty header give 0.
        /// </summary>
        public static int LireRetryAfter(string entete)
        {
            int secondes;
            if (!string.IsNullOrEmpty(entete) && int.TryParse(entete.Trim(), out secondes) && secondes > 0)
                return secondes;
            return 0;
        }

        /// <summary>
        /// A missing content type is accepted. Otherwise, parameters after ';' are stripped, so
        /// "text/event-stream; charset=utf-8" passes and "application/json" does not.
        /// </summary>
        public static bool TypeDeFluxAcceptable(string contentType)
        {
            if (string.IsNullOrEmpty(contentType)) return true;
            string valeur = contentType.Trim();
            int point = valeur.IndexOf(';');
            if (point >= 0) valeur = valeur.Substring(0, point).Trim();
            return string.Equals(valeur, "text/event-stream", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copie chaque bloc reçu dans une file ; l'accumulateur public de UnityWebRequest
        /// n'est donc pas utilisé.
        /// </summary>
        private sealed class Reception : DownloadHandlerScript
        {
            private int abandonnee;
            private readonly object verrou = new object();
            private readonly Queue<byte[]> blocs = new Queue<byte[]>();

            internal Reception() : base(new byte[SolvedexTempsReelContrat.TamponPrealloueOctets]) { }

            internal void Abandonner() { System.Threading.Interlocked.Exchange(ref abandonnee, 1); }

            protected override bool ReceiveData(byte[] donnees, int longueur)
            {
                // Returning false after Abandonner tells Unity to stop the download. Invalid
                // lengths are ignored but keep the stream running.
                if (System.Threading.Volatile.Read(ref abandonnee) != 0) return false;
                if (donnees == null || longueur <= 0 || longueur > donnees.Length) return true;
                // The chunk is copied because the array passed in can be the preallocated buffer,
                // which Unity reuses for the next chunk.
                byte[] copie = new byte[longueur];
                Buffer.BlockCopy(donnees, 0, copie, 0, longueur);
                lock (verrou)
                    blocs.Enqueue(copie);
                return true;
            }

            internal byte[] Suivant()
            {
                // Returns null when the queue is empty, which ends Pomper's drain loop.
                lock (verrou)
                    return blocs.Count > 0 ? blocs.Dequeue() : null;
            }
        }

        private sealed class ConnexionUwr : ISolvedexTempsReelConnexion
        {
            private UnityWebRequest requete;
            private Reception reception;
            private readonly SolvedexTempsReelDecodeurSse decodeur = new SolvedexTempsReelDecodeurSse();
            private readonly List<string> charges = new List<string>(4);
            private bool abandonnee;
            private bool terminee;
            private bool typeVerifie;
            /// <summary>
            /// Holds a chunk dequeued before the response status was published, so the next Pomper
            /// retries it first instead of losing it.
            /// </summary>
            private byte[] blocEnAttente;
            private byte[] corpsDeRefus;
            private int longueurDuCorpsDeRefus;

            internal static ConnexionUwr Ouvrir(string url, string bearer, string deviceId)
            {
                ConnexionUwr connexion = new ConnexionUwr();
                UnityWebRequest candidate = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET);
                try
                {
                    Reception recept = new Reception();
                    candidate.downloadHandler = recept;
                    // The request owns the Reception handler, so disposing the request in
                    // Abandonner disposes the handler too.
                    candidate.disposeDownloadHandlerOnDispose = true;
                    candidate.redirectLimit = 0; // 3xx reste un terminal, pas une adresse à suivre
                    candidate.timeout = 0;       // flux sans fin : aucun délai global
                    candidate.SetRequestHeader("Authorization", "Bearer " + bearer);
                    candidate.SetRequestHeader("Accept", "text/event-stream");
                    candidate.SetRequestHeader("Cache-Control", "no-cache");
                    if (!string.IsNullOrEmpty(deviceId))
                        candidate.SetRequestHeader("X-SOLVEDEX-Device-ID", deviceId);
                    connexion.requete = candidate;
                    connexion.reception = recept;
                    // The fields are set before sending. If setup or sending throws, the request
                    // is disposed before the exception is rethrown, so a failed Ouvrir leaves no
                    // request running.
                    candidate.SendWebRequest();
                    return connexion;
                }
                catch
                {
                    candidate.Dispose();
                    throw;
                }
            }

            public void Pomper(ISolvedexTempsReelRecepteur recepteur)
            {
                if (abandonnee || terminee || recepteur == null) return;
                // isDone is sampled before draining. If the request finishes during this call, the
                // chunks already queued are still drained now, and the terminal report waits for
                // the next call, so nothing queued before completion is skipped.
                bool nativeTerminee = requete.isDone;
                while (!abandonnee)
                {
                    byte[] bloc = blocEnAttente ?? reception.Suivant();
                    blocEnAttente = null;
                    if (bloc == null) break;
                    long statut = requete.responseCode;
                    // A chunk that arrives before any status is held back and retried. Once the
                    // request is done and still has no status, the chunk is dropped and the loop
                    // continues.
                    if (statut <= 0)
                    {
                        if (!nativeTerminee) { blocEnAttente = bloc; return; } // statut pas encore publié
                    }
                    else if (statut != 200)
                    {
                        GarderLeCorpsDeRefus(bloc);
                    }
                    else
                    {
                        // The content type is checked once, on the first 200 chunk. A mismatch
                        // reports a protocol error and returns without decoding that chunk.
                        if (!typeVerifie)
                        {
                            typeVerifie = true;
                            if (!TypeDeFluxAcceptable(LireEnTete("Content-Type")))
                            {
                                recepteur.SurErreurDeProtocole("content-type");
                                return;
                            }
                        }
                        // Receiver callbacks may call Abandonner, so abandonnee is rechecked after
                        // each callback, before the decoder or the next payload is touched.
                        recepteur.SurSigneDeVie();
                        if (abandonnee) return;
                        charges.Clear();
                        // The payload list is reused across chunks. When the decoder returns
                        // false, its Erreur is reported only after the payloads decoded from this
                        // chunk have been delivered.
                        bool continuer = decodeur.Ajouter(bloc, 0, bloc.Length, charges);
                        for (int index = 0; index < charges.Count && !abandonnee; index++)
                            recepteur.SurTrame(charges[index]);
                        if (abandonnee) return;
                        if (!continuer) { recepteur.SurErreurDeProtocole(decodeur.Erreur); return; }
                    }
                }
                if (!nativeTerminee || abandonnee) return;
                // terminee limits the terminal report to one. A 200 ends with the request result,
                // any other positive status becomes a refusal (for example, 429 with "Retry-After:
                // 30" gives SurRefus(429, code, 30)), and no status at all is reported as a
                // transport end.
                terminee = true;
                long statutTerminal = requete.responseCode;
                if (statutTerminal == 200)
                    recepteur.SurFin("fin-de-flux-" + requete.result);
                else if (statutTerminal > 0)
                {
                    // The kept body is decoded as UTF-8 before the reason code is extracted. With
                    // no body, or a null extraction, an empty string is passed.
                    string code = longueurDuCorpsDeRefus > 0
                        ? SOLVEDEX.Net.Attestation.MatchSeatEventResponsePolicy.ExtractReasonCode(
                            System.Text.Encoding.UTF8.GetString(corpsDeRefus, 0, longueurDuCorpsDeRefus))
                        : null;
                    recepteur.SurRefus(statutTerminal, code ?? string.Empty, LireRetryAfter(LireEnTete("Retry-After")));
                }
                else
                    recepteur.SurFin("transport-" + requete.result);
            }

            public void Abandonner()
            {
                // Repeated calls do nothing. The reception flag is set first so Unity's callback
                // stops queuing chunks, and failures from Abort and Dispose are swallowed so they
                // do not escape.
                if (abandonnee) return;
                abandonnee = true;
                if (reception != null) reception.Abandonner();
                if (requete == null) return;
                try { requete.Abort(); } catch (Exception) { }
                try { requete.Dispose(); } catch (Exception) { }
                requete = null;
            }

            private void GarderLeCorpsDeRefus(byte[] bloc)
            {
                // The buffer starts at the first chunk's size, clamped between 512 and 8192 bytes,
                // and doubles as needed up to 8192. For example, a 300-byte chunk allocates 512
                // bytes, and a second 300-byte chunk needs 600, so the buffer grows to 1024.
                if (corpsDeRefus == null)
                    corpsDeRefus = new byte[Math.Min(
                        CorpsDeRefusMaxiOctets,
                        Math.Max(bloc.Length, 512))];
                int possible = Math.Min(
                    CorpsDeRefusMaxiOctets - longueurDuCorpsDeRefus,
                    bloc.Length);
                if (possible <= 0) return; // borne atteinte : les octets supplémentaires sont jetés
                if (longueurDuCorpsDeRefus + possible > corpsDeRefus.Length)
                {
                    Array.Resize(
                        ref corpsDeRefus,
                        Math.Min(
                            CorpsDeRefusMaxiOctets,
                            Math.Max(corpsDeRefus.Length * 2, longueurDuCorpsDeRefus + possible)));
                }
                Buffer.BlockCopy(bloc, 0, corpsDeRefus, longueurDuCorpsDeRefus, possible);
                longueurDuCorpsDeRefus += possible;
            }

            private string LireEnTete(string nom)
            {
                // A header lookup that throws is treated as an absent header and yields null.
                try { return requete.GetResponseHeader(nom); }
                catch (Exception) { return null; }
            }
        }
    }
}
