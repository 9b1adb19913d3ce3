/*
 * Converts RSA public keys to and from DER SubjectPublicKeyInfo bytes with the platform RSA class.
 * On decode it accepts only input that re-encodes to exactly the same bytes.
 */
using System.Security.Cryptography;

namespace SOLVEDEX.Net.Attestation {
    public static class RsaSubjectPublicKeyInfo {
        /// <summary>DER X.509 SubjectPublicKeyInfo of an RSA public key.</summary>
        public static byte[] Encode(RSAParameters key) {
            using (RSA rsa = RSA.Create()) { rsa.ImportParameters(key); return rsa.ExportSubjectPublicKeyInfo(); }
        }
        /// <summary>Only the canonical encoding is accepted: the bytes must be exactly what Encode gives back.</summary>
        public static bool TryDecodeCanonical(byte[] spki, out RSAParameters key) {
            key = default(RSAParameters);
            if (spki == null || spki.Length == 0) return false;
            try {
                using (RSA rsa = RSA.Create()) {
                    int read;
                    rsa.ImportSubjectPublicKeyInfo(spki, out read);
                    RSAParameters decoded = rsa.ExportParameters(false);
                    // read counts the bytes the import consumed, so trailing bytes after the
                    // structure make it smaller than the array and the key is refused. The
                    // re-export comparison then refuses any other encoding that is valid but not
                    // canonical.
                    if (read != spki.Length || !FixedTimeEquals(rsa.ExportSubjectPublicKeyInfo(), spki)) return false;
                    key = decoded; return true;
                }
            } catch (CryptographicException) { return false; }
        }
        public static bool FixedTimeEquals(byte[] left, byte[] right) {
            return left != null && right != null && CryptographicOperations.FixedTimeEquals(left, right);
        }
    }
}
