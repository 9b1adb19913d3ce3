/*
 * Defines a per-seat loadout value and the binary codec that carries it. MatchmadeSeatLoadoutV26
 * holds a served flag, a creature slug, four accessory keys, and an optional character id paired
 * with a package SHA-256 hex string. MatchmadeSeatLoadoutWireV26 encodes and decodes one seat's
 * loadout with Unity DataStreamWriter and DataStreamReader. Both sides go through Normalise, which
 * turns null strings into empty, and through IsWellFormed, which enforces per-field UTF-8 limits,
 * lowercase-hex formats, and the rule that id and hash are set together. TryWrite emits a leading
 * message-type byte that TryRead does not read, so the caller must consume that byte before
 * calling TryRead.
 */
namespace SOLVEDEX.Net.Skeleton
{
    #region Conteneur partagé et borné

    /// <summary>
    /// Allègement demandé à un siège servi du passage matchmaking v26.
    /// </summary>
    /// <remarks>
    /// Le siège non servi reste volontairement distinct de la créature absente, du slug invalide
    /// et du jeu vide. La valeur reste bornée, sans coordonnée ni code de console.
    /// </remarks>
    public struct MatchmadeSeatLoadoutV26 : System.IEquatable<MatchmadeSeatLoadoutV26>
    {
        /// <summary>Longueur UTF-8 maximale du slug de créature du wire v34.</summary>
        /// <remarks>
        /// Ce champ est plus large que les autres, qui gardent leurs bornes.
        /// </remarks>
        public const int MaximumCreatureSlugUtf8Bytes = 256;

        /// <summary>Longueur UTF-8 maximale d'une clé d'appartenance d'un accessoire du wire v34.</summary>
        public const int MaximumContentKeyUtf8Bytes = 64;

        /// <summary>Longueur UTF-8 maximale du visage modèle allégé du wire v34.</summary>
        public const int MaximumCharacterIdUtf8Bytes = 64;

        /// <summary>Longueur exacte et canonique de l'empreinte SHA-256 servie.</summary>
        public const int PackageSha256HexLength = 64;

        /// <summary>Préfixe canonique du visage modèle persistant.</summary>
        public const string CharacterIdPrefix = "chr_";

        /// <summary>
        /// False for Absent and for default(MatchmadeSeatLoadoutV26), while Nu and every loadout
        /// returned by TryRead set it to true; TryWrite refuses a loadout where it is false.
        /// </summary>
        public bool Servi;
        /// <summary>
        /// Any of these strings may be null in a struct built by hand; Equals, GetHashCode,
        /// IsWellFormed and the codec all work on the Normalise copy, where null has become empty.
        /// </summary>
        public string CreatureSlug;
        public string Hats;
        public string Glasses;
        public string Shoes;
        public string Boomerangs;
        public string CharacterId;
        public string PackageSha256;

        /// <summary>Absence canonique : aucun loadout n'a été décidé.</summary>
        public static MatchmadeSeatLoadoutV26 Absent
        {
            get
            {
                // Every string is set to empty rather than left null and Servi stays false, so
                // under Equals this value equals default(MatchmadeSeatLoadoutV26), since both
                // normalise to the same fields.
                return new MatchmadeSeatLoadoutV26
                {
                    CreatureSlug = string.Empty,
                    Hats = string.Empty,
                    Glasses = string.Empty,
                    Shoes = string.Empty,
                    Boomerangs = string.Empty,
                    CharacterId = string.Empty,
                    PackageSha256 = string.Empty
                };
            }
        }

        /// <summary>Loadout servi, y compris lorsque tous les champs demeurent vides.</summary>
        public static MatchmadeSeatLoadoutV26 Nu
        {
            get
            {
                // Absent returns a fresh struct copy, so setting Servi here does not change what
                // later reads of Absent return.
                MatchmadeSeatLoadoutV26 loadout = Absent;
                loadout.Servi = true;
                return loadout;
            }
        }

