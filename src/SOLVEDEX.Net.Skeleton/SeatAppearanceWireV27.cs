/*
 * Converts a seat appearance to a compact canonical byte string and back, and validates each part
 * of it. TryEncode first runs every field through SeatAppearanceV27.TryCreate. It then writes the
 * header, the optional cast id, the optional body, four slots and an optional placement block into
 * an oversized scratch buffer, and trims that buffer to the bytes used. TryDecode and
 * TryDecodePrefixe move the private Lecteur cursor through the same layout, stop at the first
 * malformed field, and rebuild the result through TryCreate. Failures are reported as string
 * refusal codes, and the decode and stream paths turn any exception into such a code. DigestHex
 * hashes the canonical bytes, and TryWrite and TryRead wrap the codec for Unity data streams.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Codec canonique, pur et sans liste par octet :
    /// <code>
    /// schema_version (u8 = 1 ou 2) · seat (u8) · appearance_revision (u32 LE)
    /// flags (u8 : bit0 corps · bit1 fallback_cast_id · bit2 placements
    /// (schéma 2 seulement) · autres bits = 0)
    /// [ fallback_cast_id_length (u16 LE) · octets UTF-8 stricts ]
    /// [ body : length(u8) · id ASCII · sha256(32) bruts ]
    /// slot_count (u8 = 4)
    /// par emplacement 0..3 : kind (u8 : 0 vide · 1 catalogue
    /// · 2 généré) · catalogue : length(u8)+id ASCII · généré : length(u8)+id
    /// ASCII+sha256(32) bruts ; le généré est refusé sur l'emplacement 3.
    /// [ placements : masque (u8) · sept octets signés par bit posé ]
    /// </code>
    /// Borne pire cas avec trois pièces générées :
    /// 7 + 258 + 97 + 1 + 3·98 + 66 = 723 octets, plus 22 pour les
    /// placements ; la table fait <see cref="MaximumCanonicalBytes"/>.
    /// </summary>
    public static class SeatAppearanceWireV27
    {
        /// <summary>
        /// Schema 1 has no placement block. Schema 2 allows flag bit 2 and the placement section
        /// that follows the slots.
        /// </summary>
        public const byte SchemaVersion = 1;
        public const byte SchemaVersionPlacements = 2;
        public const int PlacementSlotCount = 3;
        /// <summary>
        /// One mask byte plus seven bytes for each of the three placeable slots: 1 + 3 × 7 = 22.
        /// </summary>
        public const int PlacementBlockWorstCaseBytes = 22;
        const byte FlagBody = 1;
        const byte FlagCast = 2;
        /// <summary>
        /// In schema 1, every bit except body (bit 0) and cast (bit 1) must be zero, so bit 2 for
        /// placements is also refused.
        /// </summary>
        const byte FlagsReserved = 0xFC;
        const byte FlagPlacements = 4;
        /// <summary>
        /// In schema 2, bits 0 to 2 are allowed and bits 3 to 7 must be zero.
        /// </summary>
        const byte FlagsReservedSchema2 = 0xF8;
        /// <summary>
        /// The seat travels as one byte, and the decoder refuses values above 63. TryWrite and
        /// TryRead further cap the seat at OnlineSessionPolicy.MaximumPlayers.
        /// </summary>
        public const int MaximumSeatIndex = 63;
        public const int MaximumIdentifierBytes = 64;
        public const int MaximumContentKeyBytes = 64;
        public const int MaximumCastIdBytes = 256;
        public const int HashBytes = 32;
        public const int HashHexLength = 64;
        public const int SlotCount = 4;
        public const int GeneratedSlotCountV1 = 3;
        public const int MaximumCanonicalBytes = 1000;
        /// <summary>
        /// One message-type byte in front of at most MaximumCanonicalBytes of payload.
        /// </summary>
        public const int MaximumMessageBytes = 1001;

        /// <summary>
        /// Strict UTF-8 with no byte-order mark. It throws on lone surrogates or invalid bytes
        /// instead of replacing them, which is what lets the cast-id paths turn bad text into a
        /// refusal.
        /// </summary>
        static readonly UTF8Encoding Utf8Strict = new UTF8Encoding(false, true);

        /// <summary>Borne pire cas pour <paramref name="generatedSlots"/> pièces générées.</summary>
        public static int WorstCaseBytes(int generatedSlots)
        {
            // Any count from 0 to 4 is accepted. The result always assumes a maximum-length cast
            // id and body, and catalogue keys on all slots that are not generated.
            if (generatedSlots < 0 || generatedSlots > SlotCount)
                throw new ArgumentOutOfRangeException("generatedSlots");
            int header = 1 + 1 + 4 + 1;
            int fallbackCast = 2 + MaximumCastIdBytes;
            int body = 1 + MaximumIdentifierBytes + HashBytes;
            int count = 1;
            // Each generated slot costs kind + length + 64 id bytes + 32 hash bytes = 98. A
            // catalogue slot costs kind + length + 64 = 66.
            int generated = generatedSlots * (1 + 1 + MaximumIdentifierBytes + HashBytes);
            int catalogue = (SlotCount - generatedSlots) * (1 + 1 + MaximumContentKeyBytes);
            // Example: WorstCaseBytes(0) = 7 + 258 + 97 + 1 + 0 + 4 × 66 = 627, and
            // WorstCaseBytes(4) = 7 + 258 + 97 + 1 + 4 × 98 = 755.
            return header + fallbackCast + body + count + generated + catalogue;
        }

        public static int WorstCaseBytesV1 { get { return WorstCaseBytes(GeneratedSlotCountV1); } }

        public static int WorstCaseBytesSchema2(int generatedSlots)
        {
            return WorstCaseBytes(generatedSlots) + PlacementBlockWorstCaseBytes;
        }

        public static int WorstCaseBytesV2 { get { return WorstCaseBytesSchema2(GeneratedSlotCountV1); } }

        /// <summary>
        /// Returns null when valid. Otherwise it returns a code such as
        /// "seat_appearance_identifier_too_long:body", where the suffix comes from RefusDAsciiBorne
        /// and champ names the field.
        /// </summary>
        public static string RefusDIdentifiant(string valeur, string champ)
        {
            var refus = RefusDAsciiBorne(valeur, MaximumIdentifierBytes);
            return refus == null ? null : "seat_appearance_identifier_" + refus + ":" + champ;
        }

        public static string RefusDeClef(string valeur, string champ)
        {
            var refus = RefusDAsciiBorne(valeur, MaximumContentKeyBytes);
            return refus == null ? null : "seat_appearance_content_key_" + refus + ":" + champ;
        }

        /// <summary>
        /// Accepts exactly 64 lowercase hex characters. Uppercase digits are refused, so each hash
        /// has one textual form, which matches what Hex produces on decode.
        /// </summary>
        public static string RefusDEmpreinte(string valeur, string champ)
        {
            if (valeur == null || valeur.Length != HashHexLength)
                return "seat_appearance_hash_invalid:" + champ;
            for (int i = 0; i < valeur.Length; i++)
            {
                char c = valeur[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                    return "seat_appearance_hash_invalid:" + champ;
            }
            return null;
        }

        /// <summary>
        /// Unlike identifiers, the cast id may contain non-ASCII text. Its limit is counted in
        /// UTF-8 bytes, not characters, so 100 two-byte characters (200 bytes) pass and 129 of them
        /// (258 bytes) do not. Checks run in order, and the first failure decides the code.
        /// </summary>
        public static string RefusDuCast(string valeur)
        {
            if (valeur == null || valeur.Length == 0)
                return "seat_appearance_cast_id_invalid";
            if (!MatchmadeRoster.EstEncodableEnUtf8(valeur))
                return "seat_appearance_cast_id_invalid";
            for (int i = 0; i < valeur.Length; i++)
            {
                char c = valeur[i];
                // Refuses C0 control characters and DEL. Characters above 0x7F are allowed here.
                if (c < 0x20 || c == 0x7f)
                    return "seat_appearance_cast_id_not_printable";
            }
            if (MatchmadeSeatLoadoutV26.CountUtf8Bytes(valeur) > MaximumCastIdBytes)
                return "seat_appearance_cast_id_too_long";
            return null;
        }

        /// <summary>
        /// Checks one slot against the rules of its kind. Fields that do not belong to the kind
        /// must be empty strings, which assumes the slot never holds null in these fields. The
        /// index only selects the name used in refusal codes and the generated-slot ban; an index
        /// outside 0..3 is named "?".
        /// </summary>
        public static string RefusDEmplacement(int index, SeatAppearanceSlotV27 slot)
        {
            string name = index >= 0 && index < SlotCount
                ? SeatAppearanceV27.NomsDesEmplacements[index]
                : "?";
            switch (slot.Kind)
            {
                case SeatAppearanceSlotKind.None:
                    if (slot.ContentKey.Length != 0 || slot.Id.Length != 0 || slot.Sha256Hex.Length != 0)
                        return "seat_appearance_slot_invalid:" + name;
                    return null;
                case SeatAppearanceSlotKind.Catalog:
                    if (slot.Id.Length != 0 || slot.Sha256Hex.Length != 0)
                        return "seat_appearance_slot_invalid:" + name;
                    return RefusDeClef(slot.ContentKey, name);
                case SeatAppearanceSlotKind.Generated:
                    // The generated-slot ban is checked before any field content. A generated
                    // piece on this slot is therefore refused even when its id and hash are well
                    // formed.
                    if (index == SeatAppearanceV27.EmplacementBoomerangs)
                        return "seat_appearance_generated_slot_refused:" + name;
                    if (slot.ContentKey.Length != 0)
                        return "seat_appearance_slot_invalid:" + name;
                    // The id is checked before the hash, and the first refusal wins through ??.
                    // Example: a slot with an empty id and a bad hash reports only
                    // "…identifier_invalid:<slot>.id".
                    return RefusDIdentifiant(slot.Id, name + ".id") ?? RefusDEmpreinte(slot.Sha256Hex, name + ".sha256");
                default:
                    return "seat_appearance_slot_kind_invalid:" + name;
            }
        }

        /// <summary>
        /// Allows only printable ASCII from 0x20 to 0x7E. Because every accepted character is one
        /// byte, comparing the character count with maximumOctets equals comparing encoded bytes. A
        /// null or empty string gives "invalid". A character problem is reported before the length,
        /// so an over-long string with a control character reports "not_printable".
        /// </summary>
        static string RefusDAsciiBorne(string valeur, int maximumOctets)
        {
            if (string.IsNullOrEmpty(valeur))
                return "invalid";
            for (int i = 0; i < valeur.Length; i++)
            {
                char c = valeur[i];
                if (c > '~')
                    return "not_ascii";
                if (c < 0x20)
                    return "not_printable";
            }
            return valeur.Length <= maximumOctets ? null : "too_long";
        }

        /// <summary>
        /// On success, canonical holds exactly the used bytes and refus is null. On failure,
        /// canonical stays null and refus carries the first refusal code. A null appearance is
        /// refused without an exception.
        /// </summary>
        public static bool TryEncode(SeatAppearanceV27 appearance, out byte[] canonical, out string refus)
        {
            canonical = null;
            refus = null;
            if (appearance == null)
            {
                refus = "seat_appearance_absent";
                return false;
            }
            SeatAppearanceV27 verifiee;
            if (!SeatAppearanceV27.TryCreate(appearance.SchemaVersion, appearance.Seat, appearance.Revision,
                appearance.FallbackCastId, appearance.BodyId, appearance.BodySha256Hex,
                appearance.Emplacement(0), appearance.Emplacement(1), appearance.Emplacement(2), appearance.Emplacement(3),
                appearance.Placement(0), appearance.Placement(1), appearance.Placement(2), out verifiee, out refus))
                return false;
            byte[] fallbackCast = null;
            if (appearance.FallbackCastId != null)
            {
                // Strict encoding throws on unpaired surrogates, and that exception becomes a cast
                // refusal.
                try { fallbackCast = Utf8Strict.GetBytes(appearance.FallbackCastId); }
                catch (Exception) { refus = "seat_appearance_cast_id_invalid"; return false; }
                if (fallbackCast.Length == 0 || fallbackCast.Length > MaximumCastIdBytes)
                {
                    refus = "seat_appearance_cast_id_too_long";
                    return false;
                }
            }
            // The scratch size is WorstCaseBytesSchema2(4) + 256 = 755 + 22 + 256 = 1033 bytes.
            // This is larger than any layout that passes validation, so the writes below need no
            // bounds checks of their own.
            byte[] sortie = new byte[WorstCaseBytesSchema2(SlotCount) + MaximumCastIdBytes];
            int curseur = 0;
            bool porteDesPlacements = appearance.PorteDesPlacements;
            // Field order must match TryDecodeCore exactly: version, seat, revision, flags, cast,
            // body, slot count, slots, placements.
            sortie[curseur++] = appearance.SchemaVersion;
            sortie[curseur++] = (byte)appearance.Seat;
            uint revision = appearance.Revision;
            // Little-endian: a revision of 0x01020304 is written as 04 03 02 01.
            sortie[curseur++] = (byte)(revision & 0xFF);
            sortie[curseur++] = (byte)((revision >> 8) & 0xFF);
            sortie[curseur++] = (byte)((revision >> 16) & 0xFF);
            sortie[curseur++] = (byte)((revision >> 24) & 0xFF);
            // Example: a body plus a cast id without placements gives flags 0x03, and adding
            // placements gives 0x07.
            byte flags = (byte)((appearance.HasBody ? FlagBody : 0) | (fallbackCast != null ? FlagCast : 0)
                | (porteDesPlacements ? FlagPlacements : 0));
            sortie[curseur++] = flags;
            if (fallbackCast != null)
            {
                // The 16-bit length is little-endian, so a 258-byte value would be written as 02
                // 01. Validated cast ids never exceed 256 bytes.
                sortie[curseur++] = (byte)(fallbackCast.Length & 0xFF);
                sortie[curseur++] = (byte)((fallbackCast.Length >> 8) & 0xFF);
                Buffer.BlockCopy(fallbackCast, 0, sortie, curseur, fallbackCast.Length);
                curseur += fallbackCast.Length;
            }
            if (appearance.HasBody)
            {
                curseur = EcrireAscii(sortie, curseur, appearance.BodyId);
                curseur = EcrireEmpreinte(sortie, curseur, appearance.BodySha256Hex);
            }
            // The slot count is always written as 4. The decoder refuses any other value.
            sortie[curseur++] = (byte)SlotCount;
            for (int i = 0; i < SlotCount; i++)
            {
                var slot = appearance.Emplacement(i);
                // The kind byte is the enum value: 0 for empty, 1 for catalogue, 2 for generated.
                // An empty slot is just this byte with nothing after it.
                sortie[curseur++] = (byte)slot.Kind;
                switch (slot.Kind)
                {
                    case SeatAppearanceSlotKind.Catalog:
                        curseur = EcrireAscii(sortie, curseur, slot.ContentKey);
                        break;
                    case SeatAppearanceSlotKind.Generated:
                        curseur = EcrireAscii(sortie, curseur, slot.Id);
                        curseur = EcrireEmpreinte(sortie, curseur, slot.Sha256Hex);
                        break;
                }
            }
            if (porteDesPlacements)
            {
                // Masque + une ligne de sept octets par emplacement *posé* : les
                // emplacements nus ne coûtent rien. Le décor (emplacement 3) n'a
                // pas de placement.
                byte masque = 0;
                for (int i = 0; i < PlacementSlotCount; i++)
                    if (!appearance.Placement(i).EstDefaut)
                        masque |= (byte)(1 << i);
                // Example: if only slot 1 has a placement, the block is the byte 0x02 followed by
                // that slot's seven bytes, eight bytes in all.
                sortie[curseur++] = masque;
                for (int emplacement = 0; emplacement < PlacementSlotCount; emplacement++)
                {
                    var placement = appearance.Placement(emplacement);
                    if (placement.EstDefaut)
                        continue;
                    for (int axe = 0; axe < CosmeticPlacement.NombreDeValeurs; axe++)
                        sortie[curseur++] = placement.OctetDuFil(axe);
                }
            }
            // With a validated appearance this limit sits well above the documented worst case,
            // but the check keeps the canonical size contract that TryDecodeCore and TryRead
            // enforce.
            if (curseur > MaximumCanonicalBytes)
            {
                refus = "seat_appearance_too_large";
                return false;
            }
            // Copies into an array of exactly curseur bytes, so the digest and the wire bytes
            // never include the unused tail of the scratch buffer.
            canonical = new byte[curseur];
            Buffer.BlockCopy(sortie, 0, canonical, 0, curseur);
            return true;
        }

        /// <summary>
        /// Writes a one-byte length and then each character as a byte. This is only correct for
        /// already validated ASCII of at most 255 characters; wider characters would be truncated
        /// silently.
        /// </summary>
        static int EcrireAscii(byte[] sortie, int curseur, string valeur)
        {
            sortie[curseur++] = (byte)valeur.Length;
            for (int i = 0; i < valeur.Length; i++)
                sortie[curseur++] = (byte)valeur[i];
            return curseur;
        }

        /// <summary>
        /// Packs 64 hex characters into 32 raw bytes, two characters per byte with the high nibble
        /// first. Example: "3a…" gives a first byte of 0x3A.
        /// </summary>
        static int EcrireEmpreinte(byte[] sortie, int curseur, string hex)
        {
            for (int i = 0; i < HashBytes; i++)
                sortie[curseur++] = (byte)((ValeurHex(hex[2 * i]) << 4) | ValeurHex(hex[2 * i + 1]));
            return curseur;
        }

        /// <summary>
        /// Only digits and lowercase a–f map correctly. The input must already meet
        /// RefusDEmpreinte's rule, because any other character yields a wrong value here rather
        /// than an error.
        /// </summary>
        static int ValeurHex(char c)
        {
            if (c >= '0' && c <= '9')
                return c - '0';
            return c - 'a' + 10;
        }

        /// <summary>
        /// A bounds-checked forward cursor over a slice of a byte array. It is a struct, so the
        /// helpers take it by ref: a copy passed by value would advance its own cursor, and the
        /// caller would reread the same bytes.
        /// </summary>
        struct Lecteur
        {
            readonly byte[] donnees;
            readonly int fin;
            int curseur;

            /// <summary>
            /// The window is [debut, debut + longueur). The caller checks that it lies inside the
            /// array before building the reader.
            /// </summary>
            public Lecteur(byte[] donnees, int debut, int longueur)
            {
                this.donnees = donnees;
                this.curseur = debut;
                this.fin = debut + longueur;
            }

            /// <summary>
            /// True only when every byte of the window has been consumed. Strict decoding uses it
            /// to refuse trailing bytes.
            /// </summary>
            public bool Termine { get { return curseur == fin; } }

            public int Position { get { return curseur; } }

            public bool Octet(out int valeur)
            {
                valeur = 0;
                // Comparing the remaining count (fin - curseur) instead of computing curseur + n
                // avoids overflow. On failure the cursor does not move.
                if (fin - curseur < 1)
                    return false;
                valeur = donnees[curseur++];
                return true;
            }

            public bool UInt16(out int valeur)
            {
                valeur = 0;
                if (fin - curseur < 2)
                    return false;
                // Little-endian: bytes 02 01 read as 0x0102 = 258.
                valeur = donnees[curseur] | (donnees[curseur + 1] << 8);
                curseur += 2;
                return true;
            }

            public bool UInt32(out uint valeur)
            {
                valeur = 0;
                if (fin - curseur < 4)
                    return false;
                valeur = (uint)donnees[curseur]
                    | ((uint)donnees[curseur + 1] << 8)
                    | ((uint)donnees[curseur + 2] << 16)
                    | ((uint)donnees[curseur + 3] << 24);
                curseur += 4;
                return true;
            }

            /// <summary>
            /// A negative length is refused outright. The bytes are copied out, so the result does
            /// not alias the input buffer.
            /// </summary>
            public bool Octets(int longueur, out byte[] valeur)
            {
                valeur = null;
                if (longueur < 0 || fin - curseur < longueur)
                    return false;
                valeur = new byte[longueur];
                Buffer.BlockCopy(donnees, curseur, valeur, 0, longueur);
                curseur += longueur;
                return true;
            }
        }

        /// <summary>
        /// Strict form: the whole window must be exactly one appearance of at most 1000 bytes.
        /// Exceptions from the core, or from TryCreate, become
        /// "seat_appearance_unreadable:&lt;exception type&gt;" instead of escaping.
        /// </summary>
        public static bool TryDecode(byte[] donnees, int debut, int longueur, out SeatAppearanceV27 appearance, out string refus)
        {
            appearance = null;
            refus = null;
            try
            {
                return TryDecodeCore(donnees, debut, longueur, out appearance, out refus);
            }
            catch (Exception exception)
            {
                appearance = null;
                refus = "seat_appearance_unreadable:" + exception.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Prefix form: reads one appearance from the start of the window and reports in consommes
        /// how many bytes it used, so data may follow it. It skips the size cap and the
        /// trailing-byte check applied by the strict form.
        /// </summary>
        internal static bool TryDecodePrefixe(byte[] donnees, int debut, int longueur, out SeatAppearanceV27 appearance,
            out int consommes, out string refus)
        {
            try
            {
                return TryDecodeCore(donnees, debut, longueur, false, out appearance, out consommes, out refus);
            }
            catch (Exception exception)
            {
                appearance = null;
                consommes = 0;
                refus = "seat_appearance_unreadable:" + exception.GetType().Name;
                return false;
            }
        }

        static bool TryDecodeCore(byte[] donnees, int debut, int longueur, out SeatAppearanceV27 appearance, out string refus)
        {
            int consommes;
            return TryDecodeCore(donnees, debut, longueur, true, out appearance, out consommes, out refus);
        }

        static bool TryDecodeCore(byte[] donnees, int debut, int longueur, bool exigerLaFin,
            out SeatAppearanceV27 appearance, out int consommes, out string refus)
        {
            appearance = null;
            consommes = 0;
            refus = null;
            // debut is checked against the array length before computing donnees.Length - debut,
            // so the subtraction cannot go negative. Any bad window is reported as truncation.
            if (donnees == null || debut < 0 || longueur < 0 || debut > donnees.Length || longueur > donnees.Length - debut)
            {
                refus = "seat_appearance_truncated:buffer";
                return false;
            }
            if (exigerLaFin && longueur > MaximumCanonicalBytes)
            {
                refus = "seat_appearance_too_large";
                return false;
            }
            var lecteur = new Lecteur(donnees, debut, longueur);
            int schemaVersion;
            if (!lecteur.Octet(out schemaVersion))
            {
                refus = "seat_appearance_truncated:schema_version";
                return false;
            }
            if (schemaVersion != SchemaVersion && schemaVersion != SchemaVersionPlacements)
            {
                refus = "seat_appearance_schema_unknown";
                return false;
            }
            int seat;
            if (!lecteur.Octet(out seat))
            {
                refus = "seat_appearance_truncated:seat";
                return false;
            }
            // Only the upper bound needs a check, because a byte read as int is never negative.
            if (seat > MaximumSeatIndex)
            {
                refus = "seat_appearance_seat_invalid";
                return false;
            }
            uint revision;
            if (!lecteur.UInt32(out revision))
            {
                refus = "seat_appearance_truncated:appearance_revision";
                return false;
            }
            // Revision zero is refused.
            if (revision == 0)
            {
                refus = "seat_appearance_revision_invalid";
                return false;
            }
            int flags;
            if (!lecteur.Octet(out flags))
            {
                refus = "seat_appearance_truncated:flags";
                return false;
            }
            // Which bits count as reserved depends on the schema just read. A schema-1 message
            // with the placement bit set is therefore refused here.
            int reserves = schemaVersion == SchemaVersionPlacements ? FlagsReservedSchema2 : FlagsReserved;
            if ((flags & reserves) != 0)
            {
                refus = "seat_appearance_flags_reserved";
                return false;
            }
            string fallbackCast = null;
            if ((flags & FlagCast) != 0)
            {
                int castLength;
                if (!lecteur.UInt16(out castLength))
                {
                    refus = "seat_appearance_truncated:fallback_cast_id_length";
                    return false;
                }
                // The length is validated before any bytes are read, so a claimed length of 60000
                // is refused as too long without consuming the buffer.
                if (castLength == 0)
                {
                    refus = "seat_appearance_cast_id_invalid";
                    return false;
                }
                if (castLength > MaximumCastIdBytes)
                {
                    refus = "seat_appearance_cast_id_too_long";
                    return false;
                }
                byte[] octets;
                if (!lecteur.Octets(castLength, out octets))
                {
                    refus = "seat_appearance_truncated:fallback_cast_id";
                    return false;
                }
                // Strict decoding throws on invalid UTF-8 sequences, and that exception becomes
                // the same cast refusal the encoder uses.
                try { fallbackCast = Utf8Strict.GetString(octets); }
                catch (Exception) { refus = "seat_appearance_cast_id_invalid"; return false; }
            }
            // A missing body decodes to empty strings rather than null, which the final TryCreate
            // receives as "no body".
            string bodyId = string.Empty;
            string bodyHash = string.Empty;
            if ((flags & FlagBody) != 0)
            {
                if (!LireAsciiEtEmpreinte(ref lecteur, "body", MaximumIdentifierBytes, true,
                    out bodyId, out bodyHash, out refus))
                    return false;
            }
            int slotCount;
            if (!lecteur.Octet(out slotCount))
            {
                refus = "seat_appearance_truncated:slot_count";
                return false;
            }
            // Exactly four slots are required. Any other count is refused before the slots are
            // read.
            if (slotCount != SlotCount)
            {
                refus = "seat_appearance_slots_invalid";
                return false;
            }
            var slots = new SeatAppearanceSlotV27[SlotCount];
            for (int i = 0; i < SlotCount; i++)
            {
                string name = SeatAppearanceV27.NomsDesEmplacements[i];
                int kind;
                if (!lecteur.Octet(out kind))
                {
                    refus = "seat_appearance_truncated:" + name + ".kind";
                    return false;
                }
                switch (kind)
                {
                    case 0:
                        slots[i] = SeatAppearanceSlotV27.Vide;
                        break;
                    case 1:
                        string clef;
                        string empreinteAbsente;
                        if (!LireAsciiEtEmpreinte(ref lecteur, name, MaximumContentKeyBytes, false,
                            out clef, out empreinteAbsente, out refus))
                        {
                            // The shared reader emits identifier codes. Swapping the prefix makes
                            // catalogue failures read like RefusDeClef's codes, such as
                            // "seat_appearance_content_key_too_long:<slot>". Truncation codes do
                            // not contain the prefix and pass through unchanged.
                            refus = refus.Replace("seat_appearance_identifier_", "seat_appearance_content_key_");
                            return false;
                        }
                        slots[i] = SeatAppearanceSlotV27.DuCatalogue(clef);
                        break;
                    case 2:
                        // The ban is checked from the slot index before reading the slot's bytes,
                        // matching the check in RefusDEmplacement.
                        if (i == SeatAppearanceV27.EmplacementBoomerangs)
                        {
                            refus = "seat_appearance_generated_slot_refused:" + name;
                            return false;
                        }
                        string id;
                        string empreinte;
                        if (!LireAsciiEtEmpreinte(ref lecteur, name, MaximumIdentifierBytes, true,
                            out id, out empreinte, out refus))
                            return false;
                        slots[i] = SeatAppearanceSlotV27.Genere(id, empreinte);
                        break;
                    default:
                        refus = "seat_appearance_slot_kind_invalid:" + name;
                        return false;
                }
            }
            // Les placements ne sont lus que si le bit 2 des flags est posé
            // (schéma 2) ; sinon tous les emplacements restent par défaut.
            var placements = new CosmeticPlacement[PlacementSlotCount];
            if ((flags & FlagPlacements) != 0 && !LireLesPlacements(ref lecteur, slots, placements, out refus))
                return false;
            if (exigerLaFin && !lecteur.Termine)
            {
                refus = "seat_appearance_trailing_bytes";
                return false;
            }
            // The count is measured from debut, not from the start of the array. Example: decoding
            // at offset 10 and stopping at position 55 gives 45.
            consommes = lecteur.Position - debut;
            // Values read from the wire go through the same TryCreate as TryEncode, so cross-field
            // rules are enforced identically in both directions.
            return SeatAppearanceV27.TryCreate((byte)schemaVersion, seat, revision, fallbackCast, bodyId, bodyHash,
                slots[0], slots[1], slots[2], slots[3],
                placements[0], placements[1], placements[2], out appearance, out refus);
        }

        /// <summary>
        /// Une section de placements, une seule par fil : masque, puis pour
        /// chaque bit posé sept octets signés. Un masque nul est refusé, de
        /// même qu'un bit posé sur le décor ou sur un emplacement vide.
        /// </summary>
        static bool LireLesPlacements(ref Lecteur lecteur, SeatAppearanceSlotV27[] slots,
            CosmeticPlacement[] placements, out string refus)
        {
            // Slots must already be decoded, because a placement is only accepted on a slot that
            // holds a piece.
            refus = null;
            int masque;
            if (!lecteur.Octet(out masque))
            {
                refus = "seat_appearance_truncated:placements.mask";
                return false;
            }
            if (masque == 0)
            {
                refus = "seat_appearance_placements_mask_empty";
                return false;
            }
            // Bits 4 to 7 are refused here. The bit for the slot that cannot carry placements is
            // refused next, separately, so it gets a refusal code naming that slot.
            if ((masque & 0xF0) != 0)
            {
                refus = "seat_appearance_placements_mask_invalid";
                return false;
            }
            if ((masque & (1 << SeatAppearanceV27.EmplacementBoomerangs)) != 0)
            {
                refus = "seat_appearance_placement_slot_refused:"
                    + SeatAppearanceV27.NomsDesEmplacements[SeatAppearanceV27.EmplacementBoomerangs];
                return false;
            }
            // One buffer is reused for every slot. This is safe because each axis is overwritten
            // before the CosmeticPlacement.TryCreate call, and any failure returns before partial
            // values are used.
            var lignes = new int[CosmeticPlacement.NombreDeValeurs];
            for (int emplacement = 0; emplacement < PlacementSlotCount; emplacement++)
            {
                if ((masque & (1 << emplacement)) == 0)
                    continue;
                string nom = SeatAppearanceV27.NomsDesEmplacements[emplacement];
                if (slots[emplacement].Kind == SeatAppearanceSlotKind.None)
                {
                    refus = "seat_appearance_placement_without_piece:" + nom;
                    return false;
                }
                bool point = true;
                for (int axe = 0; axe < CosmeticPlacement.NombreDeValeurs; axe++)
                {
                    int octet;
                    if (!lecteur.Octet(out octet))
                    {
                        refus = "seat_appearance_truncated:placements." + nom;
                        return false;
                    }
                    // Reinterprets the byte as signed: 0xFF becomes -1, 0x80 becomes -128, and
                    // 0x7F stays 127. The cast through byte is needed because octet is an int.
                    int valeur = (sbyte)(byte)octet;
                    if (valeur < CosmeticPlacement.Minimum || valeur > CosmeticPlacement.Maximum)
                    {
                        refus = "seat_appearance_placement_invalid:" + nom + "." + CosmeticPlacement.NomsDesAxes[axe];
                        return false;
                    }
                    lignes[axe] = valeur;
                    point &= valeur == 0;
                }
                if (point)
                {
                    // Octets nuls sous un bit posé : non-canonique, donc refusé.
                    refus = "seat_appearance_placement_all_zero:" + nom;
                    return false;
                }
                CosmeticPlacement placement;
                // The range check above guards each axis alone. CosmeticPlacement.TryCreate may
                // still refuse the combination, and its own reason is replaced with a code naming
                // the slot.
                if (!CosmeticPlacement.TryCreate(lignes, out placement, out refus))
                {
                    refus = "seat_appearance_placement_invalid:" + nom;
                    return false;
                }
                placements[emplacement] = placement;
            }
            return true;
        }

        /// <summary>
        /// Reads a length byte, then that many printable ASCII bytes, then optionally 32 raw hash
        /// bytes. It enforces the same character rules as RefusDAsciiBorne, so any text accepted
        /// here would also pass that check. On failure it returns identifier-prefixed or truncation
        /// codes, and the outputs stay as empty strings.
        /// </summary>
        static bool LireAsciiEtEmpreinte(ref Lecteur lecteur, string champ, int maximum, bool avecEmpreinte,
            out string texte, out string empreinte, out string refus)
        {
            texte = string.Empty;
            empreinte = string.Empty;
            refus = null;
            int longueur;
            if (!lecteur.Octet(out longueur))
            {
                refus = "seat_appearance_truncated:" + champ + ".length";
                return false;
            }
            // A zero length is refused, because the encoder never writes an empty identifier or
            // key.
            if (longueur == 0)
            {
                refus = "seat_appearance_identifier_invalid:" + champ;
                return false;
            }
            // The length is checked against the field's limit before the bytes are read. The
            // length byte alone could claim up to 255.
            if (longueur > maximum)
            {
                refus = "seat_appearance_identifier_too_long:" + champ;
                return false;
            }
            byte[] octets;
            if (!lecteur.Octets(longueur, out octets))
            {
                refus = "seat_appearance_truncated:" + champ;
                return false;
            }
            var caracteres = new char[longueur];
            for (int i = 0; i < longueur; i++)
            {
                byte octet = octets[i];
                if (octet > 126)
                {
                    refus = "seat_appearance_identifier_not_ascii:" + champ;
                    return false;
                }
                if (octet < 0x20)
                {
                    refus = "seat_appearance_identifier_not_printable:" + champ;
                    return false;
                }
                caracteres[i] = (char)octet;
            }
            texte = new string(caracteres);
            if (!avecEmpreinte)
                return true;
            byte[] empreinteOctets;
            if (!lecteur.Octets(HashBytes, out empreinteOctets))
            {
                refus = "seat_appearance_truncated:" + champ + ".sha256";
                return false;
            }
            // Raw hash bytes become 64 lowercase hex characters. This is exactly the form
            // RefusDEmpreinte accepts, so a decoded hash passes validation and re-encodes to the
            // same bytes.
            empreinte = Hex(empreinteOctets, 0, HashBytes);
            return true;
        }

        /// <summary>
        /// Returns the SHA-256 of the canonical bytes as 64 lowercase hex characters. A null input
        /// gives an empty string.
        /// </summary>
        public static string DigestHex(byte[] canonical)
        {
            if (canonical == null)
                return string.Empty;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] condensat = sha.ComputeHash(canonical);
                return Hex(condensat, 0, condensat.Length);
            }
        }

        /// <summary>
        /// Encoding first means two appearances with equal fields get equal digests. Encoding
        /// failure returns an empty string rather than a refusal code.
        /// </summary>
        public static string DigestHex(SeatAppearanceV27 appearance)
        {
            byte[] canonical;
            string refus;
            if (!TryEncode(appearance, out canonical, out refus))
                return string.Empty;
            return DigestHex(canonical);
        }

        /// <summary>
        /// Two lowercase hex digits per byte, high nibble first: 0x3A gives "3a" and 0x05 gives
        /// "05". The caller must keep debut + longueur inside the array.
        /// </summary>
        public static string Hex(byte[] octets, int debut, int longueur)
        {
            const string Digits = "0123456789abcdef";
            var caracteres = new char[longueur * 2];
            for (int i = 0; i < longueur; i++)
            {
                byte octet = octets[debut + i];
                caracteres[i * 2] = Digits[octet >> 4];
                caracteres[i * 2 + 1] = Digits[octet & 0x0f];
            }
            return new string(caracteres);
        }

        /// <summary>
        /// Display helper: keeps the first 12 characters, and returns "(aucune)" for null or empty
        /// input.
        /// </summary>
        public static string Abrege(string empreinte)
        {
            if (string.IsNullOrEmpty(empreinte))
                return "(aucune)";
            return empreinte.Length > 12 ? empreinte.Substring(0, 12) : empreinte;
        }

        /// <summary>
        /// Frame layout: the message-type byte followed by the canonical bytes, with no length
        /// prefix. octetsEcrits counts the type byte too, so a 300-byte appearance reports 301.
        /// Every check runs before the first write, so a refusal leaves the writer untouched.
        /// </summary>
        public static bool TryWrite(ref DataStreamWriter writer, byte messageType, SeatAppearanceV27 appearance,
            out int octetsEcrits, out string refus)
        {
            octetsEcrits = 0;
            byte[] canonical;
            if (!TryEncode(appearance, out canonical, out refus))
                return false;
            // The session seat limit is stricter than the codec's cap of 63 seats.
            if (appearance.Seat >= OnlineSessionPolicy.MaximumPlayers)
            {
                refus = "seat_appearance_seat_outside_session";
                return false;
            }
            if (1 + canonical.Length > MaximumMessageBytes)
            {
                refus = "seat_appearance_too_large";
                return false;
            }
            writer.WriteByte(messageType);
            for (int i = 0; i < canonical.Length; i++)
                writer.WriteByte(canonical[i]);
            octetsEcrits = 1 + canonical.Length;
            return true;
        }

        /// <summary>
        /// Reads from the reader's current position to its end as one strict appearance. The
        /// appearance must therefore be the last thing in the stream, and the message-type byte
        /// must already have been consumed.
        /// </summary>
        public static bool TryRead(ref DataStreamReader reader, out SeatAppearanceV27 appearance, out string refus)
        {
            appearance = null;
            refus = null;
            try
            {
                int restants = reader.Length - reader.GetBytesRead();
                // An empty remainder is reported as truncation at the first field, the same code
                // TryDecode gives for zero bytes.
                if (restants <= 0)
                {
                    refus = "seat_appearance_truncated:schema_version";
                    return false;
                }
                // The remaining size is checked before allocating or copying, so an oversized
                // stream is refused without reading it.
                if (restants > MaximumCanonicalBytes)
                {
                    refus = "seat_appearance_too_large";
                    return false;
                }
                var donnees = new byte[restants];
                for (int i = 0; i < restants; i++)
                    donnees[i] = reader.ReadByte();
                if (!TryDecode(donnees, 0, donnees.Length, out appearance, out refus))
                    return false;
                // The appearance is cleared on this refusal, so the caller never receives a
                // decoded value alongside an error.
                if (appearance.Seat >= OnlineSessionPolicy.MaximumPlayers)
                {
                    appearance = null;
                    refus = "seat_appearance_seat_outside_session";
                    return false;
                }
                return true;
            }
            catch (Exception exception)
            {
                appearance = null;
                refus = "seat_appearance_unreadable:" + exception.GetType().Name;
                return false;
            }
        }
    }
}
