/*
 * Models a seat's appearance as opaque data. A slot value is empty, a catalog key, or a generated
 * id with a SHA-256. The immutable per-seat record can only be built through TryCreate, which
 * checks schema, seat range, revision, fallback cast, the body pair, each slot and each placement
 * before calling the constructor. The identifier and hash checks, and the encoding that
 * MemeOctetsQue compares byte for byte, are delegated to SeatAppearanceWireV27. VueV26 projects
 * the record onto the older v26 loadout, drops generated pieces, and reports any loss through an
 * out reason. Slot equality and hashing treat null and empty strings alike.
 */
using System;
using System.Globalization;
using System.Text;

namespace SOLVEDEX.Net.Skeleton
{
    // v27 – MondeSalon/SeatAppearances : le VOCABULAIRE D'APPARENCE D'UN SIÈGE.
    //
    //   L'apparence EST UN BLOB OPAQUE : le jeu conserve les identifiants, les emplacements et
    //   `body.sha256` côte à côte, il n'en DÉRIVE jamais rien.
    //
    //   • `body` (`id` + `sha256`) EST un pointeur d'actif du catalogue (ou l'absence).
    //   • Un EMPLACEMENT occupé porte une CLÉ DE CATALOGUE OU UNE SORTIE DE FORGE
    //     `(id, sha256)` — JAMAIS les deux.
    public struct SeatAppearanceSlotV27 : IEquatable<SeatAppearanceSlotV27>
    {
        /// <summary>
        /// The factories fill ContentKey only for Catalog and Id/Sha256Hex only for Generated; the
        /// fields are public, so a slot built by hand can carry any mix.
        /// </summary>
        public SeatAppearanceSlotKind Kind;
        public string ContentKey;
        public string Id;
        public string Sha256Hex;

        /// <summary>
        /// Uses empty strings rather than null, so the empty slot compares equal to its normalised
        /// form.
        /// </summary>
        public static SeatAppearanceSlotV27 Vide
        {
            get
            {
                return new SeatAppearanceSlotV27
                {
                    Kind = SeatAppearanceSlotKind.None, ContentKey = string.Empty,
                    Id = string.Empty, Sha256Hex = string.Empty,
                };
            }
        }

        /// <summary>
        /// A null key becomes empty; the key itself is not validated here.
        /// </summary>
        public static SeatAppearanceSlotV27 DuCatalogue(string contentKey)
        {
            SeatAppearanceSlotV27 slot = Vide;
            slot.Kind = SeatAppearanceSlotKind.Catalog;
            slot.ContentKey = contentKey ?? string.Empty;
            return slot;
        }

        public static SeatAppearanceSlotV27 Genere(string id, string sha256Hex)
        {
            SeatAppearanceSlotV27 slot = Vide;
            slot.Kind = SeatAppearanceSlotKind.Generated;
            slot.Id = id ?? string.Empty;
            slot.Sha256Hex = sha256Hex ?? string.Empty;
            return slot;
        }

        public bool EstGenere { get { return Kind == SeatAppearanceSlotKind.Generated; } }

        /// <summary>
        /// Replaces null strings with empty ones and leaves Kind untouched; it works on a copy
        /// because the struct is passed by value.
        /// </summary>
        public SeatAppearanceSlotV27 Normalise()
        {
            SeatAppearanceSlotV27 slot = this;
            slot.ContentKey = ContentKey ?? string.Empty;
            slot.Id = Id ?? string.Empty;
            slot.Sha256Hex = Sha256Hex ?? string.Empty;
            return slot;
        }

        public bool Equals(SeatAppearanceSlotV27 autre)
        {
            // Both sides are normalised before the ordinal comparison, so a null Id equals an
            // empty Id.
            SeatAppearanceSlotV27 soi = Normalise();
            SeatAppearanceSlotV27 lui = autre.Normalise();
            return soi.Kind == lui.Kind
                && string.Equals(soi.ContentKey, lui.ContentKey, StringComparison.Ordinal)
                && string.Equals(soi.Id, lui.Id, StringComparison.Ordinal)
                && string.Equals(soi.Sha256Hex, lui.Sha256Hex, StringComparison.Ordinal);
        }