        /// <summary>Vrai uniquement lorsqu'un personnage généré complet a été servi.</summary>
        public bool HasGeneratedCharacter
        {
            get
            {
                // Both emptiness checks are needed because the two format checks accept an empty
                // string as "no character"; the format checks then require "chr_" plus lowercase
                // hex, and exactly 64 lowercase hex characters.
                return Servi
                    && !string.IsNullOrEmpty(CharacterId)
                    && !string.IsNullOrEmpty(PackageSha256)
                    && IsCharacterIdWellFormed(CharacterId)
                    && IsPackageSha256WellFormed(PackageSha256);
            }
        }

        /// <summary>
        /// True when all four accessory slots are null or empty; the creature slug, character id
        /// and Servi are not consulted, so Absent also counts as having no piece.
        /// </summary>
        public bool SansPiece
        {
            get
            {
                return string.IsNullOrEmpty(Hats)
                    && string.IsNullOrEmpty(Glasses)
                    && string.IsNullOrEmpty(Shoes)
                    && string.IsNullOrEmpty(Boomerangs);
            }
        }

        /// <summary>
        /// Works on a copy, because assigning a struct copies it; each null string becomes empty,
        /// Servi is kept, and the receiver itself is not modified.
        /// </summary>
        public MatchmadeSeatLoadoutV26 Normalise()
        {
            MatchmadeSeatLoadoutV26 loadout = this;
            loadout.CreatureSlug = CreatureSlug ?? string.Empty;
            loadout.Hats = Hats ?? string.Empty;
            loadout.Glasses = Glasses ?? string.Empty;
            loadout.Shoes = Shoes ?? string.Empty;
            loadout.Boomerangs = Boomerangs ?? string.Empty;
            loadout.CharacterId = CharacterId ?? string.Empty;
            loadout.PackageSha256 = PackageSha256 ?? string.Empty;
            return loadout;
        }

        /// <summary>
        /// Vrai lorsqu'un champ est vide ou encodable en UTF-8 valide dans sa limite.
        /// </summary>
        public static bool IsTextFieldWellFormed(string valeur, int maximumUtf8Bytes)
        {
            // Null is refused, but empty is accepted as an unset slot, and the empty case returns
            // before the encodability and length checks run.
            if (valeur == null) return false;
            if (valeur.Length == 0) return true;
            if (!MatchmadeRoster.EstEncodableEnUtf8(valeur)) return false;
            // The limit is in UTF-8 bytes, not chars: with a 64-byte limit, 32 copies of "é" (2
            // bytes each) pass and 33 copies fail.
            return CountUtf8Bytes(valeur) <= maximumUtf8Bytes;
        }

        /// <summary>Nombre exact d'octets UTF-8 qu'occuperait une chaîne.</summary>
        public static int CountUtf8Bytes(string valeur)
        {
            if (string.IsNullOrEmpty(valeur)) return 0;
            int octets = 0;
            for (int i = 0; i < valeur.Length; i++)
            {
                char c = valeur[i];
                // A valid high/low pair is one code point above U+FFFF and takes 4 bytes, and i++
                // skips the low half; an unpaired surrogate falls through to the 3-byte branch.
                // Example: "a", "é", "€" and U+1F600 give 1 + 2 + 3 + 4 = 10.
                if (char.IsHighSurrogate(c) && i + 1 < valeur.Length && char.IsLowSurrogate(valeur[i + 1]))
                {
                    octets += 4;
                    i++;
                }
                else if (c < 0x80)
                {
                    octets++;
                }
                else if (c < 0x800)
                {
                    octets += 2;
                }
                else
                {
                    octets += 3;
                }
            }
            return octets;
        }

        public static bool IsCharacterIdWellFormed(string characterId)
        {
            if (characterId == null) return false;
            // Empty means no generated character and is accepted here; the pairing with
            // PackageSha256 is enforced later, in IsWellFormed.
            if (characterId.Length == 0) return true;
            // Requires the "chr_" prefix plus at least one more char, with at most 64 chars in
            // total. Since the rest must be ASCII hex, the char count equals the UTF-8 byte count.
            // Example: "chr_" fails, "chr_0a9f" passes, and "chr_0A9F" fails on the uppercase
            // letters.
            if (characterId.Length <= CharacterIdPrefix.Length
                || characterId.Length > MaximumCharacterIdUtf8Bytes
                || !characterId.StartsWith(CharacterIdPrefix, System.StringComparison.Ordinal))
            {
                return false;
            }
            for (int i = CharacterIdPrefix.Length; i < characterId.Length; i++)
            {
                if (!IsLowerHexadecimal(characterId[i])) return false;
            }
            return true;
        }

