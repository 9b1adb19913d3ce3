/*
 * Carries one match-event id with a byte actor count and an array of award-id bytes.
 */
namespace SOLVEDEX.Net.Skeleton
{
    public struct PlayableOnlineMatchAwardFrameV19
    {
        public uint MatchEventId;
        public byte ActorCount;
        public byte[] AwardIds;
    }
}
