/*
 * Builds periodic network health samples and their text, plus two statistics helpers.
 * PlayableOnlineNetworkHealthWindow keeps cumulative telemetry counters as a baseline and turns
 * the differences since the last close into one sample per period. It rebases on the first call or
 * when a counter goes backward. PlayableOnlineLogHistogram keeps a fixed array of log-spaced bins
 * whose percentiles are clamped to the exact minimum and maximum. PlayableOnlineRateWindow feeds
 * it one average amount-per-second for each window of at least a second.
 * PlayableOnlineClientNetworkSummary is a plain record of per-match figures.
 */
using System;
using System.Globalization;
using System.Text;

/// <summary>Fenêtre d'un cycle de ligne de santé : rétablie après chaque échantillon valide et après une rupture.</summary>
public sealed class PlayableOnlineNetworkHealthWindow
{
    /// <summary>
    /// The fields after periodSeconds hold the window start and the counter values at the last
    /// rebase. frames counts from that rebase.
    /// </summary>
    readonly double periodSeconds;
    bool started;
    double windowStartedAtSeconds;
    long frames;
    long lastSnapshotsObserved;
    long lastSnapshotsLost;
    long lastUnderrunFrames;
    long lastCriticalStalls;

    public PlayableOnlineNetworkHealthWindow(double periodSeconds)
    {
        if(double.IsNaN(periodSeconds)||double.IsInfinity(periodSeconds)||periodSeconds<=0.0)
            throw new ArgumentOutOfRangeException("periodSeconds");
        this.periodSeconds=periodSeconds;
    }

    public double PeriodSeconds { get { return periodSeconds; } }

    /// <summary>
    /// Before the first close this is always true. After that it is true once a full period has
    /// passed since the last rebase, the same timing test TryClose applies before emitting.
    /// </summary>
    public bool Due(double nowSeconds)
    {
        return !started||nowSeconds-windowStartedAtSeconds>=periodSeconds;
    }

    /// <summary>
    /// The count restarts at every rebase and at Reset, and becomes FramesPerSecond when a sample
    /// is emitted.
    /// </summary>
    public void ObserveFrame()
    {
        frames++;
    }

    /// <summary>
    /// Only marks the window as unstarted. The next TryClose rebases from the telemetry it receives
    /// and emits nothing.
    /// </summary>
    public void Reset()
    {
        started=false;
        frames=0L;
    }

