/*
 * Holds the outcome of four signature self-tests: RSA-PSS SHA-256, RSA PKCS#1 SHA-256, ECDSA P-256
 * and an ephemeral RSA PKCS#1 key. Each test has a pass flag and a failure type name. Only code in
 * the same assembly can set them, and the getters derive summary verdicts from those flags.
 */
namespace SOLVEDEX.Online
{
    public sealed class SolvedexCryptoRuntimeSelfTestReport
    {
        public bool RsaPssSha256Verified { get; internal set; }
        public string RsaPssFailureType { get; internal set; }
        public bool RsaPkcs1Sha256Verified { get; internal set; }
        public string RsaPkcs1FailureType { get; internal set; }
        public bool EcdsaP256SignedAndVerified { get; internal set; }
        public string EcdsaP256FailureType { get; internal set; }
        public bool RsaEphemeralPkcs1SignedAndVerified { get; internal set; }
        public string RsaEphemeralFailureType { get; internal set; }

        public bool AllPassed
        {
            get
            {
                // All four flags must be true, ECDSA included, unlike the fallback profile.
                return RsaPssSha256Verified
                    && RsaPkcs1Sha256Verified
                    && EcdsaP256SignedAndVerified
                    && RsaEphemeralPkcs1SignedAndVerified;
            }
        }

        /// <summary>Profil de repli sans PSS: PKCS#1 SHA-256 et cle ephemere
        /// PKCS#1 verifies.</summary>
        public bool FallbackProfilePassed
        {
            get { return RsaPkcs1Sha256Verified && RsaEphemeralPkcs1SignedAndVerified; }
        }

        /// <summary>PS256 si PSS est verifie, sinon RS256 si PKCS#1 l'est,
        /// sinon null.</summary>
        public string SelectedRsaAlgorithm
        {
            get
            {
                // PSS is checked first, so it wins when both pass; PSS false with PKCS#1 true
                // yields "RS256". The ephemeral flag is not consulted.
                if (RsaPssSha256Verified) return "PS256";
                if (RsaPkcs1Sha256Verified) return "RS256";
                return null;
            }
        }
    }
}
