using System;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// One photograph of the process's network levers (snapshot rate, rate probe), taken once at
    /// start and read through <see cref="Current"/>.
    /// </summary>
    public sealed class PlayableOnlineNetTuningEnvironment
    {
        private static readonly object CurrentGate = new object();
        private static PlayableOnlineNetTuningEnvironment current =
            new PlayableOnlineNetTuningEnvironment(PlayableOnlineSnapshotRate.DefaultRateHz, true,
                PlayableOnlinePeerRateProbePolicy.DefaultEnabled, true);

        private PlayableOnlineNetTuningEnvironment(int snapshotRateHz, bool snapshotRateAccepted,
            bool rateProbeEnabled, bool rateProbeAccepted)
        {
            SnapshotRateHz = snapshotRateHz;
            SnapshotRateAccepted = snapshotRateAccepted;
            RateProbeEnabled = rateProbeEnabled;
            RateProbeAccepted = rateProbeAccepted;
        }

        public int SnapshotRateHz { get; }
        public bool SnapshotRateAccepted { get; }
        public bool RateProbeEnabled { get; }
        public bool RateProbeAccepted { get; }

        public static PlayableOnlineNetTuningEnvironment Current
        {
            get { lock (CurrentGate) return current; }
        }

        /// <summary>Captures, publishes and returns the process's network levers.</summary>
        public static PlayableOnlineNetTuningEnvironment InitializeCurrentProcess()
        {
            string rawRate;
            bool rateAccepted;
            int rate = PlayableOnlineSnapshotRate.ReadEnvironment(out rawRate, out rateAccepted);
            bool probe;
            bool probeAccepted = PlayableOnlinePeerRateProbePolicy.TryResolve(
                Environment.GetEnvironmentVariable(PlayableOnlinePeerRateProbePolicy.EnvironmentVariable),
                out probe);
            var captured = new PlayableOnlineNetTuningEnvironment(rate, rateAccepted, probe, probeAccepted);
            if (!rateAccepted || !probeAccepted)
            {
                Debug.LogWarning("[SOLVEDEXNet] NET_TUNING_REJECTED snapshotHz=" + rate +
                    " snapshotAccepted=" + (rateAccepted ? 1 : 0) + " rateProbe=" + (probe ? 1 : 0) +
                    " rateProbeAccepted=" + (probeAccepted ? 1 : 0) + " action=default");
            }
            lock (CurrentGate)
            {
                current = captured;
                return current;
            }
        }
    }
}
