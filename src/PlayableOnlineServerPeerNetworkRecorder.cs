using System;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Simulation.Motor;

/// <summary>
/// One connected seat's network measurements, bot or human. The bounded log histograms of
/// <see cref="PlayableOnlineLogHistogram"/> are allocated once per match; input age is measured per
/// command at simulation consumption from the time pinned at ingest. One recorder serves both kinds
/// of seat; whether a seat is a bot is this record's property, never a branch in the fold path.
/// </summary>
public sealed class PlayableOnlineServerPeerNetworkRecorder : IPlayerMotorInputQueueObserver
{
    // Every input this queue admits is consumed well within this many ticks; a slot is matched
    // by tick identity, so an overwritten slot is never attributed to another input.
    private const int IngestHistoryCapacity = 128;

    /// <summary>
    /// Basis points, where 10000 is 100 percent. This is the cap applied to reported loss.
    /// </summary>
    private const int MaximumBasisPoints = 10000;

    private readonly Func<double> clock;
    /// <summary>
    /// Bucket 0 counts starvations, 1 to 15 exact consumption depths, and 16 every depth of 16 or
    /// more. Depths below 1 fall into bucket 1.
    /// </summary>
    private readonly long[] depthHistogram = new long[17];
    private readonly PlayableOnlineLogHistogram ingestConsumeUs = new PlayableOnlineLogHistogram(1d, 600000000, 1.02);
    private readonly PlayableOnlineRateWindow snapshotBytes = new PlayableOnlineRateWindow();
    private readonly uint[] ingestTicks = new uint[IngestHistoryCapacity];
    private readonly double[] ingestAtSeconds = new double[IngestHistoryCapacity];
    private bool active;
    private bool human;
    private double startedAtSeconds;
    private long resyncDrops;
    private long decayDrops;
    private long overflowDrops;
    private long repetitionDrops;
    private long feedbackSamples;
    private long lossBasisPointsTotal;
    private int lossBasisPointsMax;
    private int cadenceMinHz;
    private int lastCadenceHz;
    private long cadenceDrops;
    private long cadenceRecoveries;
    private long criticalOutboxPeak;
    private string departureReason;
    private double departedAtSeconds;
    private bool departed;
    private bool botTakeover;
    private int absences;
    private int returns;
    private double absentSinceSeconds;
    private double closedAbsenceSeconds;
    private long contaminatedAnchors;
    private string lastLossReason;
    private bool lastLossBotTakeover;