        public static bool IsPackageSha256WellFormed(string sha)
        {
            if (sha == null) return false;
            // Empty is accepted as absence; otherwise the hash needs exactly 64 characters, each
            // 0-9 or a-f, so uppercase hex is refused.
            if (sha.Length == 0) return true;
            if (sha.Length != PackageSha256HexLength) return false;
            for (int i = 0; i < sha.Length; i++)
            {
                if (!IsLowerHexadecimal(sha[i])) return false;
            }
            return true;
        }

        private static bool IsLowerHexadecimal(char caractere)
        {
            // Only ASCII 0-9 and a-f return true; uppercase A-F and non-ASCII digits return false.
            return (caractere >= '0' && caractere <= '9') || (caractere >= 'a' && caractere <= 'f');
        }

        /// <summary>
        /// Vrai lorsque le conteneur seul respecte les limites de chaque emplacement.
        /// </summary>
        public bool IsWellFormed(out string failureReason)
        {
            failureReason = null;
            // Validation runs on a normalised copy, so null fields are judged as empty; Servi is
            // not checked here, and TryWrite tests it separately.
            MatchmadeSeatLoadoutV26 loadout = Normalise();
            // Checks stop at the first failing field in this fixed order, so failureReason names
            // only the earliest problem found.
            if (!IsTextFieldWellFormed(loadout.CreatureSlug, MaximumCreatureSlugUtf8Bytes))
            {
                failureReason = "loadout-creature-invalid";
                return false;
            }
            if (!IsTextFieldWellFormed(loadout.Hats, MaximumContentKeyUtf8Bytes))
            {
                failureReason = "loadout-hats-invalid";
                return false;
            }
            if (!IsTextFieldWellFormed(loadout.Glasses, MaximumContentKeyUtf8Bytes))
            {
                failureReason = "loadout-glasses-invalid";
                return false;
            }
            if (!IsTextFieldWellFormed(loadout.Shoes, MaximumContentKeyUtf8Bytes))
            {
                failureReason = "loadout-shoes-invalid";
                return false;
            }
            if (!IsTextFieldWellFormed(loadout.Boomerangs, MaximumContentKeyUtf8Bytes))
            {
                failureReason = "loadout-boomerangs-invalid";
                return false;
            }
            if (!IsCharacterIdWellFormed(loadout.CharacterId))
            {
                failureReason = "loadout-character-id-invalid";
                return false;
            }
            if (!IsPackageSha256WellFormed(loadout.PackageSha256))
            {
                failureReason = "loadout-package-sha-invalid";
                return false;
            }
            // Id and hash must be set together: "chr_ab" with an empty hash, or a 64-char hash
            // with an empty id, yields "loadout-character-half-served".
            if ((loadout.CharacterId.Length == 0) != (loadout.PackageSha256.Length == 0))
            {
                failureReason = "loadout-character-half-served";
                return false;
            }
            return true;
        }

        public bool Equals(MatchmadeSeatLoadoutV26 autre)
        {
            // Both sides are normalised, so null and empty compare equal; every string comparison
            // is ordinal and therefore case-sensitive.
            MatchmadeSeatLoadoutV26 gauche = Normalise();
            MatchmadeSeatLoadoutV26 droite = autre.Normalise();
            return gauche.Servi == droite.Servi
                && string.Equals(gauche.CreatureSlug, droite.CreatureSlug, System.StringComparison.Ordinal)
                && string.Equals(gauche.Hats, droite.Hats, System.StringComparison.Ordinal)
                && string.Equals(gauche.Glasses, droite.Glasses, System.StringComparison.Ordinal)
                && string.Equals(gauche.Shoes, droite.Shoes, System.StringComparison.Ordinal)
                && string.Equals(gauche.Boomerangs, droite.Boomerangs, System.StringComparison.Ordinal)
                && string.Equals(gauche.CharacterId, droite.CharacterId, System.StringComparison.Ordinal)
                && string.Equals(gauche.PackageSha256, droite.PackageSha256, System.StringComparison.Ordinal);
        }

