/* SOLVEDEX
 * Nom: SeatAppearanceWireV29.cs
 * Rôle: Schéma 3 de l'apparence d'un siège : ajoute, à la suite des
 *       sélections v27 inchangées, le bloc canonique des récompenses
 *       d'abonnement v29. Le schéma 4 y ajoute le bloc du visage, le
 *       schéma 5 le bloc du disque. Le bloc des récompenses se décompose
 *       aussi en deux parties réseau adressables (visibles et roue), la
 *       part visible portant le nom du siège une fois, en en-tête.
 */
using System;
using Unity.Collections;
using SOLVEDEX.Net.Contracts;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Codecs du schéma 3 de l'apparence des sièges et de ses variantes 4 et 5 —
    /// compagnon d'extension de <see cref="SeatAppearanceWireV27"/>,
    /// auquel il ajoute le bloc canonique des récompenses. Le canonique du
    /// schéma 3 contient celui du schéma 2 à l'unique octet de version près ;
    /// tout autre octet de version que 3, 4 ou 5 est refusé.
    /// </summary>
    public static class SeatAppearanceWireV29
    {
        /// <summary>Schéma 3 de l'apparence : v3 ajoutant le bloc des récompenses.</summary>
        public const byte SchemaVersion = 3;

        /// <summary>Variante du schéma 3 qui le prolonge d'un bloc du visage
        /// de seize octets : même canonique à l'unique octet de version près.</summary>
        public const byte SchemaVersionVisage = 4;

        /// <summary>Taille du bloc canonique du visage dans le canonique, voir
        /// <see cref="ReglagesDuVisageV30"/>.</summary>
        public const int FaceBlockBytes = ReglagesDuVisageV30.OctetsDuBloc;

        /// <summary>Variante du schéma 4 qui prolonge son bloc du visage d'un
        /// bloc du disque : même canonique à l'unique octet de version près.</summary>
        public const byte SchemaVersionDisque = 5;

        /// <summary>Nombre de clés du bloc du disque, écrit en tête du bloc.</summary>
        public const int NombreDeClesDuDisque = 1;

        /// <summary>Taille d'un bloc du disque dont le skin est vide.</summary>
        public const int DiscBlockMinimumBytes = 2;

        /// <summary>Taille d'un bloc du disque dont l'identifiant atteint les
        /// soixante-quatre octets.</summary>
        public const int DiscBlockWorstCaseBytes = 2 + SeatRewardsV29.MaximumKeyBytes;

        /// <summary>
        /// These are parallel tables indexed by group number 0 to 3. Group g covers key indexes
        /// DebutDesGroupes[g] to DebutDesGroupes[g] + TailleDesGroupes[g] - 1: card 0–4, effects
        /// 5–9, creature 10, emote wheel 11–18. Reordering any entry changes both the wire layout
        /// and the key slots.
        /// </summary>
        private static readonly int[] DebutDesGroupes = new int[] { 0, 5, 10, 11 };
        private static readonly int[] TailleDesGroupes = new int[] { 5, 5, 1, 8 };
        private static readonly string[] NomsDesGroupes = new string[] { "card", "effects", "creature", "emote_wheel" };
        private static readonly string[] RefusDesComptes = new string[]
        {
            "seat_appearance_card_count_invalid",
            "seat_appearance_effect_count_invalid",
            "seat_appearance_creature_count_invalid",
            "seat_appearance_emote_count_invalid",
        };

        /// <summary>Nombre de groupes du bloc (un par forme de récompense).</summary>
        public const int NombreDeGroupes = 4;

        /// <summary>Taille d'un bloc canonique des récompenses dont toutes les
        /// récompenses sont absentes : un octet de compte par groupe et un
        /// octet de longueur nulle par clé.</summary>
        public const int RewardsBlockMinimumBytes = NombreDeGroupes + SeatRewardsV29.NombreDeCles;

        /// <summary>Taille d'un bloc canonique dont chaque récompense atteint
        /// soixante-quatre octets.</summary>
        public const int RewardsBlockWorstCaseBytes = RewardsBlockMinimumBytes
            + SeatRewardsV29.NombreDeCles * SeatRewardsV29.MaximumKeyBytes;

        /// <summary>Plus grand canonique légal accepté au décodage.</summary>
        public const int MaximumCanonicalBytes = 2176;

        /// <summary>En-tête d'une part de message : type réseau, puis siège et
        /// révision sur quatre octets.</summary>
        public const int RewardsMessageHeaderBytes = 1 + 5;

        /// <summary>Octets maximal du nom d'un siège (chargé de la part visible).</summary>
        public const int MaximumNomOctets = 96;

        /// <summary>Plus grand message de la part visible : en-tête, nom (octet de
        /// longueur puis octets), puis les trois groupes carte, effets et créature
        /// avec des clés de soixante-quatre octets.</summary>
        public const int MaximumRewardsMessageBytes = RewardsMessageHeaderBytes + 1 + MaximumNomOctets
            + 3 + SeatRewardsV29.NombreDeClesVisibles * (1 + SeatRewardsV29.MaximumKeyBytes);

        /// <summary>Plus grand message de la part roue : en-tête, groupe de la roue
        /// avec des clés de soixante-quatre octets, bloc du visage et pire bloc du
        /// disque — la roue ne porte jamais de nom.</summary>
        public const int MaximumWheelMessageBytes = RewardsMessageHeaderBytes + 1 + SeatRewardsV29.NombreDEmplacementsDeRoue * (1 + SeatRewardsV29.MaximumKeyBytes)
            + FaceBlockBytes + DiscBlockWorstCaseBytes;

        /// <summary>Refus pour un nom qui ne peut pas être envoyé tel quel, ou
        /// <c>null</c> s'il peut l'être. On ne normalise pas le nom d'un joueur
        /// à sa place.</summary>
        public static string RefusDuNom(string nom)
        {
            // A null or empty name is accepted; the visible part then carries a zero length byte.
            if (string.IsNullOrEmpty(nom)) return null;
            int octets;
            // The strict encoder throws instead of substituting on unpaired surrogates, so such a
            // name is refused rather than altered.
            try { octets = Utf8Strict.GetByteCount(nom); }
            catch (ArgumentException) { return "seat_rewards_name_utf8_invalid"; }
            if (octets > MaximumNomOctets) return "seat_rewards_name_too_long";
            // Normalization is checked, not applied: a name that is not normalized is refused.
            if (!SOLVEDEX.Net.Attestation.SeatDisplayName.EstNormalise(nom)) return "seat_rewards_name_not_normalized";
            return null;
        }

        /// <summary>Taille maximale canonique du schéma 3 pour un nombre de
        /// slots générés donné.</summary>
        public static int WorstCaseBytes(int generatedSlots)
            => SeatAppearanceWireV27.WorstCaseBytesSchema2(generatedSlots)
               + RewardsBlockWorstCaseBytes;

        /// <summary>Taille maximale canonique du schéma 3 pour trois slots générés.</summary>
        public static int WorstCaseBytesV3 => WorstCaseBytes(3);

        /// <summary>Taille maximale canonique du schéma 4 : le plus grand
        /// schéma 3, plus les seize octets du bloc du visage.</summary>
        public static int WorstCaseBytesV4 => WorstCaseBytesV3 + FaceBlockBytes;

        /// <summary>Taille maximale canonique du schéma 5 : le plus grand
        /// schéma 4, plus le bloc du disque pire.</summary>
        public static int WorstCaseBytesV5 => WorstCaseBytesV4 + DiscBlockWorstCaseBytes;

        /// <summary>Taille du bloc du disque dans le canonique du schéma 5 :
        /// un octet de comptage (toujours <see cref="NombreDeClesDuDisque"/>),
        /// un octet de longueur, puis l'identifiant posé.</summary>
        public static int OctetsDuBlocDuDisque(string skin)
            => 1 + 1 + (skin ?? string.Empty).Length;

        /// <summary>Écrit le bloc du disque dans <paramref name="sortie"/> à
        /// partir de <paramref name="debut"/> et renvoie la position qui suit.
        /// Le compte est fixe.</summary>
        public static int EcrireLeBlocDuDisque(byte[] sortie, int debut, string skin)
        {
            // A null skin is written as empty: count 1, length 0, two bytes in total, which is
            // DiscBlockMinimumBytes. The caller must size sortie with OctetsDuBlocDuDisque. Each
            // character is written as one byte, so a 10-character skin takes 12 bytes.
            string cle = skin ?? string.Empty;
            int curseur = debut;
            sortie[curseur++] = (byte)NombreDeClesDuDisque;
            sortie[curseur++] = (byte)cle.Length;
            for (int i = 0; i < cle.Length; i++)
            {
                sortie[curseur++] = (byte)cle[i];
            }
            return curseur;
        }

        /// <summary>Lit le bloc du disque : compte fixe, longueur bornée, clé
        /// ASCII imprimable.</summary>
        public static bool TryLireLeBlocDuDisque(byte[] donnees, ref int curseur, int fin,
            out string skin, out string refus)
        {
            skin = null;
            refus = null;
            // This reads through a local cursor and commits curseur only on success, so a refusal
            // leaves the caller's position unchanged.
            int lecture = curseur;
            if (fin - lecture < 1)
            {
                refus = "seat_appearance_truncated:disc.count";
                return false;
            }
            // The count byte must be exactly NombreDeClesDuDisque, that is 1.
            if (donnees[lecture++] != NombreDeClesDuDisque)
            {
                refus = "seat_appearance_disc_count_invalid";
                return false;
            }
            if (fin - lecture < 1)
            {
                refus = "seat_appearance_truncated:disc.skin.length";
                return false;
            }
            // A zero length is accepted and yields an empty skin.
            int longueur = donnees[lecture++];
            if (longueur > SeatRewardsV29.MaximumKeyBytes)
            {
                refus = "seat_appearance_reward_key_too_long:disc.skin";
                return false;
            }
            if (fin - lecture < longueur)
            {
                refus = "seat_appearance_truncated:disc.skin";
                return false;
            }
            char[] ascii = new char[longueur];
            for (int i = 0; i < longueur; i++)
            {
                byte valeur = donnees[lecture + i];
                if (valeur > 127)
                {
                    refus = "seat_appearance_reward_key_not_ascii:disc.skin";
                    return false;
                }
                // Only printable ASCII, 32 to 126, is accepted; control characters and DEL are
                // refused, as for reward keys.
                if (valeur < 32 || valeur == 127)
                {
                    refus = "seat_appearance_reward_key_not_printable:disc.skin";
                    return false;
                }
                ascii[i] = (char)valeur;
            }
            skin = new string(ascii);
            curseur = lecture + longueur;
            return true;
        }

        private static readonly System.Text.UTF8Encoding Utf8Strict = new System.Text.UTF8Encoding(false, true);

        /// <summary>Plafond d'octets d'une part de message : celui de la part
        /// visible, ou celui de la roue pour toute autre part.</summary>
        public static int MaximumPartMessageBytes(PartieDesRecompensesV29 partie)
            => partie != PartieDesRecompensesV29.Visibles ? MaximumWheelMessageBytes : MaximumRewardsMessageBytes;

        /// <summary>
        /// Group ranges are inclusive. The visible part carries groups 0 to 2 (card, effects,
        /// creature); any other part carries only group 3, the emote wheel.
        /// </summary>
        private static int PremierGroupe(PartieDesRecompensesV29 partie)
            => partie != PartieDesRecompensesV29.Visibles ? 3 : 0;

        private static int DernierGroupe(PartieDesRecompensesV29 partie)
            => partie != PartieDesRecompensesV29.Visibles ? 3 : 2;

        /// <summary>Encode le bloc des récompenses seul (les quatre groupes,
        /// sans nom). <c>false</c> en écrit la raison : récompenses absentes,
        /// clé refusée.</summary>
        public static bool TryEncodeBloc(SeatRewardsV29 recompenses, out byte[] bloc, out string refus)
            => TryEncodeGroupes(recompenses, 0, 3, out bloc, out refus);

        private static bool TryEncodeGroupes(SeatRewardsV29 recompenses, int premier, int dernier,
            out byte[] octets, out string refus)
        {
            octets = null;
            refus = null;
            if (recompenses == null)
            {
                refus = "seat_appearance_rewards_absent";
                return false;
            }
            // The scratch buffer is sized for all four groups at their largest, so any contiguous
            // range of groups fits. The result is then trimmed to the bytes actually written.
            byte[] tampon = new byte[RewardsBlockWorstCaseBytes];
            int curseur = 0;
            // The loop stops at the first refused key, and the partly written buffer is discarded.
            for (int groupe = premier; groupe <= dernier && refus == null; groupe++)
            {
                curseur = EcrireLeGroupe(tampon, curseur, recompenses,
                    DebutDesGroupes[groupe], TailleDesGroupes[groupe], ref refus);
            }
            if (refus != null)
            {
                return false;
            }
            octets = new byte[curseur];
            Buffer.BlockCopy(tampon, 0, octets, 0, curseur);
            return true;
        }

        private static int EcrireLeGroupe(byte[] sortie, int curseur, SeatRewardsV29 recompenses,
            int debut, int nombre, ref string refus)
        {
            // The count byte is the fixed group size (5, 5, 1 or 8), not the number of present
            // rewards. The decoder refuses any other value.
            sortie[curseur++] = (byte)nombre;
            for (int i = debut; i < debut + nombre; i++)
            {
                string cle = recompenses.Cle(i);
                // An absent reward is an empty string and is written as a single zero length byte
                // without key validation. Cle(i) must not return null, since its Length is read.
                if (cle.Length != 0)
                {
                    refus = SeatRewardsV29.RefusDeCle(cle, SeatRewardsV29.NomDuChamp(i));
                    if (refus != null)
                    {
                        return curseur;
                    }
                }
                sortie[curseur++] = (byte)cle.Length;
                for (int octet = 0; octet < cle.Length; octet++)
                {
                    sortie[curseur++] = (byte)cle[octet];
                }
            }
            return curseur;
        }

        /// <summary>Décode un bloc des récompenses exact depuis un sous-tableau.
        /// Refus dur sur source tronquée, borne de clé, restes.</summary>
        public static bool TryDecodeBloc(byte[] donnees, int debut, int longueur,
            out SeatRewardsV29 recompenses, out string refus)
        {
            recompenses = null;
            refus = null;
            try
            {
                // The bounds test is longueur > Length - debut rather than debut + longueur >
                // Length, so large values cannot overflow int.
                if (donnees == null || debut < 0 || longueur < 0 || debut > donnees.Length
                    || longueur > donnees.Length - debut)
                {
                    refus = "seat_appearance_truncated:buffer";
                    return false;
                }
                // The size cap is checked before any read; an exact block is never longer than its
                // worst case.
                if (longueur > RewardsBlockWorstCaseBytes)
                {
                    refus = "seat_appearance_too_large";
                    return false;
                }
                int curseur = debut;
                int fin = debut + longueur;
                if (!LireLeBloc(donnees, ref curseur, fin, out recompenses, out refus))
                {
                    return false;
                }
                // The block must fill the range exactly, and leftover bytes are refused.
                if (curseur != fin)
                {
                    recompenses = null;
                    refus = "seat_appearance_trailing_bytes";
                    return false;
                }
                return true;
            }
            catch (Exception erreur)
            {
                // Any exception while reading becomes a refusal naming its type, so malformed
                // input does not escape as an exception.
                recompenses = null;
                refus = "seat_appearance_unreadable:" + erreur.GetType().Name;
                return false;
            }
        }

        private static bool LireLeBloc(byte[] donnees, ref int curseur, int fin,
            out SeatRewardsV29 recompenses, out string refus)
        {
            recompenses = null;
            string[] cles = new string[SeatRewardsV29.NombreDeCles];
            if (!LireLesGroupes(donnees, ref curseur, fin, cles, 0, 3, out refus))
            {
                return false;
            }
            // Decoding checks only the byte form of each key; final acceptance of the key set is
            // left to SeatRewardsV29.TryCreate.
            return SeatRewardsV29.TryCreate(cles, out recompenses, out refus);
        }

        private static bool LireLesGroupes(byte[] donnees, ref int curseur, int fin, string[] cles,
            int premier, int dernier, out string refus)
        {
            refus = null;
            for (int groupe = premier; groupe <= dernier; groupe++)
            {
                if (!LireLeGroupe(donnees, ref curseur, fin, cles,
                        DebutDesGroupes[groupe], TailleDesGroupes[groupe], NomsDesGroupes[groupe],
                        RefusDesComptes[groupe], out refus))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool LireLeGroupe(byte[] donnees, ref int curseur, int fin, string[] cles,
            int debut, int nombre, string groupe, string refusDuCompte, out string refus)
        {
            refus = null;
            if (fin - curseur < 1)
            {
                refus = "seat_appearance_truncated:" + groupe + ".count";
                return false;
            }
            // The count byte must equal the fixed group size, for example 5 for the card group.
            // This rejects a block written with another group layout.
            if (donnees[curseur++] != nombre)
            {
                refus = refusDuCompte;
                return false;
            }
            for (int i = debut; i < debut + nombre; i++)
            {
                string nomDuChamp = SeatRewardsV29.NomDuChamp(i);
                if (fin - curseur < 1)
                {
                    refus = "seat_appearance_truncated:" + nomDuChamp + ".length";
                    return false;
                }
                // Unlike the disc reader, curseur advances as bytes are consumed, so after a
                // refusal it points inside the block. Callers discard it.
                int longueur = donnees[curseur++];
                // A zero length is an absent reward and reads as an empty string, matching what
                // EcrireLeGroupe writes.
                if (longueur == 0)
                {
                    cles[i] = string.Empty;
                    continue;
                }
                if (longueur > SeatRewardsV29.MaximumKeyBytes)
                {
                    refus = "seat_appearance_reward_key_too_long:" + nomDuChamp;
                    return false;
                }
                if (fin - curseur < longueur)
                {
                    refus = "seat_appearance_truncated:" + nomDuChamp;
                    return false;
                }
                char[] ascii = new char[longueur];
                for (int octet = 0; octet < longueur; octet++)
                {
                    byte valeur = donnees[curseur + octet];
                    // Une clé est lue octet par octet : au-delà de 0x7F, elle
                    // deviendrait silencieusement une autre clé.
                    if (valeur > 127)
                    {
                        refus = "seat_appearance_reward_key_not_ascii:" + nomDuChamp;
                        return false;
                    }
                    // Controls below 32 and DEL are refused, leaving only printable ASCII 32 to
                    // 126.
                    if (valeur < 32 || valeur == 127)
                    {
                        refus = "seat_appearance_reward_key_not_printable:" + nomDuChamp;
                        return false;
                    }
                    ascii[octet] = (char)valeur;
                }
                curseur += longueur;
                cles[i] = new string(ascii);
            }
            return true;
        }

        /// <summary>Encode l'apparence courante : la vue de schéma 2 à
        /// l'identique, suivie du bloc des récompenses, du bloc du visage et du
        /// bloc du disque s'ils sont connus ; l'octet de version porte celui de
        /// l'apparence. <c>false</c> écrit la première raison de refus.</summary>
        public static bool TryEncode(SeatAppearanceV29 apparence, out byte[] canonical, out string refus)
        {
            canonical = null;
            refus = null;
            if (apparence == null)
            {
                refus = "seat_appearance_absent";
                return false;
            }
            byte[] schema2;
            byte[] bloc;
            // Both encoders share refus, and the || stops at the first failure, so refus holds the
            // first reason.
            if (!SeatAppearanceWireV27.TryEncode(apparence.VueSchema2, out schema2, out refus)
                || !TryEncodeBloc(apparence.Recompenses, out bloc, out refus))
            {
                return false;
            }
            if (schema2.Length == 0 || schema2[0] != SeatAppearanceWireV27.SchemaVersionPlacements)
            {
                // Une vue de schéma 2 est attendue ici ; un autre octet
                // de version est un état incohérent du conteneur.
                refus = "seat_appearance_schema3_view_not_schema2";
                return false;
            }
            SeatRewardsV29 recompenses = apparence.Recompenses;
            // A disc without a face is refused here, because the decoder only reads a disc after
            // the face block.
            if (!BlocDuDisqueEcrivable(recompenses, out refus))
            {
                return false;
            }
            bool visagePose = recompenses.VisageConnu;
            int tailleVisage = visagePose ? FaceBlockBytes : 0;
            bool discPose = recompenses.DisqueConnu;
            int tailleDisque = discPose ? OctetsDuBlocDuDisque(recompenses.SkinDeDisque) : 0;
            // The layout is the schema 2 bytes, then the rewards block, then the face block if
            // known, then the disc block if known. The offsets below follow this order.
            canonical = new byte[schema2.Length + bloc.Length + tailleVisage + tailleDisque];
            Buffer.BlockCopy(schema2, 0, canonical, 0, schema2.Length);
            Buffer.BlockCopy(bloc, 0, canonical, schema2.Length, bloc.Length);
            if (visagePose)
            {
                recompenses.Visage.EcrireLeBloc(canonical, schema2.Length + bloc.Length);
            }
            if (discPose)
            {
                EcrireLeBlocDuDisque(canonical, schema2.Length + bloc.Length + tailleVisage,
                    recompenses.SkinDeDisque);
            }
            // The version byte is overwritten last, after the schema 2 bytes were copied in with
            // their own version. The rest of the canonical stays byte for byte the schema 2
            // encoding, followed by the appended blocks.
            canonical[0] = apparence.SchemaVersion;
            return true;
        }

        private static bool BlocDuDisqueEcrivable(SeatRewardsV29 recompenses, out string refus)
        {
            refus = null;
            // A null reward set, or one without a disc, has nothing to check here.
            if (recompenses == null || !recompenses.DisqueConnu)
            {
                return true;
            }
            if (!recompenses.VisageConnu)
            {
                // Le bloc du disque suit toujours celui du visage.
                refus = "seat_appearance_disc_without_face";
                return false;
            }
            string cle = recompenses.SkinDeDisque;
            // An empty skin is accepted without key validation and is written with a zero length.
            refus = cle.Length == 0 ? null : SeatRewardsV29.RefusDeCle(cle, "disc.skin");
            return refus == null;
        }

        /// <summary>Décode une apparence de schéma 3, 4 ou 5 (bloc du visage
        /// à partir du schéma 4, bloc du disque en plus à partir du schéma 5)
        /// exacte (zéro reste). Un autre octet de version = refus nommé.</summary>
        public static bool TryDecode(byte[] donnees, int debut, int longueur,
            out SeatAppearanceV29 apparence, out string refus)
        {
            apparence = null;
            refus = null;
            try
            {
                if (donnees == null || debut < 0 || longueur < 0 || debut > donnees.Length
                    || longueur > donnees.Length - debut)
                {
                    refus = "seat_appearance_truncated:buffer";
                    return false;
                }
                // The canonical size cap is checked before the copy below allocates.
                if (longueur > MaximumCanonicalBytes)
                {
                    refus = "seat_appearance_too_large";
                    return false;
                }
                if (longueur < 1)
                {
                    refus = "seat_appearance_truncated:schema_version";
                    return false;
                }
                byte version = donnees[debut];
                // Only versions 3, 4 and 5 are accepted. Version 4 adds the face block, and
                // version 5 adds face then disc, both read in that order after the rewards block.
                if (version != SchemaVersion && version != SchemaVersionVisage && version != SchemaVersionDisque)
                {
                    refus = "seat_appearance_schema_unknown";
                    return false;
                }
                // Le préfixe est décodé comme un canonique de schéma 2.
                byte[] source = new byte[longueur];
                Buffer.BlockCopy(donnees, debut, source, 0, longueur);
                source[0] = SeatAppearanceWireV27.SchemaVersionPlacements;
                SeatAppearanceV27 vue;
                int prefixe;
                if (!SeatAppearanceWireV27.TryDecodePrefixe(source, 0, source.Length,
                        out vue, out prefixe, out refus))
                {
                    return false;
                }
                SeatRewardsV29 recompenses;
                // tete starts right after the schema 2 prefix. Each block advances it, and it must
                // reach the end of the copy exactly.
                int tete = prefixe;
                if (!LireLeBloc(source, ref tete, source.Length, out recompenses, out refus))
                {
                    return false;
                }
                if (version == SchemaVersionVisage || version == SchemaVersionDisque)
                {
                    ReglagesDuVisageV30 visage;
                    if (!ReglagesDuVisageV30.TryLireLeBloc(source, ref tete, source.Length,
                            out visage, out refus))
                    {
                        return false;
                    }
                    recompenses = recompenses.AvecLeVisage(visage);
                }
                if (version == SchemaVersionDisque)
                {
                    string skin;
                    // After the byte checks, the skin still goes through TryAvecLeDisque, which
                    // can refuse it.
                    if (!TryLireLeBlocDuDisque(source, ref tete, source.Length, out skin, out refus)
                        || !recompenses.TryAvecLeDisque(skin, out recompenses, out refus))
                    {
                        return false;
                    }
                }
                if (tete != source.Length)
                {
                    refus = "seat_appearance_trailing_bytes";
                    return false;
                }
                return SeatAppearanceV29.TryCreate(vue, recompenses, out apparence, out refus);
            }
            catch (Exception erreur)
            {
                apparence = null;
                refus = "seat_appearance_unreadable:" + erreur.GetType().Name;
                return false;
            }
        }

        /// <summary>Empreinte hexadécimale du canonique de l'apparence, ou une
        /// chaîne vide si elle ne s'encode pas.</summary>
        public static string DigestHex(SeatAppearanceV29 apparence)
        {
            byte[] canonical;
            string refus;
            if (!TryEncode(apparence, out canonical, out refus))
            {
                // Every appearance that does not encode yields the same empty string, so two such
                // appearances compare equal on this digest.
                return string.Empty;
            }
            return SeatAppearanceWireV27.DigestHex(canonical);
        }

        /// <summary>Vérifie le siège et la révision de l'en-tête d'une part.</summary>
        private static bool EnTeteValide(int seat, uint revision, out string refus)
        {
            refus = null;
            // The seat must lie in [0, MaximumPlayers). Revision 0 is refused, so a valid revision
            // is at least 1.
            if (seat < 0 || seat >= OnlineSessionPolicy.MaximumPlayers)
            {
                refus = "seat_appearance_seat_outside_session";
                return false;
            }
            if (revision == 0)
            {
                refus = "seat_appearance_revision_invalid";
                return false;
            }
            return true;
        }

        /// <summary>Charge d'une part de message des récompenses : siège +
        /// révision + (nom, octet de longueur puis octets, pour la seule part
        /// visible) + groupes de la part ; la roue ajoute le bloc du visage et
        /// celui du disque s'ils sont connus.</summary>
        public static bool TryEncodePartPayload(PartieDesRecompensesV29 partie, int seat, uint revision,
            SeatRewardsV29 recompenses, string nomDuSiege, out byte[] charge, out string refus)
        {
            charge = null;
            if (partie != PartieDesRecompensesV29.Visibles && partie != PartieDesRecompensesV29.Roue)
            {
                refus = "seat_rewards_part_unknown";
                return false;
            }
            if (!EnTeteValide(seat, revision, out refus))
            {
                return false;
            }
            byte[] enfant;
            // Le nom n'est porté que par la part visible ; il est refusé, jamais absorbé.
            byte[] nomOctets = null;
            if (partie == PartieDesRecompensesV29.Visibles)
            {
                refus = RefusDuNom(nomDuSiege);
                if (refus != null)
                {
                    return false;
                }
                // The name was validated just above, so the strict encoder does not throw here.
                // Its byte count is at most 96 and fits the single length byte.
                nomOctets = string.IsNullOrEmpty(nomDuSiege) ? new byte[0] : Utf8Strict.GetBytes(nomDuSiege);
            }
            else if (!string.IsNullOrEmpty(nomDuSiege))
            {
                // Un nom sur la roue est une faute d'encodage d'un appelant.
                refus = "seat_rewards_name_on_wheel";
                return false;
            }
            // TryEncodeGroupes refuses a null recompenses, so the dereferences of recompenses
            // below only run on a non-null value.
            if (!TryEncodeGroupes(recompenses, PremierGroupe(partie), DernierGroupe(partie), out enfant, out refus))
            {
                return false;
            }
            // The disc check runs only for the wheel, the only part that carries face and disc. A
            // visible part ignores them.
            if (partie == PartieDesRecompensesV29.Roue && !BlocDuDisqueEcrivable(recompenses, out refus))
            {
                return false;
            }
            // The face is written only for the wheel part, and only when known; the decoder infers
            // its presence from the bytes that remain.
            bool visagePose = partie == PartieDesRecompensesV29.Roue && recompenses.VisageConnu;
            int tailleVisage = visagePose ? FaceBlockBytes : 0;
            // Le visage et le disque voyagent avec la part roue.
            bool disquePose = partie == PartieDesRecompensesV29.Roue && recompenses.DisqueConnu;
            int tailleDisque = disquePose ? OctetsDuBlocDuDisque(recompenses.SkinDeDisque) : 0;
            // Payload size is the header without its message type byte (seat plus four revision
            // bytes, 5), then a length byte and the name bytes for the visible part only, then the
            // groups, then face and disc when present. For the visible part, a null or empty name
            // still costs one zero length byte.
            charge = new byte[RewardsMessageHeaderBytes - 1 + (nomOctets == null ? 0 : 1 + nomOctets.Length)
                + enfant.Length + tailleVisage + tailleDisque];
            // The seat is stored in a single byte; EnTeteValide has already bounded it.
            charge[0] = (byte)seat;
            // The revision is written little-endian: revision 0x01020304 gives bytes 04 03 02 01
            // at offsets 1 to 4.
            charge[1] = unchecked((byte)(revision & 0xFF));
            charge[2] = unchecked((byte)((revision >> 8) & 0xFF));
            charge[3] = unchecked((byte)((revision >> 16) & 0xFF));
            charge[4] = unchecked((byte)((revision >> 24) & 0xFF));
            // Writing resumes after the seat and the four revision bytes, at offset 5.
            int curseur = RewardsMessageHeaderBytes - 1;
            if (nomOctets != null)
            {
                charge[curseur++] = (byte)nomOctets.Length;
                Buffer.BlockCopy(nomOctets, 0, charge, curseur, nomOctets.Length);
                curseur += nomOctets.Length;
            }
            Buffer.BlockCopy(enfant, 0, charge, curseur, enfant.Length);
            if (tailleVisage > 0)
            {
                recompenses.Visage.EcrireLeBloc(charge, curseur + enfant.Length);
            }
            if (tailleDisque > 0)
            {
                EcrireLeBlocDuDisque(charge, curseur + enfant.Length + tailleVisage, recompenses.SkinDeDisque);
            }
            return true;
        }

        /// <summary>Alias de la part visible.</summary>
        public static bool TryEncodeRewardsPayload(int seat, uint revision, SeatRewardsV29 recompenses,
            string nomDuSiege, out byte[] charge, out string refus)
            => TryEncodePartPayload(PartieDesRecompensesV29.Visibles, seat, revision, recompenses, nomDuSiege, out charge, out refus);

        /// <summary>Part roue : groupe de la roue, puis visage et disque s'ils
        /// sont connus ; jamais le nom.</summary>
        public static bool TryEncodeWheelPayload(int seat, uint revision, SeatRewardsV29 recompenses,
            out byte[] charge, out string refus)
            => TryEncodePartPayload(PartieDesRecompensesV29.Roue, seat, revision, recompenses, null, out charge, out refus);

        /// <summary>Décode une charge de part de message exacte (siège,
        /// révision, nom pour la part visible, groupes, puis visage et disque
        /// pour la roue). Refus nommé.</summary>
        public static bool TryDecodePartPayload(PartieDesRecompensesV29 partie, byte[] donnees, int debut, int longueur,
            out SeatRewardsPartV29 resultat, out string refus)
        {
            resultat = null;
            refus = null;
            try
            {
                if (partie != PartieDesRecompensesV29.Visibles && partie != PartieDesRecompensesV29.Roue)
                {
                    refus = "seat_rewards_part_unknown";
                    return false;
                }
                if (donnees == null || debut < 0 || longueur < 0 || debut > donnees.Length
                    || longueur > donnees.Length - debut)
                {
                    refus = "seat_appearance_truncated:buffer";
                    return false;
                }
                // The caps include the message type byte, which is not part of the payload, hence
                // the minus one. The size check runs before any group is read.
                if (longueur > MaximumPartMessageBytes(partie) - 1)
                {
                    refus = "seat_appearance_too_large";
                    return false;
                }
                // The payload must hold at least the seat and the revision: 5 bytes.
                if (longueur < RewardsMessageHeaderBytes - 1)
                {
                    refus = "seat_appearance_truncated:rewards_header";
                    return false;
                }
                int seat = donnees[debut];
                // This reassembles the little-endian revision. The top byte shifted by 24 can make
                // the int negative; the unchecked cast keeps the same 32 bits.
                uint revision = unchecked((uint)(donnees[debut + 1] | (donnees[debut + 2] << 8)
                    | (donnees[debut + 3] << 16) | (donnees[debut + 4] << 24)));
                if (!EnTeteValide(seat, revision, out refus))
                {
                    return false;
                }
                string[] cles = new string[SeatRewardsV29.NombreDeCles];
                int curseur = debut + RewardsMessageHeaderBytes - 1;
                int fin = debut + longueur;
                string nomDuSiege = null;
                if (partie == PartieDesRecompensesV29.Visibles && !LireLeNom(donnees, ref curseur, fin,
                        out nomDuSiege, out refus))
                {
                    return false;
                }
                if (!LireLesGroupes(donnees, ref curseur, fin, cles,
                        PremierGroupe(partie), DernierGroupe(partie), out refus))
                {
                    return false;
                }
                // On the wheel part, face presence is inferred from leftover bytes: any byte after
                // the wheel group starts a face block. This matches the encoder, which writes the
                // face only when it is known and writes nothing otherwise. A visible part never
                // reads a face, so bytes left after its three groups end in the trailing-bytes
                // refusal.
                bool visagePose = partie == PartieDesRecompensesV29.Roue && curseur < fin;
                ReglagesDuVisageV30 visage = default(ReglagesDuVisageV30);
                if (visagePose && !ReglagesDuVisageV30.TryLireLeBloc(donnees, ref curseur, fin, out visage, out refus))
                {
                    return false;
                }
                // Le disque ne suit que le visage de la part roue.
                bool disquePose = visagePose && curseur < fin;
                string skinDuDisque = null;
                // The disc is read only after a face, which matches the encoder: it refuses a
                // known disc without a known face.
                if (disquePose && !TryLireLeBlocDuDisque(donnees, ref curseur, fin, out skinDuDisque, out refus))
                {
                    return false;
                }
                if (curseur != fin)
                {
                    refus = "seat_appearance_trailing_bytes";
                    return false;
                }
                if (!SeatRewardsPartV29.TryCreate(partie, seat, revision, cles, nomDuSiege, out resultat, out refus))
                {
                    return false;
                }
                if (visagePose)
                {
                    resultat = resultat.AvecLeVisage(visage);
                }
                if (disquePose)
                {
                    resultat = resultat.AvecLeDisque(skinDuDisque);
                }
                return true;
            }
            catch (Exception erreur)
            {
                resultat = null;
                refus = "seat_appearance_unreadable:" + erreur.GetType().Name;
                return false;
            }
        }

        /// <summary>Alias de <see cref="TryDecodePartPayload"/> pour la part visible.</summary>
        public static bool TryDecodeRewardsPayload(byte[] donnees, int debut, int longueur,
            out SeatRewardsPartV29 resultat, out string refus)
            => TryDecodePartPayload(PartieDesRecompensesV29.Visibles, donnees, debut, longueur, out resultat, out refus);

        /// <summary>Alias de <see cref="TryDecodePartPayload"/> pour la part roue.</summary>
        public static bool TryDecodeWheelPayload(byte[] donnees, int debut, int longueur,
            out SeatRewardsPartV29 resultat, out string refus)
            => TryDecodePartPayload(PartieDesRecompensesV29.Roue, donnees, debut, longueur, out resultat, out refus);

        /// <summary>Lit l'octet de longueur puis les octets du nom depuis <paramref name="donnees"/> à la position
        /// <paramref name="curseur"/> — vide si la longueur est zéro. Refus sur source tronquée, longueur trop
        /// grande, non-UTF-8, ou <see cref="RefusDuNom"/>.</summary>
        private static bool LireLeNom(byte[] donnees, ref int curseur, int fin, out string nom, out string refus)
        {
            nom = null;
            refus = null;
            if (fin - curseur < 1)
            {
                refus = "seat_appearance_truncated:name.length";
                return false;
            }
            int longueur = donnees[curseur];
            if (longueur > MaximumNomOctets)
            {
                refus = "seat_rewards_name_too_long";
                return false;
            }
            // The minus one accounts for the length byte itself, which has not been consumed yet.
            // curseur only moves at the end, so a refusal leaves it where it was.
            if (fin - curseur - 1 < longueur)
            {
                refus = "seat_appearance_truncated:name";
                return false;
            }
            // A zero length leaves nom null, not empty, so a decoded part without a name reports
            // null.
            if (longueur > 0)
            {
                string texte;
                try
                {
                    texte = Utf8Strict.GetString(donnees, curseur + 1, longueur);
                }
                catch (ArgumentException)
                {
                    refus = "seat_rewards_name_utf8_invalid";
                    return false;
                }
                // The decoded text goes through the same rules as on encoding, so a received name
                // must also be normalized and at most 96 bytes.
                refus = RefusDuNom(texte);
                if (refus != null)
                {
                    return false;
                }
                nom = texte;
            }
            curseur += 1 + longueur;
            return true;
        }

        /// <summary>Chemin de production d'une part des récompenses : encode
        /// la charge, puis écrit le type et les octets dans l'écrivain.</summary>
        public static bool TryWritePart(ref DataStreamWriter writer, byte messageType,
            PartieDesRecompensesV29 partie, int seat, uint revision, SeatRewardsV29 recompenses,
            string nomDuSiege, out int octetsEcrits, out string refus)
        {
            octetsEcrits = 0;
            byte[] donnees;
            // The payload is encoded in full before anything is written, so a refusal leaves the
            // writer untouched. octetsEcrits also counts the type byte.
            if (!TryEncodePartPayload(partie, seat, revision, recompenses, nomDuSiege, out donnees, out refus))
            {
                return false;
            }
            writer.WriteByte(messageType);
            for (int octet = 0; octet < donnees.Length; octet++)
            {
                writer.WriteByte(donnees[octet]);
            }
            octetsEcrits = 1 + donnees.Length;
            return true;
        }

        /// <summary>Chemin de consommation : lit la charge restante (sans
        /// l'octet de type) et la décode, en bornant ce qu'on accepte
        /// d'allouer sur le plafond de la part.</summary>
        public static bool TryReadPart(ref DataStreamReader reader,
            PartieDesRecompensesV29 partie, out SeatRewardsPartV29 resultat, out string refus)
        {
            resultat = null;
            refus = null;
            try
            {
                // The message type byte is expected to be already consumed. All remaining bytes of
                // the reader are taken as the payload, so the part must end the stream message.
                int restant = reader.Length - reader.GetBytesRead();
                if (restant <= 0)
                {
                    refus = "seat_appearance_truncated:rewards_header";
                    return false;
                }
                // The cap is checked before allocating, so the allocation never exceeds the part's
                // cap.
                if (restant > MaximumPartMessageBytes(partie) - 1)
                {
                    refus = "seat_appearance_too_large";
                    return false;
                }
                byte[] donnees = new byte[restant];
                for (int octet = 0; octet < restant; octet++)
                {
                    donnees[octet] = reader.ReadByte();
                }
                return TryDecodePartPayload(partie, donnees, 0, donnees.Length, out resultat, out refus);
            }
            catch (Exception erreur)
            {
                resultat = null;
                refus = "seat_appearance_unreadable:" + erreur.GetType().Name;
                return false;
            }
        }
    }

    /// <summary>Lecture du bloc des récompenses de l'invite — compagnon de
    /// <see cref="SeatAppearanceWireJsonV28"/>.</summary>
    internal static class SeatRewardsJsonV29
    {
        /// <summary>Clés du siège en schéma 3 : le schéma 2 plus les quatre
        /// groupes des récompenses.</summary>
        internal static readonly string[] ClefsDuSiegeSchema3 = new string[]
        {
            "seat", "solvedex_id", "appearance_revision", "fallback_cast_id", "body", "slots",
            "card", "effects", "creature", "emote_wheel",
        };

        /// <summary>Lit le bloc strict des récompenses d'un objet siège :
        /// chaque valeur est <c>null</c> ou une clé. Retourne la raison de
        /// forme (refus dur) ou <c>null</c> ; une clé refusée est rapportée
        /// dans <paramref name="refusDeValeur"/> et la lecture se poursuit.</summary>
        internal static string LireLaForme(SolvedexJsonValue siege, out string[] cles, ref string refusDeValeur)
        {
            cles = new string[SeatRewardsV29.NombreDeCles];
            // Groups are read in the order card, effects, creature, emote wheel. The first shape
            // error stops the reading, while a refused key value is only recorded.
            string forme = LireLObjet(siege.Member("card"), SeatRewardsV29.NomsDeLaCarte, SeatRewardsV29.IndexIcone,
                "seat_appearance_card_invalid", cles, ref refusDeValeur);
            if (forme != null)
            {
                return forme;
            }
            forme = LireLObjet(siege.Member("effects"), SeatRewardsV29.NomsDesEffets, SeatRewardsV29.PremierIndexDesEffets,
                "seat_appearance_effects_invalid", cles, ref refusDeValeur);
            if (forme != null)
            {
                return forme;
            }
            forme = LireLObjet(siege.Member("creature"), SeatRewardsV29.NomsDeLaCreature, SeatRewardsV29.PremierIndexDeLaCreature,
                "seat_appearance_creature_invalid", cles, ref refusDeValeur);
            if (forme != null)
            {
                return forme;
            }
            SolvedexJsonValue roue = siege.Member("emote_wheel");
            // The wheel must be a JSON array of exactly NombreDEmplacementsDeRoue entries, and
            // face f fills key slot PremierIndexDeRoue + f.
            if (roue == null || roue.Kind != SolvedexJsonKind.Array || roue.Count != SeatRewardsV29.NombreDEmplacementsDeRoue)
            {
                return "seat_appearance_emote_wheel_invalid";
            }
            for (int face = 0; face < SeatRewardsV29.NombreDEmplacementsDeRoue; face++)
            {
                forme = LireLaValeur(roue.Item(face), SeatRewardsV29.PremierIndexDeRoue + face, cles, ref refusDeValeur);
                if (forme != null)
                {
                    return forme;
                }
            }
            return null;
        }

        private static string LireLObjet(SolvedexJsonValue groupe, string[] noms, int premierIndex,
            string refusDeForme, string[] cles, ref string refusDeValeur)
        {
            // The object must have exactly as many members as expected names and no other name.
            // The null check below still refuses an expected name that is absent.
            if (groupe == null || groupe.Kind != SolvedexJsonKind.Object || groupe.Count != noms.Length
                || groupe.FirstUnknownKey(noms) != null)
            {
                return refusDeForme;
            }
            for (int i = 0; i < noms.Length; i++)
            {
                SolvedexJsonValue valeur = groupe.Member(noms[i]);
                if (valeur == null)
                {
                    return refusDeForme;
                }
                // The slot comes from the position in noms, not from the member order in the JSON
                // object.
                string forme = LireLaValeur(valeur, premierIndex + i, cles, ref refusDeValeur);
                if (forme != null)
                {
                    return forme;
                }
            }
            return null;
        }

        private static string LireLaValeur(SolvedexJsonValue valeur, int index, string[] cles, ref string refusDeValeur)
        {
            if (valeur == null)
            {
                return "apparences-clef-manquante:" + SeatRewardsV29.NomDuChamp(index);
            }
            // A JSON null marks an absent reward and leaves the slot null.
            if (valeur.IsNull)
            {
                cles[index] = null;
                return null;
            }
            // Any type other than null or string is a shape refusal, which stops the whole read.
            if (valeur.Kind != SolvedexJsonKind.String)
            {
                return "apparences-type-invalide:" + SeatRewardsV29.NomDuChamp(index);
            }
            string refus = SeatRewardsV29.RefusDeCle(valeur.Text, SeatRewardsV29.NomDuChamp(index));
            if (refus != null)
            {
                // Only the first refused value is kept. Its slot stays null and reading continues,
                // so shape errors in later groups are still found.
                refusDeValeur = refusDeValeur ?? refus;
                return null;
            }
            cles[index] = valeur.Text;
            return null;
        }
    }
}
