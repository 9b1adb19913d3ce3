/*
 * Tracks simulation clock drift, plans and receives networked snapshots, and buffers captured
 * snapshot state. The clock tracker compares the fixed steps a frame actually ran with the whole
 * steps its real elapsed time implies, with and without a per-frame delta cap. Static causality
 * helpers check peer departures, input ambiguity, event windows and wrap-aware tick order. On the
 * sending side, a per-peer emission planner picks which recent events and whether the match block
 * go into each snapshot, and escalates long runs of write refusals. On the receiving side, a
 * reception tracker classifies and commits snapshots. A fixed-capacity ring of preallocated
 * samples copies captured state in and hands the oldest sample out, dropping the oldest when full.
 */
using System;
using SOLVEDEX.Simulation.Motor;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Skeleton;

/// <summary>
/// Window fields are cleared by SetActive and measure drift since the last activation; totals,
/// maximum drift, frame sequence and clamp count accumulate for the tracker's whole life.
/// </summary>
public sealed class PlayableOnlineSimulationClockTracker
{
  private bool active;
  /// <summary>
  /// Fractional seconds carried between frames, so partial steps add up across frames instead of
  /// being lost.
  /// </summary>
  private double expectedUnscaledRemainderSeconds;
  private double expectedExecutableRemainderSeconds;
  private long windowExpectedUnscaledSteps;
  private long windowExpectedExecutableSteps;
  private long windowFixedSteps;
  private long totalExpectedUnscaledSteps;
  private long totalExpectedExecutableSteps;
  private long totalFixedSteps;
  /// <summary>
  /// Derived from the two expected totals rather than summed per frame; see ObserveFrame.
  /// </summary>
  private long totalClampedSteps;
  private long totalSnapshotSamplesDropped;
  private long maximumAbsoluteDriftTicks;
  private uint frameSequence;
  private uint clampEventCount;
  /// <summary>
  /// Set on activation so the first observed frame adopts its measured step count as the expected
  /// one, starting drift at zero.
  /// </summary>
  private bool synchronizeNextFrame;

  public bool Active { get { return active; } }
  /// <summary>
  /// Positive means fewer steps ran than real elapsed time implies; negative means more ran.
  /// </summary>
  public long CurrentDriftTicks { get { return active ? windowExpectedUnscaledSteps - windowFixedSteps : 0L; } }
  /// <summary>
  /// Drift against the capped expectation, so steps lost to the maximum delta do not count here.
  /// </summary>
  public long CurrentResidualExecutionDriftTicks { get { return active ? windowExpectedExecutableSteps - windowFixedSteps : 0L; } }
  public long MaximumAbsoluteDriftTicks { get { return maximumAbsoluteDriftTicks; } }
  public long TotalExpectedUnscaledSteps { get { return totalExpectedUnscaledSteps; } }
  public long TotalExpectedExecutableSteps { get { return totalExpectedExecutableSteps; } }
  public long TotalFixedSteps { get { return totalFixedSteps; } }
  public long TotalClampedSteps { get { return totalClampedSteps; } }
  public long TotalSnapshotSamplesDropped { get { return totalSnapshotSamplesDropped; } }
  public uint ObservedFrameCount { get { return frameSequence; } }
  public uint ClampEventCount { get { return clampEventCount; } }

  public void SetActive(bool value)
  {
    // A repeated call with the same value returns early, so it does not clear the window.
    if (active == value) return;
    active = value;
    expectedUnscaledRemainderSeconds = 0.0;
    expectedExecutableRemainderSeconds = 0.0;
    windowExpectedUnscaledSteps = 0L;
    windowExpectedExecutableSteps = 0L;
    windowFixedSteps = 0L;
    synchronizeNextFrame = value;
  }

