using System;
using System.Globalization;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Transport;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>Politique basse du retour client v34.</summary>
    public static class OnlineRejoinClientPolicy
    {
        /// <summary>
        /// Reuse needs at least this much TTL left. For a ticket expiring at 100 s, it is reused at
        /// now = 90 s but not at 91 s.
        /// </summary>
        public const double TicketReuseMarginSeconds = 10d;
        public const double TicketReplayBackoffSeconds = 5d;
        public const int TicketReplaysBeforeNewTicket = 2;
        public const string TicketReplayCause = "billet-rejoue";
        /// <summary>
        /// With a limit of 2, counted failures 1 and 2 pass and the third turns terminal (see
        /// OnlineRejoinValidationBudget).
        /// </summary>
        public const int ValidationFailureLimitPerMatch = 2;
        public const double WaitingSafetyCapSeconds = 600d;
        public const double DepartureAckGraceSeconds = 1d;
        public const double RejoinConnectTimeoutSeconds = 10d;
        public const double RejoinHandshakeTimeoutSeconds = 12d;
        public const double ContentHoldSafetySeconds = 20d;
        public const double DefaultRateLimitSeconds = 5d;
        public const double MaximumRetryAfterSeconds = 3600d;
        public const int InertConsecutiveFailureLimit = 20;
        public const double ScheduleSteadySeconds = 5d;
        public const string PlayerSessionMissingCode = "session-du-joueur-absente";
        public const string OtherProtocolCause = "retour-non-supporte:autre-protocole";

        /// <summary>
        /// Indexed by the zero-based count of consecutive failures. Past the end,
        /// ScheduleSteadySeconds applies.
        /// </summary>
        private static readonly double[] ScheduleHead = { 0d, 1d, 2d, 4d };

        // Causes réseau d'une perte : transitoires.
        private static readonly string[] NetworkLossTokens =
        {
            "server-disconnected", "server-activity-timeout", "rejoin-absence-notice",
            "snapshot-decode-persistent", "snapshot-match-block-missing", "snapshot-self-exact-missing",
            "rejoin-waiting-cap", "dev-black-hole",
        };

        // Causes terminales d'une perte.
        private static readonly string[] TerminalLossTokens =
        {
            "rejoin-waiting-closed", "voluntary-departure", "version-rejected", "catalog-fingerprint-mismatch",
        };

        /// <summary>
        /// Retard minimal d'un échec, en secondes, selon le rang d'échec consécutif ZÉRO-BASÉ :
        /// 0, 1, 2, 4 puis 5 sans limite.
        /// </summary>
        public static double ScheduleDelaySeconds(int failedAttempts)
        {
            // A negative count is treated as the first failure: no delay.
            if (failedAttempts < 0) return ScheduleHead[0];
            // Worked values: 0→0, 1→1, 2→2, 3→4, and 4 or more → 5 s.
            return failedAttempts < ScheduleHead.Length ? ScheduleHead[failedAttempts] : ScheduleSteadySeconds;
        }

        /// <summary>
        /// Retard effectif : l'annonce du serveur (<c>Retry-After</c>, champ <c>retryAfterSeconds</c>)
        /// ne réduit JAMAIS le seau. Elle ne l'élève qu'au-delà, bornée par <see cref="MaximumRetryAfterSeconds"/>
        /// contre une valeur aberrante.
        /// </summary>
        public static double ResolveRetryDelaySeconds(int failedAttempts, double minimumDelaySeconds)
        {
            double scheduleDelay = ScheduleDelaySeconds(failedAttempts);
            // A NaN, infinite or non-positive minimum falls back to the schedule alone.
            if (double.IsNaN(minimumDelaySeconds) || double.IsInfinity(minimumDelaySeconds) || minimumDelaySeconds <= 0d)
            {
                return scheduleDelay;
            }

            // Examples: after 1 failure, a minimum of 30 gives 30 and a minimum of 7200 gives
            // 3600. After 3 failures, a minimum of 0.5 gives 4.
            return Math.Max(scheduleDelay, Math.Min(minimumDelaySeconds, MaximumRetryAfterSeconds));
        }

        /// <summary>
        /// Lit un <c>Retry-After</c> en DELTASECONDS (RFC 9110 §10.2.3), borné. Une valeur absente,
        /// non numérique ou nulle vaut 0 : l'appelant retombe alors sur le seau.
        /// </summary>
        public static double ParseRetryAfterSeconds(string headerValue)
        {
            if (string.IsNullOrWhiteSpace(headerValue))
            {
                return 0d;
            }

            long seconds;
            // NumberStyles.None rejects signs, decimals and the HTTP-date form. So "120" gives
            // 120, "1.5" or "-3" gives 0, and "99999" gives 3600.
            return long.TryParse(headerValue.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out seconds) && seconds > 0
                ? Math.Min((double)seconds, MaximumRetryAfterSeconds)
                : 0d;
        }

        /// <summary>
        /// Extrait le jeton canonique d'une raison de perte. Le transport y colle parfois le
        /// nom de l'exception en préfixe : on ne classe alors que la partie qui le suit.
        /// </summary>
        public static string ExtractLossToken(string reason)
        {
            if (string.IsNullOrEmpty(reason))
            {
                return string.Empty;
            }

            // Example: "SocketException: server-disconnected detail" gives "server-disconnected".
            string text = reason.Trim();
            int tokenStart = 0;
            while (tokenStart < text.Length && !char.IsWhiteSpace(text[tokenStart]))
            {
                tokenStart++;
            }

            int colon = text.IndexOf(':');
            // The prefix is stripped only when the colon falls inside the first word and that word
            // ends in "Exception". A token such as "x-begin-send:y" keeps its colon.
            if (colon > 0 && colon < tokenStart && text.Substring(0, colon).EndsWith("Exception", StringComparison.Ordinal))
            {
                text = text.Substring(colon + 1).TrimStart();
            }

            int tokenEnd = 0;
            while (tokenEnd < text.Length && !char.IsWhiteSpace(text[tokenEnd]))
            {
                tokenEnd++;
            }

            // Only the first word survives, so trailing detail is dropped. Whitespace-only input
            // gives an empty token.
            return text.Substring(0, tokenEnd);
        }

        /// <summary>Classe une perte de session selon son jeton.</summary>
        public static OnlineRejoinDecision ClassifySessionLoss(string reason)
        {
            string token = ExtractLossToken(reason);
            if (token.Length == 0)
            {
                // Une perte sans cause audible ne boucle pas éternellement : elle compte.
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, "perte-inconnue", countsAsValidationFailure: true);
            }

            // Terminal tokens are checked first. Version and catalogue mismatches ask for an
            // update instead of a plain stop.
            for (int i = 0; i < TerminalLossTokens.Length; i++)
            {
                if (string.Equals(token, TerminalLossTokens[i], StringComparison.Ordinal))
                {
                    return OnlineRejoinDecision.Of(
                        token == "version-rejected" || token == "catalog-fingerprint-mismatch"
                            ? OnlineRejoinVerdict.TerminalUpdate
                            : OnlineRejoinVerdict.Terminal,
                        token);
                }
            }

            // Any peer-left slot becomes "session-terminale", which TakeLoss treats as already
            // settled and does not hand to EndSession.
            if (token.StartsWith("peer-left-slot-", StringComparison.Ordinal))
            {
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, "session-terminale");
            }

            for (int i = 0; i < NetworkLossTokens.Length; i++)
            {
                if (string.Equals(token, NetworkLossTokens[i], StringComparison.Ordinal))
                {
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, token);
                }
            }

            // The index must be above 0, so the marker has to follow a prefix. A token that starts
            // with the marker falls to the counted default.
            if (token.IndexOf("-begin-send:", StringComparison.Ordinal) > 0
                || token.IndexOf("-end-send:", StringComparison.Ordinal) > 0)
            {
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, "envoi-refuse-par-le-transport");
            }

            // Inconnu : transitoire, compté, jamais silencieux.
            return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, "validation:" + token, countsAsValidationFailure: true);
        }

        /// <summary>Classe un échec de lobby ou un refus d'admission.</summary>
        public static OnlineRejoinDecision ClassifyLobbyFailure(string failureReason, JoinAdmissionReason refusal)
        {
            // An admission refusal overrides whatever failure text came with it.
            if (refusal != JoinAdmissionReason.None)
            {
                return ClassifyAdmissionRefusal(refusal);
            }

            // A null reason behaves like an empty one and lands in the counted default as
            // "validation:inconnue".
            string reason = failureReason ?? string.Empty;
            switch (reason)
            {
                case "version-rejected":
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.TerminalUpdate, "version-refusee");
                case "catalog-fingerprint-mismatch":
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.TerminalUpdate, "catalogue-refuse");
                case "connect-timeout":
                case "connect-invalid":
                case "connect-setup-error":
                case "utp-endpoint-rejected":
                case "transport-disconnect":
                case "transport-error":
                case "handshake-timeout":
                case "peer-timeout":
                case "lobby-timeout":
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, "reseau:" + reason);
                case "admission-proof-failed":
                    // A failed proof needs a new ticket and also counts against the budget.
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.RetryWithNewTicket, "preuve-impossible",
                        countsAsValidationFailure: true);
                default:
                    // Révocation, identité, contrat : transitoire, compté.
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry,
                        "validation:" + (reason.Length == 0 ? "inconnue" : reason), countsAsValidationFailure: true);
            }
        }

        /// <summary>
        /// Refus d'ADMISSION sur un siège ENCORE détenu, classé par son <see cref="JoinAdmissionReason"/>.
        /// </summary>
        public static OnlineRejoinDecision ClassifyAdmissionRefusal(JoinAdmissionReason refusal)
        {
            switch (refusal)
            {
                case JoinAdmissionReason.RejoinMatchOver:
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, "match-termine");
                case JoinAdmissionReason.RejoinNotParticipant:
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, "pas-participant");
                case JoinAdmissionReason.RejoinSeatLeft:
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, "siege-quitte");
                case JoinAdmissionReason.RejoinSeatBusy:
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, "siege-occupe");
                case JoinAdmissionReason.RejoinCapacity:
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, "capacite");
                case JoinAdmissionReason.TicketReplay:
                    // Passager bénin : attente de rejeu, hors budget de validation ; la boucle
                    // exige un nouveau ticket après des rejeux consécutifs.
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, TicketReplayCause,
                        minimumDelaySeconds: TicketReplayBackoffSeconds);
                case JoinAdmissionReason.AccountDuplicate:
                    // Cause distincte, hors budget de validation.
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, "compte-deja-admis");
                case JoinAdmissionReason.TicketExpired:
                    // Jeton expiré : un nouveau ticket, sans compter contre le budget de validation.
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.RetryWithNewTicket, "billet-expire");
                // An expired admission retries uncounted, with no demand for a new ticket.
                case JoinAdmissionReason.AdmissionExpired:
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, "tentative-expiree");
                case JoinAdmissionReason.None:
                    // Refus sans raison : compté contre le budget de validation.
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, "aucune-raison",
                        countsAsValidationFailure: true);
                // Any other refusal value demands a new ticket and counts.
                default:
                    // Nom lisible plutôt que le code numérique seul.
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.RetryWithNewTicket,
                        "admission-" + JoinAdmissionReasonCode.Describe(refusal), countsAsValidationFailure: true);
            }
        }

        /// <summary>
        /// Refus signalant que le binaire ou son contenu doit être mis à jour.
        /// </summary>
        public static bool IsUpdateRefusal(string reasonCode)
        {
            // Exact ordinal matches; null gives false. Callers check this before the status, so an
            // update instruction wins over any status.
            return reasonCode == "content_release_mismatch"
                || reasonCode == "shell_update_required"
                || reasonCode == "match_release_unavailable"
                || reasonCode == "session_content_release_outdated"
                || reasonCode == "protocol_version_incompatible"
                || reasonCode == "queue_protocol_unsupported";
        }

        /// <summary>
        /// Issue d'un refus du ticket de reprise, classée par statut HTTP et code de raison.
        /// </summary>
        public static OnlineRejoinDecision ClassifyRejoinTicketFailure(long status, string reasonCode, double retryAfterSeconds)
        {
            string reason = reasonCode ?? string.Empty;
            if (IsUpdateRefusal(reason))
            {
                // Prioritaire : un binaire trop vieux ne réessaie pas.
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.TerminalUpdate, "mise-a-jour:" + reason);
            }

            if (reason == PlayerSessionMissingCode)
            {
                // La session locale n'est plus acceptée : rien à re-demander.
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, "compte-deconnecte");
            }

            // Must stay ahead of the generic 404 below, or a pending grant would end the campaign.
            if (status == 404 && reason == "grant_pending")
            {
                // L'instance ne connaît PAS encore le grant : TRANSITOIRE, jamais confondu
                // avec un refus de participant.
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, "grant-en-attente");
            }

            if (status == 404)
            {
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, "pas-participant");
            }

            // Only seat_left is told apart; any other 410 reason reads as a finished match.
            if (status == 410)
            {
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal,
                    reason == "seat_left" ? "siege-quitte" : "match-termine");
            }

            // A 409 with any other reason falls through to the counted default.
            if (status == 409 && reason == "rejoin_unsupported")
            {
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, "retour-non-supporte");
            }

            if (status == 409 && reason == "rejoin_protocol_mismatch")
            {
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, OtherProtocolCause);
            }

            if (status == 429)
            {
                // Seau épuisé : attente annoncée, sans budget brûlé.
                double wait = retryAfterSeconds > 0d && !double.IsNaN(retryAfterSeconds) && !double.IsInfinity(retryAfterSeconds)
                    ? retryAfterSeconds : DefaultRateLimitSeconds;
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, "seau-epuise", minimumDelaySeconds: wait);
            }

            if (status == 403)
            {
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, "compte-" + (reason.Length == 0 ? "refuse" : reason));
            }

            if (status == 422)
            {
                // Clé refusée : nouveau ticket, compté.
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.RetryWithNewTicket,
                    "cle-refusee", countsAsValidationFailure: true);
            }

            // Status 0 is reported as unreachable. These retries never count against the budget.
            if (status == 0 || status == 401 || status >= 500)
            {
                // Backend injoignable, non autorisé ou en erreur : transitoire.
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry,
                    status == 0 ? "backend-injoignable" : "backend-" + status);
            }

            // Statut inattendu : transitoire, compté.
            return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, "backend-" + status + (reason.Length == 0 ? string.Empty : ":" + reason),
                countsAsValidationFailure: true);
        }

        /// <summary>
        /// VERSION DU PROTOCOLE de la partie : seul le protocole 34 est rejoignable.
        /// </summary>
        public static bool IsRejoinableProtocol(int matchProtocolVersion) => matchProtocolVersion == NetProtocolVersion.Current;

        /// <summary>
        /// Sortie PROPRE d'un match au protocole divergent.
        /// </summary>
        public static bool TryRefuseOtherProtocol(int matchProtocolVersion, out OnlineRejoinDecision decision)
        {
            if (IsRejoinableProtocol(matchProtocolVersion))
            {
                // On false the decision is default, meaning Retry with a null cause, and must not
                // be acted on.
                decision = default(OnlineRejoinDecision);
                return false;
            }

            // Cause example: "retour-non-supporte:autre-protocole:<version>".
            decision = OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal,
                OtherProtocolCause + ":" + matchProtocolVersion.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>Classifie l'issue de la recherche du match actif.</summary>
        public static OnlineRejoinDecision ClassifyActiveMatchFailure(long status, string reasonCode)
        {
            string reason = reasonCode ?? string.Empty;
            // Same precedence as for ticket failures: update first, then a missing player session.
            if (IsUpdateRefusal(reason))
            {
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.TerminalUpdate, "mise-a-jour:" + reason);
            }

            if (reason == PlayerSessionMissingCode)
            {
                // La session locale n'est plus acceptée : rien à re-demander.
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, "compte-deconnecte");
            }

            if (status == 204)
            {
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, "aucune-partie-a-rejoindre");
            }

            if (status == 403)
            {
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, "compte-" + (reason.Length == 0 ? "refuse" : reason));
            }

            // Every other status, including 401, 404 and 429, is a plain uncounted retry.
            return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, status == 0 ? "backend-injoignable" : "backend-" + status);
        }

        /// <summary>Échéance du ticket : instant de réception plus sa durée de vie.</summary>
        public static double ResolveTicketExpirySeconds(double receivedAtSeconds, int ticketTtlSeconds)
        {
            // A negative TTL is clamped to 0, so the ticket expires on receipt and is never
            // reused.
            return receivedAtSeconds + Math.Max(0, ticketTtlSeconds);
        }

        /// <summary>Le ticket courant peut encore être employé : porté, jamais consommé, marge devant l'expiry.</summary>
        public static bool ShouldReuseTicket(bool hasTicket, bool consumedByAdmission, double expiresAtSeconds, double nowSeconds)
        {
            // A NaN expiry is never reused. A consumed ticket is never reused, whatever its TTL.
            return hasTicket && !consumedByAdmission
                && !double.IsNaN(expiresAtSeconds)
                && (expiresAtSeconds - nowSeconds) >= TicketReuseMarginSeconds;
        }

        /// <summary>Au-delà, la perte est définitive : rien n'attend éternellement un retour.</summary>
        public static bool IsWaitingCapExceeded(double waitingSinceSeconds, double nowSeconds)
        {
            // A NaN start never trips the cap. Otherwise the loss is final once 600 s have passed.
            return !double.IsNaN(waitingSinceSeconds)
                && (nowSeconds - waitingSinceSeconds) >= WaitingSafetyCapSeconds;
        }

        /// <summary>
        /// Intention de pause : arrière-plan (pause) ou premier plan (reprise).
        /// </summary>
        public static ClientIntentCode ResolvePauseIntent(bool paused)
        {
            return paused ? ClientIntentCode.Background : ClientIntentCode.Foreground;
        }

        /// <summary>
        /// L'intention de pause n'est envoyée qu'à un runtime actif sur plateforme mobile, sans départ
        /// demandé, et pour un client de retour seulement une fois assis.
        /// </summary>
        public static bool ShouldSendPauseIntent(bool runtimeLive, bool mobilePlatform, bool rejoinClient, bool seated, bool departureRequested)
        {
            // A client that is not rejoining sends regardless of seating. A requested departure
            // always suppresses the intent.
            return runtimeLive && mobilePlatform && !departureRequested && (!rejoinClient || seated);
        }

        /// <summary>Libellé lisible d'un verdict.</summary>
        public static string Label(OnlineRejoinVerdict verdict)
        {
            switch (verdict)
            {
                case OnlineRejoinVerdict.Retry:
                    return "transitoire";
                case OnlineRejoinVerdict.RetryWithNewTicket:
                    return "billet-neuf";
                case OnlineRejoinVerdict.Terminal:
                    return "terminal";
                case OnlineRejoinVerdict.TerminalUpdate:
                    return "terminal-mise-a-jour";
                default:
                    return "inconnu";
            }
        }

        /// <summary>Libellé lisible d'une phase du client de retour.</summary>
        public static string Label(OnlineRejoinClientPhase phase)
        {
            switch (phase)
            {
                case OnlineRejoinClientPhase.None: return "aucun";
                case OnlineRejoinClientPhase.Waiting: return "attente";
                case OnlineRejoinClientPhase.Invited: return "invite";
                case OnlineRejoinClientPhase.Loading: return "chargement";
                case OnlineRejoinClientPhase.Loaded: return "charge";
                case OnlineRejoinClientPhase.Seated: return "assis";
                default: return "inconnu";
            }
        }
    }

    /// <summary>Plafond dur de défaillances de VALIDATION par match (2 par défaut).</summary>
    public sealed class OnlineRejoinValidationBudget
    {
        public OnlineRejoinValidationBudget(int limit = OnlineRejoinClientPolicy.ValidationFailureLimitPerMatch)
        {
            // A negative limit is clamped to 0, which makes the very first counted failure
            // terminal.
            this.limit = Math.Max(0, limit);
        }

        private readonly int limit;

        public int Count { get; private set; }

        public int Limit => limit;

        /// <summary>Décompte une défaillance de validation ; au-delà du plafond, le verdict devient terminal.</summary>
        public OnlineRejoinDecision Apply(OnlineRejoinDecision decision)
        {
            // Terminal or uncounted decisions pass through and do not advance Count.
            if (!decision.CountsAsValidationFailure || decision.IsTerminal)
            {
                return decision;
            }

            Count++;
            // With a limit of 2, Counts 1 and 2 pass and Count 3 turns terminal. Count keeps
            // rising on later calls until Reset.
            if (Count <= limit)
            {
                return decision;
            }

            // Example cause: "validation-epuisee:validation:inconnue".
            return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, "validation-epuisee:" + (decision.Cause ?? "inconnue"));
        }

        public void Reset() => Count = 0;
    }

    /// <summary>
    /// Matchs définitivement masqués par le client, avec leur cause.
    /// </summary>
    public static class OnlineRejoinMatchMask
    {
        /// <summary>
        /// Process-wide and static: masks outlive every session and campaign. Only ClearForTests
        /// empties it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> masked
            = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);

        public static int Count => masked.Count;

        public static void Mask(string matchId, string cause)
        {
            // A null or empty id is ignored. Masking again overwrites the cause, and a null cause
            // is stored as "masque".
            if (string.IsNullOrEmpty(matchId))
            {
                return;
            }

            masked[matchId] = cause ?? "masque";
        }

        public static bool IsMasked(string matchId)
        {
            return !string.IsNullOrEmpty(matchId) && masked.ContainsKey(matchId);
        }

        public static string CauseOf(string matchId)
        {
            // Null when the match is not masked.
            return string.IsNullOrEmpty(matchId) || !masked.TryGetValue(matchId, out string cause) ? null : cause;
        }

        public static void ClearForTests() => masked.Clear();
    }

    /// <summary>Politique pure d'adoption du retour v28 : contrat de l'acceptation, roster et démarrage.</summary>
    public static class OnlineRejoinAdoptionPolicy
    {
        /// <summary>
        /// Contrat de l'acceptation : siège et nombre de sièges valides, nombre de sièges et siège
        /// conformes aux attentes quand elles sont connues (valeur négative : non vérifié).
        /// </summary>
        public static string DescribeAcceptedViolation(in RejoinAcceptedV28 accepted, int expectedSlot, int expectedActorCount)
        {
            // Checks run in order and the first breach is named. Null means the acceptance
            // conforms.
            if (!RejoinAcceptedWireV28.IsValid(accepted.Seat, accepted.ActorCount))
            {
                return "rejoin-accepted-hors-contrat";
            }

            // A negative expectation skips its check.
            if (expectedActorCount >= 0 && accepted.ActorCount != expectedActorCount)
            {
                return "rejoin-accepted-nombre-de-sieges";
            }

            if (expectedSlot >= 0 && accepted.Seat != expectedSlot)
            {
                return "rejoin-accepted-siege-inattendu";
            }

            return null;
        }

        /// <summary>Roster local encore absent ou de régime différent de l'acceptation courante.</summary>
        public static string DescribeRosterViolation(in RejoinAcceptedV28 accepted, PlayableOnlineCustomGameSnapshot roster)
        {
            // Null means the roster matches. A missing roster is reported before the regime is
            // compared.
            if (roster == null)
            {
                return "rejoin-roster-absent";
            }

            if (roster.Matchmade != accepted.Matchmade)
            {
                return "rejoin-roster-regime";
            }

            return null;
        }

        /// <summary>
        /// Snapshot de démarrage absent ou non conforme à l'acceptation : nombre de sièges, régime,
        /// et occupation du siège admis.
        /// </summary>
        public static string DescribeMatchStartViolation(in RejoinAcceptedV28 accepted, PlayableOnlineCustomGameSnapshot receivedConfig)
        {
            // Order: absent, seat count, regime, then seat occupancy. The first failing check is
            // named.
            if (receivedConfig == null)
            {
                return "rejoin-match-start-absent";
            }

            if (receivedConfig.ActorCount != accepted.ActorCount)
            {
                return "rejoin-match-start-nombre-de-sieges";
            }

            if (receivedConfig.Matchmade != accepted.Matchmade)
            {
                return "rejoin-match-start-regime";
            }

            if (!receivedConfig.IsOccupied(accepted.Seat))
            {
                return "rejoin-match-start-siege-absent";
            }

            return null;
        }
    }
}
