/*
 * Only a server runs authoritative powerups, and the spawner runs on a server or whenever play is
 * not online.
 */
namespace SOLVEDEX.Net.Skeleton
{
    public static class OnlinePowerupAuthorityPolicy
    {
        public static bool ShouldEnableAuthoritativePowerups(bool isServer)
        {
            return isServer;
        }

        public static bool ShouldRunSpawner(bool playableOnline, bool isServer)
        {
            return !playableOnline || isServer;
        }
    }
}
