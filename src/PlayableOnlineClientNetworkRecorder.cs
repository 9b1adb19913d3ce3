using System;

/// <summary>
/// Human-client network record. One player's session read from that player's own
/// side, part of every client's shareable certificate. Log-spaced <see cref="PlayableOnlineLogHistogram"/>
/// distributions: cadence is a tier, a count is zero, milliseconds have a floor below which they are indistinguishable,
/// and no linear bucket is right for any of them. Allocation-free per frame — one
/// recorder lives every match and a frame-rate distribution cannot cost the frame it measures.
/// </summary>
public sealed class PlayableOnlineClientNetworkRecorder
{
    public const int InputHistoryCapacity = 512;

    public const int NetworkTypeUnknown = -1;

    private readonly PlayableOnlineLogHistogram frameMs = new PlayableOnlineLogHistogram(0.05, 60000, 1.02);
    private readonly PlayableOnlineLogHistogram cushionMs = new PlayableOnlineLogHistogram(0.05, 60000, 1.02);
    private readonly PlayableOnlineLogHistogram cushionEffMs = new PlayableOnlineLogHistogram(0.05, 60000, 1.02);
    /// <summary>
    /// The unit here is snapshot intervals rather than milliseconds.
    /// </summary>
    private readonly PlayableOnlineLogHistogram cushionIntervals = new PlayableOnlineLogHistogram(0.01, 1000, 1.02);
    private readonly PlayableOnlineLogHistogram inputAckMs = new PlayableOnlineLogHistogram(0.05, 60000, 1.02);
    private readonly PlayableOnlineLogHistogram inputPoseMs = new PlayableOnlineLogHistogram(0.05, 60000, 1.02);
    private readonly PlayableOnlineRateWindow snapshotBytes = new PlayableOnlineRateWindow();

    // Send-time history for the round trip a match is actually played at, which can differ from
    // the link's measured RTT once adaptive presentation has slowed to hold a cushion.
    private readonly uint[] sentTicks = new uint[InputHistoryCapacity];
    private readonly double[] sentAtSeconds = new double[InputHistoryCapacity];

    private bool active;
    private double startedAtSeconds;
    private bool hasAcknowledgement;
    private uint lastAcknowledgedTick;
    private double cadence60Seconds;
    private double cadence40Seconds;
    private double cadence30Seconds;
    private double cadence20Seconds;
    private int cadenceMinHz;
    private int lastCadenceHz;
    private long cadenceDrops;
    private double floorSeconds;
    private double aboveSeconds;
    private long hitchResetsLocal;
    private long hitchResetsServer;
    private int redundancyMax;
    private long contaminatedSnapshots;
    private long inputPoseTimeouts;
    private int networkTypeAtStart;
    private int lastNetworkType;
    private long networkChanges;
    private long echoAuthorityFrames;
    private long echoFrames;
    private long echoExits;
    private long echoAckSamples;
    private double echoAckSum;
    private double echoAckMax;
    // Certificate-only echo seam release distribution, folded from echo windows.
    private long echoSeamSamples;
    private double echoSeamSum;
    private double echoSeamMax;

    public bool Active => active;

    public int NetworkTypeAtStart => networkTypeAtStart;

    /// <summary>
    /// This clears every statistic but not the send-time history, which is keyed by tick identity.
    /// </summary>
    public void Begin(double nowSeconds, int networkType)
    {
        frameMs.Reset();
        cushionMs.Reset();
        cushionEffMs.Reset();
        cushionIntervals.Reset();
        inputAckMs.Reset();
        inputPoseMs.Reset();
        snapshotBytes.Reset();
        hasAcknowledgement = false;
        lastAcknowledgedTick = 0u;
        cadence60Seconds = 0d;
        cadence40Seconds = 0d;
        cadence30Seconds = 0d;
        cadence20Seconds = 0d;
        // -1 means no cadence tier has been seen yet, and the summary carries it as is.
        cadenceMinHz = -1;
        lastCadenceHz = -1;
        cadenceDrops = 0L;
        floorSeconds = 0d;
        aboveSeconds = 0d;
        hitchResetsLocal = 0L;
        hitchResetsServer = 0L;
        // -1 means no redundancy was observed, distinct from a count of zero.
        redundancyMax = -1;
        contaminatedSnapshots = 0L;
        inputPoseTimeouts = 0L;
        networkTypeAtStart = networkType;
        lastNetworkType = networkType;
        networkChanges = 0L;
        echoAuthorityFrames = 0L;
        echoFrames = 0L;
        echoExits = 0L;
        echoAckSamples = 0L;
        echoAckSum = 0d;
        echoAckMax = 0d;
        echoSeamSamples = 0L;
        echoSeamSum = 0d;
        echoSeamMax = 0d;
        startedAtSeconds = nowSeconds;
        active = true;
    }