        public override bool Equals(object autre)
        {
            return autre is MatchmadeSeatLoadoutV26 loadout && Equals(loadout);
        }

        public override int GetHashCode()
        {
            // Hashes the normalised copy so values that Equals treats as equal (null versus empty)
            // get the same code; unchecked lets the multiply-xor chain wrap on overflow.
            MatchmadeSeatLoadoutV26 value = Normalise();
            unchecked
            {
                int code = value.Servi ? 17 : 3;
                code = (code * 397) ^ value.CreatureSlug.GetHashCode();
                code = (code * 397) ^ value.Hats.GetHashCode();
                code = (code * 397) ^ value.Glasses.GetHashCode();
                code = (code * 397) ^ value.Shoes.GetHashCode();
                code = (code * 397) ^ value.Boomerangs.GetHashCode();
                code = (code * 397) ^ value.CharacterId.GetHashCode();
                code = (code * 397) ^ value.PackageSha256.GetHashCode();
                return code;
            }
        }

        public override string ToString()
        {
            // An unserved loadout prints only a marker. A served one lists each field, showing
            // null or empty as "(null)"; the package hash is not printed.
            if (!Servi) return "(non servi)";
            System.Text.StringBuilder builder = new System.Text.StringBuilder(96);
            builder.Append("creature=").Append(Ou(CreatureSlug));
            builder.Append(" hats=").Append(Ou(Hats));
            builder.Append(" glasses=").Append(Ou(Glasses));
            builder.Append(" shoes=").Append(Ou(Shoes));
            builder.Append(" boomerangs=").Append(Ou(Boomerangs));
            builder.Append(" character=").Append(Ou(CharacterId));
            return builder.ToString();
        }

        private static string Ou(string valeur)
        {
            return string.IsNullOrEmpty(valeur) ? "(null)" : valeur;
        }
    }

    /// <summary>
    /// Codec binaire explicite du loadout d'un siège servi.
    /// </summary>
    /// <remarks>
    /// Le buffer reçu reste non fiable jusqu'à cette lecture.
    /// </remarks>
    public static class MatchmadeSeatLoadoutWireV26
    {
        /// <summary>Plafond applicatif binaire d'un message de loadout.</summary>
        public const int MaximumMessageBytes = 1000;

        /// <summary>
        /// Byte de type + index + longueur créature + quatre longueurs d'accessoires + drapeau personnage.
        /// </summary>
        public const int HeaderBytes = 1 + sizeof(byte) + sizeof(ushort) + (4 * sizeof(byte)) + sizeof(byte);

        /// <summary>Longueurs de l'identifiant et de l'empreinte du bloc personnage optionnel.</summary>
        public const int CharacterOverheadBytes = sizeof(byte) + sizeof(byte);

        /// <summary>Octets d'un siège avec tous les champs à leur borne.</summary>
        public static int WorstCaseSeatBytes
        {
            get
            {
                // With the current constants this is 9 + 256 + 4 × 64 + 2 + 64 + 64 = 651 bytes,
                // which is below the 1000-byte MaximumMessageBytes.
                return HeaderBytes
                    + MatchmadeSeatLoadoutV26.MaximumCreatureSlugUtf8Bytes
                    + (4 * MatchmadeSeatLoadoutV26.MaximumContentKeyUtf8Bytes)
                    + CharacterOverheadBytes
                    + MatchmadeSeatLoadoutV26.MaximumCharacterIdUtf8Bytes
                    + MatchmadeSeatLoadoutV26.PackageSha256HexLength;
            }
        }

        /// <summary>Octets du pire roster complet des six bancs.</summary>
        public static int WorstCaseRosterBytes
        {
            // The per-seat worst case of 651 bytes multiplied by
            // MatchmadeRoster.MaximumGladiators.
            get { return MatchmadeRoster.MaximumGladiators * WorstCaseSeatBytes; }
        }