    /// <summary>
    /// Emits at most one sample per period and returns true only when it does. Received, lost,
    /// underrun and stall figures are differences from the baseline of the last rebase, which then
    /// moves to the current values. RTT, jitter, snapshot rate, cushion and stall P95 pass through
    /// as given.
    /// </summary>
    public bool TryClose(double nowSeconds,in PlayableOnlinePeerTelemetrySnapshot telemetry,
        double jitterP95Milliseconds,double snapshotRateHz,double cushionMilliseconds,
        int inputRedundancy,bool predictionEnabled,out PlayableOnlineNetworkHealthSample sample)
    {
        sample=new PlayableOnlineNetworkHealthSample();
        // The number of recorded stall durations serves as the cumulative stall counter.
        long stalls=telemetry.CriticalWatermarkStallMilliseconds.Count;
        // A counter below its baseline means the telemetry restarted, and differences from the old
        // baseline would be negative.
        bool invalidBoundary=telemetry.SnapshotsObserved<lastSnapshotsObserved
            ||telemetry.SnapshotsLost<lastSnapshotsLost||telemetry.UnderrunFrames<lastUnderrunFrames
            ||stalls<lastCriticalStalls;
        if(!started||invalidBoundary)
        {
            // Rétablissement sans émission.
            Rebase(nowSeconds,in telemetry,stalls);
            return false;
        }
        double elapsed=nowSeconds-windowStartedAtSeconds;
        // An early call keeps the baseline and the frame count, so the window grows until a full
        // period has passed.
        if(elapsed<periodSeconds) return false;
        long received=telemetry.SnapshotsObserved-lastSnapshotsObserved;
        long lost=telemetry.SnapshotsLost-lastSnapshotsLost;
        sample.WindowSeconds=elapsed;
        sample.RttMilliseconds=telemetry.SmoothedRttMilliseconds;
        sample.RttVariationMilliseconds=telemetry.RttVariationMilliseconds;
        sample.RttP95Milliseconds=telemetry.RttMilliseconds.P95;
        sample.RttSamples=telemetry.RttSamples;
        // Loss is lost divided by received plus lost, so 95 received and 5 lost give 5 %. No
        // traffic gives 0 instead of a division by zero.
        sample.LossPercent=received+lost<=0L?0.0:100.0*lost/(received+lost);
        sample.SnapshotsReceived=received;
        sample.JitterP95Milliseconds=jitterP95Milliseconds;
        sample.SnapshotRateHz=snapshotRateHz;
        sample.CushionMilliseconds=cushionMilliseconds;
        // Here elapsed is at least the positive period, so the division is defined. For example,
        // 150 frames over 2.5 s give 60.
        sample.FramesPerSecond=frames/elapsed;
        sample.UnderrunFrames=telemetry.UnderrunFrames-lastUnderrunFrames;
        sample.CriticalStalls=stalls-lastCriticalStalls;
        sample.CriticalStallP95Milliseconds=telemetry.CriticalWatermarkStallMilliseconds.P95;
        sample.InputRedundancy=inputRedundancy;
        sample.PredictionEnabled=predictionEnabled;
        // Rebasing last makes the next window start exactly at this close, leaving no gap between
        // windows.
        Rebase(nowSeconds,in telemetry,stalls);
        return true;
    }

    void Rebase(double nowSeconds,in PlayableOnlinePeerTelemetrySnapshot telemetry,long stalls)
    {
        started=true;
        windowStartedAtSeconds=nowSeconds;
        frames=0L;
        lastSnapshotsObserved=telemetry.SnapshotsObserved;
        lastSnapshotsLost=telemetry.SnapshotsLost;
        lastUnderrunFrames=telemetry.UnderrunFrames;
        lastCriticalStalls=stalls;
    }

    /// <summary>Ligne de journal exacte d'un échantillon de santé.</summary>
    public static string LogLine(int slot,in PlayableOnlineNetworkHealthSample sample)
    {
        // Keys and their order are fixed. Decimals go through Number, counts are written as
        // integers, and prediction is written as 1 or 0.
        StringBuilder line=new StringBuilder(320);
        line.Append("[SOLVEDEXNet] NET_SANTE slot=").Append(slot);
        line.Append(" fenetreS=").Append(Number(sample.WindowSeconds));
        line.Append(" rttMs=").Append(Number(sample.RttMilliseconds));
        line.Append(" rttVarMs=").Append(Number(sample.RttVariationMilliseconds));
        line.Append(" rttP95Ms=").Append(Number(sample.RttP95Milliseconds));
        line.Append(" pertePct=").Append(Number(sample.LossPercent));
        line.Append(" snapshotsRecus=").Append(sample.SnapshotsReceived);
        line.Append(" gigueP95Ms=").Append(Number(sample.JitterP95Milliseconds));
        line.Append(" snapshotHz=").Append(Number(sample.SnapshotRateHz));
        line.Append(" coussinMs=").Append(Number(sample.CushionMilliseconds));
        line.Append(" ips=").Append(Number(sample.FramesPerSecond));
        line.Append(" sousAlimImages=").Append(sample.UnderrunFrames);
        line.Append(" blocagesCritiques=").Append(sample.CriticalStalls);
        line.Append(" blocageCritiqueP95Ms=").Append(Number(sample.CriticalStallP95Milliseconds));
        line.Append(" redondance=").Append(sample.InputRedundancy);
        line.Append(" prediction=").Append(sample.PredictionEnabled?1:0);
        return line.ToString();
    }