        public override bool Equals(object autre)
        {
            return autre is SeatAppearanceSlotV27 && Equals((SeatAppearanceSlotV27)autre);
        }

        public override int GetHashCode()
        {
            SeatAppearanceSlotV27 slot = Normalise();
            // Hashing normalises too, so slots that Equals treats as equal hash alike. Precedence
            // applies * before ^, and overflow wraps in the default unchecked context.
            int hash = (int)slot.Kind * 397 ^ slot.ContentKey.GetHashCode();
            return (hash * 397 ^ slot.Id.GetHashCode()) * 397 ^ slot.Sha256Hex.GetHashCode();
        }

        public override string ToString()
        {
            SeatAppearanceSlotV27 slot = Normalise();
            switch (slot.Kind)
            {
                case SeatAppearanceSlotKind.Catalog:
                    return "catalog:" + slot.ContentKey;
                case SeatAppearanceSlotKind.Generated:
                    // A generated slot prints its id plus the hash as shortened by Abrege.
                    return "generated:" + slot.Id + "@" + SeatAppearanceWireV27.Abrege(slot.Sha256Hex);
                default:
                    return "none";
            }
        }
    }

    // Un bloc d'apparence reçu POUR UN SIÈGE. L'INSTANCE EST IMMUABLE.
    //
    //   `HasBody` NE DIT PAS « le siège a un CORPS » : il dit « le pointeur `body` porte une valeur ».
    public sealed class SeatAppearanceV27
    {
        // Le BLOB a QUATRE EMPLACEMENTS, FIGÉS, DANS CET ORDRE : `hats, glasses, shoes, boomerangs`.
        public const int NombreDEmplacements = 4;
        /// <summary>
        /// These index constants follow the order of NomsDesEmplacements, which TryCreate relies on
        /// when it reports a slot by name.
        /// </summary>
        public const int EmplacementChapeaux = 0;
        public const int EmplacementLunettes = 1;
        public const int EmplacementChaussures = 2;
        public const int EmplacementBoomerangs = 3;
        public static readonly string[] NomsDesEmplacements = { "hats", "glasses", "shoes", "boomerangs" };

        private readonly SeatAppearanceSlotV27 hats;
        private readonly SeatAppearanceSlotV27 glasses;
        private readonly SeatAppearanceSlotV27 shoes;
        private readonly SeatAppearanceSlotV27 boomerangs;
        // Une orientation PROPRE par emplacement porteur (les boomerangs n'en ont pas).
        private readonly CosmeticPlacement placementHats;
        private readonly CosmeticPlacement placementGlasses;
        private readonly CosmeticPlacement placementShoes;

        private SeatAppearanceV27(
            byte schemaVersion,
            int seat,
            uint revision,
            string fallbackCastId,
            string bodyId,
            string bodySha256Hex,
            SeatAppearanceSlotV27 hats,
            SeatAppearanceSlotV27 glasses,
            SeatAppearanceSlotV27 shoes,
            SeatAppearanceSlotV27 boomerangs,
            CosmeticPlacement placementHats,
            CosmeticPlacement placementGlasses,
            CosmeticPlacement placementShoes)
        {
            SchemaVersion = schemaVersion;
            this.placementHats = placementHats;
            this.placementGlasses = placementGlasses;
            this.placementShoes = placementShoes;
            Seat = seat;
            Revision = revision;
            FallbackCastId = fallbackCastId; // null possible
            BodyId = bodyId ?? string.Empty;
            BodySha256Hex = bodySha256Hex ?? string.Empty;
            // Slots are stored normalised, so Emplacement never returns null strings.
            this.hats = hats.Normalise();
            this.glasses = glasses.Normalise();
            this.shoes = shoes.Normalise();
            this.boomerangs = boomerangs.Normalise();
        }

