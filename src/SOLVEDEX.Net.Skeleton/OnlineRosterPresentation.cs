/*
 * Declares whether a matchmade lobby command was handled, ignored or unknown.
 */
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Transport;

namespace SOLVEDEX.Net.Skeleton
{
    public enum MatchmadeLobbyCommandDisposition : byte
    {
        Handled = 0,
        Ignored = 1,
        Unknown = 2
    }

}
