using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Machine pure de la reprise en ligne : échéancier, jeton porté, budgets, méta-verdict.
    /// Aucun réseau ni horloge ici : l'appelant fournit le temps et portera les trames.
    /// </summary>
    public sealed class OnlineRejoinLoop
    {
        private string ticket;
        private bool ticketConsumed;
        private double pendingMinimumDelaySeconds;
        private int consecutiveTicketReplays;
        private readonly OnlineRejoinValidationBudget validation = new OnlineRejoinValidationBudget();
        /// <summary>
        /// NaN means no known expiry. Every path that clears the ticket puts it back to NaN.
        /// </summary>
        private double ticketExpiresAtSeconds = double.NaN;

        public OnlineRejoinLoop()
            : this(false)
        {
        }

        public OnlineRejoinLoop(bool inert)
        {
            Inert = inert;
        }

        /// <summary>Boucle sans match exigé : terminale après un nombre borné d'échecs consécutifs.</summary>
        public bool Inert { get; }

        public int FailedAttempts { get; private set; }

        public int AttemptsStarted { get; private set; }

        public int ValidationFailures => validation.Count;

        public bool HasTicket => ticket != null;

        public string Ticket => ticket;

        public OnlineRejoinDecision LastDecision { get; private set; }

        /// <summary>Délai avant le prochain essai : seau borné par l'annonce du serveur.</summary>
        public double NextDelaySeconds() => OnlineRejoinClientPolicy.ResolveRetryDelaySeconds(FailedAttempts, pendingMinimumDelaySeconds);

        /// <summary>
        /// Ouvre un essai. Le plancher porté par l'échec précédent (ex. <c>Retry-After</c>) ne vaut
        /// que jusqu'à cet essai.
        /// </summary>
        public void BeginAttempt()
        {
            AttemptsStarted++;
            // The floor is cleared here, so NextDelaySeconds must be read before BeginAttempt for
            // a server-announced delay to count.
            pendingMinimumDelaySeconds = 0d;
        }

        /// <summary>Le ticket courant peut-il être réutilisé, ou faut-il en demander un neuf.</summary>
        public bool NeedsNewTicket(double nowSeconds)
        {
            return !OnlineRejoinClientPolicy.ShouldReuseTicket(ticket != null, ticketConsumed, ticketExpiresAtSeconds, nowSeconds);
        }

        /// <summary>Stocke un ticket frais et son échéance.</summary>
        public void OnTicketIssued(string issuedTicket, int ttlSeconds, double nowSeconds)
        {
            ticket = issuedTicket;
            ticketExpiresAtSeconds = OnlineRejoinClientPolicy.ResolveTicketExpirySeconds(nowSeconds, ttlSeconds);
            ticketConsumed = false;
            consecutiveTicketReplays = 0;
        }

        /// <summary>Jette un ticket fautif : aucun ticket rejeté n'est jamais réutilisé.</summary>
        public void DiscardTicket()
        {
            ticket = null;
            ticketExpiresAtSeconds = double.NaN;
            ticketConsumed = false;
            consecutiveTicketReplays = 0;
        }

        /// <summary>Le serveur a irrévocablement consommé le ticket : il ne peut plus servir.</summary>
        public void OnTicketConsumed()
        {
            ticketConsumed = true;
            ticket = null;
            ticketExpiresAtSeconds = double.NaN;
            consecutiveTicketReplays = 0;
        }

        /// <summary>Applique un verdict et met à jour l'échéance : transitoire => +1 + délai mandaté, nouveau ticket => +1.</summary>
        public OnlineRejoinDecision Observe(OnlineRejoinDecision decision)
        {
            // Replay escalation runs before the validation budget, so a burned replay reaches the
            // budget already rewritten as RetryWithNewTicket.
            OnlineRejoinDecision effective = validation.Apply(EscalateTicketReplay(decision));
            // FailedAttempts is only incremented further down, so the +1 counts this failure. With
            // a limit of 3, the third consecutive non-terminal failure becomes terminal.
            if (!effective.IsTerminal && Inert && FailedAttempts + 1 >= OnlineRejoinClientPolicy.InertConsecutiveFailureLimit)
            {
                // A null cause is reported as "inconnue".
                effective = OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, "sans-backend-injoignable:" + (effective.Cause ?? "inconnue"));
            }

            LastDecision = effective;
            // A terminal verdict returns before the increment, so FailedAttempts and the delay
            // floor stay as they were.
            if (effective.IsTerminal)
            {
                DiscardTicket();
                return effective;
            }

            if (effective.Verdict == OnlineRejoinVerdict.RetryWithNewTicket)
            {
                DiscardTicket();
            }

            FailedAttempts++;
            // Max keeps the largest floor announced since the last BeginAttempt. A zero
            // MinimumDelaySeconds never lowers an earlier floor.
            pendingMinimumDelaySeconds = Math.Max(pendingMinimumDelaySeconds, effective.MinimumDelaySeconds);
            return effective;
        }

        /// <summary>
        /// Issue d'une PERTE de session : remet l'échéancier à zéro, mémorise le verdict, rejette le
        /// ticket sur du non-transitoire. Le budget de validation s'applique TOUT de MÊME.
        /// </summary>
        public OnlineRejoinDecision ObserveLoss(OnlineRejoinDecision decision)
        {
            // Unlike Observe, no replay escalation and no inert limit apply here; only the
            // validation budget does.
            OnlineRejoinDecision effective = validation.Apply(decision);
            LastDecision = effective;
            FailedAttempts = 0;
            consecutiveTicketReplays = 0;
            // A negative announced delay is clamped to 0, and a terminal verdict leaves no floor.
            pendingMinimumDelaySeconds = effective.IsTerminal ? 0d : Math.Max(0d, effective.MinimumDelaySeconds);
            if (effective.IsTerminal || effective.Verdict == OnlineRejoinVerdict.RetryWithNewTicket)
            {
                DiscardTicket();
            }

            return effective;
        }

        /// <summary>Nouvelle campagne : remet la cadence initiale et oublie le dernier verdict, sans toucher au ticket.</summary>
        public void ResetCampaign()
        {
            // The ticket and the validation failure count survive a new campaign.
            FailedAttempts = 0;
            pendingMinimumDelaySeconds = 0d;
            consecutiveTicketReplays = 0;
            LastDecision = default(OnlineRejoinDecision);
        }

        /// <summary>Admission au handshake : session active, plus aucune reprise.</summary>
        public void OnAdmitted()
        {
            // Admission marks the ticket consumed and clears it, so it can never be offered again.
            // ValidationFailures is not reset.
            ticketConsumed = true;
            ticket = null;
            ticketExpiresAtSeconds = double.NaN;
            FailedAttempts = 0;
            pendingMinimumDelaySeconds = 0d;
            consecutiveTicketReplays = 0;
        }

        /// <summary>
        /// Deux rejeux consécutifs => billet mort : le ticket est jeté pour que la boucle en
        /// redemande un neuf, sans validation comptée.
        /// </summary>
        private OnlineRejoinDecision EscalateTicketReplay(OnlineRejoinDecision decision)
        {
            // Ordinal comparison. Any other cause, including null, breaks the replay streak.
            if (!string.Equals(decision.Cause, OnlineRejoinClientPolicy.TicketReplayCause, StringComparison.Ordinal))
            {
                consecutiveTicketReplays = 0;
                return decision;
            }

            consecutiveTicketReplays++;
            // With a threshold of 2, the first replay passes through unchanged and the second is
            // rewritten into a request for a new ticket.
            if (consecutiveTicketReplays < OnlineRejoinClientPolicy.TicketReplaysBeforeNewTicket)
            {
                return decision;
            }

            // The streak restarts so the next replay after the rewrite counts from one.
            consecutiveTicketReplays = 0;
            return OnlineRejoinDecision.Of(OnlineRejoinVerdict.RetryWithNewTicket, "billet-rejoue-brule");
        }

        /// <summary>
        /// Le moteur revient actif : remet à zéro les échecs consécutifs et le plancher de délai.
        /// </summary>
        public void OnResumed()
        {
            // The ticket and the replay streak are left untouched.
            FailedAttempts = 0;
            pendingMinimumDelaySeconds = 0d;
        }
    }

    /// <summary>
    /// Cible du retour : match exigé, hôte, port et siège attendus.
    /// </summary>
    public sealed class OnlineRejoinTarget
    {
        public OnlineRejoinTarget(string matchId, string host, ushort port, int expectedSlot, int expectedActorCount)
        {
            // An empty match id is stored as null, so Inert and Key treat it as no match.
            MatchId = string.IsNullOrEmpty(matchId) ? null : matchId;
            Host = host;
            Port = port;
            ExpectedSlot = expectedSlot;
            ExpectedActorCount = expectedActorCount;
        }

        public string MatchId { get; }

        public string Host { get; }

        public ushort Port { get; }

        /// <summary>Siège annoncé, -1 s'il n'est pas connu.</summary>
        public int ExpectedSlot { get; }

        public int ExpectedActorCount { get; }

        /// <summary>Sans match exigé.</summary>
        public bool Inert => MatchId == null;

        /// <summary>Clé de reprise : le match, ou à défaut l'hôte et le port.</summary>
        public string Key => MatchId ?? "inerte:" + (Host ?? "?") + ":" + Port.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Valide pour le sous-système de retour : un match exigé, ou à défaut un hôte et un port.</summary>
        public bool IsViable => !Inert || (!string.IsNullOrEmpty(Host) && Port != 0);
    }

    /// <summary>
    /// Issue d'une demande de ticket de reprise : accordée ou refusée.
    /// </summary>
    public struct OnlineRejoinTicketReply
    {
        public bool Success;
        public long Status;
        public string ReasonCode;
        public double RetryAfterSeconds;
        public string MatchId;
        public string Host;
        public ushort Port;
        public string Ticket;
        public int TicketTtlSeconds;
        public int ProtocolVersion;

        /// <summary>
        /// A refusal carries no ticket: Ticket and MatchId are null, and TicketTtlSeconds and Port
        /// are 0.
        /// </summary>
        public static OnlineRejoinTicketReply Refused(long status, string reasonCode, double retryAfterSeconds)
        {
            return new OnlineRejoinTicketReply
            {
                Success = false,
                Status = status,
                ReasonCode = reasonCode,
                RetryAfterSeconds = retryAfterSeconds,
            };
        }

        /// <summary>
        /// A grant always reports status 200, with a null ReasonCode and a zero RetryAfterSeconds.
        /// </summary>
        public static OnlineRejoinTicketReply Granted(string matchId, string host, ushort port, string ticket, int ticketTtlSeconds, int protocolVersion)
        {
            return new OnlineRejoinTicketReply
            {
                Success = true,
                Status = 200,
                MatchId = matchId,
                Host = host,
                Port = port,
                Ticket = ticket,
                TicketTtlSeconds = ticketTtlSeconds,
                ProtocolVersion = protocolVersion,
            };
        }
    }
}