    /// <summary>Ligne d'overlay : valeurs mesurées seulement, sans mot d'état ni décision.</summary>
    public static string OverlayText(in PlayableOnlineNetworkHealthSample sample)
    {
        // Every figure is rounded to a whole number through Round. Counters and RTT P95 are left
        // out.
        StringBuilder text=new StringBuilder(160);
        text.Append("Réseau  RTT ").Append(Round(sample.RttMilliseconds));
        text.Append(" ms (±").Append(Round(sample.RttVariationMilliseconds)).Append(')');
        text.Append("  perte ").Append(Round(sample.LossPercent)).Append(" %");
        text.Append("  gigue ").Append(Round(sample.JitterP95Milliseconds)).Append(" ms");
        text.Append("  ").Append(Round(sample.SnapshotRateHz)).Append(" Hz");
        text.Append("  coussin ").Append(Round(sample.CushionMilliseconds)).Append(" ms");
        text.Append("  ").Append(Round(sample.FramesPerSecond)).Append(" i/s");
        return text.ToString();
    }

    static string Number(double value)
    {
        // Non-finite values, such as an absent NaN figure, print as a dash. Others keep at most
        // one decimal in invariant culture, so 12.34 prints 12.3 and 5.0 prints 5.
        if(double.IsNaN(value)||double.IsInfinity(value)) return "-";
        return value.ToString("0.#",CultureInfo.InvariantCulture);
    }

