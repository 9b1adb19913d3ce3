/*
 * Records per-match server timing and network counters between Begin and End, and Capture turns
 * them into a MatchNetworkSummaryData. Begin resets the frame and simulation histograms and
 * counters, stores the running drop and deferral totals as baselines, and starts one per-seat
 * recorder for each seat. ObserveFrame and ObserveStall only count while the recorder is active.
 * Capture reports totals as differences from the Begin baselines, keeps the percentiles in
 * non-decreasing order, and adds one peer summary for each human seat.
 */
using System;
using SOLVEDEX.Net.Attestation;

public sealed class PlayableOnlineServerNetworkRecorder {
    /// <summary>
    /// Frame time accumulates into windows of at least five seconds of summed frame time. Only the
    /// worst mean frame time over all closed windows is kept.
    /// </summary>
    public const double FrameWindowSeconds = 5.0;
    public const double LongFrameSeconds = 0.05;
    /// <summary>
    /// 600,000,000 microseconds is 600 seconds, the cap that RoundedMicroseconds applies to
    /// reported times.
    /// </summary>
    public const long MaximumMicroseconds = 600000000;
    public const long MaximumCount = 2000000000;

    /// <summary>
    /// Seat indices also serve as bit positions in the int masks passed to Begin, so the count is
    /// limited to 0..16. Every per-seat recorder shares the same clock.
    /// </summary>
    public PlayableOnlineServerNetworkRecorder(int seatCount, Func<double> clock) {
        if (seatCount < 0 || seatCount > 16)
            throw new ArgumentOutOfRangeException("seatCount");
        this.peers = new PlayableOnlineServerPeerNetworkRecorder[seatCount];
        for (int i = 0; i < seatCount; i++)
            this.peers[i] = new PlayableOnlineServerPeerNetworkRecorder(i, clock);
    }

    public bool Active { get { return this.active; } }
    public int SeatCount { get { return this.peers.Length; } }

    /// <summary>
    /// An out-of-range seat returns null rather than throwing.
    /// </summary>
    public PlayableOnlineServerPeerNetworkRecorder Peer(int seat) {
        if (seat < 0 || seat >= this.peers.Length)
            return null;
        return this.peers[seat];
    }

    /// <summary>
    /// Calling Begin again restarts the match cleanly. A seat whose index falls past the end of
    /// rateHzBySeat, or any seat when rateHzBySeat is null, starts with a rate of 0.
    /// </summary>
    public void Begin(double nowSeconds, int humanSeatMask, int[] rateHzBySeat,
        long sampleDropsTotal, long reliableDeferralsTotal, int absentSeatMask = 0) {
        this.frameUs.Reset();
        this.simUs.Reset();
        this.windowElapsedSeconds = 0.0;
        this.windowFrames = 0;
        this.worstWindowMeanSeconds = -1.0;
        this.stalls = 0;
        this.framesOver50Ms = 0;
        this.sampleDropsAtStart = sampleDropsTotal;
        this.reliableDeferralsAtStart = reliableDeferralsTotal;
        this.humansAtStart = 0;
        this.botsAtStart = 0;
        for (int i = 0; i < this.peers.Length; i++) {
            bool human = (humanSeatMask & (1 << i)) != 0;
            if (human) this.humansAtStart++; else this.botsAtStart++;
            int rate = rateHzBySeat != null && i < rateHzBySeat.Length ? rateHzBySeat[i] : 0;
            this.peers[i].Begin(nowSeconds, human, rate,
                (absentSeatMask & (1 << i)) != 0);
        }
        this.startedAtSeconds = nowSeconds;
        this.active = true;
    }

    public void ObserveFrame(double frameSeconds, double simulationSeconds,
        bool simulationActive) {
        // The !(frameSeconds >= 0.0) test rejects NaN as well as negative values.
        if (!this.active || !simulationActive || !(frameSeconds >= 0.0))
            return;
        this.frameUs.Add(frameSeconds * 1000000.0);
        if (simulationSeconds >= 0.0)
            this.simUs.Add(simulationSeconds * 1000000.0);
        if (frameSeconds > LongFrameSeconds)
            this.framesOver50Ms++;
        this.windowElapsedSeconds += frameSeconds;
        this.windowFrames++;
        // For example, 300 frames totalling 5.01 s close a window with a mean of about 16.7 ms. A
        // trailing partial window under five seconds never counts toward the worst mean.
        if (this.windowElapsedSeconds >= FrameWindowSeconds) {
            double mean = this.windowElapsedSeconds / this.windowFrames;
            if (mean > this.worstWindowMeanSeconds)
                this.worstWindowMeanSeconds = mean;
            this.windowElapsedSeconds = 0.0;
            this.windowFrames = 0;
        }
    }

    public void ObserveStall() {
        if (this.active)
            this.stalls++;
    }