  /// <summary>
  /// Example with fixed delta 0.02 and maximum 0.1: an unscaled delta of 0.05 yields 2 expected
  /// steps and carries 0.01; a further 0.05 makes 0.06, which yields 3 steps.
  /// </summary>
  public PlayableOnlineSimulationClockFrameLedger ObserveFrame(
      double unscaledDeltaSeconds,
      double fixedDeltaSeconds,
      double maximumDeltaSeconds,
      int fixedSteps,
      int snapshotSamplesDropped)
  {
    // Throws while inactive, so SetActive(true) must come first; it also throws on NaN, infinite
    // or negative input.
    if (!active || !IsFiniteNonNegative(unscaledDeltaSeconds) ||
        !IsFinitePositive(fixedDeltaSeconds) || !IsFinitePositive(maximumDeltaSeconds) ||
        fixedSteps < 0 || snapshotSamplesDropped < 0)
      throw new ArgumentOutOfRangeException("simulation-clock-frame");
    // Checked before the pre-increment below, so Sequence never wraps to zero.
    if (frameSequence == uint.MaxValue)
      throw new InvalidOperationException("simulation-clock-frame-exhausted");

    // Kept so this frame's share of clamped steps can be taken as the change in the running total.
    long oldClampedSteps = totalClampedSteps;
    expectedUnscaledRemainderSeconds += unscaledDeltaSeconds;
    int expectedUnscaledSteps = ConsumeWholeSteps(ref expectedUnscaledRemainderSeconds, fixedDeltaSeconds);
    // Capping lowers the executable expectation. Example: unscaled 0.5, maximum 0.1, fixed 0.02
    // gives 25 unscaled but only 5 executable steps.
    expectedExecutableRemainderSeconds += Math.Min(unscaledDeltaSeconds, maximumDeltaSeconds);
    int expectedExecutableSteps = ConsumeWholeSteps(ref expectedExecutableRemainderSeconds, fixedDeltaSeconds);
    // Both remainders were already advanced above; here they are overwritten with this frame's
    // leftover phase. Example: delta 0.05, fixed 0.02, 2 observed steps leaves 0.01.
    if (synchronizeNextFrame)
    {
      expectedUnscaledSteps = fixedSteps;
      expectedExecutableSteps = fixedSteps;
      expectedUnscaledRemainderSeconds = PhaseRemainder(unscaledDeltaSeconds, fixedSteps, fixedDeltaSeconds);
      expectedExecutableRemainderSeconds = PhaseRemainder(
          Math.Min(unscaledDeltaSeconds, maximumDeltaSeconds), fixedSteps, fixedDeltaSeconds);
      synchronizeNextFrame = false;
    }
    windowExpectedUnscaledSteps += expectedUnscaledSteps;
    windowExpectedExecutableSteps += expectedExecutableSteps;
    windowFixedSteps += fixedSteps;
    totalExpectedUnscaledSteps += expectedUnscaledSteps;
    totalExpectedExecutableSteps += expectedExecutableSteps;
    totalFixedSteps += fixedSteps;
    // Floored at zero; because it comes from lifetime totals, it is cumulative across activations.
    totalClampedSteps = Math.Max(0L, totalExpectedUnscaledSteps - totalExpectedExecutableSteps);
    totalSnapshotSamplesDropped += snapshotSamplesDropped;
    // The checked cast throws OverflowException if one frame's change exceeds int range; only a
    // positive change counts as a clamp event.
    int clampedSteps = checked((int)(totalClampedSteps - oldClampedSteps));
    if (clampedSteps > 0)
    {
      if (clampEventCount == uint.MaxValue)
        throw new InvalidOperationException("simulation-clock-clamp-event-exhausted");
      clampEventCount += 1u;
    }
    // Runs after the window sums are updated, so the maximum includes this frame.
    ObserveDriftMaximum();

    return new PlayableOnlineSimulationClockFrameLedger
    {
      Sequence = ++frameSequence,
      ExpectedUnscaledSteps = expectedUnscaledSteps,
      ExpectedExecutableSteps = expectedExecutableSteps,
      FixedSteps = fixedSteps,
      ClampedSteps = clampedSteps,
      SnapshotSamplesDropped = snapshotSamplesDropped,
      DriftTicks = CurrentDriftTicks,
      ResidualExecutionDriftTicks = CurrentResidualExecutionDriftTicks,
      MaximumAbsoluteDriftTicks = maximumAbsoluteDriftTicks,
    };
  }

  /// <summary>
  /// The 1e-12 epsilon lets a sum a hair under a boundary count as a full step. Example:
  /// 0.0599999999999 over 0.02 gives 3 steps, and the tiny negative result is snapped to zero. Only
  /// negatives smaller than 1e-9 in size are snapped. With no whole step, seconds is left
  /// unchanged.
  /// </summary>
  private static int ConsumeWholeSteps(ref double seconds, double fixedDeltaSeconds)
  {
    const double BoundaryEpsilonSeconds = 1e-12;
    const double NegativeNoiseSeconds = 1e-9;
    int steps = (int)Math.Floor((seconds + BoundaryEpsilonSeconds) / fixedDeltaSeconds);
    if (steps <= 0) return 0;
    seconds -= steps * fixedDeltaSeconds;
    if (seconds < 0.0 && seconds > -NegativeNoiseSeconds) seconds = 0.0;
    return steps;
  }

  /// <summary>
  /// Gives the part of the delta beyond the observed steps, reduced into the range from zero to the
  /// fixed delta. It returns zero when the steps cover the whole delta. Example: 0.07 with 1 step
  /// of 0.02 gives 0.05 % 0.02 = 0.01.
  /// </summary>
  private static double PhaseRemainder(double deltaSeconds, int observedSteps, double fixedDeltaSeconds)
  {
    double remainder = deltaSeconds - observedSteps * fixedDeltaSeconds;
    if (remainder <= 0.0) return 0.0;
    return remainder % fixedDeltaSeconds;
  }

  private void ObserveDriftMaximum()
  {
    long drift = windowExpectedUnscaledSteps - windowFixedSteps;
    // Math.Abs throws OverflowException on long.MinValue, so that value maps to long.MaxValue
    // instead.
    long absoluteDrift = drift == long.MinValue ? long.MaxValue : Math.Abs(drift);
    if (absoluteDrift > maximumAbsoluteDriftTicks) maximumAbsoluteDriftTicks = absoluteDrift;
  }

  private static bool IsFiniteNonNegative(double value)
  {
    return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0.0;
  }

  private static bool IsFinitePositive(double value)
  {
    return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0.0;
  }
}

