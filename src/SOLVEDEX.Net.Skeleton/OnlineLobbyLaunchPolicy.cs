namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Policy pure du lancement du lobby online.
    /// </summary>
    /// <remarks>
    /// Seul le siege <see cref="LaunchAuthoritySlot"/> peut ordonner le lancement, et seulement d'un
    /// snapshot gele (<see cref="PlayableOnlineCustomGameSnapshot.IsFrozen"/>) dont la population
    /// des equipes est jouable (<see cref="PlayableOnlineCustomGameSnapshot.HasPlayableTeamPopulation"/>).
    /// </remarks>
    public static class OnlineLobbyLaunchPolicy
    {
        /// <summary>
        /// Siege dote de l'autorite de lancement.
        /// </summary>
        public const int LaunchAuthoritySlot = 0;

        public static bool IsLaunchAuthoritySlot(int slot)
        {
            // Only seat 0 may launch. Every other seat is refused here.
            return slot == LaunchAuthoritySlot;
        }

        /// <summary>
        /// Le snapshot est-il lancable online: gele et peuple d'equipes jouables.
        /// </summary>
        public static bool IsLaunchable(PlayableOnlineCustomGameSnapshot snapshot)
        {
            // A null snapshot is reported as not launchable rather than throwing.
            return snapshot != null
                && snapshot.IsFrozen
                && snapshot.HasPlayableTeamPopulation;
        }

        /// <summary>
        /// Siege d'autorite + snapshot lancable.
        /// </summary>
        public static bool CanOrderLaunch(int slot, PlayableOnlineCustomGameSnapshot snapshot)
        {
            return IsLaunchAuthoritySlot(slot) && IsLaunchable(snapshot);
        }

        /// <summary>
        /// Le match demarre sur READY du siege d'autorite avec un snapshot lancable.
        /// </summary>
        public static bool ShouldStartMatch(int orderingSlot, bool readyValue, PlayableOnlineCustomGameSnapshot snapshot)
        {
            // READY false short-circuits, so clearing READY never starts a match, and a READY from
            // any other seat never does either.
            return readyValue && CanOrderLaunch(orderingSlot, snapshot);
        }
    }
}