        /// <summary>Nombre exact d'octets utilisés par un loadout valide.</summary>
        public static int MeasureBytes(MatchmadeSeatLoadoutV26 loadout)
        {
            // Counts what TryWrite emits. That is 9 header bytes (type, index, 2-byte creature
            // length, four key lengths, flag), plus the field bytes, plus two length bytes, id and
            // hash when CharacterId is non-empty. Example: an empty served loadout measures 9, and
            // with "chr_ab12" and a 64-char hash it measures 9 + 2 + 8 + 64 = 83.
            MatchmadeSeatLoadoutV26 safe = loadout.Normalise();
            int total = HeaderBytes;
            total += Utf8.GetByteCount(safe.CreatureSlug);
            total += Utf8.GetByteCount(safe.Hats);
            total += Utf8.GetByteCount(safe.Glasses);
            total += Utf8.GetByteCount(safe.Shoes);
            total += Utf8.GetByteCount(safe.Boomerangs);
            if (safe.CharacterId.Length != 0)
            {
                total += CharacterOverheadBytes
                    + Utf8.GetByteCount(safe.CharacterId)
                    + Utf8.GetByteCount(safe.PackageSha256);
            }
            return total;
        }

        public static bool TryWrite(
            ref Unity.Collections.DataStreamWriter writer,
            byte messageType,
            int seatIndex,
            MatchmadeSeatLoadoutV26 loadout,
            out string failureReason)
        {
            failureReason = null;
            // The index must fall inside the roster, and it is written below as a single byte.
            if (seatIndex < 0 || seatIndex >= MatchmadeRoster.MaximumGladiators)
            {
                failureReason = "loadout-seat-index-invalid";
                return false;
            }
            // Non-served seats are never encoded, which is why every loadout TryRead produces has
            // Servi set.
            if (!loadout.Servi)
            {
                failureReason = "loadout-not-served";
                return false;
            }

            MatchmadeSeatLoadoutV26 safe = loadout.Normalise();
            // Every refusal returns before the first write, so a rejected loadout leaves the
            // writer untouched.
            if (!safe.IsWellFormed(out failureReason)) return false;

            byte[] creature = Utf8.GetBytes(safe.CreatureSlug);
            byte[] hats = Utf8.GetBytes(safe.Hats);
            byte[] glasses = Utf8.GetBytes(safe.Glasses);
            byte[] shoes = Utf8.GetBytes(safe.Shoes);
            byte[] boomerangs = Utf8.GetBytes(safe.Boomerangs);
            byte[] character = Utf8.GetBytes(safe.CharacterId);
            byte[] packageSha = Utf8.GetBytes(safe.PackageSha256);
            // Lengths are rechecked on the encoded arrays because the reader refuses anything
            // above these limits and the single length bytes written below hold at most 255.
            if (creature.Length > MatchmadeSeatLoadoutV26.MaximumCreatureSlugUtf8Bytes
                || hats.Length > MatchmadeSeatLoadoutV26.MaximumContentKeyUtf8Bytes
                || glasses.Length > MatchmadeSeatLoadoutV26.MaximumContentKeyUtf8Bytes
                || shoes.Length > MatchmadeSeatLoadoutV26.MaximumContentKeyUtf8Bytes
                || boomerangs.Length > MatchmadeSeatLoadoutV26.MaximumContentKeyUtf8Bytes
                || character.Length > MatchmadeSeatLoadoutV26.MaximumCharacterIdUtf8Bytes
                || packageSha.Length > MatchmadeSeatLoadoutV26.PackageSha256HexLength)
            {
                failureReason = "loadout-field-too-long";
                return false;
            }

            // Summed the same way as MeasureBytes; the message-type byte is already included in
            // HeaderBytes.
            int lourd = HeaderBytes + creature.Length + hats.Length + glasses.Length + shoes.Length + boomerangs.Length;
            bool aPersonnage = character.Length != 0;
            if (aPersonnage) lourd += CharacterOverheadBytes + character.Length + packageSha.Length;
            if (lourd > MaximumMessageBytes)
            {
                failureReason = "loadout-message-too-large";
                return false;
            }

            // Wire order: type, seat index, 2-byte creature length, creature bytes, four
            // length-prefixed keys, a 0/1 character flag and, when the flag is 1, the
            // length-prefixed id and hash. TryRead must mirror this order exactly.
            writer.WriteByte(messageType);
            writer.WriteByte((byte)seatIndex);
            // The creature slug gets a ushort length because its 256-byte maximum does not fit in
            // one byte; every other field stays below 256 and uses a single length byte.
            writer.WriteUShort((ushort)creature.Length);
            WriteBytes(ref writer, creature);
            WriteLengthPrefixed(ref writer, hats);
            WriteLengthPrefixed(ref writer, glasses);
            WriteLengthPrefixed(ref writer, shoes);
            WriteLengthPrefixed(ref writer, boomerangs);
            // The flag follows CharacterId alone, since IsWellFormed has already guaranteed that
            // the hash is present whenever the id is.
            writer.WriteByte(aPersonnage ? (byte)1 : (byte)0);
            if (aPersonnage)
            {
                WriteLengthPrefixed(ref writer, character);
                WriteLengthPrefixed(ref writer, packageSha);
            }
            return true;
        }