public static class PlayableOnlineSnapshotCausality
{
  /// <summary>
  /// Without a pending departure, returns the default decision with every field false or zero.
  /// Otherwise it always finalizes immediately. The covered id is capped by the departure
  /// watermark. Example: departure 12 and applied snapshot 9 give covered 9 with an uncovered
  /// suffix; snapshot 15 gives covered 12 and no suffix. Without an applied snapshot, covered is 0,
  /// so any nonzero departure watermark leaves a suffix.
  /// </summary>
  public static PlayableOnlinePeerDepartureCausalDecision ResolvePeerDeparture(
      bool departurePending,
      uint departureCriticalWatermark,
      bool hasAppliedSnapshot,
      uint appliedSnapshotServerTick,
      uint appliedSnapshotCriticalWatermark)
  {
    if (!departurePending) return default(PlayableOnlinePeerDepartureCausalDecision);
    uint coveredCriticalEventId = hasAppliedSnapshot
        ? Math.Min(appliedSnapshotCriticalWatermark, departureCriticalWatermark)
        : 0u;
    return new PlayableOnlinePeerDepartureCausalDecision
    {
      ShouldFinalizeImmediately = true,
      AppliedSnapshotServerTick = hasAppliedSnapshot ? appliedSnapshotServerTick : 0u,
      CoveredCriticalEventId = coveredCriticalEventId,
      HasUncoveredTerminalSuffix = coveredCriticalEventId < departureCriticalWatermark,
    };
  }

  public static bool ShouldMarkDashInputPhaseAmbiguous(
      bool isDashing,
      bool latchedDash,
      bool liveDashRetry)
  {
    return isDashing || latchedDash || liveDashRetry;
  }

  /// <summary>
  /// Extends the dash test with a latched attack or throw and a live throw retry; any one flag is
  /// enough.
  /// </summary>
  public static bool ShouldMarkActionInputPhaseAmbiguous(
      bool isDashing,
      bool latchedDash,
      bool liveDashRetry,
      bool latchedAttackOrThrow,
      bool liveThrowRetry)
  {
    return ShouldMarkDashInputPhaseAmbiguous(isDashing, latchedDash, liveDashRetry) ||
           latchedAttackOrThrow ||
           liveThrowRetry;
  }

  /// <summary>
  /// Both values must be finite and the maximum non-negative. The bound is inclusive: elapsed 0.15
  /// with maximum 0.15 is live. A negative elapsed also counts as live.
  /// </summary>
  public static bool IsBufferedInputRetryLive(float elapsed, float maximumDelay)
  {
    return !float.IsNaN(elapsed) &&
           !float.IsInfinity(elapsed) &&
           !float.IsNaN(maximumDelay) &&
           !float.IsInfinity(maximumDelay) &&
           maximumDelay >= 0f &&
           elapsed <= maximumDelay;
  }

  /// <summary>
  /// Only the Teleport and Pushback flags matter; any other contamination flag alone does not skip
  /// the restore.
  /// </summary>
  public static bool ShouldSkipPredictionRestore(PlayerMotorContaminationFlags contaminationFlags)
  {
    return (contaminationFlags &
            (PlayerMotorContaminationFlags.Teleport |
             PlayerMotorContaminationFlags.Pushback)) != 0;
  }

  public static bool IsEventWindowCoherent(
      PlayableOnlineEventFrame[] events,
      int eventCount,
      uint snapshotServerTick,
      uint latestEventId,
      uint latestCriticalEventId,
      int actorCount)
  {
    // Fails on an unsupported actor count, a null array, a count outside the array, or a critical
    // id above the latest id.
    if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount) ||
        events == null || eventCount < 0 || eventCount > events.Length ||
        latestCriticalEventId > latestEventId)
      return false;
    // An empty window is coherent only when no event has been issued yet.
    if (eventCount == 0) return latestEventId == 0u;
    uint expectedEventId = 0u;
    for (int index = 0; index < eventCount; index += 1)
    {
      PlayableOnlineEventFrame frame = events[index];
      // The first frame must itself be a valid critical event; each later frame is checked against
      // the id of the frame before it.
      bool validProgression = index == 0
          ? PlayableOnlineEventProtocolV11.IsValidCriticalEvent(frame, actorCount)
          : PlayableOnlineEventProtocolV11.IsValidAfter(frame, expectedEventId, actorCount);
      if (!validProgression ||
          frame.EventId > latestEventId ||
          !PlayableOnlineEventProtocolV11.IsCausallyValidAtSnapshot(
              frame, snapshotServerTick, latestCriticalEventId))
        return false;
      expectedEventId = frame.EventId;
    }
    // The window must end exactly at the latest id. Example: ids 5, 6, 7 pass with latest 7 but
    // fail with latest 8.
    return expectedEventId == latestEventId;
  }

  public static bool IsAckMotorAndActionCoherent(
      uint acknowledgedInputTick,
      in PlayerMotorState motorState,
      in PlayableOnlineActionState actionState)
  {
    // The motor must not have stepped past the acknowledged input tick (wrap-aware), and the
    // action state must hold only finite values.
    return !IsTickAfter(motorState.fixedTick, acknowledgedInputTick) &&
           actionState.HasFiniteValues();
  }

  /// <summary>
  /// Serial-number comparison: left is after right when the wrapped difference lies in 1 to 2^31-1.
  /// Example: 2 after 0xFFFFFFFE gives a delta of 4, so true. 0 against 5 gives 0xFFFFFFFB, so
  /// false. Equal ticks are never after.
  /// </summary>
  private static bool IsTickAfter(uint left, uint right)
  {
    const uint Half = 0x80000000u;
    uint delta = unchecked(left - right);
    return delta != 0u && delta < Half;
  }
}