    public PlayableOnlineServerPeerNetworkRecorder(int seat, Func<double> clock)
    {
        Seat = seat;
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public int Seat { get; }

    public bool Human => human;

    public bool Active => active;

    public int Absences => absences;

    public int Returns => returns;

    public bool Absent => absentSinceSeconds >= 0d;

    public long RepetitionDrops => repetitionDrops;

    /// <summary>
    /// Resets every per-match figure. The last loss reason and takeover flag are kept, so a seat
    /// lost before this match can be attributed here.
    /// </summary>
    public void Begin(double nowSeconds, bool isHuman, int rateHz, bool absentAtStart = false)
    {
        Array.Clear(depthHistogram, 0, depthHistogram.Length);
        ingestConsumeUs.Reset();
        snapshotBytes.Reset();
        Array.Clear(ingestTicks, 0, ingestTicks.Length);
        resyncDrops = 0L;
        decayDrops = 0L;
        overflowDrops = 0L;
        repetitionDrops = 0L;
        feedbackSamples = 0L;
        lossBasisPointsTotal = 0L;
        // Starts at -1 so that a first sample of zero still registers as the maximum.
        lossBasisPointsMax = -1;
        // -1 marks no known rate, and the first positive observation then sets the minimum.
        cadenceMinHz = rateHz > 0 ? rateHz : -1;
        lastCadenceHz = rateHz;
        cadenceDrops = 0L;
        cadenceRecoveries = 0L;
        criticalOutboxPeak = 0L;
        departureReason = null;
        departedAtSeconds = -1d;
        departed = false;
        botTakeover = false;
        absences = 0;
        returns = 0;
        absentSinceSeconds = -1d;
        closedAbsenceSeconds = 0d;
        contaminatedAnchors = 0L;
        human = isHuman;
        startedAtSeconds = nowSeconds;
        active = true;
        if (isHuman && absentAtStart)
        {
            // A seat still absent at match start has left its mark before the match began, so
            // the session's recorded loss leads rather than being forgotten; absences counts it
            // exactly like one taken mid-match.
            absences = 1;
            absentSinceSeconds = nowSeconds;
            departureReason = lastLossReason ?? "other";
            departedAtSeconds = nowSeconds;
            botTakeover = lastLossBotTakeover;
        }
    }

    public void End()
    {
        active = false;
    }

    public void OnInputEnqueued(uint tick)
    {
        if (!active)
        {
            return;
        }

        // Slots are reused by tick modulo 128, so a later tick with the same remainder replaces
        // the entry.
        var slot = (int)(tick % IngestHistoryCapacity);
        ingestTicks[slot] = tick;
        ingestAtSeconds[slot] = clock();
    }

    public void OnInputConsumed(uint tick, int depth)
    {
        if (!active)
        {
            return;
        }

        var bucket = depth < 1 ? 1 : depth >= depthHistogram.Length ? depthHistogram.Length - 1 : depth;
        depthHistogram[bucket]++;
        var slot = (int)(tick % IngestHistoryCapacity);
        // Age is sampled only when the slot still holds this exact tick. Otherwise the input
        // enters the depth histogram without an age.
        if (ingestTicks[slot] == tick)
        {
            // Seconds to microseconds.
            ingestConsumeUs.Add((clock() - ingestAtSeconds[slot]) * 1000000d);
        }
    }

    public void OnInputStarved()
    {
        if (active)
        {
            depthHistogram[0]++;
        }
    }

    public void OnInputDropped(PlayerMotorInputDropCause cause, int count)
    {
        if (!active || count <= 0)
        {
            return;
        }

        switch (cause)
        {
            case PlayerMotorInputDropCause.Resync:
                resyncDrops += count;
                break;
            case PlayerMotorInputDropCause.Decay:
                decayDrops += count;
                break;
            case PlayerMotorInputDropCause.Repetition:
                repetitionDrops += count;
                break;
            // Any unlisted cause counts as overflow.
            default:
                overflowDrops += count;
                break;
        }
    }

    /// <summary>Folds one recovered input's reported loss; a command that carried none does not appear.</summary>
    public void ObserveQualityFeedback(int lossBasisPoints)
    {
        if (!active || lossBasisPoints < 0)
        {
            return;
        }

        feedbackSamples++;
        lossBasisPointsTotal += lossBasisPoints;
        if (lossBasisPoints > lossBasisPointsMax)
        {
            lossBasisPointsMax = lossBasisPoints;
        }
    }

    /// <summary>
    /// Folds one snapshot frame's servo tier, the evidence snapshot retiming acted on. A change is a
    /// cadence drop or recovery; the rate charged is the frame's own, so the match extreme is lost
    /// nowhere.
    /// </summary>
    public void ObserveRate(int rateHz)
    {
        // A repeated rate is not a change. A drop or recovery is counted only when a previous
        // positive rate is known; the first rate just seeds the state.
        if (!active || rateHz <= 0 || rateHz == lastCadenceHz)
        {
            return;
        }

        if (lastCadenceHz > 0)
        {
            if (rateHz < lastCadenceHz)
            {
                cadenceDrops++;
            }
            else
            {
                cadenceRecoveries++;
            }
        }

        lastCadenceHz = rateHz;
        if (cadenceMinHz < 0 || rateHz < cadenceMinHz)
        {
            cadenceMinHz = rateHz;
        }
    }

    /// <summary>
    /// Folds one admitted snapshot frame into the sustained-bandwidth window - after admission, so
    /// the attempt cap shapes what the certificate reports rather than being published around it.
    /// </summary>
    public void ObserveSnapshotSent(int bytes, double nowSeconds)
    {
        if (!active)
        {
            return;
        }

        snapshotBytes.Observe(bytes, nowSeconds);
    }

    /// <summary>Folds the critical channel's current pending count and remembers its deepest.</summary>
    public void ObserveCriticalOutbox(int pendingCount)
    {
        if (!active)
        {
            return;
        }

        if (pendingCount > criticalOutboxPeak)
        {
            criticalOutboxPeak = pendingCount;
        }
    }

    /// <summary>
    /// A connected seat no longer holds its character — a departure, or an absence the seat may
    /// come back from. A departure attributes the match; an absence marks where contaminated
    /// anchors begin to belong, first absence defining the extent. An absence already open keeps
    /// folding into one extent, so a replacement connection lost before resuming cannot start a
    /// second one while the seat still answers to this recorder.
    /// </summary>
    public void ObserveSeatLoss(string reason, double nowSeconds, bool departure)
    {
        var cause = MatchNetworkSummaryCanonicalizer.SanitizeReason(reason) ?? "other";
        // An absence already open swallows further absences whole, and not even the remembered
        // reason changes.
        if (!departure && absentSinceSeconds >= 0d && active)
        {
            return;
        }

        // Remembered even while inactive or departed, so the next Begin can carry it.
        lastLossReason = cause;
        lastLossBotTakeover = false;
        // After a departure the recorded loss is final.
        if (!active || departed)
        {
            return;
        }

        if (departure)
        {
            // A departure closes the open absence so its time counts once in the absence total.
            if (absentSinceSeconds >= 0d)
            {
                closedAbsenceSeconds += Math.Max(0d, nowSeconds - absentSinceSeconds);
                absentSinceSeconds = -1d;
            }

            departed = true;
        }
        else
        {
            absences++;
            absentSinceSeconds = nowSeconds;
        }

        departureReason = cause;
        departedAtSeconds = nowSeconds;
        botTakeover = false;
    }

    /// <summary>A previously absent seat resumed its own character; its open absence is closed.</summary>
    public void ObserveReturn(double nowSeconds)
    {
        // Clears the carried loss even when inactive, so a seat that came back is not attributed
        // at the next Begin.
        lastLossReason = null;
        lastLossBotTakeover = false;
        if (!active || absentSinceSeconds < 0d)
        {
            return;
        }

        closedAbsenceSeconds += Math.Max(0d, nowSeconds - absentSinceSeconds);
        absentSinceSeconds = -1d;
        returns++;
        departureReason = null;
        departedAtSeconds = -1d;
        botTakeover = false;
    }

    /// <summary>Called after <see cref="ObserveSeatLoss"/> when a bot takes over the seat: marks the
    /// recorded loss as a bot takeover.</summary>
    public void ObserveBotTakeover()
    {
        // The takeover is carried only if a loss is remembered. The current record is marked only
        // while a loss is recorded.
        lastLossBotTakeover = lastLossReason != null;
        if (active && departureReason != null)
        {
            botTakeover = true;
        }
    }

    /// <summary>Folds one simulation anchor's contamination flags into the seat's anchor counters.</summary>
    public void ObserveAnchor(PlayerMotorContaminationFlags flags)
    {
        if (active && (flags & PlayerMotorContaminationFlags.SeatAbsent) != 0)
        {
            contaminatedAnchors++;
        }
    }

    public MatchNetworkPeerSummary Capture(double nowSeconds, double matchDurationSeconds, in PlayableOnlinePeerTelemetrySnapshot telemetry)
    {
        // An open absence counts up to nowSeconds.
        var absenceSeconds = closedAbsenceSeconds
            + (absentSinceSeconds >= 0d ? Math.Max(0d, nowSeconds - absentSinceSeconds) : 0d);
        var presentEnd = departed ? departedAtSeconds : nowSeconds;
        // Example: started at 10 s, departed at 100 s and absent 20 s in total gives 70 s present.
        var presentSeconds = presentEnd - startedAtSeconds - absenceSeconds;
        var summary = new MatchNetworkPeerSummary
        {
            Seat = Seat,
            PresentSeconds = ClampSeconds(Math.Min(presentSeconds, matchDurationSeconds)),
            Absences = absences,
            Returns = returns,
            AbsenceSeconds = ClampSeconds(Math.Min(absenceSeconds, matchDurationSeconds)),
            ContaminatedAnchors = contaminatedAnchors,
            RttSamples = telemetry.RttSamples,
            FeedbackSamples = feedbackSamples,
            CadenceMinHz = cadenceMinHz,
            CadenceDrops = cadenceDrops,
            CadenceRecoveries = cadenceRecoveries,
            SnapshotBackpressureDrops = telemetry.SnapshotBackpressureDrops,
            CommandBackpressureDrops = telemetry.CommandBackpressureDrops,
            CriticalOutboxPeak = criticalOutboxPeak,
            InputResyncDrops = resyncDrops,
            InputDecayDrops = decayDrops,
            InputOverflowDrops = overflowDrops,
            DepartureReason = departureReason,
            DepartureAtSeconds = departureReason == null ? -1 : ClampSeconds(Math.Min(departedAtSeconds - startedAtSeconds, matchDurationSeconds)),
            BotTakeover = botTakeover,
        };

        if (telemetry.RttSamples > 0)
        {
            summary.RttMsP50 = RoundedMilliseconds(telemetry.RttMilliseconds.P50);
            // Each percentile is raised to at least the one below it, so P50 ≤ P95 ≤ Max holds
            // even after rounding.
            summary.RttMsP95 = Math.Max(summary.RttMsP50, RoundedMilliseconds(telemetry.RttMilliseconds.P95));
            summary.RttMsMax = Math.Max(summary.RttMsP95, RoundedMilliseconds(telemetry.RttMilliseconds.Maximum));
        }

        if (feedbackSamples > 0)
        {
            // The mean is rounded half away from zero and capped like the maximum.
            summary.LossBpMean = Math.Min(MaximumBasisPoints, (int)Math.Round((double)lossBasisPointsTotal / feedbackSamples, MidpointRounding.AwayFromZero));
            // The maximum is capped too and never reported below the mean.
            summary.LossBpMax = Math.Max(summary.LossBpMean, Math.Min(MaximumBasisPoints, lossBasisPointsMax));
        }

        var rates = snapshotBytes.Rates;
        if (rates.Samples > 0)
        {
            summary.SnapshotBytesPerSecondP50 = RoundedCount(rates.Percentile(0.50d));
            summary.SnapshotBytesPerSecondP95 = Math.Max(summary.SnapshotBytesPerSecondP50, RoundedCount(rates.Percentile(0.95d)));
            summary.SnapshotBytesPerSecondMax = Math.Max(summary.SnapshotBytesPerSecondP95, RoundedCount(rates.Maximum));
        }

        Array.Copy(depthHistogram, summary.InputDepthHistogram, depthHistogram.Length);
        if (ingestConsumeUs.Samples > 0)
        {
            summary.IngestConsumeUsP50 = RoundedMicroseconds(ingestConsumeUs.Percentile(0.50d));
            summary.IngestConsumeUsP95 = Math.Max(summary.IngestConsumeUsP50, RoundedMicroseconds(ingestConsumeUs.Percentile(0.95d)));
            summary.IngestConsumeUsMax = Math.Max(summary.IngestConsumeUsP95, RoundedMicroseconds(ingestConsumeUs.Maximum));
        }

        return summary;
    }

    private static int ClampSeconds(double seconds)
    {
        // NaN and negatives become 0, values above 86400 s become 86400, and the rest round half
        // away from zero.
        if (double.IsNaN(seconds) || seconds < 0d)
        {
            seconds = 0d;
        }

        return seconds > 86400d ? 86400 : (int)Math.Round(seconds, MidpointRounding.AwayFromZero);
    }

    // Deterministic rounding half away from zero, so the certificate does not depend on the
    // host's rounding mode.
    private static int RoundedMilliseconds(double milliseconds)
    {
        if (double.IsNaN(milliseconds) || milliseconds < 0d)
        {
            milliseconds = 0d;
        }

        // NaN and negatives report 0, and anything above 60000 ms reports 60000.
        return milliseconds > 60000d ? 60000 : (int)Math.Round(milliseconds, MidpointRounding.AwayFromZero);
    }

    /// <summary>Rounds a bounded count; a NaN — a histogram empty by construction — folds to zero.</summary>
    private static long RoundedCount(double value)
    {
        return PlayableOnlineServerNetworkRecorder.RoundedBounded(value, PlayableOnlineServerNetworkRecorder.MaximumCount);
    }

    private static long RoundedMicroseconds(double value)
    {
        return PlayableOnlineServerNetworkRecorder.RoundedBounded(value, PlayableOnlineServerNetworkRecorder.MaximumMicroseconds);
    }
}