    /// <summary>
    /// Recorded values stay readable through Capture after End.
    /// </summary>
    public void End()
    {
        active = false;
    }

    /// <summary>Folds one echo-camera window into the match record (certificate only). Window counters
    /// are per-window deltas; distribution fields are means per window, maxima over windows.</summary>
    public void ObserveEchoWindow(in PlayableOnlineClientEchoWindow window)
    {
        if (!active)
        {
            return;
        }

        // Negative window deltas are clamped so the totals never decrease.
        echoAuthorityFrames += Math.Max(0L, window.AuthorityFrames);
        echoFrames += Math.Max(0L, window.EchoFrames);
        echoExits += Math.Max(0L, window.Exits);
        // The sum is rebuilt from mean times count, so the final mean weights by samples. For
        // example, 2.0 over 10 and 4.0 over 30 gives 140/40 = 3.5. A non-finite average drops the
        // whole window, including its maximum.
        if (window.AckSamples > 0L && IsFinite(window.AckPositionAverage))
        {
            echoAckSamples += window.AckSamples;
            echoAckSum += window.AckPositionAverage * window.AckSamples;
            if (window.AckPositionMaximum > echoAckMax)
            {
                echoAckMax = window.AckPositionMaximum;
            }
        }

        if (window.SeamSamples > 0L && IsFinite(window.RenderedSeamPositionAverage))
        {
            echoSeamSamples += window.SeamSamples;
            echoSeamSum += window.RenderedSeamPositionAverage * window.SeamSamples;
            if (window.RenderedSeamPositionMaximum > echoSeamMax)
            {
                echoSeamMax = window.RenderedSeamPositionMaximum;
            }
        }
    }

    /// <summary>Wall-clock frame duration.</summary>
    public void ObserveFrame(double frameSeconds)
    {
        if (!active)
        {
            return;
        }

        frameMs.Add(frameSeconds * 1000d);
    }

    public void ObserveNetworkType(int networkType)
    {
        // Counts transitions against the last seen type, so A→B→A counts two.
        if (!active || networkType == lastNetworkType)
        {
            return;
        }

        lastNetworkType = networkType;
        networkChanges++;
    }

    public void ObservePresentation(
        double targetDelayTicks,
        double effectiveDelayTicks,
        double snapshotIntervalTicks,
        double tickRateHz,
        bool cushionAtFloor,
        double observedSnapshotRateHz,
        double frameSeconds)
    {
        // The negated comparisons also reject NaN. A zero tick rate would otherwise divide by zero
        // in the next line.
        if (!active || !(frameSeconds > 0d) || !(tickRateHz > 0d))
        {
            return;
        }

        // At 60 Hz this is 16.67 ms per tick, so a 3-tick target is 50 ms.
        var millisecondsPerTick = 1000d / tickRateHz;
        // Weighting by frame duration makes the distribution time-weighted rather than per-frame.
        cushionMs.AddWeighted(targetDelayTicks * millisecondsPerTick, frameSeconds);
        cushionEffMs.AddWeighted(effectiveDelayTicks * millisecondsPerTick, frameSeconds);
        if (snapshotIntervalTicks > 0d)
        {
            // This is the cushion in snapshot intervals: 3 ticks over a 2-tick interval is 1.5. It
            // is skipped while the interval is unknown.
            cushionIntervals.AddWeighted(targetDelayTicks / snapshotIntervalTicks, frameSeconds);
        }

        // Below the floor the client cannot shorten the cushion further: the remaining age is the
        // network, not an unspent payment, so that time is a different cause from being above it.
        if (cushionAtFloor)
        {
            floorSeconds += frameSeconds;
        }
        else
        {
            aboveSeconds += frameSeconds;
        }

        // Floor and above time is already counted. A rate not yet resolved adds no cadence time
        // and cannot register a drop.
        var tier = CadenceTier(observedSnapshotRateHz);
        if (tier <= 0)
        {
            return;
        }

        switch (tier)
        {
            case 60: cadence60Seconds += frameSeconds; break;
            case 40: cadence40Seconds += frameSeconds; break;
            case 30: cadence30Seconds += frameSeconds; break;
            default: cadence20Seconds += frameSeconds; break;
        }

        // Only a transition to a lower tier counts, not each frame spent there, and the first
        // resolved tier never counts.
        if (lastCadenceHz > 0 && tier < lastCadenceHz)
        {
            cadenceDrops++;
        }

        lastCadenceHz = tier;
        if (cadenceMinHz < 0 || tier < cadenceMinHz)
        {
            cadenceMinHz = tier;
        }
    }