/// <summary>
/// Per-peer sending state. Advance picks the event slice and whether to send the match block.
/// RegisterWireRefusal and RegisterWireWritten track failed writes.
/// </summary>
public sealed class PlayableOnlineSnapshotPeerEmissionV28
{
  /// <summary>
  /// The first 8 emissions after a reset and 8 after any match change carry the block; otherwise
  /// every 30th does.
  /// </summary>
  public const int MatchBlockOpeningEmissions = 8;
  public const int MatchBlockChangeEmissions = 8;
  public const int MatchBlockRefreshPeriod = 30;
  public const int PersistentWireRefusalThreshold = 30;

  /// <summary>
  /// Holds the latest event id from recent advances; its length of 3 is why Reset caps the window
  /// at 3.
  /// </summary>
  private readonly uint[] eventRing;
  /// <summary>
  /// Room for 6 scores; Advance compares at most this many.
  /// </summary>
  private readonly int[] previousPackedScores = new int[6];
  private int eventWindow;
  private int ringHead;
  private bool ringInitialized;
  private int openingRemaining;
  private int changeRemaining;
  private int emissionsWithoutBlock;
  private bool hasPreviousBlock;
  private int previousRoundNumber;
  private int previousWinnerSlot;
  private int previousActorCount;
  private int wireRefusalStreak;
  private bool wireRefusalStreakHasMatchCause;
  private PlayableOnlineSnapshotRejectV28 wireRefusalEscalationCause;

  public PlayableOnlineSnapshotPeerEmissionV28() : this(2) { }

  public PlayableOnlineSnapshotPeerEmissionV28(int eventWindow)
  {
    eventRing = new uint[3];
    Reset(eventWindow);
  }

  public int EventWindow { get { return eventWindow; } }
  public long Emissions { get; private set; }
  public long MatchBlocksIncluded { get; private set; }
  /// <summary>Consecutive full-author snapshot build/send refusals since the last written frame.</summary>
  public int WireRefusalStreak { get { return wireRefusalStreak; } }
  /// <summary>Latest exact cause remembered while the local refusal streak is still unresolved.</summary>
  public PlayableOnlineSnapshotRejectV28 WireRefusalEscalationCause { get { return wireRefusalEscalationCause; } }

  public void Reset(int window)
  {
    // Clamped to 0 to 3. Example: 5 becomes 3 and -1 becomes 0.
    eventWindow = window < 0 ? 0 : (window > 3 ? 3 : window);
    Array.Clear(eventRing, 0, eventRing.Length);
    ringHead = 0;
    ringInitialized = false;
    // Restarting the opening count makes a reset peer receive the match block again.
    openingRemaining = MatchBlockOpeningEmissions;
    changeRemaining = 0;
    emissionsWithoutBlock = 0;
    hasPreviousBlock = false;
    previousRoundNumber = 0;
    previousWinnerSlot = -1;
    previousActorCount = 0;
    Array.Clear(previousPackedScores, 0, previousPackedScores.Length);
    Emissions = 0L;
    MatchBlocksIncluded = 0L;
    ClearWireRefusalStreak();
  }

  public PlayableOnlineSnapshotWireEscalationV28 RegisterWireRefusal(
      PlayableOnlineSnapshotRejectV28 cause)
  {
    // Saturates at int.MaxValue instead of overflowing.
    if (wireRefusalStreak < int.MaxValue) wireRefusalStreak += 1;
    // A match-scoped cause marks the streak and always replaces the remembered cause. A
    // seat-scoped cause is remembered only until a match cause appears, so the match cause sticks.
    if (!PlayableOnlineSnapshotWireV28.IsSeatScopedWireRefusal(cause))
    {
      wireRefusalStreakHasMatchCause = true;
      wireRefusalEscalationCause = cause;
    }
    else if (!wireRefusalStreakHasMatchCause)
    {
      wireRefusalEscalationCause = cause;
    }
    // From the 30th consecutive refusal on, every call escalates. Example: 29 seat refusals then
    // one match refusal makes the 30th return MatchFailure; 30 seat refusals return SeatFailClose.
    if (wireRefusalStreak < PersistentWireRefusalThreshold)
      return PlayableOnlineSnapshotWireEscalationV28.None;
    return wireRefusalStreakHasMatchCause
        ? PlayableOnlineSnapshotWireEscalationV28.MatchFailure
        : PlayableOnlineSnapshotWireEscalationV28.SeatFailClose;
  }

  public void RegisterWireWritten()
  {
    // Any written frame ends the streak and forgets its cause.
    ClearWireRefusalStreak();
  }