        public byte SchemaVersion { get; private set; }
        public int Seat { get; private set; }
        public uint Revision { get; private set; }

        public string FallbackCastId { get; private set; }

        public string BodyId { get; private set; }
        public string BodySha256Hex { get; private set; }

        /// <summary>
        /// Looks at BodyId only. TryCreate checks the whole id/hash pair once either is non-empty.
        /// </summary>
        public bool HasBody { get { return BodyId.Length != 0; } }

        // L'emplacement à l'index positionnel figé (0 hats / 1 glasses / 2 shoes / 3 boomerangs).
        public SeatAppearanceSlotV27 Emplacement(int index)
        {
            // Any index outside 0–3, e.g. -1 or 4, returns Vide instead of throwing.
            switch (index)
            {
                case EmplacementChapeaux: return hats;
                case EmplacementLunettes: return glasses;
                case EmplacementChaussures: return shoes;
                case EmplacementBoomerangs: return boomerangs;
                default: return SeatAppearanceSlotV27.Vide;
            }
        }

        // L'orientation PROPRE d'un emplacement ; Défaut hors des emplacements porteurs.
        public CosmeticPlacement Placement(int index)
        {
            switch (index)
            {
                case EmplacementChapeaux: return placementHats;
                case EmplacementLunettes: return placementGlasses;
                case EmplacementChaussures: return placementShoes;
                default: return CosmeticPlacement.Defaut;
            }
        }

        /// <summary>
        /// True when any orientation is not Defaut; TryCreate lets that happen only under
        /// SchemaVersionPlacements.
        /// </summary>
        public bool PorteDesPlacements
        {
            get
            {
                return !placementHats.EstDefaut || !placementGlasses.EstDefaut || !placementShoes.EstDefaut;
            }
        }

        public bool PorteUnePieceGeneree
        {
            get
            {
                return hats.EstGenere || glasses.EstGenere || shoes.EstGenere || boomerangs.EstGenere;
            }
        }

        /// <summary>
        /// This overload always uses the base schema and default placements, so it can never
        /// produce oriented pieces.
        /// </summary>
        public static bool TryCreate(
            int seat,
            uint revision,
            string fallbackCastId,
            string bodyId,
            string bodySha256Hex,
            SeatAppearanceSlotV27 hats,
            SeatAppearanceSlotV27 glasses,
            SeatAppearanceSlotV27 shoes,
            SeatAppearanceSlotV27 boomerangs,
            out SeatAppearanceV27 appearance,
            out string refus)
        {
            return TryCreate(
                SeatAppearanceWireV27.SchemaVersion,
                seat,
                revision,
                fallbackCastId,
                bodyId,
                bodySha256Hex,
                hats,
                glasses,
                shoes,
                boomerangs,
                CosmeticPlacement.Defaut,
                CosmeticPlacement.Defaut,
                CosmeticPlacement.Defaut,
                out appearance,
                out refus);
        }

