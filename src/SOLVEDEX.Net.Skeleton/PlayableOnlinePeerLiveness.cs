namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Decides how long a remote client may stay silent before the peer is considered gone.
    ///
    /// The deadline follows a smoothed round trip and its variation, modeled loosely on the
    /// retransmission-timeout calculation in RFC 6298.
    /// </summary>
    public static class PlayableOnlinePeerLivenessPolicy
    {
        /// <summary>
        /// With fewer samples than this, ResolveTimeoutSeconds returns the fallback instead of an
        /// adaptive value.
        /// </summary>
        public const int MinimumRttSamples = 3;

        /// <summary>
        /// The simulation's fixed step, used as the lower bound of the variation term of the retransmission timeout.
        /// </summary>
        public const double TickIntervalSeconds = 1d / 60d;

        public const double HeartbeatIntervalSeconds = 0.25d;
        /// <summary>
        /// Used until enough samples exist, or whenever either round-trip input is non-finite or
        /// negative.
        /// </summary>
        public const double FallbackTimeoutSeconds = 8d;
        /// <summary>
        /// Clamp bounds on the adaptive timeout in seconds.
        /// </summary>
        public const double MinimumTimeoutSeconds = 3d;
        public const double MaximumTimeoutSeconds = 30d;

        /// <summary>
        /// Smoothed round trip plus the larger of four times its variation and one simulation tick.
        /// Returns 0 for non-finite or negative input.
        /// </summary>
        public static double RetransmissionTimeoutMilliseconds(double smoothedRttMilliseconds, double rttVariationMilliseconds)
        {
            if (!IsFiniteNonNegative(smoothedRttMilliseconds) || !IsFiniteNonNegative(rttVariationMilliseconds))
            {
                return 0d;
            }

            double variation = 4d * rttVariationMilliseconds;
            // One tick is 1000 / 60 ≈ 16.67 ms, which sets the least variation margin. For
            // example, 100 ms smoothed and 20 ms variation give 100 + max(80, 16.67) = 180 ms.
            double tickInterval = 1000d * TickIntervalSeconds;
            return smoothedRttMilliseconds + System.Math.Max(variation, tickInterval);
        }

        public static double ResolveTimeoutSeconds(long rttSamples, double smoothedRttMilliseconds, double rttVariationMilliseconds)
        {
            if (rttSamples < MinimumRttSamples
                || !IsFiniteNonNegative(smoothedRttMilliseconds)
                || !IsFiniteNonNegative(rttVariationMilliseconds))
            {
                return FallbackTimeoutSeconds;
            }

            double retransmissionTimeoutSeconds = RetransmissionTimeoutMilliseconds(smoothedRttMilliseconds, rttVariationMilliseconds) / 1000d;
            // Eight retransmission timeouts plus half a second. For example, a 400 ms timeout
            // gives 8 × 0.4 + 0.5 = 3.7 s. Any timeout of 312.5 ms or less ends at the 3 s floor,
            // and any of 3687.5 ms or more ends at the 30 s ceiling.
            double adaptiveTimeoutSeconds = 8d * retransmissionTimeoutSeconds + 0.5d;
            return System.Math.Max(MinimumTimeoutSeconds, System.Math.Min(MaximumTimeoutSeconds, adaptiveTimeoutSeconds));
        }

        private static bool IsFiniteNonNegative(double value)
        {
            // Negative zero passes, since -0 >= 0 holds.
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d;
        }
    }

    /// <summary>
    /// Which server-side liveness budget applies to one peer right now.
    ///
    /// <para>Round and level transitions legitimately keep a client quiet for longer than the adaptive deadline
    /// allows, so those phases are judged against longer windows.</para>
    /// </summary>
    public static class PlayableOnlineTransitionLivenessPolicy
    {
        /// <summary>
        /// The least silence a peer is allowed while a round transition is open.
        /// </summary>
        public const double RoundTransitionSilenceFloorSeconds = 10d;

        /// <summary>
        /// How long before a level load started a peer's last activity may lie and still be charged to that load.
        /// </summary>
        public const double PreLoadSilenceSlackSeconds = 2d;

        /// <summary>
        /// The window a peer is judged against, in priority order: rematch lobby, an unfinished level load, then an
        /// open round transition.
        /// </summary>
        public static PlayableOnlineServerLivenessWindow ResolveServerPeerWindow(
            bool inRematchLobby,
            bool roundTransitionOpen,
            uint levelEpoch,
            uint peerLoadedLevelEpoch,
            bool levelLoadFollowsRoundTransition,
            double levelLoadStartedAtSeconds,
            double peerLastActivitySeconds)
        {
            // The rematch lobby takes priority over every load or round state.
            if (inRematchLobby)
            {
                return PlayableOnlineServerLivenessWindow.LevelTransition;
            }

            // A peer that has not loaded the current level gets the round-transition window only when it went silent
            // before a load that followed a round transition; otherwise it gets the level-transition window.
            if (levelEpoch != 0u && peerLoadedLevelEpoch != levelEpoch)
            {
                return ServerPeerSilentSinceBeforeLevelLoad(levelLoadFollowsRoundTransition, levelLoadStartedAtSeconds, peerLastActivitySeconds)
                    ? PlayableOnlineServerLivenessWindow.RoundTransition
                    : PlayableOnlineServerLivenessWindow.LevelTransition;
            }

            return roundTransitionOpen
                ? PlayableOnlineServerLivenessWindow.RoundTransition
                : PlayableOnlineServerLivenessWindow.None;
        }

        /// <summary>
        /// True when the load followed a round transition and <paramref name="peerLastActivitySeconds"/> lies more than
        /// <see cref="PreLoadSilenceSlackSeconds"/> before the load started.
        /// </summary>
        public static bool ServerPeerSilentSinceBeforeLevelLoad(
            bool levelLoadFollowsRoundTransition,
            double levelLoadStartedAtSeconds,
            double peerLastActivitySeconds)
        {
            // The comparison is strict. With a load starting at 100 s, activity at 97.9 s counts
            // as silent since before the load, but activity at 98 s does not.
            return levelLoadFollowsRoundTransition
                && peerLastActivitySeconds < levelLoadStartedAtSeconds - PreLoadSilenceSlackSeconds;
        }

        /// <summary>
        /// True while the client is in the rematch lobby, a round transition is open, a newer level is pending, or the
        /// next round has not started yet.
        /// </summary>
        public static bool ClientAwaitsTransition(
            bool inRematchLobby,
            bool roundTransitionOpen,
            uint pendingLevelEpoch,
            uint loadedLevelEpoch,
            bool awaitingRoundStart)
        {
            // A pending epoch of 0 never counts as pending. Otherwise only an epoch strictly
            // greater than the loaded one does.
            return inRematchLobby || roundTransitionOpen || (pendingLevelEpoch != 0u && pendingLevelEpoch > loadedLevelEpoch) || awaitingRoundStart;
        }

        /// <summary>
        /// Raises an adaptive timeout to at least <see cref="RoundTransitionSilenceFloorSeconds"/>; a non-finite
        /// timeout yields the floor itself.
        /// </summary>
        public static double ApplyRoundTransitionFloor(double adaptiveTimeoutSeconds)
        {
            // Math.Max returns NaN when either argument is NaN, and it would pass infinity
            // through, so non-finite input is mapped to the floor here.
            if (double.IsNaN(adaptiveTimeoutSeconds) || double.IsInfinity(adaptiveTimeoutSeconds))
            {
                return RoundTransitionSilenceFloorSeconds;
            }

            return System.Math.Max(adaptiveTimeoutSeconds, RoundTransitionSilenceFloorSeconds);
        }

        /// <summary>
        /// Decides whether an inbound event opens or closes the round transition.
        /// <para><c>RoundEnded</c> opens it, <c>RoundStarted</c> closes it, and any other event leaves it as it is.</para>
        /// </summary>
        public static bool ObserveCriticalEvent(bool roundTransitionOpen, PlayableOnlineEventType type)
        {
            if (type == PlayableOnlineEventType.RoundEnded)
            {
                return true;
            }

            if (type == PlayableOnlineEventType.RoundStarted)
            {
                return false;
            }

            return roundTransitionOpen;
        }
    }

    /// <summary>
    /// One peer's liveness deadline, armed off a last-activity timestamp and a timeout.
    /// <para>Re-arming only ever moves the deadline forward.</para></summary>
    public struct PlayableOnlinePeerLivenessDeadline
    {
        private bool armed;
        private double deadlineSeconds;

        public bool IsArmed => armed;
        /// <summary>
        /// An armed deadline is always above zero, because the activity time is at least 0 and the
        /// timeout is above 0. Zero therefore only ever means "not armed".
        /// </summary>
        public double DeadlineSeconds => armed ? deadlineSeconds : 0d;

        public double Arm(double lastActivitySeconds, double timeoutSeconds)
        {
            if (double.IsNaN(lastActivitySeconds)
                || double.IsInfinity(lastActivitySeconds)
                || lastActivitySeconds < 0d
                || double.IsNaN(timeoutSeconds)
                || double.IsInfinity(timeoutSeconds)
                || timeoutSeconds <= 0d)
            {
                throw new System.ArgumentOutOfRangeException(nameof(timeoutSeconds));
            }

            double candidate = lastActivitySeconds + timeoutSeconds;
            // Two finite doubles can still sum past double.MaxValue, so the sum is checked
            // separately.
            if (double.IsInfinity(candidate))
            {
                throw new System.ArgumentOutOfRangeException(nameof(timeoutSeconds));
            }

            // An earlier candidate is ignored, so the method returns the deadline already held
            // rather than the candidate.
            if (!armed || candidate > deadlineSeconds)
            {
                deadlineSeconds = candidate;
                armed = true;
            }

            return deadlineSeconds;
        }

        /// <summary>True once the current time has reached the deadline. Inert while not armed.</summary>
        public bool IsExpired(double nowSeconds)
        {
            // Expiry is inclusive: a time equal to the deadline counts as expired. A NaN time
            // never expires, because every comparison with NaN is false.
            return armed && nowSeconds >= deadlineSeconds;
        }
    }
}
