/*
 * Starts the player twice and checks how it picks its data root. Given the directory as an
 * argument, it must report that root as active. Given an environment variable that names a regular
 * file, it must exit with 78 and print the fatal reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SOLVEDEX.Tests
{
    public class OnlineDataRootTests
    {
        [Fact]
        public void TheDataRootChosenAtStartIsUsedOrThePlayerQuitsWith78()
        {
            string root = Path.Combine(Path.GetTempPath(), "solvedex-data-" + Guid.NewGuid().ToString("N"));
            // GetTempFileName creates a real empty file, which is what the path-is-a-file case
            // needs.
            string file = Path.GetTempFileName();
            try
            {
                using (PlayerProcess player = new PlayerProcess("-solvedex-data-dir \"" + root + "\""))
                {
                    player.WaitForExit();
                    Assert.Contains("SOLVEDEX_DATA_DIR_ACTIVE source=argument racine=" + root, player.Output);
                }
                using (PlayerProcess player = new PlayerProcess("", new Dictionary<string, string> { { "SOLVEDEX_DATA_DIR", file } }))
                {
                    Assert.Equal(78, player.WaitForExit());
                    Assert.Contains("SOLVEDEX_DATA_DIR_FATAL source=environnement motif=chemin-est-un-fichier", player.Output);
                }
            }
            finally
            {
                File.Delete(file);
                // The root directory is removed only if the player created it.
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }
    }
}