        public static bool TryRead(
            ref Unity.Collections.DataStreamReader reader,
            out int seatIndex,
            out MatchmadeSeatLoadoutV26 loadout,
            out string failureReason)
        {
            // Failure outputs are index -1 and the unserved Absent value, so a failed read cannot
            // look like a served seat.
            seatIndex = -1;
            loadout = MatchmadeSeatLoadoutV26.Absent;
            failureReason = null;
            try
            {
                // HeaderBytes minus one, because the type byte is not read here and the reader
                // must already be past it. This covers the index, the creature length, the four
                // key lengths and the flag.
                if (reader.Length - reader.GetBytesRead() < HeaderBytes - 1)
                {
                    failureReason = "loadout-header-truncated";
                    return false;
                }
                int index = reader.ReadByte();
                if (index < 0 || index >= MatchmadeRoster.MaximumGladiators)
                {
                    failureReason = "loadout-seat-index-invalid";
                    return false;
                }
                int creatureLength = reader.ReadUShort();
                // Lengths up to 256 are allowed; a larger ushort value is refused before any
                // buffer is allocated.
                if (creatureLength > MatchmadeSeatLoadoutV26.MaximumCreatureSlugUtf8Bytes)
                {
                    failureReason = "loadout-creature-too-long";
                    return false;
                }
                string creature;
                if (!TryReadUtf8(ref reader, creatureLength, out creature))
                {
                    failureReason = "loadout-creature-truncated";
                    return false;
                }

                string hats, glasses, shoes, boomerangs;
                // Each call sets its own failureReason tagged with its slot name, and || stops at
                // the first slot that fails.
                if (!TryReadContentKey(ref reader, "hats", out hats, out failureReason)
                    || !TryReadContentKey(ref reader, "glasses", out glasses, out failureReason)
                    || !TryReadContentKey(ref reader, "shoes", out shoes, out failureReason)
                    || !TryReadContentKey(ref reader, "boomerangs", out boomerangs, out failureReason))
                {
                    return false;
                }

                if (reader.Length - reader.GetBytesRead() < 1)
                {
                    failureReason = "loadout-character-flag-truncated";
                    return false;
                }
                int flag = reader.ReadByte();
                // Only 0 and 1 are accepted; any other value is refused instead of being read as
                // true.
                if (flag != 0 && flag != 1)
                {
                    failureReason = "loadout-character-flag-invalid";
                    return false;
                }
                string characterId = string.Empty;
                string packageSha = string.Empty;
                if (flag == 1)
                {
                    if (reader.Length - reader.GetBytesRead() < CharacterOverheadBytes)
                    {
                        failureReason = "loadout-character-truncated";
                        return false;
                    }
                    int characterLength = reader.ReadByte();
                    // A flag of 1 with a zero-length id is refused, matching TryWrite, which sets
                    // the flag only for a non-empty id.
                    if (characterLength == 0
                        || characterLength > MatchmadeSeatLoadoutV26.MaximumCharacterIdUtf8Bytes
                        || !TryReadUtf8(ref reader, characterLength, out characterId))
                    {
                        failureReason = "loadout-character-id-truncated";
                        return false;
                    }
                    if (reader.Length - reader.GetBytesRead() < 1)
                    {
                        failureReason = "loadout-package-sha-truncated";
                        return false;
                    }
                    int shaLength = reader.ReadByte();
                    // The hash length must be exactly 64; any other length fails even when enough
                    // bytes remain.
                    if (shaLength != MatchmadeSeatLoadoutV26.PackageSha256HexLength
                        || !TryReadUtf8(ref reader, shaLength, out packageSha))
                    {
                        failureReason = "loadout-package-sha-truncated";
                        return false;
                    }
                }
                // The message must end exactly here, so the reader has to hold only this loadout,
                // and any extra byte rejects it.
                if (reader.Length != reader.GetBytesRead())
                {
                    failureReason = "loadout-trailing-bytes";
                    return false;
                }

                // Starts from Nu so the result is served. The final IsWellFormed catches what the
                // length checks cannot, such as uppercase hex in the hash or an id without the
                // "chr_" prefix.
                MatchmadeSeatLoadoutV26 decoded = MatchmadeSeatLoadoutV26.Nu;
                decoded.CreatureSlug = creature;
                decoded.Hats = hats;
                decoded.Glasses = glasses;
                decoded.Shoes = shoes;
                decoded.Boomerangs = boomerangs;
                decoded.CharacterId = characterId;
                decoded.PackageSha256 = packageSha;
                if (!decoded.IsWellFormed(out failureReason)) return false;
                seatIndex = index;
                loadout = decoded;
                return true;
            }
            catch (System.Exception)
            {
                // Any exception raised while reading is reported as this reason instead of
                // escaping to the caller.
                failureReason = "loadout-unreadable";
                return false;
            }
        }