    public void ObserveHitchReset(bool serverHitch)
    {
        if (!active)
        {
            return;
        }

        if (serverHitch)
        {
            hitchResetsServer++;
        }
        else
        {
            hitchResetsLocal++;
        }
    }

    public void ObserveInputSent(uint tick, double nowSeconds)
    {
        // Tick 0 is never stored, matching ObserveInputAcknowledged, which ignores 0. History is
        // written whether or not a match is active.
        if (tick == 0u)
        {
            return;
        }

        // A tick overwrites the one sent 512 ticks earlier.
        var slot = (int)(tick % InputHistoryCapacity);
        sentTicks[slot] = tick;
        sentAtSeconds[slot] = nowSeconds;
    }

    public void ObserveRedundancy(int inputCount)
    {
        if (!active)
        {
            return;
        }

        if (inputCount > redundancyMax)
        {
            redundancyMax = inputCount;
        }
    }

    /// <summary>
    /// Folds one acknowledgement into the input->ack histogram from send times the player actually
    /// made, overwritten in place by tick identity, so a lost input's send time can never be
    /// attributed to a later packet. Every tick after the previous acknowledgement up to and
    /// including this one is scanned, bounded at the history capacity: older send times have
    /// already been overwritten, so the bound loses nothing and keeps the cost of one message fixed.
    /// </summary>
    public void ObserveInputAcknowledged(uint acknowledgedTick, double receivedAtSeconds)
    {
        if (!active || acknowledgedTick == 0u)
        {
            return;
        }

        // The first acknowledgement only sets the baseline; with no previous acknowledgement there
        // is no lower bound for the scan.
        if (!hasAcknowledgement)
        {
            hasAcknowledgement = true;
            lastAcknowledgedTick = acknowledgedTick;
            return;
        }

        // Duplicate, stale or reordered acknowledgements are ignored, so each tick is scanned at
        // most once.
        if (!IsAfter(acknowledgedTick, lastAcknowledgedTick))
        {
            return;
        }

        // The bound keeps the scan at most one history's width, so no slot is visited twice. For
        // example, last 100 and ack 1000 is a gap of 900, so the scan starts at 489 and covers
        // exactly 512 ticks. Unsigned subtraction stays correct across wraparound because IsAfter
        // has already shown the ack is ahead.
        uint tick = acknowledgedTick - lastAcknowledgedTick > InputHistoryCapacity
            ? acknowledgedTick - InputHistoryCapacity + 1u
            : lastAcknowledgedTick + 1u;
        // This ends when tick reaches acknowledgedTick; tick++ wraps with uint, so a span crossing
        // the wrap still terminates.
        while (true)
        {
            var slot = (int)(tick % InputHistoryCapacity);
            // A slot may hold a different tick, either overwritten or never sent; only an exact
            // match yields a send time.
            if (sentTicks[slot] == tick)
            {
                var rtt = (receivedAtSeconds - sentAtSeconds[slot]) * 1000d;
                // A receive time earlier than the send time is dropped rather than recorded as a
                // negative round trip.
                if (rtt >= 0d)
                {
                    inputAckMs.Add(rtt);
                }
            }

            if (tick == acknowledgedTick)
            {
                break;
            }

            tick++;
        }

        lastAcknowledgedTick = acknowledgedTick;
    }

