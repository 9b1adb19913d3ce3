/*
 * Checks the content policy gate and the retired-content list. Gate reads a policy body for one
 * platform and evaluates it against the installed release id and the flag for a root playing
 * another release. The first test expects one verdict or failure cause per case. The second feeds
 * a retired list once, then checks that lookups ignore case and that an older or unreadable body
 * leaves the list as it was.
 */
using SOLVEDEX.Online;
using Xunit;

namespace SOLVEDEX.Tests
{
    public class OnlineContentTests
    {
        /// <summary>
        /// Chains reading and evaluating, so each assertion gives only the body, the platform, the
        /// installed id and the flag.
        /// </summary>
        private static SolvedexDecisionDeContenu Gate(string body, string platform, string installed, bool rootPlaysAnother)
        {
            return SolvedexPorteDeContenu.Evaluer(SolvedexLecteurDePolitiqueDeContenu.Lire(body, platform), installed, rootPlaysAnother);
        }

        [Fact]
        public void ThePolicyGateDecidesDownloadRestartOrNothing()
        {
            // A repeated key keeps its last value, read unescaped.
            string body = "{\"active_content_release\":{\"content_release_id\":\"r1\",\"revision\":7,\"content_release_id\":\"r\\u00e92\","
                + "\"manifests\":{\"windows\":{\"manifest_url\":\"https://contenu.example/m.json\",\"manifest_sha256\":\"" + new string('a', 64)
                + "\",\"manifest_bytes\":120,\"files_base_url\":\"https://contenu.example/f/\",\"total_bytes\":4096}}}}";
            // The installed r1 differs from the last id in the body, so the expected verdict is a
            // download.
            Assert.Equal(SolvedexVerdictDeContenu.ATelecharger, Gate(body, "windows", "r1", false).Verdict);
            // With the installed id matching, a root that plays another release is expected to
            // need a restart.
            Assert.Equal(SolvedexVerdictDeContenu.RedemarrageRequis, Gate(body, "windows", "r\u00e92", true).Verdict);
            // With the id matching and no other root playing, nothing is to be done.
            Assert.Equal(SolvedexVerdictDeContenu.Aucune, Gate(body, "windows", "r\u00e92", false).Verdict);
            // Only a windows manifest is present, so linux is reported as absent.
            Assert.Equal(SolvedexCauseDeContenu.PlateformeAbsente, Gate(body, "linux", "r\u00e92", false).Cause);
            // Quoting manifest_bytes turns the number into a string, which must count as a
            // malformed policy.
            Assert.Equal(SolvedexCauseDeContenu.PolitiqueMalformee, Gate(body.Replace("120", "\"120\""), "windows", "r1", false).Cause);
            // A top-level array instead of an object is expected as ServiceInjoignable, not as a
            // malformed policy.
            Assert.Equal(SolvedexCauseDeContenu.ServiceInjoignable, Gate("[" + body + "]", "windows", "r1", false).Cause);
        }

        [Fact]
        public void RetiredContentAnswersCreatureAndCosmeticQueriesWithReplacements()
        {
            // The retired list is static, so it is reset before the revision-3 body is fed.
            SolvedexContenuRetire.ResetForTests();
            SolvedexContenuRetire.Recevoir("{\"retired_content\":{\"revision\":3,\"creatures\":[{\"key\":\"Slime\",\"replacement\":\"blob\"}],"
                + "\"cosmetics\":[{\"key\":\"HAT_1\",\"replacement\":\"hat_2\"},{\"key\":\"\"}]}}", "test");
            // A lookup with a different case still matches, and the replacement comes back as
            // stored.
            Assert.True(SolvedexContenuRetire.CreatureRetiree("slime"));
            Assert.Equal("blob", SolvedexContenuRetire.RemplacantDeCreature("SLIME"));
            Assert.False(SolvedexContenuRetire.CreatureRetiree("blob"));
            Assert.True(SolvedexContenuRetire.CosmetiqueRetire("hat_1"));
            Assert.Equal("hat_2", SolvedexContenuRetire.RemplacantDuCosmetique("Hat_1"));

            // An older revision and an unreadable body leave the held list as it is.
            Assert.False(SolvedexContenuRetire.Recevoir("{\"retired_content\":{\"revision\":2,\"creatures\":[]}}", "test").Change);
            Assert.False(SolvedexContenuRetire.Recevoir("{\"retired_content\":", "test").Change);
            // The creature replacement from revision 3 is still held after both refused bodies.
            Assert.Equal("blob", SolvedexContenuRetire.RemplacantDeCreature("slime"));
        }
    }
}