        private static void WriteBytes(ref Unity.Collections.DataStreamWriter writer, byte[] valeur)
        {
            for (int i = 0; i < valeur.Length; i++) writer.WriteByte(valeur[i]);
        }

        private static void WriteLengthPrefixed(ref Unity.Collections.DataStreamWriter writer, byte[] valeur)
        {
            // The cast keeps only the low byte; every array passed here has already been limited
            // to 64 bytes, so the stored length is exact.
            writer.WriteByte((byte)valeur.Length);
            WriteBytes(ref writer, valeur);
        }

        private static bool TryReadContentKey(
            ref Unity.Collections.DataStreamReader reader,
            string emplacement,
            out string valeur,
            out string failureReason)
        {
            valeur = string.Empty;
            failureReason = null;
            if (reader.Length - reader.GetBytesRead() < 1)
            {
                failureReason = "loadout-length-truncated:" + emplacement;
                return false;
            }
            int length = reader.ReadByte();
            // The same 64-byte limit applies to all four accessory slots.
            if (length > MatchmadeSeatLoadoutV26.MaximumContentKeyUtf8Bytes)
            {
                failureReason = "loadout-too-long:" + emplacement;
                return false;
            }
            if (!TryReadUtf8(ref reader, length, out valeur))
            {
                failureReason = "loadout-truncated:" + emplacement;
                return false;
            }
            return true;
        }

        private static bool TryReadUtf8(ref Unity.Collections.DataStreamReader reader, int length, out string valeur)
        {
            valeur = string.Empty;
            // Remaining bytes are checked before anything is read, so a short buffer returns
            // false; a zero length returns empty without allocating.
            if (length < 0 || reader.Length - reader.GetBytesRead() < length) return false;
            if (length == 0) return true;
            byte[] tampon = new byte[length];
            for (int i = 0; i < length; i++) tampon[i] = reader.ReadByte();
            // Décodage strict : aucun U+FFFD silencieux depuis un octet non attesté.
            try { valeur = Utf8.GetString(tampon); }
            catch (System.Exception) { return false; }
            return true;
        }

        /// <summary>
        /// The second constructor argument makes decoding throw on invalid bytes, and TryReadUtf8
        /// turns that into false; the first argument disables the byte-order-mark preamble.
        /// </summary>
        private static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
    }
    #endregion
}
