/*
 * Serialises and parses the side message carrying occupation, display names and accounts for six
 * seats. TryEncode validates the arrays and builds the payload. TryWrite writes a message-type
 * byte followed by that payload to a DataStreamWriter. TryRead copies every remaining byte of a
 * DataStreamReader and hands them to TryDecode, which applies the same checks in the same field
 * order. Failures come back as refusal codes rather than exceptions, and any unexpected exception
 * is caught and turned into a refusal naming its type.
 */
using System;
using System.Text;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The compact side message carrying the display names and the accounts
    /// of the seated participants for six seats.
    ///
    /// Layout:
    ///   byte occupation             — bit k set when the seat is taken
    ///   byte nameMask               — bit k set when seat k carries a name
    ///   byte accountMask            — bit k set when seat k carries an account
    ///   then for each seat with its name bit set:
    ///     byte length (1..96), followed by that many bytes of UTF-8
    ///   then for each seat with its account bit set:
    ///     16 bytes, one per pair of hexadecimal characters of the account
    ///
    /// Capacity: 3 + (6 × 97) + (6 × 16) = 681 bytes worst case.
    /// </summary>
    public static class CustomSeatNamesWireV27
    {
        public const int EnTeteOctets = 3;
        public const int MaximumNomOctets = 96;
        public const int CompteOctets = 16;
        public const string PrefixeDeCompte = "solvedex_";
        /// <summary>
        /// Nine prefix characters plus 32 hexadecimal characters, which pack into the 16 bytes of
        /// CompteOctets.
        /// </summary>
        public const int LongueurDUnCompte = 41;
        public const int MaximumChargeOctets = 681;
        /// <summary>
        /// The largest payload plus the one message-type byte written by TryWrite.
        /// </summary>
        public const int MaximumMessageOctets = 682;
        /// <summary>
        /// The low six bits, one per seat; any higher bit in a mask is refused.
        /// </summary>
        private const int MasqueDesSieges = 0x3F;
        /// <summary>
        /// No byte-order mark, and it throws on invalid input instead of substituting characters,
        /// so malformed names are refused rather than altered.
        /// </summary>
        private static readonly UTF8Encoding Utf8Strict = new UTF8Encoding(false, true);
        /// <summary>
        /// Lowercase only, matching EstUnCompte, so a decoded account string equals the one that
        /// was encoded.
        /// </summary>
        private const string Hexadecimaux = "0123456789abcdef";

        /// <summary>
        /// An account is "solvedex_" followed by 32 lowercase hexadecimal characters.
        /// </summary>
        public static bool EstUnCompte(string compte)
        {
            // The prefix comparison is ordinal and case-sensitive, and uppercase hexadecimal is
            // refused below, so every accepted account has exactly one byte encoding.
            if (compte == null || compte.Length != LongueurDUnCompte
                || !compte.StartsWith(PrefixeDeCompte, StringComparison.Ordinal))
                return false;
            for (int k = PrefixeDeCompte.Length; k < LongueurDUnCompte; k++)
            {
                char c = compte[k];
                if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f'))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Encodes the table of names and accounts of the seats. A name or an
        /// account on an empty seat, a name not in canonical form and an
        /// invalid account are all refused.
        /// </summary>
        public static bool TryEncode(byte occupation, string[] noms, string[] comptes, out byte[] charge, out string refus)
        {
            charge = null;
            refus = null;
            try
            {
                // Names are required as a six-entry array, while a null accounts array simply
                // means no accounts are sent.
                if (noms == null || noms.Length != 6)
                { refus = "seat_names_table_invalid"; return false; }
                if (comptes != null && comptes.Length != 6)
                { refus = "seat_names_accounts_table_invalid"; return false; }
                if ((occupation & ~MasqueDesSieges) != 0)
                { refus = "seat_names_mask_invalid"; return false; }
                int masque = 0;
                var octetsDesNoms = new byte[6][];
                int longueur = EnTeteOctets;
                // A null entry means no name for that seat; an occupied seat may carry no name,
                // but a name needs an occupied seat.
                for (int k = 0; k < noms.Length; k++)
                {
                    var nom = noms[k];
                    if (nom == null)
                        continue;
                    if ((occupation & (1 << k)) == 0)
                    { refus = "seat_names_name_on_empty_seat"; return false; }
                    // A name not in canonical form is refused rather than
                    // silently rewritten on the wire.
                    if (!Attestation.SeatDisplayName.EstNormalise(nom))
                    { refus = "seat_names_name_not_normalized"; return false; }
                    byte[] octets = Utf8Strict.GetBytes(nom);
                    // The limit is in UTF-8 bytes, not characters: 32 characters of three bytes
                    // each reach exactly 96, and a name encoding to zero bytes is refused.
                    if (octets.Length < 1 || octets.Length > MaximumNomOctets)
                    { refus = "seat_names_length_invalid"; return false; }
                    octetsDesNoms[k] = octets;
                    masque |= 1 << k;
                    // Each name costs its length byte plus its bytes, so the total size is known
                    // before allocation and the buffer is filled exactly.
                    longueur += 1 + octets.Length;
                }
                int masqueDesComptes = 0;
                if (comptes != null)
                {
                    for (int k = 0; k < comptes.Length; k++)
                    {
                        var compte = comptes[k];
                        if (compte == null)
                            continue;
                        if ((occupation & (1 << k)) == 0)
                        { refus = "seat_names_account_on_empty_seat"; return false; }
                        if (!EstUnCompte(compte))
                        { refus = "seat_names_account_invalid"; return false; }
                        masqueDesComptes |= 1 << k;
                        longueur += CompteOctets;
                    }
                }
                // Worst case 3 + 6 × 97 + 6 × 16 = 681 bytes, so an encoded payload never exceeds
                // MaximumChargeOctets.
                var donnees = new byte[longueur];
                int curseur = 0;
                donnees[curseur++] = occupation;
                donnees[curseur++] = (byte)masque;
                donnees[curseur++] = (byte)masqueDesComptes;
                // All names come first in seat order, then all accounts in seat order, which is
                // the order TryDecode reads them in.
                for (int k = 0; k < octetsDesNoms.Length; k++)
                {
                    var octets = octetsDesNoms[k];
                    if (octets == null)
                        continue;
                    donnees[curseur++] = (byte)octets.Length;
                    Buffer.BlockCopy(octets, 0, donnees, curseur, octets.Length);
                    curseur += octets.Length;
                }
                for (int k = 0; k < 6; k++)
                {
                    if ((masqueDesComptes & (1 << k)) == 0)
                        continue;
                    // Each hexadecimal pair after the prefix becomes one byte: 16 pairs.
                    var compte = comptes[k];
                    for (int moitie = 0; moitie < CompteOctets; moitie++)
                    {
                        int fort = ValeurHexadecimale(compte[PrefixeDeCompte.Length + 2 * moitie]);
                        int faible = ValeurHexadecimale(compte[PrefixeDeCompte.Length + 2 * moitie + 1]);
                        // For the pair "a3", fort is 10 and faible is 3, giving the byte 0xA3.
                        donnees[curseur++] = (byte)((fort << 4) | faible);
                    }
                }
                charge = donnees;
                return true;
            }
            catch (Exception exception)
            {
                // Any exception, for instance from the strict encoder, becomes a refusal naming
                // its type, and charge stays null so no partial payload escapes.
                charge = null;
                refus = "seat_names_unencodable:" + exception.GetType().Name;
                return false;
            }
        }

        public static bool TryDecode(byte[] donnees, int debut, int longueur, out byte occupation, out string[] noms, out string[] comptes, out string refus)
        {
            occupation = 0;
            noms = null;
            comptes = null;
            refus = null;
            try
            {
                // Checks run from the outside in: the range must lie inside the array, then the
                // payload size must be between 3 and 681 before any byte is read.
                if (donnees == null || debut < 0 || longueur < 0 || debut + longueur > donnees.Length)
                { refus = "seat_names_truncated:buffer"; return false; }
                if (longueur > MaximumChargeOctets)
                { refus = "seat_names_too_large"; return false; }
                if (longueur < EnTeteOctets)
                { refus = "seat_names_truncated:header"; return false; }
                int curseur = debut;
                int fin = debut + longueur;
                int masqueDesSieges = donnees[curseur++];
                int masqueDesNoms = donnees[curseur++];
                int masqueDesComptes = donnees[curseur++];
                if ((masqueDesSieges & ~MasqueDesSieges) != 0 || (masqueDesNoms & ~MasqueDesSieges) != 0)
                { refus = "seat_names_mask_invalid"; return false; }
                if ((masqueDesComptes & ~MasqueDesSieges) != 0)
                { refus = "seat_names_account_mask_invalid"; return false; }
                // Name and account bits must be a subset of the occupation bits, the same rule
                // TryEncode applies to its arrays.
                if ((masqueDesNoms & ~masqueDesSieges) != 0)
                { refus = "seat_names_name_on_empty_seat"; return false; }
                if ((masqueDesComptes & ~masqueDesSieges) != 0)
                { refus = "seat_names_account_on_empty_seat"; return false; }
                var nomsLus = new string[6];
                for (int k = 0; k < nomsLus.Length; k++)
                {
                    if ((masqueDesNoms & (1 << k)) == 0)
                        continue;
                    // Each remaining-byte check runs before the read it guards, so a short payload
                    // yields a truncation refusal instead of an index exception.
                    if (fin - curseur < 1)
                    { refus = "seat_names_truncated:length"; return false; }
                    int taille = donnees[curseur++];
                    if (taille < 1 || taille > MaximumNomOctets)
                    { refus = "seat_names_length_invalid"; return false; }
                    if (fin - curseur < taille)
                    { refus = "seat_names_truncated:name"; return false; }
                    string nom;
                    try
                    {
                        // The strict decoder throws an ArgumentException subclass on invalid
                        // UTF-8, which is mapped to its own refusal.
                        nom = Utf8Strict.GetString(donnees, curseur, taille);
                    }
                    catch (ArgumentException)
                    { refus = "seat_names_utf8_invalid"; return false; }
                    curseur += taille;
                    // A name not in canonical form is refused as a protocol
                    // defect, never rewritten.
                    if (!Attestation.SeatDisplayName.EstNormalise(nom))
                    { refus = "seat_names_name_not_normalized"; return false; }
                    nomsLus[k] = nom;
                }
                var comptesLus = new string[6];
                for (int k = 0; k < comptesLus.Length; k++)
                {
                    if ((masqueDesComptes & (1 << k)) == 0)
                        continue;
                    if (fin - curseur < CompteOctets)
                    { refus = "seat_names_truncated:account"; return false; }
                    // The account is rebuilt as the prefix plus two lowercase hexadecimal
                    // characters per byte: the byte 0xA3 yields "a3".
                    var compte = new char[LongueurDUnCompte];
                    PrefixeDeCompte.CopyTo(0, compte, 0, PrefixeDeCompte.Length);
                    for (int moitie = 0; moitie < CompteOctets; moitie++)
                    {
                        // Each byte carries two hexadecimal characters, high part first.
                        int octet = donnees[curseur++];
                        compte[PrefixeDeCompte.Length + 2 * moitie] = Hexadecimaux[octet >> 4];
                        compte[PrefixeDeCompte.Length + 2 * moitie + 1] = Hexadecimaux[octet & 0xF];
                    }
                    comptesLus[k] = new string(compte);
                }
                // The payload must be consumed exactly; any byte after the last field is refused.
                if (curseur != fin)
                { refus = "seat_names_trailing_bytes"; return false; }
                // Outputs are assigned only after every check passes, so a refusal never returns
                // partly decoded tables.
                occupation = (byte)masqueDesSieges;
                noms = nomsLus;
                comptes = comptesLus;
                return true;
            }
            catch (Exception exception)
            {
                occupation = 0;
                noms = null;
                comptes = null;
                refus = "seat_names_unreadable:" + exception.GetType().Name;
                return false;
            }
        }

        public static bool TryWrite(ref DataStreamWriter writer, byte messageType, byte occupation, string[] noms, string[] comptes, out int octetsEcrits, out string refus)
        {
            octetsEcrits = 0;
            byte[] charge;
            // Encoding happens first, so a refused table writes nothing, not even the message-type
            // byte.
            if (!TryEncode(occupation, noms, comptes, out charge, out refus))
                return false;
            writer.WriteByte(messageType);
            for (int k = 0; k < charge.Length; k++)
                writer.WriteByte(charge[k]);
            // Counts the message-type byte plus the payload, at most MaximumMessageOctets.
            octetsEcrits = 1 + charge.Length;
            return true;
        }

        public static bool TryRead(ref DataStreamReader reader, out byte occupation, out string[] noms, out string[] comptes, out string refus)
        {
            occupation = 0;
            noms = null;
            comptes = null;
            refus = null;
            try
            {
                // Everything left in the reader is taken as the payload, so with the trailing-byte
                // rule in TryDecode this message must be the last data in the stream.
                int longueur = reader.Length - reader.GetBytesRead();
                // Size is checked before copying, so an oversized stream is refused without
                // allocating a buffer or reading it.
                if (longueur > MaximumChargeOctets)
                { refus = "seat_names_too_large"; return false; }
                if (longueur < EnTeteOctets)
                { refus = "seat_names_truncated:header"; return false; }
                var donnees = new byte[longueur];
                for (int k = 0; k < longueur; k++)
                    donnees[k] = reader.ReadByte();
                return TryDecode(donnees, 0, donnees.Length, out occupation, out noms, out comptes, out refus);
            }
            catch (Exception exception)
            {
                occupation = 0;
                noms = null;
                comptes = null;
                refus = "seat_names_unreadable:" + exception.GetType().Name;
                return false;
            }
        }

        private static int ValeurHexadecimale(char c)
        {
            // Expects a lowercase hexadecimal character, which EstUnCompte has already checked for
            // every character passed here: '7' gives 7 and 'c' gives 12.
            return c <= '9' ? c - '0' : c - 'a' + 10;
        }
    }
}