  private void ClearWireRefusalStreak()
  {
    wireRefusalStreak = 0;
    wireRefusalStreakHasMatchCause = false;
    wireRefusalEscalationCause = PlayableOnlineSnapshotRejectV28.None;
  }

  public PlayableOnlineSnapshotEmissionPlanV28 Advance(
      uint latestEventId,
      PlayableOnlineEventFrame[] capturedEvents,
      int capturedCount,
      int roundNumber,
      int winnerSlot,
      int[] packedScores,
      int actorCount)
  {
    // A null array or negative count means no events; the count is also clamped to the array
    // length.
    int available = capturedEvents == null || capturedCount < 0
        ? 0
        : Math.Min(capturedCount, capturedEvents.Length);
    // The first call seeds every ring entry with the current id, so early calls start from there
    // instead of from zero.
    if (!ringInitialized)
    {
      for (int index = 0; index < eventRing.Length; index += 1) eventRing[index] = latestEventId;
      ringInitialized = true;
    }
    // The start is the latest id recorded eventWindow calls ago. Example with window 2 and latest
    // ids 10, 14, 17, 20: starts are 10, 10, 10, 14. Window 0 uses the current id, so only newer
    // events are taken.
    uint start = eventWindow == 0 ? latestEventId : eventRing[ringHead];
    int first = available;
    while (first > 0 && capturedEvents[first - 1].EventId > start) first -= 1;
    if (eventWindow > 0)
    {
      eventRing[ringHead] = latestEventId;
      // Only the first eventWindow ring entries are cycled.
      ringHead = (ringHead + 1) % eventWindow;
    }

    // Bounded by the actor count, the given array and the 6 stored scores.
    int scoreCount = packedScores == null
        ? 0
        : Math.Min(Math.Min(actorCount, packedScores.Length), previousPackedScores.Length);
    // A first block is recorded without counting as a change; the opening count covers it.
    bool changed = hasPreviousBlock && (previousRoundNumber != roundNumber ||
                                        previousWinnerSlot != winnerSlot ||
                                        previousActorCount != actorCount);
    for (int index = 0; hasPreviousBlock && !changed && index < scoreCount; index += 1)
      changed = previousPackedScores[index] != packedScores[index];
    if (!hasPreviousBlock || changed)
    {
      hasPreviousBlock = true;
      previousRoundNumber = roundNumber;
      previousWinnerSlot = winnerSlot;
      previousActorCount = actorCount;
      // Cleared before the copy so slots beyond scoreCount do not keep old scores.
      Array.Clear(previousPackedScores, 0, previousPackedScores.Length);
      if (scoreCount > 0) Array.Copy(packedScores, previousPackedScores, scoreCount);
    }
    if (changed) changeRemaining = MatchBlockChangeEmissions;
    // Refresh example: after 29 emissions without the block, the 30th includes it. Opening and
    // change windows count down together when they overlap.
    bool includeBlock = openingRemaining > 0 || changeRemaining > 0 ||
                        emissionsWithoutBlock >= MatchBlockRefreshPeriod - 1;
    if (openingRemaining > 0) openingRemaining -= 1;
    if (changeRemaining > 0) changeRemaining -= 1;
    emissionsWithoutBlock = includeBlock ? 0 : emissionsWithoutBlock + 1;
    Emissions += 1L;
    if (includeBlock) MatchBlocksIncluded += 1L;
    return new PlayableOnlineSnapshotEmissionPlanV28
    {
      EventStart = first,
      EventCount = available - first,
      IncludeMatchBlock = includeBlock,
    };
  }
}

public sealed class PlayableOnlineSnapshotReceptionV28
{
  public const int PersistentRejectThreshold = 30;
  /// <summary>
  /// 600 consecutive discards of one kind turn the verdict into a failure.
  /// </summary>
  public const int AwaitingDiscardLimit = 10 * 60;

  private readonly int actorCount;
  private readonly int[] retainedPackedScores = new int[6];
  /// <summary>
  /// Indexed by the cause converted to byte, so the 256 entries cover every byte value.
  /// </summary>
  private readonly long[] rejectsByCause = new long[256];
  private readonly bool[] rejectCauseReported = new bool[256];
  private bool hasMatchBlock;
  private int retainedRoundNumber;
  private int retainedWinnerSlot = -1;
  private int consecutiveRejects;
  private int awaitingMatchBlockDiscards;
  private int awaitingExactSelfDiscards;

  public PlayableOnlineSnapshotReceptionV28(int actorCount)
  {
    if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
      throw new ArgumentOutOfRangeException("actorCount");
    this.actorCount = actorCount;
  }

  public int ActorCount { get { return actorCount; } }
  public bool HasMatchBlock { get { return hasMatchBlock; } }
  public int RetainedRoundNumber { get { return retainedRoundNumber; } }
  public int RetainedWinnerSlot { get { return retainedWinnerSlot; } }
  public int ConsecutiveRejects { get { return consecutiveRejects; } }
  public long RejectedTotal { get; private set; }
  public long DiscardedAwaitingMatchBlock { get; private set; }
  public long DiscardedAwaitingExactSelf { get; private set; }
  public long Accepted { get; private set; }