    public MatchNetworkSummaryData Capture(double nowSeconds, DateTimeOffset capturedAt,
        string endReason, long sampleDropsTotal, long reliableDeferralsTotal,
        PlayableOnlinePeerTelemetrySnapshot[] telemetryBySeat) {
        // Duration is held at zero or above and is reported in whole seconds, capped at 86400.
        double duration = Math.Max(0.0, nowSeconds - this.startedAtSeconds);
        var summary = new MatchNetworkSummaryData {
            CapturedAt = capturedAt,
            EndReason = endReason ?? "other",
            DurationSeconds = duration > 86400.0
                ? 86400 : (int)Math.Round(duration),
            Humans = this.humansAtStart,
            Bots = this.botsAtStart,
            Frames = this.frameUs.Samples,
            Stalls = this.stalls,
            FramesOver50Ms = this.framesOver50Ms,
            SampleDrops = Math.Max(0, sampleDropsTotal - this.sampleDropsAtStart),
            ReliableDeferrals = Math.Max(0, reliableDeferralsTotal - this.reliableDeferralsAtStart),
        };
        // Histogram percentiles are approximate, so each higher figure is raised to at least the
        // one before it to keep P50 <= P95 <= P99 <= Max.
        if (this.frameUs.Samples > 0) {
            summary.FrameUsP50 = RoundedMicroseconds(this.frameUs.Percentile(0.5));
            summary.FrameUsP95 = Math.Max(summary.FrameUsP50,
                RoundedMicroseconds(this.frameUs.Percentile(0.95)));
            summary.FrameUsP99 = Math.Max(summary.FrameUsP95,
                RoundedMicroseconds(this.frameUs.Percentile(0.99)));
            summary.FrameUsMax = Math.Max(summary.FrameUsP99,
                RoundedMicroseconds(this.frameUs.Maximum));
        }
        // The initial value of -1 marks that no five-second window has closed, and the field is
        // then left unset.
        if (this.worstWindowMeanSeconds >= 0.0) {
            summary.FrameWindowUsMax = RoundedMicroseconds(this.worstWindowMeanSeconds * 1000000.0);
        }
        if (this.simUs.Samples > 0) {
            summary.SimUsP50 = RoundedMicroseconds(this.simUs.Percentile(0.5));
            summary.SimUsP95 = Math.Max(summary.SimUsP50,
                RoundedMicroseconds(this.simUs.Percentile(0.95)));
            summary.SimUsMax = Math.Max(summary.SimUsP95, RoundedMicroseconds(this.simUs.Maximum));
        }
        long backpressureDrops = 0L;
        // Bot seats are skipped. A human seat with no telemetry entry is captured with a default
        // snapshot, and its backpressure drops still add into the match total.
        for (int seat = 0; seat < this.peers.Length; seat++) {
            PlayableOnlineServerPeerNetworkRecorder peer = this.peers[seat];
            if (!peer.Human)
                continue;
            PlayableOnlinePeerTelemetrySnapshot telemetry = telemetryBySeat == null || seat >= telemetryBySeat.Length
                ? new PlayableOnlinePeerTelemetrySnapshot()
                : telemetryBySeat[seat];
            MatchNetworkPeerSummary peerSummary = peer.Capture(nowSeconds, duration, in telemetry);
            backpressureDrops += peerSummary.SnapshotBackpressureDrops;
            summary.Peers.Add(peerSummary);
        }
        summary.BackpressureDrops = backpressureDrops;
        return summary;
    }

    /// <summary>
    /// End deactivates both the match recorder and every per-seat recorder, so later observations
    /// are ignored until the next Begin.
    /// </summary>
    public void End() {
        this.active = false;
        for (int i = 0; i < this.peers.Length; i++)
            this.peers[i].End();
    }

    private static long RoundedMicroseconds(double value) {
        return RoundedBounded(value, MaximumMicroseconds);
    }

    /// <summary>
    /// NaN and negative values become 0, values at or above the maximum return the maximum, and
    /// everything else rounds half away from zero.
    /// </summary>
    internal static long RoundedBounded(double value, long maximum) {
        if (double.IsNaN(value) || value < 0.0)
            return 0;
        if (value >= maximum)
            return maximum;
        return (long)Math.Round(value, MidpointRounding.AwayFromZero);
    }

    private readonly PlayableOnlineServerPeerNetworkRecorder[] peers;
    private bool active;
    private double startedAtSeconds;
    private readonly PlayableOnlineLogHistogram frameUs = new PlayableOnlineLogHistogram(1.0, 600000000.0, 1.02);
    private readonly PlayableOnlineLogHistogram simUs = new PlayableOnlineLogHistogram(1.0, 600000000.0, 1.02);
    private double windowElapsedSeconds;
    private int windowFrames;
    private double worstWindowMeanSeconds;
    private long stalls;
    private long framesOver50Ms;
    private long sampleDropsAtStart;
    private long reliableDeferralsAtStart;
    private int humansAtStart;
    private int botsAtStart;
}
