using System;
using System.Globalization;
using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The client half of playable rejoin: ADR-0052 §5 and section 9. It
    /// owns the whole campaign - loss intake, backoff, ticket/connect attempts, waiting for the
    /// deterministic runtime and the final verdict - while the lobby stays a measured ACL and
    /// the same tick the code that hands the peer end back. It never pulses a snapshot boundary
    /// and never touches the match: the deterministic simulation is not rolled back.
    ///
    /// Every state lives in ticks, never in wall-clock seconds comparisons: the queue's elapsed
    /// clock feeds them, once per frame. The handed-back peer stays unsubscribed while
    /// this object runs, which is what turns a *second* loss into a queued
    /// NetworkEvent.Type.Disconnect instead of a negotiation against a half-dead peer.
    /// </summary>
    public sealed class OnlineRejoinSession
    {
        /// <summary>
        /// Worst-case age of a rejoin state, in seconds. This bounds a wedged one - a lobby
        /// transition that never reports back - and is only ever compared with this object's
        /// own clock, which the queue feeds.
        /// </summary>
        public const double StageSafetySeconds = 45.0;

        private readonly IOnlineRejoinEffects effects;

        /// <summary>
        /// One loop per target key. EnsureLoop replaces it, dropping the key and held ticket
        /// endpoint, when the key changes, so budget and ticket state are per match.
        /// </summary>
        private OnlineRejoinLoop loop;
        private string loopKey;
        /// <summary>
        /// keyBound turns true once a ticket was issued against the key. After that, a new ticket
        /// needs a new key.
        /// </summary>
        private JoinEphemeralKey key;
        private bool keyBound;
        private bool changePending;

        /// <summary>
        /// A non-empty host is one of the three conditions for reusing the held ticket. Clearing it
        /// forces a fresh ticket.
        /// </summary>
        private string ticketHost;
        private ushort ticketPort;

        /// <summary>
        /// Bumped on every transition and outcome. Each async callback captures it and is dropped
        /// if it changed, so a late reply never steers a newer attempt.
        /// </summary>
        private int generation;
        /// <summary>
        /// These pending flags are consumed by the next Tick, end before teardown.
        /// </summary>
        private bool teardownPending;
        private string pendingLossReason;
        private bool endPending;
        private OnlineRejoinOutcome pendingEndOutcome;
        private OnlineRejoinDecision pendingEndDecision;

        // One observed fact per campaign, so the very common "no key" outcome is said once,
        // not once per poll.
        private bool joinKeyBackgroundRequested;

        // When the current network stage began, on the queue's clock. The safety net above reads
        // it; a transition (and every outcome) clears it.
        private double stageStartedAtSeconds = double.NaN;

        public OnlineRejoinSession(IOnlineRejoinEffects effects)
        {
            this.effects = effects ?? throw new ArgumentNullException("effects");
        }

        public OnlineRejoinStage Stage { get; private set; }

        public OnlineRejoinOutcome LastOutcome { get; private set; }

        public OnlineRejoinTarget Target { get; private set; }

        /// <summary>The verdict a loss was judged as, as OnlineRejoinDecision.ToString.</summary>
        public string Cause { get; private set; } = string.Empty;

        /// <summary>
        /// Queue time of the next attempt while Scheduled (the backoff keeps its own elapsed
        /// clock; this is only what the caller compares its time against). NaN otherwise.
        /// </summary>
        public double NextAttemptAtSeconds { get; private set; } = double.NaN;

        /// <summary>The loop the campaign runs on, or null before its first loss.</summary>
        public OnlineRejoinLoop Loop
        {
            get { return loop; }
        }

        /// <summary>Attempts begun in this campaign (0 when no campaign ran).</summary>
        public int AttemptsStarted
        {
            get { return loop == null ? 0 : loop.AttemptsStarted; }
        }

        /// <summary>Failed attempts in this campaign (0 when no campaign ran).</summary>
        public int FailedAttempts
        {
            get { return loop == null ? 0 : loop.FailedAttempts; }
        }

        /// <summary>The one network effect at a time guardrail holds through a campaign.</summary>
        public bool Active
        {
            // Stays true while Idle if an end or teardown is queued. For example, a terminal loss
            // keeps it true until the next Tick delivers EndSession.
            get { return Stage != OnlineRejoinStage.Idle || teardownPending || endPending; }
        }

        public bool Reconnecting
        {
            get
            {
                return Stage == OnlineRejoinStage.Scheduled
                       || Stage == OnlineRejoinStage.RequestingTicket
                       || Stage == OnlineRejoinStage.ResolvingEndpoint
                       || Stage == OnlineRejoinStage.Connecting;
            }
        }

        /// <summary>Seconds until the next armed attempt may begin (0 when not scheduled).</summary>
        public double SecondsUntilNextAttempt
        {
            get
            {
                // Reads 0 while the teardown is still pending, because the deadline is NaN until
                // then.
                return Stage != OnlineRejoinStage.Scheduled || double.IsNaN(NextAttemptAtSeconds)
                    ? 0.0
                    : Math.Max(0.0, NextAttemptAtSeconds - effects.NowSeconds);
            }
        }

        /// <summary>
        /// Fired only from Tick, at most once per Tick, even when the change came from another
        /// entry point.
        /// </summary>
        public event Action<OnlineRejoinSession> Changed;

        /// <summary>
        /// A match peer was lost unrequestedly - the only path by which a seat spends a chance.
        /// Returns the verdict the caller must honour: Reconnect keeps the network effect (the
        /// owner tears the dead handshake/peer down in the same tick and the campaign re-enters
        /// the lobby); NotHandled means the loss is the caller's usual business (no viable
        /// target, attestation off, illegal transition); Ended means the campaign was already in
        /// flight and the caller shows the ended passage instead.
        /// </summary>
        public OnlineRejoinLossVerdict TakeLoss(OnlineRejoinTarget target, string reason,
                                                out OnlineRejoinDecision decision)
        {
            decision = default(OnlineRejoinDecision);

            // A queued end wins over any further loss report.
            if (endPending)
            {
                return OnlineRejoinLossVerdict.Ended;
            }

            // A campaign owns the network effect already: losing its own handshake (the ended
            // match, or an attempt the watchdog is about to report) must not re-enter the loop
            // - the campaign itself is what ends or retries next. This is also the listener-leak
            // guardrail from the client side: at most one teardown per campaign is pending.
            if (Reconnecting || teardownPending)
            {
                // Absorbed losses leave the loop, target and cause untouched and return the
                // default decision.
                UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_LOSS_ABSORBED stage=" + Label(Stage)
                                      + " reported=" + OnlineRejoinClientPolicy.ExtractLossToken(reason));
                return OnlineRejoinLossVerdict.Reconnect;
            }

            // The match is frozen HERE on the local observation. Only the *lobby*
            // fact is supplied back: `target` may carry a different key when the ended match
            // found something else in the meantime, in which case the frozen match stays the
            // subject.
            OnlineRejoinTarget frozen =
                Stage == OnlineRejoinStage.Waiting && Target != null ? Target : target;
            // A missing or non-viable target changes nothing.
            if (frozen == null || !frozen.IsViable)
            {
                return OnlineRejoinLossVerdict.NotHandled;
            }

            // The loop must exist for this target before the loss is observed, so the loss counts
            // against this match.
            EnsureLoop(frozen);
            decision = loop.ObserveLoss(OnlineRejoinClientPolicy.ClassifySessionLoss(reason));
            Target = frozen;
            Cause = decision.Cause ?? string.Empty;
            // The bump and the key disposal invalidate every callback started before the loss.
            generation++;
            DisposeKey();
            joinKeyBackgroundRequested = false;

            if (decision.IsTerminal)
            {
                // The match is masked before returning, so BeginFromHome refuses the same key
                // afterwards.
                OnlineRejoinMatchMask.Mask(frozen.Key, decision.Cause);
                Stage = OnlineRejoinStage.Idle;
                NextAttemptAtSeconds = double.NaN;
                UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_LOSS_TERMINAL " + decision.ToString()
                                      + " masque=1" + (frozen.Inert ? " mode=inerte" : " match=" + frozen.MatchId));

                if (string.Equals(decision.Cause, "session-terminale", StringComparison.Ordinal))
                {
                    // The previous campaign ended on the shell: nothing is torn down, and the
                    // lobby shows that operational state instead of inventing a second verdict
                    // for the same loss.
                    LastOutcome = OnlineRejoinOutcome.Terminal;
                    Raise();
                    return OnlineRejoinLossVerdict.NotHandled;
                }

                // The match is over: the ended session is handed to the owner on the next tick
                // (ADR-0052: an ended match ends the campaign).
                bool ownVerdict = string.Equals(decision.Cause, "voluntary-departure", StringComparison.Ordinal);
                bool needsUpdate = decision.Verdict == OnlineRejoinVerdict.TerminalUpdate;
                LastOutcome = ownVerdict ? OnlineRejoinOutcome.Departed
                    : needsUpdate ? OnlineRejoinOutcome.TerminalUpdate : OnlineRejoinOutcome.Terminal;
                // EndSession is deferred to the next Tick, which keeps Active true meanwhile.
                endPending = true;
                pendingEndOutcome = LastOutcome;
                pendingEndDecision = decision;
                Raise();
                return OnlineRejoinLossVerdict.Ended;
            }

            // Retryable: the caller re-enters the lobby this tick; the first backoff wait starts
            // once the lost session has been torn down.
            LastOutcome = OnlineRejoinOutcome.None;
            Stage = OnlineRejoinStage.Scheduled;
            // NaN holds the Scheduled check back until the teardown on the next Tick arms the
            // delay.
            NextAttemptAtSeconds = double.NaN;
            teardownPending = true;
            pendingLossReason = reason;
            UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_LOSS_TAKEN " + decision.ToString()
                                  + (frozen.Inert ? " mode=inerte" : " match=" + frozen.MatchId)
                                  + " validation=" + loop.ValidationFailures + "/"
                                  + OnlineRejoinClientPolicy.ValidationFailureLimitPerMatch);
            Raise();
            return OnlineRejoinLossVerdict.Reconnect;
        }

        /// <summary>
        /// The player asked for this campaign from the title screen (Reprendre): no loss
        /// was observed and no network effect exists yet, so the campaign starts in Scheduled and
        /// its first attempt is due immediately.
        /// </summary>
        public bool BeginFromHome(OnlineRejoinTarget target)
        {
            // Refused while active, for an inert target, or for a masked match.
            if (Active || target == null || target.Inert || OnlineRejoinMatchMask.IsMasked(target.Key))
            {
                return false;
            }

            EnsureLoop(target);
            // Unlike TakeLoss, a home start resets the loop's campaign before scheduling.
            loop.ResetCampaign();
            generation++;
            joinKeyBackgroundRequested = false;
            Target = target;
            LastOutcome = OnlineRejoinOutcome.None;
            Cause = "accueil";
            Stage = OnlineRejoinStage.Scheduled;
            // Due now: the first Tick starts it, unless a fresh key is still pending.
            NextAttemptAtSeconds = effects.NowSeconds;

            UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_FROM_HOME match=" + target.MatchId);
            Raise();
            return true;
        }

        /// <summary>
        /// One frame of the campaign, fed the queue's frame clock. Advances the scheduled
        /// wait, the start pings and the backoff deadline; the stage waits keep their own ceiling
        /// through the safety net.
        /// </summary>
        public void Tick()
        {
            TickCampaign(effects.NowSeconds);
            FlushChanged();
        }

        private void TickCampaign(double now)
        {
            // Order matters: a queued end runs alone, then the teardown, then the stage work.
            if (endPending)
            {
                // Absorbed from the loss callback so the caller can show the ended passage in the
                // same tick instead of re-entering the lobby (invariant: one surface).
                endPending = false;
                effects.EndSession(pendingEndOutcome, pendingEndDecision);
                return;
            }

            if (teardownPending)
            {
                teardownPending = false;
                string reason = pendingLossReason;
                pendingLossReason = null;
                effects.TearDownLostSession(reason);
                // If the stage left Scheduled during the teardown effect, no delay is armed.
                if (Stage != OnlineRejoinStage.Scheduled)
                {
                    return;
                }
                // The backoff is measured from the teardown, not from the loss.
                NextAttemptAtSeconds = now + loop.NextDelaySeconds();
                Raise();
            }

            if (Stage == OnlineRejoinStage.Scheduled)
            {
                if (!double.IsNaN(NextAttemptAtSeconds) && now >= NextAttemptAtSeconds
                    && !(NeedsFreshKey(now) && effects.JoinKeyPending(ref joinKeyBackgroundRequested)))
                {
                    StartAttempt(now);
                }
            }
            else if (Stage == OnlineRejoinStage.RequestingTicket
                     || Stage == OnlineRejoinStage.ResolvingEndpoint
                     || Stage == OnlineRejoinStage.Connecting)
            {
                // The watchdog covers only the three network stages; Scheduled and Waiting are not
                // bounded here. A NaN start never trips it.
                if (!double.IsNaN(stageStartedAtSeconds)
                    && now - stageStartedAtSeconds >= StageSafetySeconds)
                {
                    OnlineRejoinStage stranded = Stage;
                    // Bumped before CancelAttempt, so callbacks raised during cancellation are
                    // discarded.
                    generation++;
                    effects.CancelAttempt();
                    // Not counted against the validation budget.
                    Fail(OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry,
                        "delai-etape:" + Label(stranded), 0.0));
                }
            }
        }

        /// <summary>
        /// The owner called its registered retry: the attempt's tunnel failed or the handshake
        /// timed out before anything could be admitted. No ticket is counted as consumed.
        /// </summary>
        public void OnAttemptFailed(string failureReason, JoinAdmissionReason refusal)
        {
            OnAttemptFailed(failureReason, refusal, ticketConsumed: false);
        }

        /// <summary>
        /// Same, but the owner says whether a ticket had already joined the admission machine
        /// (the network reached the server). Only then does the loop spend the ticket and the key.
        /// </summary>
        public void OnAttemptFailed(string failureReason, JoinAdmissionReason refusal, bool ticketConsumed)
        {
            if (Stage != OnlineRejoinStage.Connecting)
            {
                // The campaign moved on (its own watchdog, or a teardown) - a late observation of
                // the finished attempt must not steer it again.
                return;
            }

            if (ticketConsumed)
            {
                // Only a consumed ticket is spent. Without this, the held ticket and key stay
                // eligible for reuse.
                loop.OnTicketConsumed();
                // The key was pinned by this ticket: never bind proof with it again. The next
                // attempt asks for a billet with a fresh key.
                DisposeKey();
                ticketHost = null;
                ticketPort = 0;
            }

            Fail(OnlineRejoinClientPolicy.ClassifyLobbyFailure(failureReason, refusal));
        }

        /// <summary>
        /// The server admitted the attempt's seat (PlayerNetworkReadyMessage). The match still
        /// has to build its whole snapshot inventory, so the campaign waits until the
        /// deterministic runtime reports PLAYABLE.
        /// </summary>
        public void OnAttemptAdmitted()
        {
            if (Stage != OnlineRejoinStage.Connecting)
            {
                return;
            }

            // The ticket is spent by admission, so key and endpoint are dropped.
            loop.OnAdmitted();
            DisposeKey();
            ticketHost = null;
            ticketPort = 0;
            // Late callbacks of the admitted attempt are dropped.
            generation++;
            // Waiting records its start but the stage watchdog does not read it.
            EnterStage(OnlineRejoinStage.Waiting, effects.NowSeconds);
            Cause = "admis";

            UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_ADMITTED attempts=" + loop.AttemptsStarted
                                  + (Target != null && !Target.Inert ? " match=" + Target.MatchId : " mode=inerte"));
            Raise();
        }

        /// <summary>
        /// The seat rendered PLAYABLE (the owner checked state, both card identities and the
        /// simulation tick against the rejoin validator - ADR-0053(iv)). The campaign closes.
        /// </summary>
        public void OnSeated()
        {
            if (Stage != OnlineRejoinStage.Waiting)
            {
                return;
            }

            // Only reached from Waiting, so a late OnSeated after any other outcome is ignored.
            loop.OnResumed();
            Stage = OnlineRejoinStage.Idle;
            stageStartedAtSeconds = double.NaN;
            NextAttemptAtSeconds = double.NaN;
            LastOutcome = OnlineRejoinOutcome.Resumed;
            Cause = "main-reprise";

            UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_RESUMED attempts=" + loop.AttemptsStarted
                                  + " validation=" + loop.ValidationFailures);
            Raise();
        }

        /// <summary>
        /// The player quit from the rejoin panel (back to the title): no mask, no
        /// backoff left running. False when there was nothing to abandon.
        /// </summary>
        public bool Abandon(string cause)
        {
            if (!Active)
            {
                return false;
            }

            generation++;
            DisposeKey();
            joinKeyBackgroundRequested = false;
            // Cancelled in every active stage, Scheduled included.
            effects.CancelAttempt();
            teardownPending = false;
            pendingLossReason = null;
            // A queued end is dropped; the abandonment's own EndSession replaces it.
            endPending = false;
            Stage = OnlineRejoinStage.Idle;
            stageStartedAtSeconds = double.NaN;
            NextAttemptAtSeconds = double.NaN;
            // No mask is set, so the match can still be resumed from home.
            LastOutcome = OnlineRejoinOutcome.Abandoned;
            Cause = string.IsNullOrEmpty(cause) ? "abandon" : cause;

            UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_ABANDONED cause=" + Cause
                                  + " attempts=" + (loop == null ? 0 : loop.AttemptsStarted) + " masque=0");
            Raise();
            // EndSession runs at once, while Changed waits for the next Tick.
            effects.EndSession(OnlineRejoinOutcome.Abandoned,
                OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, Cause, 0.0));
            return true;
        }

        /// <summary>
        /// The player asked to leave the concluded match for good (ADR-0052 section 9): the
        /// client masks the match locally, cancels any attempt and ends the session as departed.
        /// </summary>
        public void CompleteDeparture(OnlineRejoinTarget target)
        {
            // While active with a target, the campaign's target wins. Otherwise the argument is
            // used, then the last target.
            OnlineRejoinTarget frozen = Active && Target != null ? Target : target ?? Target;

            // Runs even when no campaign is active.
            generation++;
            DisposeKey();
            joinKeyBackgroundRequested = false;
            effects.CancelAttempt();
            teardownPending = false;
            pendingLossReason = null;
            endPending = false;

            if (frozen != null)
            {
                OnlineRejoinMatchMask.Mask(frozen.Key, "voluntary-departure");
            }

            Stage = OnlineRejoinStage.Idle;
            stageStartedAtSeconds = double.NaN;
            NextAttemptAtSeconds = double.NaN;
            LastOutcome = OnlineRejoinOutcome.Departed;
            Cause = "voluntary-departure";

            UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_DEPARTED masque="
                                  + (frozen == null ? 0 : 1)
                                  + (frozen != null && !frozen.Inert ? " match=" + frozen.MatchId : string.Empty));
            Raise();
            effects.EndSession(OnlineRejoinOutcome.Departed,
                OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, "voluntary-departure", 0.0));
        }

        /// <summary>
        /// The network lane's backstop, called when a handshake resets for any reason (normal
        /// close, operating-context change, authentication failure): the campaign discards
        /// itself and records why.
        /// </summary>
        public void Reset(string cause)
        {
            // Neither CancelAttempt nor EndSession is called here, and LastOutcome and Target are
            // kept. Changed is raised only if a campaign was active.
            bool wasActive = Active;
            generation++;
            DisposeKey();
            joinKeyBackgroundRequested = false;
            teardownPending = false;
            pendingLossReason = null;
            endPending = false;
            Stage = OnlineRejoinStage.Idle;
            stageStartedAtSeconds = double.NaN;
            NextAttemptAtSeconds = double.NaN;

            if (wasActive)
            {
                Cause = string.IsNullOrEmpty(cause) ? "session-fermee" : cause;
                UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_RESET cause=" + Cause);
                Raise();
            }
        }

        // ------------------------------------------------------------------
        // stage transitions

        /// <summary>
        /// Whether this attempt needs a fresh ephemeral key: only for a real match whose previous
        /// ticket was consumed (or that has none yet). A held, unused billet being resolved keeps
        /// the key its resolution is bound to.
        /// </summary>
        private bool NeedsFreshKey(double now)
        {
            OnlineRejoinTarget target = Target;
            // An inert target never needs a key.
            if (target == null || target.Inert || loop == null)
            {
                return false;
            }
            // Must match StartAttempt's reuse test exactly. Otherwise Scheduled could wait on a
            // key the attempt will not use.
            if (!loop.NeedsNewTicket(now) && key != null && !string.IsNullOrEmpty(ticketHost))
            {
                return false;
            }
            // True when there is no key, or the key is pinned to an earlier ticket.
            return key == null || keyBound;
        }

        private void StartAttempt(double now)
        {
            loop.BeginAttempt();
            generation++;
            // Captured for the callbacks below; any later bump makes them stale.
            int attemptGeneration = generation;
            OnlineRejoinTarget target = Target;

            if (target.Inert)
            {
                // The degenerated path proves one transport tunnel and nothing more: it resolves
                // the target's own host and connects without a ticket.
                EnterStage(OnlineRejoinStage.ResolvingEndpoint, now);
                Raise();
                // No ticket here, so OnEndpointResolved takes no key lease.
                effects.ResolveEndpoint(target.Host, address => OnEndpointResolved(attemptGeneration, address, target.Port, null));
                return;
            }

            if (!loop.NeedsNewTicket(now) && key != null && !string.IsNullOrEmpty(ticketHost))
            {
                // The previous attempt's billet was never consumed and is still inside its TTL:
                // re-resolve the server name and spend no join window, no nonce and no key.
                string heldTicket = loop.Ticket;
                ushort port = ticketPort;
                EnterStage(OnlineRejoinStage.ResolvingEndpoint, now);
                Raise();
                effects.ResolveEndpoint(ticketHost, address => OnEndpointResolved(attemptGeneration, address, port, heldTicket));
                return;
            }

            // Anything held is dropped before a new ticket is asked for.
            loop.DiscardTicket();
            string publicKeyBase64;
            if (key == null || keyBound)
            {
                DisposeKey();
                JoinEphemeralKey fresh;
                try
                {
                    fresh = effects.CreateJoinKey();
                }
                catch (Exception error)
                {
                    // A key that cannot be made, whether thrown or null, asks for a new ticket and
                    // counts.
                    Fail(OnlineRejoinDecision.Of(OnlineRejoinVerdict.RetryWithNewTicket,
                        "cle-impossible:" + error.GetType().Name, 0.0, true));
                    return;
                }
                if (fresh == null)
                {
                    Fail(OnlineRejoinDecision.Of(OnlineRejoinVerdict.RetryWithNewTicket,
                        "cle-impossible", 0.0, true));
                    return;
                }
                key = fresh;
            }
            publicKeyBase64 = key.PublicKeyBase64;

            // The stage is set before the request, so a reply delivered synchronously still passes
            // the stage check.
            EnterStage(OnlineRejoinStage.RequestingTicket, now);
            Raise();
            effects.RequestTicket(target.MatchId, publicKeyBase64,
                reply => OnTicketReply(attemptGeneration, reply));
        }

        private void OnTicketReply(int attemptGeneration, OnlineRejoinTicketReply reply)
        {
            if (attemptGeneration != generation || Stage != OnlineRejoinStage.RequestingTicket)
            {
                return;
            }

            if (!reply.Success)
            {
                Fail(OnlineRejoinClientPolicy.ClassifyRejoinTicketFailure(reply.Status, reply.ReasonCode,
                    reply.RetryAfterSeconds));
                return;
            }

            // Coherence is checked before the protocol, so an incoherent success never reaches the
            // version test.
            if (Target == null || !string.Equals(reply.MatchId, Target.MatchId, StringComparison.Ordinal)
                || string.IsNullOrEmpty(reply.Ticket) || string.IsNullOrEmpty(reply.Host) || reply.Port == 0)
            {
                // A success for a match that is not this campaign's, or one without a usable
                // ticket and endpoint, is a contract breach on the server's part, not the
                // player's: mask nothing, re-ask for a billet with a fresh key.
                Fail(OnlineRejoinDecision.Of(OnlineRejoinVerdict.RetryWithNewTicket,
                    "billet-incoherent", 0.0, true));
                return;
            }

            // A ticket for another protocol version has nothing to connect to: an instruction
            // (update the game), never a retry.
            OnlineRejoinDecision otherProtocol;
            // Terminal without connecting. Fail passes it to Finish, which masks the match.
            if (OnlineRejoinClientPolicy.TryRefuseOtherProtocol(reply.ProtocolVersion, out otherProtocol))
            {
                UnityEngine.Debug.Log("[SOLVEDEXNet] REJOIN_TICKET_OTHER_PROTOCOL match=" + reply.MatchId
                                      + " proto=" + reply.ProtocolVersion.ToString(CultureInfo.InvariantCulture)
                                      + " client=" + NetProtocolVersion.Current.ToString(CultureInfo.InvariantCulture)
                                      + " action=terminal-sans-connexion");
                Fail(otherProtocol);
                return;
            }

            double now = effects.NowSeconds;
            loop.OnTicketIssued(reply.Ticket, reply.TicketTtlSeconds, now);
            // From here on the key is pinned to this ticket.
            keyBound = true;
            ticketHost = reply.Host;
            ticketPort = reply.Port;

            string ticket = reply.Ticket;
            ushort port = reply.Port;
            EnterStage(OnlineRejoinStage.ResolvingEndpoint, now);
            Raise();
            effects.ResolveEndpoint(ticketHost, address => OnEndpointResolved(attemptGeneration, address, port, ticket));
        }

        private void OnEndpointResolved(int attemptGeneration, string address, ushort port, string ticket)
        {
            if (attemptGeneration != generation || Stage != OnlineRejoinStage.ResolvingEndpoint)
            {
                return;
            }

            if (string.IsNullOrEmpty(address))
            {
                // DNS can be momentarily empty while the network settles: retried over the same
                // campaign.
                Fail(OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry,
                    "reseau:adresse-introuvable", 0.0));
                return;
            }

            JoinEphemeralKey lease = null;
            if (ticket != null)
            {
                try
                {
                    // A disposed key's ObjectDisposedException is treated like a missing key.
                    lease = key == null ? null : key.Retain();
                }
                catch (ObjectDisposedException)
                {
                    lease = null;
                }
                if (lease == null)
                {
                    // The owner let go of the key between phases: never a bind without one.
                    Fail(OnlineRejoinDecision.Of(OnlineRejoinVerdict.RetryWithNewTicket,
                        "cle-liberee", 0.0, true));
                    return;
                }
            }

            // Connecting is set before BeginAttempt, so an outcome reported synchronously passes
            // the stage checks.
            EnterStage(OnlineRejoinStage.Connecting, effects.NowSeconds);
            Raise();
            OnlineRejoinAttempt attempt = new OnlineRejoinAttempt();
            attempt.Address = address;
            attempt.Port = port;
            attempt.Ticket = ticket;
            attempt.KeyLease = lease;
            attempt.ExpectedSlot = Target.ExpectedSlot;
            attempt.ExpectedActorCount = Target.ExpectedActorCount;
            if (!effects.BeginAttempt(attempt))
            {
                // Re-checked because BeginAttempt may already have reported a failure or admission
                // synchronously.
                if (attemptGeneration == generation && Stage == OnlineRejoinStage.Connecting)
                {
                    Fail(OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry,
                        "validation:tentative-refusee-localement", 0.0, true));
                }
            }
        }

        private void Fail(OnlineRejoinDecision decision)
        {
            // The loop may turn the decision terminal; Cause follows the final decision.
            OnlineRejoinDecision final = loop.Observe(decision);
            Cause = final.Cause ?? string.Empty;
            generation++;

            if (final.IsTerminal)
            {
                Finish(final);
                return;
            }

            if (final.Verdict == OnlineRejoinVerdict.RetryWithNewTicket)
            {
                // The next attempt resolves its own billet afresh, with a freshly generated key.
                DisposeKey();
                ticketHost = null;
                ticketPort = 0;
            }

            double delay = loop.NextDelaySeconds();
            Stage = OnlineRejoinStage.Scheduled;
            stageStartedAtSeconds = double.NaN;
            // The next attempt is timed from now, not from the attempt's start.
            NextAttemptAtSeconds = effects.NowSeconds + delay;

            UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_RETRY " + final.ToString()
                                  + " failed=" + loop.FailedAttempts
                                  + " nextSeconds=" + delay.ToString("0.###", CultureInfo.InvariantCulture)
                                  + " billet=" + (loop.HasTicket ? "garde" : "neuf"));
            Raise();
        }

        private void Finish(OnlineRejoinDecision final)
        {
            DisposeKey();
            ticketHost = null;
            ticketPort = 0;
            // The attempt is cancelled before masking and before EndSession runs.
            effects.CancelAttempt();
            if (Target != null)
            {
                OnlineRejoinMatchMask.Mask(Target.Key, final.Cause);
            }
            Stage = OnlineRejoinStage.Idle;
            stageStartedAtSeconds = double.NaN;
            NextAttemptAtSeconds = double.NaN;
            // ADR-0054: an update instruction is its own outcome, distinct from a closed door.
            LastOutcome = final.Verdict == OnlineRejoinVerdict.TerminalUpdate
                ? OnlineRejoinOutcome.TerminalUpdate : OnlineRejoinOutcome.Terminal;

            UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_STOPPED " + final.ToString()
                                  + " attempts=" + loop.AttemptsStarted + " masque=1"
                                  + (Target != null && !Target.Inert ? " match=" + Target.MatchId : " mode=inerte"));
            Raise();
            // EndSession runs at once, while Changed waits for the next Tick.
            effects.EndSession(LastOutcome, final);
        }

        // ------------------------------------------------------------------
        // helpers

        private void EnsureLoop(OnlineRejoinTarget target)
        {
            // The same key keeps the loop, with its budget, ticket and key.
            if (loop != null && string.Equals(loopKey, target.Key, StringComparison.Ordinal))
            {
                return;
            }
            DisposeKey();
            ticketHost = null;
            ticketPort = 0;
            loop = new OnlineRejoinLoop(target.Inert);
            loopKey = target.Key;
        }

        private void EnterStage(OnlineRejoinStage stage, double now)
        {
            Stage = stage;
            stageStartedAtSeconds = now;
            NextAttemptAtSeconds = double.NaN;
        }

        private void DisposeKey()
        {
            // Cleared before Dispose, so code reached during disposal sees no key.
            JoinEphemeralKey owned = key;
            key = null;
            keyBound = false;
            if (owned != null)
            {
                owned.Dispose();
            }
        }

        // One notification per campaign tick at most: the obligations (verdict, tunnel, clock,
        // mask) all settle before anyone observes the new stage.
        private void Raise()
        {
            changePending = true;
        }

        private void FlushChanged()
        {
            if (!changePending)
            {
                return;
            }
            // Cleared before the handler, so a Raise from inside it is delivered on the next Tick.
            changePending = false;
            Action<OnlineRejoinSession> handler = Changed;
            if (handler == null)
            {
                return;
            }
            try
            {
                handler(this);
            }
            catch (Exception error)
            {
                // An observer must never stop the campaign from reaching its verdict (ADR-0049).
                UnityEngine.Debug.LogError("[SOLVEDEXNet] PLAYABLE_REJOIN_OBSERVER_THREW type="
                                           + error.GetType().Name + " message=" + error.Message);
            }
        }

        // ------------------------------------------------------------------
        // logging vocabulary

        public static string Label(OnlineRejoinStage stage)
        {
            switch (stage)
            {
                case OnlineRejoinStage.Idle: return "repos";
                case OnlineRejoinStage.Scheduled: return "planifie";
                case OnlineRejoinStage.RequestingTicket: return "billet";
                case OnlineRejoinStage.ResolvingEndpoint: return "adresse";
                case OnlineRejoinStage.Connecting: return "poignee";
                case OnlineRejoinStage.Waiting: return "attente";
                default: return "inconnu";
            }
        }

        public static string Label(OnlineRejoinOutcome outcome)
        {
            switch (outcome)
            {
                case OnlineRejoinOutcome.None: return "aucune";
                case OnlineRejoinOutcome.Resumed: return "reprise";
                case OnlineRejoinOutcome.Terminal: return "terminale";
                case OnlineRejoinOutcome.TerminalUpdate: return "mise-a-jour";
                case OnlineRejoinOutcome.Abandoned: return "abandon";
                case OnlineRejoinOutcome.Departed: return "depart";
                default: return "inconnue";
            }
        }
    }
}