  /// <summary>
  /// Uses the packet's own block when present; otherwise it uses the retained values the caller
  /// passes in.
  /// </summary>
  public static PlayableOnlineMatchBlockV28 ResolvePublishedMatchBlock(
      in PlayableOnlineSnapshotWireFrameV28 packet,
      int retainedRoundNumber,
      int retainedWinnerSlot)
  {
    return packet.HasMatchBlock
        ? new PlayableOnlineMatchBlockV28
          {
            RoundNumber = packet.RoundNumber,
            WinnerSlot = packet.WinnerSlot,
          }
        : new PlayableOnlineMatchBlockV28
          {
            RoundNumber = retainedRoundNumber,
            WinnerSlot = retainedWinnerSlot,
          };
  }

  public int RetainedPackedScore(int slot)
  {
    // Only slots below the actor count are valid, though the array holds 6.
    if (slot < 0 || slot >= actorCount) throw new ArgumentOutOfRangeException("slot");
    return retainedPackedScores[slot];
  }

  public long RejectCount(PlayableOnlineSnapshotRejectV28 cause) { return rejectsByCause[(byte)cause]; }

  /// <summary>
  /// Returns true only the first time a cause is seen in the tracker's life; later repeats return
  /// false. persistent becomes true from the 30th reject without an accepted commit in between.
  /// </summary>
  public bool RegisterReject(PlayableOnlineSnapshotRejectV28 cause, out bool persistent)
  {
    RejectedTotal += 1L;
    rejectsByCause[(byte)cause] += 1L;
    consecutiveRejects += 1;
    persistent = consecutiveRejects >= PersistentRejectThreshold;
    if (rejectCauseReported[(byte)cause]) return false;
    rejectCauseReported[(byte)cause] = true;
    return true;
  }

  public PlayableOnlineSnapshotReceptionVerdictV28 Classify(
      bool packetHasMatchBlock,
      bool packetSelfExact,
      bool exactSelfRequired)
  {
    // A missing match block is checked first, so a packet lacking both the block and exact self
    // data is counted only here. Example: the 599th such discard returns Discard and the 600th
    // returns Fail.
    if (!packetHasMatchBlock && !hasMatchBlock)
    {
      DiscardedAwaitingMatchBlock += 1L;
      awaitingMatchBlockDiscards += 1;
      return awaitingMatchBlockDiscards < AwaitingDiscardLimit
          ? PlayableOnlineSnapshotReceptionVerdictV28.DiscardAwaitingMatchBlock
          : PlayableOnlineSnapshotReceptionVerdictV28.FailAwaitingMatchBlock;
    }
    if (exactSelfRequired && !packetSelfExact)
    {
      DiscardedAwaitingExactSelf += 1L;
      awaitingExactSelfDiscards += 1;
      return awaitingExactSelfDiscards < AwaitingDiscardLimit
          ? PlayableOnlineSnapshotReceptionVerdictV28.DiscardAwaitingExactSelf
          : PlayableOnlineSnapshotReceptionVerdictV28.FailAwaitingExactSelf;
    }
    // Accept changes no counters; the caller must call CommitAccepted to record it.
    return PlayableOnlineSnapshotReceptionVerdictV28.Accept;
  }

  public void CommitAccepted(in PlayableOnlineSnapshotWireFrameV28 frame)
  {
    Accepted += 1L;
    // Resets the reject run and the exact-self discard count.
    consecutiveRejects = 0;
    awaitingExactSelfDiscards = 0;
    // The match block is retained only when the frame has one and its scores cover every actor;
    // otherwise the earlier retained values stay.
    if (!frame.HasMatchBlock || frame.PackedScores == null || frame.PackedScores.Length < actorCount)
      return;
    hasMatchBlock = true;
    retainedRoundNumber = frame.RoundNumber;
    retainedWinnerSlot = frame.WinnerSlot;
    Array.Copy(frame.PackedScores, retainedPackedScores, actorCount);
  }
}

/// <summary>
/// Exactly-owned cyclic snapshot ownership.  Capture copies every simulation-, event-, and render-owned
/// value into a preallocated slot.
/// </summary>
public sealed class PlayableOnlineOwnedSnapshotSample<TMetadata, TActor, TDisc, TMotor, TAction, TEvent>
    where TMetadata : struct where TActor : struct where TDisc : struct
    where TMotor : struct where TAction : struct where TEvent : struct
{
  /// <summary>
  /// Every array is allocated once at its maximum size; counts set by Capture say how many leading
  /// entries are valid.
  /// </summary>
  internal PlayableOnlineOwnedSnapshotSample(
      int actorCount, int maximumDiscCount, int maximumEventCount,
      int maximumDynamicStateCount, int maximumPowerupCount,
      int maximumDecoyCount, int maximumDynamicRegistryStateCount)
  {
    Actors = new TActor[actorCount];
    Discs = new TDisc[maximumDiscCount];
    MotorStates = new TMotor[actorCount];
    ActionStates = new TAction[actorCount];
    Events = new TEvent[maximumEventCount];
    DynamicStates = new PlayableOnlineDynamicStateWireV14[maximumDynamicStateCount];
    Powerups = new PlayableOnlineSnapshotPowerupWireV14[maximumPowerupCount];
    Decoys = new PlayableOnlineSnapshotDecoyWireV14[maximumDecoyCount];
    DynamicRegistryStates = new PlayableOnlineDynamicStateWireV14[maximumDynamicRegistryStateCount];
  }

  public uint ServerTick { get; internal set; }
  public TMetadata Metadata { get; internal set; }
  public TActor[] Actors { get; private set; }
  public TDisc[] Discs { get; private set; }
  public int DiscCount { get; internal set; }
  public TMotor[] MotorStates { get; private set; }
  public TAction[] ActionStates { get; private set; }
  public TEvent[] Events { get; private set; }
  public int EventCount { get; internal set; }
  public PlayableOnlineDynamicStateWireV14[] DynamicStates { get; private set; }
  public int DynamicStateCount { get; internal set; }
  public int DynamicTotalCount { get; internal set; }
  public PlayableOnlineSnapshotPowerupWireV14[] Powerups { get; private set; }
  public int PowerupCount { get; internal set; }
  public PlayableOnlineSnapshotDecoyWireV14[] Decoys { get; private set; }
  public int DecoyCount { get; internal set; }
  public PlayableOnlineDynamicStateWireV14[] DynamicRegistryStates { get; private set; }
  public int DynamicRegistryStateCount { get; internal set; }
  public uint DynamicRegistryGeneration { get; internal set; }
}

