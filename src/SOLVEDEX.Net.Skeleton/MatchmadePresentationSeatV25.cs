/*
 * Declares enums for cast resolution, wire-loadout disposition and default-cast source, and a seat
 * record that pairs a cast index with a display name.
 */
namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Zero means resolved; every other value names why a default was used.
    /// </summary>
    public enum MatchmadeCastResolution : byte
    {
        Resolved = 0,
        DefaultedNoChoice = 1,
        DefaultedUnknownSlug = 2,
        DefaultedRetiredSlug = 3
    }

    public enum MatchmadeWireLoadoutDisposition : byte
    {
        Publish = 0,
        Retain = 1,
        Drop = 2
    }

    public enum OnlineCastDefaultSource : byte
    {
        Preferred = 0,
        Build = 1,
        FirstEligible = 2,
        FirstInCatalog = 3,
        NoCatalog = 4
    }

    public struct MatchmadePresentationSeatV25
    {
        public int CastIndex;
        public string DisplayName;
    }
}