    public void ObserveContaminatedSnapshot()
    {
        if (active)
        {
            contaminatedSnapshots++;
        }
    }

    /// <summary>
    /// Folds one complete inbound datagram. Taken at collection rather than at decode: only a whole
    /// datagram is framed into packets, so a snapshot cannot be counted before its size is known;
    /// presentation and loss are unchanged, and this is the wire as the client received it.
    /// </summary>
    public void ObserveSnapshotBytes(int bytes, double nowSeconds)
    {
        if (!active)
        {
            return;
        }

        snapshotBytes.Observe(bytes, nowSeconds);
    }

    /// <summary>Folds one input-to-pose sample; the send side identifies the input.</summary>
    public void ObserveInputToPose(double milliseconds)
    {
        if (!active)
        {
            return;
        }

        inputPoseMs.Add(milliseconds);
    }

    /// <summary>Folds one sent input the simulation never resolved.</summary>
    public void ObserveInputToPoseTimeout()
    {
        if (active)
        {
            inputPoseTimeouts++;
        }
    }

    /// <summary>
    /// Certificate snapshot for this player's own client. A pure read of the recorded telemetry;
    /// nothing is changed to be measured.
    /// </summary>
    public PlayableOnlineClientNetworkSummary Capture(
        double nowSeconds,
        in PlayableOnlinePeerTelemetrySnapshot telemetry,
        bool predictionActive,
        bool echoEnabled)
    {
        var summary = new PlayableOnlineClientNetworkSummary
        {
            DurationSeconds = Math.Max(0d, nowSeconds - startedAtSeconds),
            NetworkChanges = networkChanges,
            RttSamples = telemetry.RttSamples,
            SnapshotsReceived = telemetry.SnapshotsObserved,
            SnapshotsLost = telemetry.SnapshotsLost,
            SnapshotsReordered = telemetry.SnapshotsReordered,
            CadenceMinHz = cadenceMinHz,
            CadenceDrops = cadenceDrops,
            Cadence60Seconds = cadence60Seconds,
            Cadence40Seconds = cadence40Seconds,
            Cadence30Seconds = cadence30Seconds,
            Cadence20Seconds = cadence20Seconds,
            UnderrunCount = telemetry.UnderrunEpisodes,
            UnderrunMs = telemetry.UnderrunTotalMilliseconds,
            CushionFloorSeconds = floorSeconds,
            CushionAboveSeconds = aboveSeconds,
            HitchResetsLocal = hitchResetsLocal,
            HitchResetsServer = hitchResetsServer,
            RedundancyMax = redundancyMax,
            ContaminatedSnapshots = contaminatedSnapshots,
            InputAckSamples = inputAckMs.Samples,
            InputPoseSamples = inputPoseMs.Samples,
            InputPoseTimeouts = inputPoseTimeouts,
            Frames = frameMs.Samples,
        };

        // With no samples, the RTT fields keep their defaults instead of reading an empty
        // distribution.
        if (telemetry.RttSamples > 0L)
        {
            summary.RttMsP50 = telemetry.RttMilliseconds.P50;
            summary.RttMsP95 = telemetry.RttMilliseconds.P95;
            summary.RttMsMax = telemetry.RttMilliseconds.Maximum;
            summary.RttVarMs = telemetry.RttVariationMilliseconds;
        }

        if (telemetry.RawLatenessMilliseconds.Count > 0L)
        {
            summary.JitterMsP95 = telemetry.RawLatenessMilliseconds.P95;
        }

        if (telemetry.UnderrunDurationMilliseconds.Count > 0L)
        {
            summary.UnderrunMsP95 = telemetry.UnderrunDurationMilliseconds.P95;
        }

        var snapshotRate = snapshotBytes.Rates;
        summary.SnapshotBytesPerSecondP50 = snapshotRate.Percentile(0.50d);
        summary.SnapshotBytesPerSecondP95 = snapshotRate.Percentile(0.95d);
        summary.SnapshotBytesPerSecondMax = snapshotRate.Maximum;

        summary.CushionMsP50 = cushionMs.Percentile(0.50d);
        summary.CushionMsP95 = cushionMs.Percentile(0.95d);
        summary.CushionMsMax = cushionMs.Maximum;
        summary.CushionEffMsP50 = cushionEffMs.Percentile(0.50d);
        summary.CushionEffMsP95 = cushionEffMs.Percentile(0.95d);
        summary.CushionEffMsMax = cushionEffMs.Maximum;
        summary.CushionIntervalsP50 = cushionIntervals.Percentile(0.50d);
        summary.CushionIntervalsP95 = cushionIntervals.Percentile(0.95d);
        summary.CushionIntervalsMax = cushionIntervals.Maximum;
        summary.InputAckMsP50 = inputAckMs.Percentile(0.50d);
        summary.InputAckMsP95 = inputAckMs.Percentile(0.95d);
        summary.InputAckMsMax = inputAckMs.Maximum;
        summary.InputPoseMsP50 = inputPoseMs.Percentile(0.50d);
        summary.InputPoseMsP95 = inputPoseMs.Percentile(0.95d);
        summary.InputPoseMsMax = inputPoseMs.Maximum;
        summary.FrameMsP50 = frameMs.Percentile(0.50d);
        summary.FrameMsP95 = frameMs.Percentile(0.95d);
        summary.FrameMsP99 = frameMs.Percentile(0.99d);
        summary.FrameMsMax = frameMs.Maximum;

        summary.HasCorrections = predictionActive;
        // Correction counts are copied only when prediction ran; otherwise they keep their
        // defaults.
        if (predictionActive)
        {
            summary.CorrectionsRetained = telemetry.RetainedCorrections;
            summary.CorrectionsAdopted = telemetry.AdoptedCorrections;
            summary.CorrectionsTeleport = telemetry.TeleportCorrections;
        }

        var echoTotal = echoAuthorityFrames + echoFrames;
        // Requiring frames keeps the share's divisor positive. For example, 300 authority and 100
        // echo frames give a share of 0.25.
        summary.HasEcho = echoEnabled && echoTotal > 0L;
        if (summary.HasEcho)
        {
            summary.EchoShare = (double)echoFrames / echoTotal;
            summary.EchoExits = echoExits;
            if (echoAckSamples > 0L)
            {
                summary.EchoAckGapMean = echoAckSum / echoAckSamples;
                // The reported maximum is never below the mean, even when no window maximum
                // exceeded the starting zero.
                summary.EchoAckGapMax = Math.Max(summary.EchoAckGapMean, echoAckMax);
            }

            if (echoSeamSamples > 0L)
            {
                summary.EchoSeamGapMean = echoSeamSum / echoSeamSamples;
                summary.EchoSeamGapMax = Math.Max(summary.EchoSeamGapMean, echoSeamMax);
            }
        }

        return summary;
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>The snapshot tier an observed rate falls into: 60, 40, 30, else 20.
    /// Zero for no rate resolved yet.</summary>
    public static int CadenceTier(double observedHz)
    {
        // NaN must be caught here: NaN <= 0 is false and it fails every later test, so it would
        // otherwise fall through to 20.
        if (double.IsNaN(observedHz) || observedHz <= 0d)
        {
            return 0;
        }

        if (observedHz >= 50d)
        {
            return 60;
        }

        // Each threshold sits between two tiers. For example, 45 Hz maps to 40 and 27 Hz maps to
        // 30.
        return observedHz >= 35d ? 40 : observedHz >= 25d ? 30 : 20;
    }

    private static bool IsAfter(uint candidate, uint previous)
    {
        // This is a serial-number comparison: the candidate is after if it leads by less than
        // 2^31. For example, previous 0xFFFFFFFE and candidate 1 differ by 3, so the candidate is
        // after.
        return candidate != previous && unchecked((int)(candidate - previous)) > 0;
    }
}