public sealed class PlayableOnlineSnapshotOutbox<TMetadata, TActor, TDisc, TMotor, TAction, TEvent>
    where TMetadata : struct where TActor : struct where TDisc : struct
    where TMotor : struct where TAction : struct where TEvent : struct
{
  /// <summary>
  /// Preallocated samples reused in a ring: head is the oldest queued sample and count is how many
  /// follow it.
  /// </summary>
  private readonly PlayableOnlineOwnedSnapshotSample<TMetadata, TActor, TDisc, TMotor, TAction, TEvent>[] slots;
  private int head;
  private int count;

  public PlayableOnlineSnapshotOutbox(
      int capacity, int actorCount, int maximumDiscCount, int maximumEventCount,
      int maximumDynamicStateCount = 0, int maximumPowerupCount = 0,
      int maximumDecoyCount = 0, int maximumDynamicRegistryStateCount = 0)
  {
    if (capacity <= 0) throw new ArgumentOutOfRangeException("capacity");
    if (actorCount <= 0) throw new ArgumentOutOfRangeException("actorCount");
    if (maximumDiscCount < 0) throw new ArgumentOutOfRangeException("maximumDiscCount");
    if (maximumEventCount < 0) throw new ArgumentOutOfRangeException("maximumEventCount");
    // Allowed maximums: 2 dynamic states, 1 powerup, 6 decoys and 255 registry states.
    if (maximumDynamicStateCount < 0 ||
        maximumDynamicStateCount > 2)
      throw new ArgumentOutOfRangeException("maximumDynamicStateCount");
    if (maximumPowerupCount < 0 ||
        maximumPowerupCount > 1)
      throw new ArgumentOutOfRangeException("maximumPowerupCount");
    if (maximumDecoyCount < 0 ||
        maximumDecoyCount > 6)
      throw new ArgumentOutOfRangeException("maximumDecoyCount");
    if (maximumDynamicRegistryStateCount < 0 ||
        maximumDynamicRegistryStateCount > 255)
      throw new ArgumentOutOfRangeException("maximumDynamicRegistryStateCount");
    slots = new PlayableOnlineOwnedSnapshotSample<TMetadata, TActor, TDisc, TMotor, TAction, TEvent>[capacity];
    for (int index = 0; index < slots.Length; index += 1)
      slots[index] = new PlayableOnlineOwnedSnapshotSample<TMetadata, TActor, TDisc, TMotor, TAction, TEvent>(
          actorCount, maximumDiscCount, maximumEventCount, maximumDynamicStateCount,
          maximumPowerupCount, maximumDecoyCount, maximumDynamicRegistryStateCount);
  }

  public int Capacity { get { return slots.Length; } }
  public int Count { get { return count; } }
  public long DroppedSamples { get; private set; }

  public void Capture(
      uint serverTick,
      in TMetadata metadata,
      TActor[] actors,
      TDisc[] discs,
      int discCount,
      TMotor[] motorStates,
      TAction[] actionStates,
      TEvent[] events,
      int eventCount,
      PlayableOnlineDynamicStateWireV14[] dynamicStates = null,
      int dynamicStateCount = 0,
      int dynamicTotalCount = 0,
      PlayableOnlineSnapshotPowerupWireV14[] powerups = null,
      int powerupCount = 0,
      PlayableOnlineSnapshotDecoyWireV14[] decoys = null,
      int decoyCount = 0,
      PlayableOnlineDynamicStateWireV14[] dynamicRegistryStates = null,
      int dynamicRegistryStateCount = 0,
      uint dynamicRegistryGeneration = 0u)
  {
    // Every check runs before any state changes, so a throw leaves the outbox untouched. Tick 0 is
    // rejected.
    if (serverTick == 0u) throw new ArgumentOutOfRangeException("serverTick");
    // Actor, motor and action arrays may be longer than the actor count; only the first actorCount
    // entries are copied.
    if (actors == null || actors.Length < slots[0].Actors.Length)
      throw new ArgumentOutOfRangeException("actors");
    if (motorStates == null || motorStates.Length < slots[0].MotorStates.Length)
      throw new ArgumentOutOfRangeException("motorStates");
    if (actionStates == null || actionStates.Length < slots[0].ActionStates.Length)
      throw new ArgumentOutOfRangeException("actionStates");
    ValidateCount(discs, discCount, slots[0].Discs.Length, "discCount");
    ValidateCount(events, eventCount, slots[0].Events.Length, "eventCount");
    // The total must be 0 to 255. A zero state count requires a zero total, and a positive count
    // requires an array long enough.
    if (dynamicStateCount < 0 || dynamicStateCount > slots[0].DynamicStates.Length ||
        dynamicTotalCount < 0 ||
        dynamicTotalCount > 255 ||
        (dynamicStateCount > 0 && (dynamicStates == null || dynamicStateCount > dynamicStates.Length)) ||
        (dynamicStateCount == 0 && dynamicTotalCount != 0))
      throw new ArgumentOutOfRangeException("dynamicStateCount");
    ValidateOptionalCount(powerups, powerupCount, slots[0].Powerups.Length, "powerupCount");
    ValidateOptionalCount(decoys, decoyCount, slots[0].Decoys.Length, "decoyCount");
    ValidateOptionalCount(
        dynamicRegistryStates, dynamicRegistryStateCount,
        slots[0].DynamicRegistryStates.Length, "dynamicRegistryStateCount");
    // A nonzero registry count must equal the dynamic total.
    if (dynamicRegistryStateCount > 0 &&
        dynamicRegistryStateCount != dynamicTotalCount) throw new ArgumentOutOfRangeException(
        "dynamicRegistryStateCount");
    // When full, the oldest sample is dropped. Example: capacity 3 with 3 queued moves head from 0
    // to 1, and the write index (1 + 2) % 3 = 0 reuses the dropped slot.
    if (count == slots.Length)
    {
      head = (head + 1) % slots.Length;
      count -= 1;
      DroppedSamples += 1L;
    }
    int writeIndex = (head + count) % slots.Length;
    PlayableOnlineOwnedSnapshotSample<TMetadata, TActor, TDisc, TMotor, TAction, TEvent> slot = slots[writeIndex];
    // Entries beyond the new counts keep data from earlier captures; the counts mark what is
    // valid. Contents are copied, so callers may reuse their arrays afterwards.
    slot.ServerTick = serverTick;
    slot.Metadata = metadata;
    Array.Copy(actors, slot.Actors, slot.Actors.Length);
    if (discCount > 0) Array.Copy(discs, slot.Discs, discCount);
    slot.DiscCount = discCount;
    Array.Copy(motorStates, slot.MotorStates, slot.MotorStates.Length);
    Array.Copy(actionStates, slot.ActionStates, slot.ActionStates.Length);
    if (eventCount > 0) Array.Copy(events, slot.Events, eventCount);
    slot.EventCount = eventCount;
    if (dynamicStateCount > 0)
      Array.Copy(dynamicStates, slot.DynamicStates, dynamicStateCount);
    slot.DynamicStateCount = dynamicStateCount;
    slot.DynamicTotalCount = dynamicTotalCount;
    if (powerupCount > 0)
      Array.Copy(powerups, slot.Powerups, powerupCount);
    slot.PowerupCount = powerupCount;
    if (decoyCount > 0)
      Array.Copy(decoys, slot.Decoys, decoyCount);
    slot.DecoyCount = decoyCount;
    if (dynamicRegistryStateCount > 0)
      Array.Copy(dynamicRegistryStates, slot.DynamicRegistryStates, dynamicRegistryStateCount);
    slot.DynamicRegistryStateCount = dynamicRegistryStateCount;
    slot.DynamicRegistryGeneration = dynamicRegistryGeneration;
    count += 1;
  }

  /// <summary>
  /// Returns the live slot, not a copy; it is overwritten once removed or dropped and then reused
  /// by Capture.
  /// </summary>
  public bool TryPeek(
      out PlayableOnlineOwnedSnapshotSample<TMetadata, TActor, TDisc, TMotor, TAction, TEvent> sample)
  {
    if (count == 0) { sample = null; return false; }
    sample = slots[head];
    return true;
  }

  public void RemoveFirst()
  {
    if (count == 0) throw new InvalidOperationException("snapshot-outbox-empty");
    head = (head + 1) % slots.Length;
    count -= 1;
    // Resets head to 0 when the ring empties.
    if (count == 0) head = 0;
  }

  private static void ValidateCount<T>(T[] values, int count, int maximum, string parameter)
  {
    // The array must be non-null even when the count is zero.
    if (values == null || count < 0 || count > maximum || count > values.Length)
      throw new ArgumentOutOfRangeException(parameter);
  }

  private static void ValidateOptionalCount<T>(
      T[] values, int count, int maximum, string parameter)
  {
    // A null array is allowed only with a zero count.
    if (count < 0 || count > maximum || (count > 0 && (values == null || count > values.Length)))
      throw new ArgumentOutOfRangeException(parameter);
  }
}
