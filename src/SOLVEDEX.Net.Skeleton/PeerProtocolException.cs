using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// A peer broke the lobby protocol: the server releases that peer and keeps the lobby.
    /// </summary>
    internal sealed class PeerProtocolException : Exception
    {
        /// <summary>
        /// Carries a message only. The class is internal, so it is thrown and caught within this
        /// assembly.
        /// </summary>
        public PeerProtocolException(string message)
            : base(message)
        {
        }
    }
}