        public static bool TryCreate(
            byte schemaVersion,
            int seat,
            uint revision,
            string fallbackCastId,
            string bodyId,
            string bodySha256Hex,
            SeatAppearanceSlotV27 hats,
            SeatAppearanceSlotV27 glasses,
            SeatAppearanceSlotV27 shoes,
            SeatAppearanceSlotV27 boomerangs,
            CosmeticPlacement placementHats,
            CosmeticPlacement placementGlasses,
            CosmeticPlacement placementShoes,
            out SeatAppearanceV27 appearance,
            out string refus)
        {
            appearance = null;
            refus = null;

            // Only the two known schema values are accepted; any other byte is refused before any
            // other check.
            if (schemaVersion != SeatAppearanceWireV27.SchemaVersion && schemaVersion != SeatAppearanceWireV27.SchemaVersionPlacements)
            {
                refus = "seat_appearance_schema_unknown";
                return false;
            }

            // Une orientation autre que Default n'est TRANSPORTABLE qu'en schéma 2 : refusée, jamais
            // fabriquée, dans tout autre schéma.
            if ((!placementHats.EstDefaut || !placementGlasses.EstDefaut || !placementShoes.EstDefaut) &&
                schemaVersion != SeatAppearanceWireV27.SchemaVersionPlacements)
            {
                refus = "seat_appearance_placements_schema_refused";
                return false;
            }

            // Seat indexes are valid from 0 to MaximumSeatIndex inclusive.
            if (seat < 0 || seat > SeatAppearanceWireV27.MaximumSeatIndex)
            {
                refus = "seat_appearance_seat_invalid";
                return false;
            }

            // révision 0 : interdite.
            if (revision == 0u)
            {
                refus = "seat_appearance_revision_invalid";
                return false;
            }

            // Le cast de repli est OPTIONNEL (null autorisé) ; présent, il doit être un identifiant
            // de catalogue valide.
            if (fallbackCastId != null)
            {
                // RefusDuCast returns null when the cast is acceptable; a null cast skips the
                // check altogether.
                refus = SeatAppearanceWireV27.RefusDuCast(fallbackCastId);
                if (refus != null) return false;
            }

            string body_id = bodyId ?? string.Empty;
            string body_sha = bodySha256Hex ?? string.Empty;
            // La paire entière est contrôlée dès que l'une des deux valeurs est présente.
            if (body_id.Length != 0 || body_sha.Length != 0)
            {
                // The ?? chain reports the id refusal first; the hash is only checked when the id
                // passes.
                refus = SeatAppearanceWireV27.RefusDIdentifiant(body_id, "body.id")
                    ?? SeatAppearanceWireV27.RefusDEmpreinte(body_sha, "body.sha256");
                if (refus != null) return false;
            }

            // The array order matches the index constants, so i names the slot in refusals, and
            // the placement loop below pairs slots[0..2] with the three placements.
            SeatAppearanceSlotV27[] slots = { hats, glasses, shoes, boomerangs };
            for (int i = 0; i < slots.Length; i++)
            {
                // Each slot is validated against its own index, with nulls already turned into
                // empty strings.
                refus = SeatAppearanceWireV27.RefusDEmplacement(i, slots[i].Normalise());
                if (refus != null) return false;
            }

            // Un emplacement avec orientation non-Default EXIGE une pièce occupée.
            CosmeticPlacement[] placements = { placementHats, placementGlasses, placementShoes };
            for (int i = 0; i < placements.Length; i++)
            {
                // For example, a non-default glasses placement with an empty glasses slot is
                // refused as "seat_appearance_placement_without_piece:glasses".
                if (!placements[i].EstDefaut && slots[i].Normalise().Kind == SeatAppearanceSlotKind.None)
                {
                    refus = "seat_appearance_placement_without_piece:" + NomsDesEmplacements[i];
                    return false;
                }
            }

            appearance = new SeatAppearanceV27(
                schemaVersion,
                seat,
                revision,
                fallbackCastId,
                body_id,
                body_sha,
                hats,
                glasses,
                shoes,
                boomerangs,
                placementHats,
                placementGlasses,
                placementShoes);
            return true;
        }

