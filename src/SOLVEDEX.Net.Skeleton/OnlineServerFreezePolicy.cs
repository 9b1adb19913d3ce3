/*
 * On a server the server-sourced freeze flag decides; elsewhere the freeze-frames option does.
 */
namespace SOLVEDEX.Net.Skeleton
{
    public static class OnlineServerFreezePolicy
    {
        public static bool ShouldApplyFreeze(bool isServer, bool serverSourcedFreezeEnabled, bool freezeFramesOptionEnabled)
        {
            return isServer ? serverSourcedFreezeEnabled : freezeFramesOptionEnabled;
        }
    }
}
