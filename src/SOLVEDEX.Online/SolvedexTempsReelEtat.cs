/*
 * Drives the client side of a real-time connection as a state machine with five phases: inactive,
 * connecting, connected, waiting and suspended. A host calls Pomper once per frame. Pomper samples
 * the injected clock, reacts to session-generation changes and blocking conditions, pumps the open
 * connection so its Recepteur can deliver heartbeats, frames, refusals and endings, and then
 * enforces the deadline of the current phase. Every outcome funnels through Passer, which logs the
 * state line and fires the loss callback. Failures feed two counters that choose exponential
 * backoff, server-given waits, token rotation, immediate reconnection or a timed circuit breaker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// Cycle de vie de la connexion temps réel cotée client. Ce type ne connaît pas
    /// Unity : le MonoBehaviour pompe, fournit l’horloge et relaie les rappels de
    /// plateforme, ce qui laisse tous les chemins de reprise testables hors moteur.
    /// </summary>
    public sealed class SolvedexTempsReelEtat
    {
        /// <summary>
        /// Any gap between two Pomper calls longer than this many clock seconds counts as a freeze.
        /// Hello and inactivity deadlines are then measured from the resume instant instead of the
        /// stale timestamps.
        /// </summary>
        public const double SeuilDeGelSecondes = 1.0;

        /// <summary>
        /// Shared empty array. SujetsServis returns it without cloning, so it is only ever replaced
        /// and never written into.
        /// </summary>
        private static readonly string[] AucunSujet = new string[0];

        /// <summary>
        /// Injected dependencies. The constructor rejects a null for every one of these up to
        /// baseUrl. deviceId and the callbacks below may be null and are checked or read
        /// defensively at each use.
        /// </summary>
        private readonly Func<double> horloge;
        private readonly Func<double> hasard;
        private readonly ISolvedexTempsReelTransport transport;
        private readonly Func<string> lireBearer;
        private readonly Action<Action<bool>> rotation;
        private readonly Func<bool> capaciteOuverte;
        private readonly Func<bool> sessionVivante;
        private readonly Func<int> generationDeSession;
        private readonly Func<string> baseUrl;
        private readonly Func<string> deviceId;
        private readonly Action<string[], double> surHello;
        private readonly Action<string, string, string> surEvenement;
        private readonly Action<double> surPerte;
        private readonly Action<string> journal;
        private readonly Action<string> journalDeDetail;

        /// <summary>
        /// Current phase with the cause and code of the last transition. Passer is the only place
        /// that changes them.
        /// </summary>
        private SolvedexTempsReelPhase phase;
        private string cause = "depart";
        private string code = string.Empty;
        private double instant;
        /// <summary>
        /// False until the first pump, so the very first Pomper call cannot be mistaken for a
        /// freeze.
        /// </summary>
        private bool dejaPompe;
        private double dernierPompage;
        /// <summary>
        /// Clock time of the last resume after a freeze. It starts at negative infinity so that
        /// Math.Max falls back to the real timestamps until a freeze happens.
        /// </summary>
        private double repriseApresGel = double.NegativeInfinity;

        /// <summary>
        /// The connection and the receiver bound to it are set together in Tenter and cleared
        /// together in AbandonnerLaConnexion. Recepteur.Courant compares against both, so callbacks
        /// from any earlier connection are ignored.
        /// </summary>
        private ISolvedexTempsReelConnexion connexion;
        private Recepteur recepteur;
        private string bearerDeLaTentative = string.Empty;
        private double debutTentative;
        private bool helloRecu;
        /// <summary>
        /// Sequence number of the last accepted frame. Tenter resets it to 0, so the first frame
        /// (the hello) must carry seq 1, and each later frame must carry the previous seq plus one.
        /// </summary>
        private int dernierSeq;

        /// <summary>
        /// Ordinal set used for fast CouvreLeSujet lookups. sujetsServis keeps the same names,
        /// deduplicated, in the server's order.
        /// </summary>
        private readonly HashSet<string> sujets = new HashSet<string>(StringComparer.Ordinal);
        private string[] sujetsServis = AucunSujet;
        private string connexionId = string.Empty;
        private double inactiviteToleree;
        private double dernierSigneDeVie;
        private double connecteDepuis;
        /// <summary>
        /// Makes the once-per-connection reset of echecsConsecutifs, after a stable connected
        /// period, happen only once.
        /// </summary>
        private bool compteurRemisAZero;

        /// <summary>
        /// echecsConsecutifs counts every failure and drives the backoff delay. echecsSansHello
        /// counts only failures before a hello and arms the circuit breaker. A hello resets the
        /// second counter, while the first waits for a stable connected period.
        /// </summary>
        private int echecsConsecutifs;
        private int echecsSansHello;
        private double prochaineTentative;
        /// <summary>
        /// The bearer that the server rejected. No attempt is made while the current bearer equals
        /// it. A generation change clears it.
        /// </summary>
        private string bearerRefuse;

        private bool rotationEnCours;
        /// <summary>
        /// Incremented by each InvaliderLaRotation. A rotation callback carrying an older value is
        /// discarded by SurRotation.
        /// </summary>
        private int jetonDeRotation;
        /// <summary>
        /// Clock times of recent immediate reconnections, trimmed to a sliding window in
        /// ReconnecterToutDeSuite to cap bursts.
        /// </summary>
        private readonly List<double> reconnexionsImmediates = new List<double>();

        /// <summary>
        /// Three independent reasons to stay suspended. The permanent flag is never cleared by the
        /// shown code, the generation flag clears on a new session generation, and the breaker
        /// clears at finDuDisjoncteur or on resume.
        /// </summary>
        private bool suspensionPermanente;
        private bool suspenduPourLaGeneration;
        private bool disjoncteurArme;
        private double finDuDisjoncteur;

        private bool enPause;
        private int generationConnue;

        /// <summary>
        /// Required delegates are checked one by one, so the ArgumentNullException names the first
        /// missing one. The generation is read once so that the first Pomper does not see a
        /// spurious change.
        /// </summary>
        public SolvedexTempsReelEtat(SolvedexTempsReelDependances dependances)
        {
            if (dependances == null) throw new ArgumentNullException("dependances");
            horloge = dependances.Horloge ?? throw new ArgumentNullException("Horloge");
            hasard = dependances.Hasard ?? throw new ArgumentNullException("Hasard");
            transport = dependances.Transport ?? throw new ArgumentNullException("Transport");
            lireBearer = dependances.Bearer ?? throw new ArgumentNullException("Bearer");
            rotation = dependances.Rotation ?? throw new ArgumentNullException("Rotation");
            capaciteOuverte = dependances.CapaciteOuverte ?? throw new ArgumentNullException("CapaciteOuverte");
            sessionVivante = dependances.SessionVivante ?? throw new ArgumentNullException("SessionVivante");
            generationDeSession = dependances.GenerationDeSession ?? throw new ArgumentNullException("GenerationDeSession");
            baseUrl = dependances.BaseUrl ?? throw new ArgumentNullException("BaseUrl");
            deviceId = dependances.DeviceId;
            surHello = dependances.Hello;
            surEvenement = dependances.Evenement;
            surPerte = dependances.Perte;
            journal = dependances.Journal;
            journalDeDetail = dependances.JournalDeDetail;
            generationConnue = LireLaGeneration();
        }

        public SolvedexTempsReelPhase Phase { get { return phase; } }

        public string Cause { get { return cause; } }

        public string Code { get { return code; } }

        public string ConnexionId { get { return connexionId; } }

        public int EchecsConsecutifs { get { return echecsConsecutifs; } }

        public int EchecsSansHello { get { return echecsSansHello; } }

        public double ProchaineTentative { get { return prochaineTentative; } }

        public double FinDuDisjoncteur { get { return finDuDisjoncteur; } }

        public bool SuspensionPermanente { get { return suspensionPermanente; } }

        public bool SuspenduPourLaGeneration { get { return suspenduPourLaGeneration; } }

        public bool DisjoncteurArme { get { return disjoncteurArme; } }

        public bool RotationEnCours { get { return rotationEnCours; } }

        public bool EnPause { get { return enPause; } }

        /// <summary>
        /// True while some bearer is blacklisted after a 401 or a token-related bye.
        /// </summary>
        public bool UnBearerEstRefuse { get { return bearerRefuse != null; } }

        /// <summary>
        /// Durée horloge sans signe de vie tolérée par la connexion courante, ou 0 hors
        /// connexion active.
        /// </summary>
        public double InactiviteToleree { get { return phase == SolvedexTempsReelPhase.Connecte ? inactiviteToleree : 0.0; } }

        /// <summary>
        /// Sujets réellement servis par la connexion active, dans l’ordre du serveur.
        /// Vide hors connexion active : l’état expire avec la connexion.
        /// </summary>
        public string[] SujetsServis { get { return phase == SolvedexTempsReelPhase.Connecte ? (string[])sujetsServis.Clone() : AucunSujet; } }

        /// <summary>
        /// False outside the connected phase even if the set still held names. Null and empty topic
        /// names are never covered.
        /// </summary>
        public bool CouvreLeSujet(string sujet)
        {
            return phase == SolvedexTempsReelPhase.Connecte && !string.IsNullOrEmpty(sujet) && sujets.Contains(sujet);
        }

        /// <summary>
        /// Fait avancer l’automate d’un tour. Appelée par le MonoBehaviour à chaque
        /// image : l’horloge, la détection de gel, la pompe de la plateforme comme les
        /// échéances y sont traitées avant toute autre opération.
        /// </summary>
        public void Pomper()
        {
            instant = horloge();
            // Example: the last pump was at 100.0 and this one is at 103.5. The gap of 3.5 exceeds
            // 1.0, so repriseApresGel becomes 103.5 and both timeouts below restart from that
            // instant.
            if (dejaPompe && instant - dernierPompage > SeuilDeGelSecondes) repriseApresGel = instant;
            dernierPompage = instant;
            dejaPompe = true;

            // The generation is handled before anything else, because it can clear bearerRefuse
            // and the generation suspension that the steps below test.
            int generation = LireLaGeneration();
            if (generation != generationConnue) ChangerDeGeneration(generation);

            // An engaged state (connecting, connected or waiting) whose preconditions no longer
            // hold is dropped to inactive with the blocking reason as its cause.
            if (EstEngage())
            {
                string empechement = Empechement();
                if (empechement != null)
                {
                    Desengager(empechement);
                }
            }

            if (connexion != null)
            {
                // The connection is kept in a local so that an exception is blamed only if the
                // same connection is still current. A callback during the pump may already have
                // replaced or dropped it.
                ISolvedexTempsReelConnexion pompee = connexion;
                try
                {
                    pompee.Pomper(recepteur);
                }
                catch (Exception echec)
                {
                    if (ReferenceEquals(connexion, pompee))
                        Terminer("transport", "exception-" + echec.GetType().Name);
                }
            }

            switch (phase)
            {
                case SolvedexTempsReelPhase.Connexion:
                    // The hello deadline runs from the later of the attempt start and the last
                    // freeze resume. When it passes, the attempt counts as a failure without a
                    // hello.
                    if (instant - Math.Max(debutTentative, repriseApresGel) >= SolvedexTempsReelContrat.AttenteDuHelloSecondes)
                        Terminer("hello-absent", string.Empty);
                    break;
                case SolvedexTempsReelPhase.Connecte:
                    // Every frame and heartbeat refreshes dernierSigneDeVie. The tolerance comes
                    // from the hello, so a silent connection ends and enters backoff.
                    if (instant - Math.Max(dernierSigneDeVie, repriseApresGel) >= inactiviteToleree)
                        Terminer("inactivite", string.Empty);
                    else if (!compteurRemisAZero && instant - connecteDepuis >= SolvedexTempsReelContrat.RemiseAZeroApresSecondes)
                    {
                        // Only echecsConsecutifs is reset here. echecsSansHello was already zeroed
                        // when the hello was accepted.
                        compteurRemisAZero = true;
                        echecsConsecutifs = 0;
                    }
                    break;
                case SolvedexTempsReelPhase.Attente:
                    // While a token rotation runs, prochaineTentative is positive infinity, and
                    // this test also blocks retries explicitly until SurRotation decides.
                    if (!rotationEnCours && instant >= prochaineTentative)
                        Tenter("echeance");
                    break;
                case SolvedexTempsReelPhase.Suspendu:
                    // An expired breaker is disarmed first, so EstSuspendu can then report false
                    // if no other suspension flag remains.
                    if (disjoncteurArme && instant >= finDuDisjoncteur) disjoncteurArme = false;
                    if (!EstSuspendu())
                    {
                        Passer(SolvedexTempsReelPhase.Inactif, "suspension-levee", string.Empty);
                        TenterSiPossible("suspension-levee");
                    }
                    break;
                // Inactive phase: an attempt is tried on each pump. Passer logs only when the
                // blocking cause changes, so a repeated refusal does not flood the log.
                default:
                    TenterSiPossible("conditions-reunies");
                    break;
            }
        }

        /// <summary>
        /// Relaie un changement d’<c>Application.isPaused</c>. La pause désengage la
        /// connexion ; la reprise remet les compteurs d’échecs à zéro et retente.
        /// </summary>
        public void NoterLaPause(bool pause)
        {
            instant = horloge();
            if (pause)
            {
                enPause = true;
                if (EstEngage()) Desengager("pause");
                return;
            }
            // A resume without a prior pause is ignored. Otherwise failure history and the breaker
            // are wiped, but permanent and generation suspensions survive.
            if (!enPause) return;
            enPause = false;
            echecsConsecutifs = 0;
            echecsSansHello = 0;
            disjoncteurArme = false;
            if (phase == SolvedexTempsReelPhase.Suspendu && !EstSuspendu())
                Passer(SolvedexTempsReelPhase.Inactif, "reprise", string.Empty);
            if (phase == SolvedexTempsReelPhase.Inactif) TenterSiPossible("reprise");
        }

        public void Arreter(string causeDArret)
        {
            instant = horloge();
            // This local shadows the cause field. A null or empty cause becomes "arret".
            string cause = string.IsNullOrEmpty(causeDArret) ? "arret" : causeDArret;
            // When not engaged, the phase is left as it is, so a suspended state stays suspended.
            // Only a leftover connection and any pending rotation are cleared.
            if (EstEngage()) Desengager(cause);
            else
            {
                AbandonnerLaConnexion();
                InvaliderLaRotation();
            }
        }

        public string Etat() { return LigneDEtat(); }

        private bool EstEngage()
        {
            // Connecting, connected and waiting all hold or plan a connection. Inactive and
            // suspended do not.
            return phase == SolvedexTempsReelPhase.Connexion || phase == SolvedexTempsReelPhase.Connecte || phase == SolvedexTempsReelPhase.Attente;
        }

        private bool EstSuspendu()
        {
            return suspensionPermanente || suspenduPourLaGeneration || disjoncteurArme;
        }

        /// <summary>
        /// Checked in this order, so pause outranks session and session outranks capacity. A
        /// delegate that throws counts as a blocker.
        /// </summary>
        private string Empechement()
        {
            if (enPause) return "pause";
            if (!LireBooleen(sessionVivante)) return "session";
            if (!LireBooleen(capaciteOuverte)) return "capacite";
            return null;
        }

        private string EmpechementDeTentative(out string bearer, out string url)
        {
            bearer = string.Empty;
            url = string.Empty;
            string empechement = Empechement();
            if (empechement != null) return empechement;
            // The bearer is read only after the general conditions pass. An empty bearer, or one
            // equal to the rejected bearer, blocks the attempt before the URL is even read.
            bearer = LireChaine(lireBearer);
            if (bearer.Length == 0) return "bearer-absent";
            if (bearerRefuse != null && string.Equals(bearer, bearerRefuse, StringComparison.Ordinal)) return "bearer-refuse";
            url = LireChaine(baseUrl);
            if (url.Length == 0) return "url-absente";
            return null;
        }

        /// <summary>
        /// Used from inactive or suspended phases. It only records the blocking reason and leaves
        /// rotation state untouched, unlike Tenter.
        /// </summary>
        private void TenterSiPossible(string causeDeTentative)
        {
            string bearer;
            string url;
            string empechement = EmpechementDeTentative(out bearer, out url);
            if (empechement != null)
            {
                Passer(SolvedexTempsReelPhase.Inactif, empechement, string.Empty);
                return;
            }
            Tenter(causeDeTentative);
        }

        private void Tenter(string causeDeTentative)
        {
            // Tenter is also entered directly from a waiting deadline or an immediate
            // reconnection, so it drops any previous connection and re-checks every precondition
            // itself.
            AbandonnerLaConnexion();
            string bearer;
            string url;
            string empechement = EmpechementDeTentative(out bearer, out url);
            if (empechement != null)
            {
                InvaliderLaRotation();
                Passer(SolvedexTempsReelPhase.Inactif, empechement, string.Empty);
                return;
            }

            // The receiver is created per attempt. Its Connexion is set only after Ouvrir
            // succeeds, and before that point Courant is false.
            Recepteur ceRecepteur = new Recepteur(this);
            bearerDeLaTentative = bearer;
            debutTentative = instant;
            helloRecu = false;
            // Per-attempt protocol state. The next frame must be a hello with seq 1.
            dernierSeq = 0;
            ISolvedexTempsReelConnexion nouvelle = null;
            string causeDEchec = "ouverture-impossible";
            try
            {
                nouvelle = transport.Ouvrir(url, bearer, LireChaine(deviceId));
            }
            catch (Exception echec)
            {
                nouvelle = null;
                causeDEchec = "ouverture-" + echec.GetType().Name;
            }
            // A null from Ouvrir keeps the default cause "ouverture-impossible". An exception
            // gives "ouverture-" plus the exception type name. Both count as failures without a
            // hello.
            if (nouvelle == null)
            {
                EchouerSansHello(causeDEchec, string.Empty);
                return;
            }
            // The receiver, the field and the phase are updated together, so callbacks delivered
            // by the next pump pass the Courant check.
            ceRecepteur.Connexion = nouvelle;
            connexion = nouvelle;
            recepteur = ceRecepteur;
            Passer(SolvedexTempsReelPhase.Connexion, causeDeTentative, string.Empty);
        }

        private void TraiterLaTrame(string charge)
        {
            // Any received payload counts as a sign of life, even one rejected below.
            dernierSigneDeVie = instant;
            SolvedexTempsReelTrame trame;
            if (!SolvedexTempsReelTrame.TryLire(charge, out trame))
            {
                Terminer("protocole", "trame-illisible");
                return;
            }
            // The sequence advances only after the whole frame is verified. Any rejection ends the
            // connection as a protocol failure with the rejection code as detail.
            string refus = SolvedexTempsReelTrame.Verifier(trame, dernierSeq, helloRecu);
            if (refus != null)
            {
                Terminer("protocole", refus);
                return;
            }
            dernierSeq = trame.seq;

            // SolvedexTempsReelTrame.Verifier guarantees that the first accepted frame is a hello,
            // so this branch only ever receives a hello.
            if (!helloRecu)
            {
                AccepterLeHello(trame);
                return;
            }
            // Only a 1 or 0 is logged for whether a room is present. The topic and reason pass
            // through Propre. An exception thrown by the event callback is logged by type name and
            // does not end the connection.
            if (string.Equals(trame.type, "event", StringComparison.Ordinal))
            {
                Ecrire("SOLVEDEX_TEMPS_REEL evenement sujet=" + Propre(trame.topic) + " raison=" + Propre(trame.reason) + " salon=" + (trame.room.Length > 0 ? 1 : 0) + " seq=" + trame.seq.ToString(CultureInfo.InvariantCulture));
                if (surEvenement != null)
                {
                    try
                    {
                        surEvenement(trame.topic, trame.reason, trame.room);
                    }
                    catch (Exception echec)
                    {
                        Ecrire("SOLVEDEX_TEMPS_REEL rappel=evenement echec=" + echec.GetType().Name);
                    }
                }
                return;
            }
            if (string.Equals(trame.type, "bye", StringComparison.Ordinal))
            {
                TraiterLAuRevoir(trame);
                return;
            }
            // Frame types other than hello, event and bye are accepted and only reach the detail
            // log.
            if (journalDeDetail != null)
            {
                try
                {
                    journalDeDetail("SOLVEDEX_TEMPS_REEL trame=" + Propre(trame.type) + " seq=" + trame.seq.ToString(CultureInfo.InvariantCulture));
                }
                catch (Exception)
                {
                }
            }
        }

        private void AccepterLeHello(SolvedexTempsReelTrame trame)
        {
            helloRecu = true;
            // A connection_id that is not in the expected form is logged as the constant "rt_?".
            connexionId = SolvedexTempsReelTrame.IdentifiantPourLeJournal(trame.connection_id);
            sujets.Clear();
            List<string> retenus = new List<string>();
            // Empty names and duplicates are dropped, and the first occurrence keeps its place.
            // Example: topics ["a","","b","a"] gives ["a","b"].
            for (int i = 0; i < trame.topics.Length; i++)
            {
                string nom = trame.topics[i];
                if (nom.Length > 0 && sujets.Add(nom)) retenus.Add(nom);
            }
            sujetsServis = retenus.ToArray();
            // Example: heartbeat 15 and idle timeout 20 give max(20, 2×15) = 30 seconds, before
            // the contract maximum is applied.
            inactiviteToleree = SolvedexTempsReelTrame.InactiviteToleree(trame.heartbeat_seconds, trame.idle_timeout_seconds);
            connecteDepuis = instant;
            dernierSigneDeVie = instant;
            // A new connection gets a fresh stability timer. Pre-hello failures are forgiven at
            // once.
            compteurRemisAZero = false;
            echecsSansHello = 0;
            // The phase becomes Connecte before the hello callback runs, so the callback already
            // sees the topics as served. The callback gets its own copy of the array.
            Passer(SolvedexTempsReelPhase.Connecte, "hello", string.Empty);
            if (surHello != null)
            {
                try
                {
                    surHello((string[])sujetsServis.Clone(), instant);
                }
                catch (Exception echec)
                {
                    Ecrire("SOLVEDEX_TEMPS_REEL rappel=hello echec=" + echec.GetType().Name);
                }
            }
        }

        private void TraiterLeRefus(long statut, string reasonCode, int retryAfterSecondes)
        {
            // Refusals are expected only during a connection attempt. Elsewhere the refusal is
            // treated like any other ending.
            if (phase != SolvedexTempsReelPhase.Connexion)
            {
                Terminer("refus-hors-connexion", string.Empty);
                return;
            }
            string code = reasonCode ?? string.Empty;
            string cause = "refus-" + statut.ToString(CultureInfo.InvariantCulture);
            AbandonnerLaConnexion();

            // 404 and 410 suspend permanently. Nothing in this class lifts that flag.
            if (statut == 404 || statut == 410)
            {
                suspensionPermanente = true;
                Passer(SolvedexTempsReelPhase.Suspendu, cause, code);
                return;
            }
            // 503 with a Retry-After is not counted as a failure. Example: Retry-After 10 with a
            // draw of 0.4 gives 10 × 1.2 = 12 seconds, if 10 is below the contract maximum.
            if (statut == 503 && retryAfterSecondes > 0)
            {
                double attente = Math.Min(retryAfterSecondes, SolvedexTempsReelContrat.RetryAfterIndisponibleMaxiSecondes);
                Attendre(attente * (1.0 + 0.5 * Tirer()), cause, code);
                return;
            }
            echecsConsecutifs++;
            echecsSansHello++;
            // The rejected bearer is recorded before the breaker test, so even a breaker trip
            // blocks reuse of the same token.
            if (statut == 401) bearerRefuse = bearerDeLaTentative;
            // The breaker takes precedence over both token rotation and Retry-After handling.
            if (echecsSansHello >= SolvedexTempsReelContrat.EchecsAvantDisjoncteur)
            {
                SuspendreLeDisjoncteur(cause, code);
                return;
            }
            if (statut == 401)
            {
                ProcedureJeton(cause, code);
                return;
            }
            // Retry-After is honored for 429 only with this reason code, jittered into [r, 1.5r].
            // Any other 429 falls to exponential backoff.
            if (retryAfterSecondes > 0 && statut == 429 && string.Equals(code, "realtime_rate_limited", StringComparison.Ordinal))
            {
                Attendre(retryAfterSecondes * (1.0 + 0.5 * Tirer()), cause, code);
                return;
            }
            AttendreLeRecul(cause, code);
        }

        private void TraiterLAuRevoir(SolvedexTempsReelTrame trame)
        {
            string code = trame.code;
            // A negative retry_after_seconds is treated as absent.
            int retryAfter = Math.Max(0, trame.retry_after_seconds);
            AbandonnerLaConnexion();
            // A bye arrives after a hello, so only echecsConsecutifs grows. A bye never arms the
            // breaker.
            echecsConsecutifs++;

            // Both codes blacklist the bearer used for this connection and start the token
            // procedure.
            if (string.Equals(code, "token_expired", StringComparison.Ordinal) || string.Equals(code, "session_revoked", StringComparison.Ordinal))
            {
                bearerRefuse = bearerDeLaTentative;
                ProcedureJeton("bye", code);
                return;
            }
            // Another session took over. Suspension lasts until the session generation changes.
            if (string.Equals(code, "superseded", StringComparison.Ordinal))
            {
                suspenduPourLaGeneration = true;
                Passer(SolvedexTempsReelPhase.Suspendu, "bye", code);
                return;
            }
            if (string.Equals(code, "protocol_retired", StringComparison.Ordinal))
            {
                suspensionPermanente = true;
                Passer(SolvedexTempsReelPhase.Suspendu, "bye", code);
                return;
            }
            // The restart wait is spread over [r, 3r]. Example: r = 5 with a draw of 0.5 gives 5 +
            // 5 = 10 seconds.
            if (retryAfter > 0 && string.Equals(code, "server_restart", StringComparison.Ordinal))
            {
                Attendre(retryAfter + 2.0 * retryAfter * Tirer(), "bye", code);
                return;
            }
            if (retryAfter > 0 && string.Equals(code, "unavailable", StringComparison.Ordinal))
            {
                Attendre(retryAfter * (1.0 + 0.5 * Tirer()), "bye", code);
                return;
            }
            AttendreLeRecul("bye", code);
        }

        private void Terminer(string causeDeFin, string detail)
        {
            // A connected failure goes to backoff. A connecting failure counts toward the breaker.
            // In other phases any leftover connection is simply dropped.
            if (phase == SolvedexTempsReelPhase.Connecte)
            {
                AbandonnerLaConnexion();
                echecsConsecutifs++;
                AttendreLeRecul(causeDeFin, detail);
            }
            else if (phase == SolvedexTempsReelPhase.Connexion) EchouerSansHello(causeDeFin, detail);
            else AbandonnerLaConnexion();
        }

        /// <summary>
        /// Example: if EchecsAvantDisjoncteur were 3, the third consecutive attempt ending before a
        /// hello would suspend on the breaker instead of waiting.
        /// </summary>
        private void EchouerSansHello(string causeDEchec, string detail)
        {
            AbandonnerLaConnexion();
            echecsConsecutifs++;
            echecsSansHello++;
            if (echecsSansHello >= SolvedexTempsReelContrat.EchecsAvantDisjoncteur)
            {
                SuspendreLeDisjoncteur(causeDEchec, detail);
                return;
            }
            AttendreLeRecul(causeDEchec, detail);
        }

        private void ProcedureJeton(string causeDuJeton, string codeDuJeton)
        {
            // If the platform already holds a different bearer, it is used right away instead of
            // requesting a rotation.
            string actuel = LireChaine(lireBearer);
            if (actuel.Length > 0 && !string.Equals(actuel, bearerRefuse, StringComparison.Ordinal))
            {
                ReconnecterToutDeSuite("jeton-neuf", codeDuJeton);
                return;
            }
            // Any older rotation is invalidated first, and its token value is then captured. Only
            // a callback carrying this value is honored.
            InvaliderLaRotation();
            rotationEnCours = true;
            int jeton = jetonDeRotation;
            // An infinite deadline keeps the waiting phase from retrying on its own. Only
            // SurRotation or a disengagement ends the wait.
            prochaineTentative = double.PositiveInfinity;
            Passer(SolvedexTempsReelPhase.Attente, "jeton-rotation", codeDuJeton);

            bool rendu = false;
            try
            {
                // The callback may run synchronously inside rotation or later. The rendu flag lets
                // only the first report through, whether it is the callback or the exception path
                // below.
                rotation(delegate(bool reussie)
                {
                    if (rendu) return;
                    rendu = true;
                    SurRotation(jeton, reussie);
                });
            }
            catch (Exception)
            {
                // A rotation delegate that throws before reporting counts as a failed rotation.
                if (!rendu)
                {
                    rendu = true;
                    SurRotation(jeton, false);
                }
            }
        }

        private void SurRotation(int jeton, bool reussie)
        {
            // A stale token means an attempt, a wait or a disengagement has superseded this
            // rotation.
            if (jeton != jetonDeRotation || !rotationEnCours) return;
            rotationEnCours = false;
            // If the state left the waiting phase meanwhile, only the rotation flag is cleared.
            if (phase != SolvedexTempsReelPhase.Attente) return;
            instant = horloge();
            string nouveau = LireChaine(lireBearer);
            // Success needs both the report and a non-empty bearer that differs from the rejected
            // one.
            if (reussie && nouveau.Length > 0 && !string.Equals(nouveau, bearerRefuse, StringComparison.Ordinal))
            {
                ReconnecterToutDeSuite("jeton-rotation-reussie", string.Empty);
                return;
            }
            // Inactive with an unchanged bearer: later pumps stay blocked as "bearer-refuse" until
            // the bearer or the generation changes.
            Passer(SolvedexTempsReelPhase.Inactif, reussie ? "jeton-inchange" : "jeton-rotation-echouee", string.Empty);
        }

        private void ReconnecterToutDeSuite(string causeDeReprise, string codeDeReprise)
        {
            // Iterating backwards lets RemoveAt prune old entries without skipping any.
            for (int i = reconnexionsImmediates.Count - 1; i >= 0; i--)
                if (instant - reconnexionsImmediates[i] >= SolvedexTempsReelContrat.FenetreDesReconnexionsImmediatesSecondes) reconnexionsImmediates.RemoveAt(i);
            // Once the window is full, the reconnection falls back to backoff, and the cause gets
            // the "-plafond" suffix.
            if (reconnexionsImmediates.Count >= SolvedexTempsReelContrat.ReconnexionsImmediatesMaxi)
            {
                AttendreLeRecul(causeDeReprise + "-plafond", codeDeReprise);
                return;
            }
            reconnexionsImmediates.Add(instant);
            Tenter(causeDeReprise);
        }

        private void InvaliderLaRotation()
        {
            jetonDeRotation++;
            rotationEnCours = false;
        }

        private void AttendreLeRecul(string causeDAttente, string codeDAttente)
        {
            // The delay grows with echecsConsecutifs, which the callers have already incremented
            // for this failure.
            Attendre(DelaiDeRecul(echecsConsecutifs, Tirer()), causeDAttente, codeDAttente);
        }

        /// <summary>
        /// Calcul pur du recul : un échec donne un tirage dans [0,5 ; 1] secondes, le
        /// plafond doublant par échec jusqu’à une minute.
        /// </summary>
        public static double DelaiDeRecul(int echecs, double tirage)
        {
            // Zero or negative counts behave like the first failure. The exponent is capped at 30
            // before Math.Pow.
            int numero = Math.Max(1, echecs);
            // With base B and cap C, the third failure gives min(C, 4B).
            double plafond = Math.Min(SolvedexTempsReelContrat.ReculPlafondSecondes, SolvedexTempsReelContrat.ReculDeBaseSecondes * Math.Pow(2.0, Math.Min(numero - 1, 30)));
            double fraction = Math.Max(0.0, Math.Min(1.0, tirage));
            // The result lies in [plafond/2, plafond]. Example: plafond 8 with a draw of 0.25
            // gives 4 + 1 = 5 seconds. The draw is clamped to [0,1].
            return plafond / 2.0 + fraction * plafond / 2.0;
        }

        private void Attendre(double delai, string causeDAttente, string codeDAttente)
        {
            InvaliderLaRotation();
            // A zero or negative delay makes the next pump in the waiting phase retry immediately.
            prochaineTentative = instant + Math.Max(0.0, delai);
            Passer(SolvedexTempsReelPhase.Attente, causeDAttente, codeDAttente);
        }

        private void SuspendreLeDisjoncteur(string causeDEchec, string detail)
        {
            InvaliderLaRotation();
            disjoncteurArme = true;
            // Pomper disarms the breaker once the clock reaches this instant. A resume disarms it
            // earlier.
            finDuDisjoncteur = instant + SolvedexTempsReelContrat.DisjoncteurSecondes;
            Passer(SolvedexTempsReelPhase.Suspendu, "disjoncteur-" + causeDEchec, detail);
        }

        private void ChangerDeGeneration(int generation)
        {
            generationConnue = generation;
            // A new session generation forgives the rejected bearer and the immediate-reconnection
            // history. The breaker and permanent suspension are kept.
            bearerRefuse = null;
            reconnexionsImmediates.Clear();
            suspenduPourLaGeneration = false;
            // An engaged state is dropped to inactive, and the next pump reconnects with the new
            // session's credentials.
            if (EstEngage()) Desengager("generation");
            else if (phase == SolvedexTempsReelPhase.Suspendu && !EstSuspendu())
                Passer(SolvedexTempsReelPhase.Inactif, "generation", string.Empty);
        }

        private void Desengager(string causeDArret)
        {
            // The connection is dropped before the phase changes, so the loss callback fired by
            // Passer never sees a live connection.
            AbandonnerLaConnexion();
            InvaliderLaRotation();
            Passer(SolvedexTempsReelPhase.Inactif, causeDArret, string.Empty);
        }

        private void AbandonnerLaConnexion()
        {
            // Both fields are cleared before Abandonner is called, so any callback it triggers
            // fails the Courant check. Exceptions thrown by Abandonner are ignored.
            ISolvedexTempsReelConnexion active = connexion;
            connexion = null;
            recepteur = null;
            if (active == null) return;
            try
            {
                active.Abandonner();
            }
            catch (Exception)
            {
            }
        }

        private void Passer(SolvedexTempsReelPhase nouvelle, string nouvelleCause, string nouveauCode)
        {
            SolvedexTempsReelPhase precedente = phase;
            string cause = nouvelleCause ?? string.Empty;
            string code = nouveauCode ?? string.Empty;
            // Logging happens only on a real change. Repeated transitions with identical phase,
            // cause and code stay silent.
            bool changees = precedente != nouvelle || !string.Equals(this.cause, cause, StringComparison.Ordinal) || !string.Equals(this.code, code, StringComparison.Ordinal);
            phase = nouvelle;
            this.cause = cause;
            this.code = code;

            // Leaving the connected phase clears the served topics and the id, so SujetsServis and
            // CouvreLeSujet never report a dead connection.
            bool etaitConnecte = precedente == SolvedexTempsReelPhase.Connecte && nouvelle != SolvedexTempsReelPhase.Connecte;
            if (etaitConnecte)
            {
                sujets.Clear();
                sujetsServis = AucunSujet;
                connexionId = string.Empty;
            }
            // helloRecu survives only while connecting or connected, so a later attempt starts by
            // expecting a hello.
            if (nouvelle != SolvedexTempsReelPhase.Connecte && nouvelle != SolvedexTempsReelPhase.Connexion) helloRecu = false;

            if (changees) Ecrire(LigneDEtat());
            // The loss callback runs after the state line is logged and receives the clock time.
            // Its exceptions are logged by type name only.
            if (etaitConnecte && surPerte != null)
            {
                try
                {
                    surPerte(instant);
                }
                catch (Exception echec)
                {
                    Ecrire("SOLVEDEX_TEMPS_REEL rappel=perte echec=" + echec.GetType().Name);
                }
            }
        }

        private string LigneDEtat()
        {
            StringBuilder texte = new StringBuilder(160);
            texte.Append("SOLVEDEX_TEMPS_REEL");
            texte.Append(" etat=").Append(NomDeLaPhase(phase));
            texte.Append(" cause=").Append(Propre(cause));
            // Fields that are empty are printed as "-".
            texte.Append(" connexion=").Append(connexionId.Length > 0 ? connexionId : "-");
            texte.Append(" code=").Append(code.Length > 0 ? Propre(code) : "-");
            texte.Append(" echecs=").Append(echecsConsecutifs.ToString(CultureInfo.InvariantCulture)).Append('/').Append(echecsSansHello.ToString(CultureInfo.InvariantCulture));
            // Extra detail per phase. Waiting shows "rotation" or the seconds left, for example
            // 12.34 left prints "12.3s". Connected shows topics and tolerance. Suspended shows
            // "redemarrage", "generation" or the breaker seconds left.
            if (phase == SolvedexTempsReelPhase.Attente)
                texte.Append(" attente=").Append(rotationEnCours ? "rotation" : Math.Max(0.0, prochaineTentative - instant).ToString("0.0", CultureInfo.InvariantCulture) + "s");
            else if (phase == SolvedexTempsReelPhase.Connecte)
            {
                texte.Append(" sujets=").Append(sujetsServis.Length != 0 ? Propre(string.Join(",", sujetsServis)) : "-");
                texte.Append(" inactivite=").Append(inactiviteToleree.ToString("0", CultureInfo.InvariantCulture)).Append('s');
            }
            else if (phase == SolvedexTempsReelPhase.Suspendu)
                texte.Append(" suspension=").Append(suspensionPermanente ? "redemarrage" : suspenduPourLaGeneration ? "generation" : (finDuDisjoncteur - instant).ToString("0", CultureInfo.InvariantCulture) + "s");
            return texte.ToString();
        }

        public static string NomDeLaPhase(SolvedexTempsReelPhase valeur)
        {
            // Inactif and any value not listed here are both named "inactif".
            switch (valeur)
            {
                case SolvedexTempsReelPhase.Connexion: return "connexion";
                case SolvedexTempsReelPhase.Connecte: return "connecte";
                case SolvedexTempsReelPhase.Attente: return "attente";
                case SolvedexTempsReelPhase.Suspendu: return "suspendu";
                default: return "inactif";
            }
        }

        /// <summary>
        /// Valeur réduite à une suite visible dans le journal et la ligne d’état. Les
        /// valeurs reproduites (sujets, causes, codes) sont restreintes à un jeu ASCII
        /// fermé et à 64 caractères ; tout ce qui n’y appartient pas est remplacé.
        /// </summary>
        public static string Propre(string valeur)
        {
            // Examples: null gives "-", "a b" gives "a?b", and a 70-character value keeps 64
            // characters followed by '~'.
            if (string.IsNullOrEmpty(valeur)) return "-";
            int longueur = Math.Min(valeur.Length, 64);
            StringBuilder texte = new StringBuilder(longueur);
            for (int i = 0; i < longueur; i++)
            {
                char c = valeur[i];
                bool fermee = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-' || c == '.' || c == ',' || c == ':';
                texte.Append(fermee ? c : '?');
            }
            if (valeur.Length > longueur) texte.Append('~');
            return texte.ToString();
        }

        private void Ecrire(string ligne)
        {
            // A journal that is missing or throws never interrupts the state machine.
            if (journal == null) return;
            try
            {
                journal(ligne);
            }
            catch (Exception)
            {
            }
        }

        private double Tirer()
        {
            double tirage;
            try
            {
                tirage = hasard();
            }
            catch (Exception)
            {
                tirage = 0.5;
            }
            // A throwing or NaN source yields the midpoint 0.5. Any other value is clamped into
            // [0,1].
            if (double.IsNaN(tirage)) return 0.5;
            return Math.Max(0.0, Math.Min(1.0, tirage));
        }

        private int LireLaGeneration()
        {
            try
            {
                return generationDeSession();
            }
            catch (Exception)
            {
                // On failure the known generation is returned, so a throwing source never looks
                // like a generation change. During construction that value is still 0.
                return generationConnue;
            }
        }

        private static bool LireBooleen(Func<bool> source)
        {
            try
            {
                return source();
            }
            catch (Exception)
            {
                // A throwing condition reads as false, which Empechement reports as a blocker.
                return false;
            }
        }

        private static string LireChaine(Func<string> source)
        {
            // A null delegate, a null result or an exception all read as empty. This covers the
            // optional deviceId.
            if (source == null) return string.Empty;
            try
            {
                return source() ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Relays transport callbacks to the state machine. It is created per attempt, and a stale
        /// instance turns every call into a no-op.
        /// </summary>
        private sealed class Recepteur : ISolvedexTempsReelRecepteur
        {
            private readonly SolvedexTempsReelEtat etat;

            internal ISolvedexTempsReelConnexion Connexion;

            internal Recepteur(SolvedexTempsReelEtat etat)
            {
                this.etat = etat;
            }

            /// <summary>
            /// Current only while its own connection is set and both it and that connection are
            /// still the state machine's active pair.
            /// </summary>
            private bool Courant { get { return Connexion != null && ReferenceEquals(etat.connexion, Connexion) && ReferenceEquals(etat.recepteur, this); } }

            public void SurSigneDeVie()
            {
                // A heartbeat only refreshes the timestamp, using the instant of the pump in
                // progress.
                if (Courant) etat.dernierSigneDeVie = etat.instant;
            }

            public void SurTrame(string charge)
            {
                if (Courant) etat.TraiterLaTrame(charge);
            }

            public void SurRefus(long statut, string reasonCode, int retryAfterSecondes)
            {
                if (Courant) etat.TraiterLeRefus(statut, reasonCode, retryAfterSecondes);
            }

            public void SurFin(string detail)
            {
                // Transport-supplied detail passes through Propre before it becomes the transition
                // code.
                if (Courant) etat.Terminer("fin", Propre(detail));
            }

            public void SurErreurDeProtocole(string detail)
            {
                if (Courant) etat.Terminer("protocole", Propre(detail));
            }
        }
    }
}
