using System.Threading;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Compteur d'activite du lobby, sans dependance a Unity.
    /// </summary>
    public static class OnlineLobbyActivity
    {
        private static int signalCount;

        /// <summary>
        /// A volatile read paired with the Interlocked increment, so readers on other threads see
        /// the latest count. Past int.MaxValue the count wraps to int.MinValue.
        /// </summary>
        public static int SignalCount => Volatile.Read(ref signalCount);

        public static void SignalerUneAction()
        {
            Interlocked.Increment(ref signalCount);
        }
    }
}
