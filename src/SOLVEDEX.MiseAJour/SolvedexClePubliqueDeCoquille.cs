/*
 * Checks an RSA public key given as Base64 modulus and exponent, verifies a detached PKCS#1 v1.5
 * SHA-256 signature over manifest bytes with it, and decodes Base64 only in its canonical form.
 * Depuis never throws on bad input: it returns an instance whose EstUtilisable is false and whose
 * MotifInutilisable names the first check that failed. Verifier checks the key first, then reads
 * the .sig bytes through TryLireLaSignature, which hands ASCII text to
 * SolvedexBase64Strict.TryDecoder, and maps every outcome to one of four constant strings.
 * Parametres may only be called on a usable key.
 */
using System;
using System.Security.Cryptography;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Cle publique RSA 3072 du verificateur ; l'exposant doit etre 65537.
    /// </summary>
    public sealed class SolvedexClePubliqueDeCoquille
    {
        /// <summary>
        /// 384 bytes is 3072 bits; both the decoded modulus and the decoded signature must have
        /// exactly this length.
        /// </summary>
        public const int TailleDuModuleOctets = 384;

        /// <summary>
        /// Big-endian bytes of 65537, the only exponent accepted; Parametres hands out a copy of
        /// it.
        /// </summary>
        static readonly byte[] ExposantAttendu = { 0x01, 0x00, 0x01 };

        /// <summary>
        /// Null exactly when Depuis refused the key; EstUtilisable and EmpreinteDuModule both test
        /// this.
        /// </summary>
        readonly byte[] module;

        /// <summary>
        /// Private, so only Depuis builds instances: module is either null with a reason, or a
        /// checked 384-byte array with a null reason.
        /// </summary>
        SolvedexClePubliqueDeCoquille(string nom, byte[] module, string motif)
        {
            // A null name is replaced so the key can still be named in messages.
            Nom = nom ?? "(sans nom)";
            this.module = module;
            MotifInutilisable = motif;
        }

        public string Nom { get; }

        public bool EstUtilisable => module != null;

        /// <summary>Raison pour laquelle la cle a ete declaree inutilisable, sans donnée de clé.</summary>
        public string MotifInutilisable { get; }

        /// <summary>Cle admise : module de 384 octets dont le bit de poids fort est a 1,
        /// exposant 65537. Toute autre forme rend la cle inutilisable.</summary>
        public static SolvedexClePubliqueDeCoquille Depuis(string moduleBase64, string exposantBase64, string nom)
        {
            // Both empty reports "vide", an absent key, rather than a decoding failure; if only
            // one is empty, an empty module gives "module-illisible" and an empty exponent gives
            // "exposant-refuse".
            if (string.IsNullOrEmpty(moduleBase64) && string.IsNullOrEmpty(exposantBase64))
            {
                return new SolvedexClePubliqueDeCoquille(nom, null, "vide");
            }
            byte[] octets;
            if (!SolvedexBase64Strict.TryDecoder(moduleBase64, out octets))
            {
                return new SolvedexClePubliqueDeCoquille(nom, null, "module-illisible");
            }
            // The top bit must be set so the value really spans 3072 bits: a first byte of 0x80
            // passes, 0x7F or a leading zero byte is refused.
            if (octets.Length != TailleDuModuleOctets || (octets[0] & 0x80) == 0)
            {
                return new SolvedexClePubliqueDeCoquille(nom, null, "module-hors-taille");
            }
            byte[] exposant;
            // Exact byte comparison, so a padded form such as 00 01 00 01 is refused as well
            // because its length differs.
            if (!SolvedexBase64Strict.TryDecoder(exposantBase64, out exposant) ||
                !MemesOctets(exposant, ExposantAttendu))
            {
                return new SolvedexClePubliqueDeCoquille(nom, null, "exposant-refuse");
            }
            return new SolvedexClePubliqueDeCoquille(nom, octets, null);
        }

        /// <summary>
        /// Arrays are cloned, so changes made by the RSA import never reach the stored module;
        /// calling this on an unusable key fails on the null module.
        /// </summary>
        internal RSAParameters Parametres()
        {
            return new RSAParameters { Modulus = (byte[])module.Clone(), Exponent = (byte[])ExposantAttendu.Clone() };
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the modulus alone, 64 characters, naming a key without printing
        /// it; "(aucune)" for a refused key.
        /// </summary>
        public string EmpreinteDuModule()
        {
            if (module == null)
            {
                return "(aucune)";
            }
            return SolvedexEmpreinte.Hex(SolvedexEmpreinte.Sha256(module));
        }

        /// <summary>
        /// Null or a length mismatch gives false; otherwise it stops at the first differing byte.
        /// </summary>
        static bool MemesOctets(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Signature détachée du manifeste : RSA-PKCS1/SHA-256 sur les octets lus, sans
    /// normalisation.
    /// </summary>
    public static class SolvedexSignatureDeCoquille
    {
        /// <summary>
        /// Applied to the raw file before decoding; a 384-byte signature encodes to 512 Base64
        /// characters plus a line ending, far below this cap.
        /// </summary>
        public const int PlafondDuFichierDeSignatureOctets = 4096;

        // Motifs distincts : CleAbsente = cle absente ou inutilisable, SignatureIllisible =
        // le fichier .sig n'est pas une ligne Base64 de la taille du module,
        // SignatureInvalide = signature fausse.
        public const string Valide = "valide";
        public const string CleAbsente = "cle-absente";
        public const string SignatureIllisible = "signature-illisible";
        public const string SignatureInvalide = "signature-invalide";

        /// <summary>
        /// Checks run in order key, file size, Base64 decoding and length, then cryptography, so
        /// each failure reports the earliest cause.
        /// </summary>
        public static string Verifier(byte[] octetsDuManifeste, byte[] fichierDeSignature,
                                      SolvedexClePubliqueDeCoquille cle)
        {
            if (cle == null || !cle.EstUtilisable)
            {
                return CleAbsente;
            }
            if (octetsDuManifeste == null || fichierDeSignature == null ||
                fichierDeSignature.Length == 0 || fichierDeSignature.Length > PlafondDuFichierDeSignatureOctets)
            {
                return SignatureIllisible;
            }
            byte[] signature;
            if (!TryLireLaSignature(fichierDeSignature, out signature) ||
                signature.Length != SolvedexClePubliqueDeCoquille.TailleDuModuleOctets)
            {
                return SignatureIllisible;
            }
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(cle.Parametres());
                    // KeySize comes from the imported modulus; a 384-byte modulus with its top bit
                    // set gives 3072, so this is a second guard.
                    if (rsa.KeySize != 3072)
                    {
                        return CleAbsente;
                    }
                    // The manifest bytes are hashed exactly as given, so any change, even in line
                    // endings, gives SignatureInvalide.
                    return rsa.VerifyData(octetsDuManifeste, signature,
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                        ? Valide : SignatureInvalide;
                }
            }
            catch (CryptographicException)
            {
                // Import or verification errors become a refused signature instead of leaving the
                // method.
                return SignatureInvalide;
            }
            catch (ArgumentException)
            {
                return SignatureInvalide;
            }
        }

        /// <summary>Le fichier .sig tient en une ligne : Base64 stricte suivie d'un saut au
        /// besoin. Tout caractère hors ASCII, tout texte autour ou le saut interne refusent.</summary>
        static bool TryLireLaSignature(byte[] fichier, out byte[] signature)
        {
            // Removes at most one "\n", optionally preceded by one "\r": "...==\r\n" keeps
            // "...==", while "...==\n\n" keeps one "\n", which then fails the alphabet check.
            signature = null;
            int longueur = fichier.Length;
            if (longueur > 0 && fichier[longueur - 1] == (byte)'\n')
            {
                longueur--;
                if (longueur > 0 && fichier[longueur - 1] == (byte)'\r')
                {
                    longueur--;
                }
            }
            if (longueur == 0)
            {
                return false;
            }
            char[] caracteres = new char[longueur];
            for (int i = 0; i < longueur; i++)
            {
                byte octet = fichier[i];
                // Bytes above 0x7F are refused rather than decoded, so each byte maps to exactly
                // one char.
                if (octet > 0x7F)
                {
                    return false;
                }
                caracteres[i] = (char)octet;
            }
            return SolvedexBase64Strict.TryDecoder(new string(caracteres), out signature);
        }
    }

    /// <summary>
    /// Base64 strict : alphabet standard, multiple de 4, padding seul a la fin, et
    /// reencodage identique - des bits de remplissage non nuls donneraient un autre
    /// texte pour les memes octets, donc ils sont refuses.
    /// </summary>
    public static class SolvedexBase64Strict
    {
        public static bool TryDecoder(string texte, out byte[] octets)
        {
            octets = null;
            // Length is capped before any scan or decoding; non-empty and a multiple of 4 are
            // required.
            if (string.IsNullOrEmpty(texte) || (texte.Length % 4) != 0 || texte.Length > 1048576)
            {
                return false;
            }
            int padding = 0;
            // '=' may sit only in the last two positions and nothing but '=' may follow it: in
            // "AB=C" the '=' at index 2 is accepted, then 'C' is refused because padding is
            // already 1.
            for (int i = 0; i < texte.Length; i++)
            {
                char c = texte[i];
                bool estAlphabet = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                                   (c >= '0' && c <= '9') || c == '+' || c == '/';
                if (c == '=')
                {
                    padding++;
                    if (i < texte.Length - 2)
                    {
                        return false;
                    }
                }
                else
                {
                    if (!estAlphabet || padding > 0)
                    {
                        return false;
                    }
                }
            }
            if (padding > 2)
            {
                return false;
            }
            try
            {
                byte[] decode = Convert.FromBase64String(texte);
                // Round trip: "AB==" decodes to the same single zero byte as "AA==" but re-encodes
                // as "AA==", so text with non-zero filler bits is refused.
                if (!string.Equals(Convert.ToBase64String(decode), texte, StringComparison.Ordinal))
                {
                    return false;
                }
                octets = decode;
                return true;
            }
            catch (FormatException)
            {
                // Anything the framework decoder rejects also gives false, never an exception.
                return false;
            }
        }
    }
}
