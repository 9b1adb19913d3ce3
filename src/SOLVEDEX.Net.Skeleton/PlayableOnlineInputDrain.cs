/*
 * Supplies the environment-variable name and fixed log tokens for the three player-motor input
 * drain modes, and formats per-peer input counters into one log segment. The formatter sums
 * consumed and dropped input ticks over every non-null peer and computes the dropped share of all
 * those ticks. It then appends the repetition-skip total and a compact per-seat breakdown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Simulation.Motor;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Input drain mode policy: the environment variable that selects a mode and the stable log
    /// token for each mode.
    /// </summary>
    public static class PlayableOnlineInputDrainPolicy
    {
        public const string EnvironmentVariable = "SOLVEDEX_NET_INPUT_DRAIN";

        // Stable log token for each mode.
        public static string LogToken (PlayerMotorInputDrainMode mode)
        {
            // Each mode maps to one fixed token; an unknown enum value throws rather than
            // producing text.
            switch (mode)
            {
                case PlayerMotorInputDrainMode.Rapide: return "rapide";
                case PlayerMotorInputDrainMode.Historique: return "historique";
                case PlayerMotorInputDrainMode.Fraicheur: return "fraicheur";
                default: throw new ArgumentOutOfRangeException("mode", mode, "Unknown input drain mode.");
            }
        }
    }

    /// <summary>Formats the input-drop segment of the session log line: consumed and dropped
    /// totals, the dropped percentage, the repetition skips and a per-seat breakdown.</summary>
    public static class PlayableOnlineInputDropLog
    {
        /// <summary>The drop-exposure segment. Every count is an integer and the percentage uses
        /// the invariant culture. <paramref name="repetitionDropsForSeat"/> only reports the
        /// repetition skips of a seat; it never decides a drop.</summary>
        public static string Segment (IReadOnlyList<MatchNetworkPeerSummary> peers)
        {
            return Segment(peers, null);
        }

        /// <summary>
        /// A null list throws, null entries are skipped, and a missing callback counts every seat's
        /// repetition skips as 0.
        /// </summary>
        public static string Segment (IReadOnlyList<MatchNetworkPeerSummary> peers,
                                      Func<int, long> repetitionDropsForSeat)
        {
            if (peers == null)
            {
                throw new ArgumentNullException("peers");
            }
            long totalConsumed = 0;
            long totalDropped = 0;
            long totalRepetitionDropped = 0;
            // The capacities are sizing hints only; the builders grow as needed.
            StringBuilder bySeat = new StringBuilder(64 + 48 * peers.Count);
            for (int i = 0; i < peers.Count; i++)
            {
                MatchNetworkPeerSummary peer = peers[i];
                if (peer == null)
                {
                    continue;
                }
                long consumed = Consumed(peer);
                // Drops are the sum of decay, resync and overflow drops; repetition skips are not
                // part of this sum.
                long dropped = peer.InputDecayDrops + peer.InputResyncDrops + peer.InputOverflowDrops;
                // Negative callback results are clamped, so -3 counts as 0.
                long repetitionDropped = repetitionDropsForSeat != null
                    ? Math.Max(0L, repetitionDropsForSeat(peer.Seat)) : 0L;
                totalConsumed += consumed;
                totalDropped += dropped;
                totalRepetitionDropped += repetitionDropped;
                if (bySeat.Length > 0)
                {
                    bySeat.Append(',');
                }
                // Example: seat 2 with 40 consumed ticks, drops of 1/2/0 and 5 repetition skips
                // appends "s2:40/3(1/2/0)+r5".
                bySeat.Append('s').Append(peer.Seat.ToString(CultureInfo.InvariantCulture)).Append(':')
                    .Append(consumed.ToString(CultureInfo.InvariantCulture)).Append('/')
                    .Append(dropped.ToString(CultureInfo.InvariantCulture)).Append('(')
                    .Append(peer.InputDecayDrops.ToString(CultureInfo.InvariantCulture)).Append('/')
                    .Append(peer.InputResyncDrops.ToString(CultureInfo.InvariantCulture)).Append('/')
                    .Append(peer.InputOverflowDrops.ToString(CultureInfo.InvariantCulture)).Append(')')
                    .Append("+r").Append(repetitionDropped.ToString(CultureInfo.InvariantCulture));
            }
            StringBuilder line = new StringBuilder(128 + bySeat.Length);
            // The percentage divides drops by consumed plus dropped ticks; repetition skips stay
            // out of both terms.
            line.Append(" inputTicksConsumed=").Append(totalConsumed.ToString(CultureInfo.InvariantCulture))
                .Append(" inputTicksDropped=").Append(totalDropped.ToString(CultureInfo.InvariantCulture))
                .Append(" inputTicksDroppedPct=").Append(Percent(totalDropped, totalConsumed + totalDropped))
                .Append(" inputTicksRepetitionSkipped=")
                .Append(totalRepetitionDropped.ToString(CultureInfo.InvariantCulture))
                .Append(" inputTicksBySeat=[").Append(bySeat).Append(']');
            return line.ToString();
        }

        /// <summary>
        /// Consumed ticks are the sum of histogram buckets 1 and up.
        /// </summary>
        public static long Consumed (MatchNetworkPeerSummary peer)
        {
            if (peer == null)
            {
                throw new ArgumentNullException("peer");
            }
            long consumed = 0;
            // Bucket 0 is excluded. For example, a histogram of [7,3,2] gives 5.
            for (int depth = 1; depth < peer.InputDepthHistogram.Length; depth++)
            {
                consumed += peer.InputDepthHistogram[depth];
            }
            return consumed;
        }

        private static string Percent (long part, long whole)
        {
            // A zero total yields "-" instead of dividing by zero; 3 dropped out of 200 gives
            // "1.50".
            return whole > 0 ? (100.0 * part / whole).ToString("0.00", CultureInfo.InvariantCulture) : "-";
        }
    }
}