    static string Round(double value)
    {
        // Math.Round rounds halves to even by default, so 2.5 prints 2 and 3.5 prints 4.
        if(double.IsNaN(value)||double.IsInfinity(value)) return "-";
        return Math.Round(value).ToString("0",CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Histogramme logarithmique borné, sans tampon croissant. Les valeurs sous la borne basse
/// (dont une latence nulle) reçoivent le demi-intervalle le plus bas.
/// </summary>
public sealed class PlayableOnlineLogHistogram
{
    /// <summary>
    /// Bin 0 holds values below lowest, bins 1 to logBins are spaced by ratio, and the final bin
    /// takes values past the top log bin, giving logBins+2 entries in weights.
    /// </summary>
    readonly double lowest;
    readonly double logLowest;
    readonly double logRatio;
    readonly double ratio;
    readonly int logBins;
    readonly double[] weights;
    double totalWeight;
    long samples;
    double minimum;
    double maximum;

    public PlayableOnlineLogHistogram(double lowest,double highest,double ratio)
    {
        // Any invalid argument, including NaN, throws under the same parameter name. The bin count
        // rounds up, so 1 to 1e9 at ratio 1.02 gives 1047 log bins.
        if(!(lowest>0.0)||!(highest>lowest)||!(ratio>1.0)||double.IsInfinity(highest))
            throw new ArgumentOutOfRangeException("ratio");
        this.lowest=lowest;
        this.ratio=ratio;
        logLowest=Math.Log(lowest);
        logRatio=Math.Log(ratio);
        logBins=(int)Math.Ceiling((Math.Log(highest)-logLowest)/logRatio);
        weights=new double[logBins+2];
        // Reset sets the minimum to +∞ and the maximum to −∞, so the first sample sets both.
        Reset();
    }

    public long Samples { get { return samples; } }
    public double TotalWeight { get { return totalWeight; } }
    /// <summary>
    /// NaN until a sample has been recorded.
    /// </summary>
    public double Maximum { get { return samples==0L?double.NaN:maximum; } }
    public double Minimum { get { return samples==0L?double.NaN:minimum; } }

    public void Reset()
    {
        Array.Clear(weights,0,weights.Length);
        totalWeight=0.0;
        samples=0L;
        minimum=double.PositiveInfinity;
        maximum=double.NegativeInfinity;
    }

    public void Add(double value)
    {
        AddWeighted(value,1.0);
    }

    /// <summary>
    /// Silently ignores NaN, infinite or negative values, and weights that are not finite and
    /// positive. Zero is accepted and lands in bin 0.
    /// </summary>
    public void AddWeighted(double value,double weight)
    {
        if(double.IsNaN(value)||double.IsInfinity(value)||value<0.0||double.IsNaN(weight)
            ||double.IsInfinity(weight)||weight<=0.0) return;
        weights[BinOf(value)]+=weight;
        totalWeight+=weight;
        samples++;
        if(value<minimum) minimum=value;
        if(value>maximum) maximum=value;
    }

    /// <summary>Quantile sur la dernière borne atteinte, bornée par le minimum et le maximum exacts.</summary>
    public double Percentile(double fraction)
    {
        // Returns the representative of the first bin whose cumulative weight reaches fraction
        // times the total, clamped to the exact minimum and maximum. For example, a single sample
        // of 0 gives lowest/2 from bin 0, clamped to 0. If the target is never reached, as with a
        // fraction above 1, it returns the maximum, and it returns NaN when empty.
        if(samples==0L||!(totalWeight>0.0)) return double.NaN;
        double target=fraction*totalWeight;
        double cumulative=0.0;
        for(int bin=0;bin<weights.Length;bin++)
        {
            if(weights[bin]<=0.0) continue;
            cumulative+=weights[bin];
            if(cumulative>=target) return Clamp(Representative(bin));
        }
        return maximum;
    }

    /// <summary>
    /// For lowest 1 and ratio 1.02, the value 1 falls in bin 1 and 1.05 in bin 3, because
    /// ln(1.05)/ln(1.02) is about 2.46. Indices past logBins go to the overflow bin.
    /// </summary>
    int BinOf(double value)
    {
        if(value<lowest) return 0;
        int bin=1+(int)((Math.Log(value)-logLowest)/logRatio);
        if(bin<1) return 1;
        return bin<=logBins?bin:logBins+1;
    }

    /// <summary>
    /// Log bins report their geometric midpoint, lowest·ratio^(bin−1)·√ratio. Bin 0 reports half of
    /// lowest, and the overflow bin reports the exact maximum.
    /// </summary>
    double Representative(int bin)
    {
        if(bin==0) return lowest*0.5;
        if(bin>logBins) return maximum;
        return Math.Exp(logLowest+(bin-1)*logRatio)*Math.Sqrt(ratio);
    }

    double Clamp(double value)
    {
        if(value<minimum) return minimum;
        if(value>maximum) return maximum;
        return value;
    }
}

/// <summary>
/// Fenêtre d'une seconde : au plus un échantillon de débit par fenêtre écoulée ; les fenêtres sans
/// octet émettent zéro, le premier instant ouvre la mesure.
/// </summary>
public sealed class PlayableOnlineRateWindow
{
    public const double WindowSeconds=1.0;

    /// <summary>
    /// −1 marks that no window is open.
    /// </summary>
    double windowStartedAt=-1.0;
    long windowAmount;
    /// <summary>
    /// Rates in amount per second from 1 to 1e9, with bins 2 % apart.
    /// </summary>
    readonly PlayableOnlineLogHistogram rates=new PlayableOnlineLogHistogram(1.0,1e9,1.02);

    public PlayableOnlineLogHistogram Rates { get { return rates; } }

    public void Reset()
    {
        rates.Reset();
        windowStartedAt=-1.0;
        windowAmount=0L;
    }

    /// <summary>
    /// The first call, or a time earlier than the open window, starts a new window and discards the
    /// amount counted so far. Once at least a second has passed, the window total divided by its
    /// actual length is recorded, and the current amount opens the next window. For example, 3000
    /// counted since 0.0 s and a call at 1.5 s record 2000 per second. A long gap between calls
    /// yields one averaged sample, not one per second.
    /// </summary>
    public void Observe(long amount,double nowSeconds)
    {
        if(amount<0L||double.IsNaN(nowSeconds)||double.IsInfinity(nowSeconds)) return;
        if(windowStartedAt<0.0||nowSeconds<windowStartedAt)
        {
            windowStartedAt=nowSeconds;
            windowAmount=0L;
        }
        else if(nowSeconds-windowStartedAt>=WindowSeconds)
        {
            rates.Add(windowAmount/(nowSeconds-windowStartedAt));
            windowStartedAt=nowSeconds;
            windowAmount=0L;
        }
        windowAmount+=amount;
    }
}

/// <summary>
/// Synthèse compacte d'une manche. Les valeurs absentes sont <c>NaN</c> (ou <c>-1</c> pour les entiers).
/// </summary>
public sealed class PlayableOnlineClientNetworkSummary
{
    /// <summary>
    /// Plain data with no logic. Unset percentiles default to NaN, CadenceMinHz and RedundancyMax
    /// default to −1, and the other counters and durations start at 0.
    /// </summary>
    public string HostedMatchId;
    public int Seat;
    public string Platform;
    public string NetworkType;
    public string EndReason;
    public double DurationSeconds;
    public string ShellVersion;
    public string ContentRelease;
    public int ProtocolVersion;
    public int VariantId;
    public int Players;
    public int SnapshotRateHz;
    public long NetworkChanges;
    public long RttSamples;
    public double RttMsP50=double.NaN;
    public double RttMsP95=double.NaN;
    public double RttMsMax=double.NaN;
    public double RttVarMs=double.NaN;
    public double JitterMsP95=double.NaN;
    public long SnapshotsReceived;
    public long SnapshotsLost;
    public long SnapshotsReordered;
    public long CadenceDrops;
    public double Cadence60Seconds;
    public double Cadence40Seconds;
    public double Cadence30Seconds;
    public double Cadence20Seconds;
    public int CadenceMinHz=-1;
    public double SnapshotBytesPerSecondP50=double.NaN;
    public double SnapshotBytesPerSecondP95=double.NaN;
    public double SnapshotBytesPerSecondMax=double.NaN;
    public long UnderrunCount;
    public double UnderrunMs;
    public double UnderrunMsP95=double.NaN;
    public double CushionFloorSeconds;
    public double CushionAboveSeconds;
    public double CushionMsP50=double.NaN;
    public double CushionMsP95=double.NaN;
    public double CushionMsMax=double.NaN;
    public double CushionEffMsP50=double.NaN;
    public double CushionEffMsP95=double.NaN;
    public double CushionEffMsMax=double.NaN;
    public double CushionIntervalsP50=double.NaN;
    public double CushionIntervalsP95=double.NaN;
    public double CushionIntervalsMax=double.NaN;
    public long HitchResetsLocal;
    public long HitchResetsServer;
    public int RedundancyMax=-1;
    public long ContaminatedSnapshots;
    public long InputAckSamples;
    public double InputAckMsP50=double.NaN;
    public double InputAckMsP95=double.NaN;
    public double InputAckMsMax=double.NaN;
    public long InputPoseSamples;
    public double InputPoseMsP50=double.NaN;
    public double InputPoseMsP95=double.NaN;
    public double InputPoseMsMax=double.NaN;
    public long InputPoseTimeouts;
    public bool HasEcho;
    public double EchoShare=double.NaN;
    public double EchoAckGapMean=double.NaN;
    public double EchoAckGapMax=double.NaN;
    public double EchoSeamGapMean=double.NaN;
    public double EchoSeamGapMax=double.NaN;
    public long EchoExits;
    public long Frames;
    public double FrameMsP50=double.NaN;
    public double FrameMsP95=double.NaN;
    public double FrameMsP99=double.NaN;
    public double FrameMsMax=double.NaN;
    public bool HasCorrections;
    public long CorrectionsRetained;
    public long CorrectionsAdopted;
    public long CorrectionsTeleport;
}