        // LA VUE V26 : les clés de catalogue et le corps, quand ils tiennent dans la grammaire v26.
        public MatchmadeSeatLoadoutV26 VueV26(out string degradation)
        {
            degradation = null;
            // Starts from the bare v26 loadout; a missing fallback cast becomes an empty creature
            // slug.
            MatchmadeSeatLoadoutV26 loadout = MatchmadeSeatLoadoutV26.Nu;
            loadout.CreatureSlug = FallbackCastId ?? string.Empty;
            // Generated slots have no v26 form and come out as empty keys.
            loadout.Hats = ClefDeCatalogue(hats);
            loadout.Glasses = ClefDeCatalogue(glasses);
            loadout.Shoes = ClefDeCatalogue(shoes);
            loadout.Boomerangs = ClefDeCatalogue(boomerangs);
            if (HasBody)
            {
                // PAS d'ID v26 valide : la vue dit ABSENT et la dégradation dit pourquoi, jamais un
                // nettoyage silencieux.
                if (MatchmadeSeatLoadoutV26.IsCharacterIdWellFormed(BodyId) &&
                    MatchmadeSeatLoadoutV26.IsPackageSha256WellFormed(BodySha256Hex))
                {
                    loadout.CharacterId = BodyId;
                    loadout.PackageSha256 = BodySha256Hex;
                }
                else
                {
                    degradation = "seat_appearance_body_outside_v26_grammar";
                }
            }

            string refus_vue;
            // The whole loadout is checked last. A failure here overwrites any earlier body
            // degradation with the view refusal.
            if (!loadout.IsWellFormed(out refus_vue))
            {
                // Vue mal formée : rendu neutre, ne gardant que le cast de repli s'il est lui-même
                // bien formé.
                degradation = "seat_appearance_view_" + refus_vue;
                MatchmadeSeatLoadoutV26 neutre = MatchmadeSeatLoadoutV26.Nu;
                // The neutral view keeps the creature slug only if it passes the text check with
                // the 256 limit; every other field stays bare.
                neutre.CreatureSlug = MatchmadeSeatLoadoutV26.IsTextFieldWellFormed(
                    loadout.CreatureSlug, 256)
                        ? loadout.CreatureSlug : string.Empty;
                return neutre;
            }

            return loadout;
        }

        // v26 n'a de place QUE pour une CLÉ DE CATALOGUE : une pièce de forge n'y trouve pas
        // d'emplacement, jamais une pièce devinée.
        private static string ClefDeCatalogue(SeatAppearanceSlotV27 slot)
        {
            if (slot.Kind != SeatAppearanceSlotKind.Catalog) return string.Empty;
            return slot.ContentKey;
        }

        /// <summary>
        /// Compares the wire encodings. If either side fails to encode, the result is false, even
        /// when an instance is compared with itself.
        /// </summary>
        public bool MemeOctetsQue(SeatAppearanceV27 autre)
        {
            if (autre == null) return false;
            byte[] soi;
            byte[] lui;
            string refus;
            if (!SeatAppearanceWireV27.TryEncode(this, out soi, out refus) ||
                !SeatAppearanceWireV27.TryEncode(autre, out lui, out refus) ||
                soi.Length != lui.Length) return false;
            for (int i = 0; i < soi.Length; i++)
            {
                if (soi[i] != lui[i]) return false;
            }
            return true;
        }

        // Le cast de repli est porté BORNÉ.
        public override string ToString()
        {
            // 160 is only the builder's starting capacity; longer output still fits.
            StringBuilder sb = new StringBuilder(160);
            sb.Append("seat=").Append(Seat.ToString(CultureInfo.InvariantCulture));
            sb.Append(" rev=").Append(Revision.ToString(CultureInfo.InvariantCulture));
            sb.Append(" cast=").Append(FallbackCastId == null ? "(null)" : Borne(FallbackCastId, 48));
            sb.Append(" body=").Append(HasBody ? (BodyId + "@" + SeatAppearanceWireV27.Abrege(BodySha256Hex)) : "(aucun)");
            for (int i = 0; i < NombreDEmplacements; i++)
            {
                sb.Append(' ').Append(NomsDesEmplacements[i]).Append('=').Append(Emplacement(i).ToString());
                // A non-default orientation is appended right after the slot text, with no
                // separator.
                if (!Placement(i).EstDefaut)
                {
                    sb.Append(Placement(i).ToString());
                }
            }
            // The schema is printed only when it differs from the base schema.
            if (SchemaVersion != SeatAppearanceWireV27.SchemaVersion)
            {
                sb.Append(" schema=").Append(SchemaVersion.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        private static string Borne(string valeur, int maximum)
        {
            // For example, a 60-character cast prints its first 48 characters followed by "...".
            if (valeur.Length <= maximum) return valeur;
            return valeur.Substring(0, maximum) + "...";
        }
    }
}
