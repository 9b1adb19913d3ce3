using System;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The process's network levers (snapshot rate, rate probe), checked once at start: a value
    /// the policies refuse falls back to its default, and the fallback is logged.
    /// </summary>
    public static class PlayableOnlineNetTuningEnvironment
    {
        public static void InitializeCurrentProcess()
        {
            string rawRate;
            bool rateAccepted;
            int rate = PlayableOnlineSnapshotRate.ReadEnvironment(out rawRate, out rateAccepted);
            bool probe;
            bool probeAccepted = PlayableOnlinePeerRateProbePolicy.TryResolve(
                Environment.GetEnvironmentVariable(PlayableOnlinePeerRateProbePolicy.EnvironmentVariable),
                out probe);
            // Either rejection logs one warning carrying both results. Nothing throws, and the
            // logged values are the ones the resolvers returned.
            if (!rateAccepted || !probeAccepted)
            {
                Debug.LogWarning("[SOLVEDEXNet] NET_TUNING_REJECTED snapshotHz=" + rate +
                    " snapshotAccepted=" + (rateAccepted ? 1 : 0) + " rateProbe=" + (probe ? 1 : 0) +
                    " rateProbeAccepted=" + (probeAccepted ? 1 : 0) + " action=default");
            }
        }
    }
}
