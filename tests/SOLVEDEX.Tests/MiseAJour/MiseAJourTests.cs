/*
 * Tests for the update-swap records: a swap plan written by SolvedexPlanDEchange and read back,
 * plans refused with a reason code, a swap result carrying a UTC timestamp, an RSA-signed manifest
 * checked by SolvedexSignatureDeCoquille, and a file compared with its expected size and SHA-256.
 * The plan and result tests work on bytes only. The signature test uses an RSA key created in
 * memory. The file test writes to a temporary file and deletes it afterwards.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SOLVEDEX.MiseAJour;
using Xunit;

namespace SOLVEDEX.Tests
{
    public class MiseAJourTests
    {
        /// <summary>
        /// Builds plan JSON by plain concatenation with no escaping, so each argument is pasted
        /// into the text exactly as given.
        /// </summary>
        static byte[] Plan(string shellId, string ancien, string executable)
        {
            return Encoding.UTF8.GetBytes("{\"format\":\"solvedex-shell-swap-plan-v1\",\"shell_id\":\"" + shellId +
                "\",\"ancien_shell_id\":\"" + ancien + "\",\"executable_actuel\":\"" + executable + "\"}");
        }

        [Fact]
        public void PlanEcritPuisRelu_EtPlansRefusesAvecLeurMotif()
        {
            SolvedexPlanDEchange plan, lu;
            string motif;
            // A plan serialized by EnOctets must read back with its three values unchanged.
            Assert.True(SolvedexPlanDEchange.TryLire(new SolvedexPlanDEchange("2.1", "2.0.9", "Solvedex.exe").EnOctets(), out lu, out motif));
            Assert.Equal(new[] { "2.1", "2.0.9", "Solvedex.exe" }, new[] { lu.ShellId, lu.AncienShellId, lu.ExecutableActuel });

            // The new shell id "2.0" is lower than the old "2.1", so TryLire refuses the plan as a
            // step backwards.
            Assert.False(SolvedexPlanDEchange.TryLire(Plan("2.0", "2.1", "Solvedex.exe"), out plan, out motif));
            Assert.Equal("retour-en-arriere", motif);
            // The last entry is pasted raw, so its escaped quote produces a name that contains a
            // quote character; every entry here must be refused as an executable.
            foreach (string refuse in new[] { "SolvedexMiseAJour.exe", "CON.exe", "jeu/Solvedex.exe", "Solvedex.dll", "So\\\"lvedex.exe" })
            {
                Assert.False(SolvedexPlanDEchange.TryLire(Plan("2.1", "2.0", refuse), out plan, out motif));
                Assert.Equal("plan-executable-refuse", motif);
            }
            // Text that is not JSON and JSON that holds only the format field both count as
            // unreadable.
            foreach (string illisible in new[] { "pas du json", "{\"format\":\"solvedex-shell-swap-plan-v1\"}" })
            {
                Assert.False(SolvedexPlanDEchange.TryLire(Encoding.UTF8.GetBytes(illisible), out plan, out motif));
                Assert.Equal("plan-illisible", motif);
            }
            // After the last failed read, the out value is null.
            Assert.Null(plan);
        }

        [Fact]
        public void ResultatRelu_AvecSonHorodatage()
        {
            byte[] octets = new SolvedexResultatDEchange(SolvedexResultatDEchange.IssueInstallee, "2.1", "2.0", "",
                new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc)).EnOctets();
            SolvedexResultatDEchange lu;
            Assert.True(SolvedexResultatDEchange.TryLire(octets, out lu));
            // HorodatageUtc is the ISO-8601 text of the UTC time, with a trailing Z.
            Assert.Equal("2024-05-06T07:08:09Z", lu.HorodatageUtc);
            Assert.Equal(SolvedexResultatDEchange.IssueInstallee, lu.Issue);

            // Removing the Z zone suffix from the stored timestamp is enough to make TryLire
            // reject the whole result.
            string sansZone = Encoding.UTF8.GetString(octets).Replace("07:08:09Z", "07:08:09");
            Assert.False(SolvedexResultatDEchange.TryLire(Encoding.UTF8.GetBytes(sansZone), out lu));
        }

        [Fact]
        public void ManifesteSigne_VerifieEtRefus()
        {
            // The key pair exists only in memory; only its public modulus and exponent are passed
            // to Depuis.
            using (RSA rsa = RSA.Create(3072))
            {
                RSAParameters p = rsa.ExportParameters(false);
                SolvedexClePubliqueDeCoquille cle = SolvedexClePubliqueDeCoquille.Depuis(
                    Convert.ToBase64String(p.Modulus), Convert.ToBase64String(p.Exponent), "test");
                byte[] manifeste = Encoding.UTF8.GetBytes("{\"shell_id\":\"2.1\"}\n");
                string signature = Convert.ToBase64String(rsa.SignData(manifeste, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

                // A trailing CRLF after the base64 signature is tolerated.
                Assert.Equal(SolvedexSignatureDeCoquille.Valide,
                    SolvedexSignatureDeCoquille.Verifier(manifeste, Encoding.ASCII.GetBytes(signature + "\r\n"), cle));
                // Flipping the low bit of the fourth byte changes the signed bytes, so the
                // unchanged signature must be reported invalid.
                manifeste[3] ^= 1;
                Assert.Equal(SolvedexSignatureDeCoquille.SignatureInvalide,
                    SolvedexSignatureDeCoquille.Verifier(manifeste, Encoding.ASCII.GetBytes(signature), cle));
                // A newline inside the base64 text, at offset 64, makes the signature unreadable
                // rather than invalid.
                Assert.Equal(SolvedexSignatureDeCoquille.SignatureIllisible, SolvedexSignatureDeCoquille.Verifier(
                    manifeste, Encoding.ASCII.GetBytes(signature.Insert(64, "\n")), cle));
            }
        }

        [Fact]
        public void FichierConformeASonEntree_EtModifieNon()
        {
            string chemin = Path.GetTempFileName();
            try
            {
                byte[] contenu = Encoding.UTF8.GetBytes("coquille");
                File.WriteAllBytes(chemin, contenu);
                var entree = new SolvedexFichierDeCoquille(contenu.Length, SolvedexEmpreinte.Hex(SolvedexEmpreinte.Sha256(contenu)));
                Assert.True(SolvedexComparaisonDeFichier.Correspond(chemin, entree));

                // "Coquille" has the same eight-byte length as "coquille", so only the SHA-256 can
                // detect the change.
                File.WriteAllBytes(chemin, Encoding.UTF8.GetBytes("Coquille"));
                Assert.False(SolvedexComparaisonDeFichier.Correspond(chemin, entree));
                Assert.Equal(SolvedexVerdictDeContenu.Different, SolvedexComparaisonDeFichier.Juger(chemin, entree.Taille, entree.Sha256));
            }
            finally
            {
                File.Delete(chemin);
            }
        }
    }
}
