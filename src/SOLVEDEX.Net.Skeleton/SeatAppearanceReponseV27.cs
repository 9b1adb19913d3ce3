/*
 * Reads the server's appearance response and checks each served seat against what the roster
 * announced. LireEtVerifier collects per-seat expectations (public identity, creature slug,
 * appearance reference) for the seats that carry an appearance reference. It then hands everything
 * to Lire. A shape fault, a different match_id or launch, or a seat that is out of range or
 * repeated ends in one global refusal. Otherwise each served seat gets either its appearance with
 * rewards or its own refusal. LireLeSiege picks schema 2, 3, 4 or 5 from the seat object's key
 * count, checks types, slots and placements, adds rewards, face and disc, and computes the digest
 * that Lire compares with the announced one.
 */
using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// [V27] Lecture stricte de la réponse de POST /server/match-appearances,
    /// vérifiée contre le roster : <c>{"match_id": ..., "seats": [siège, ...]}</c>.
    /// Un siège porte les clés du schéma 2 (seat, solvedex_id,
    /// appearance_revision, fallback_cast_id, body, slots), plus les
    /// récompenses (schéma 3), le visage (4) et le disque (5). <c>body</c> est
    /// null ou <c>{"id", "sha256"}</c> ; <c>slots</c> porte hats, glasses, shoes
    /// et boomerangs, chacun null, <c>{"content_key"}</c> ou <c>{"id", "sha256"}</c>,
    /// avec en option <c>"placement"</c> (sept entiers, pas sur boomerangs).
    /// Une faute de forme refuse toute la réponse ; une valeur refusée ou une
    /// apparence qui ne correspond pas à son annonce ne refuse que son siège.
    /// </summary>
    public static class SeatAppearanceReponseV27
    {
        static readonly string[] ClefsDeLaReponse = { "match_id", "seats" };
        static readonly string[] ClefsDuSiegeSchema2 =
        {
            "seat", "solvedex_id", "appearance_revision", "fallback_cast_id", "body", "slots",
        };
        static readonly string[] ClefsDuCorps = { "id", "sha256" };
        static readonly string[] ClefsDeLEmplacement = { "content_key", "id", "sha256", "placement" };

        public static SeatAppearanceVerificationV27 LireEtVerifier(string json, string matchId, MatchmadeRoster roster)
        {
            // A null roster gives zero seats, so any non-empty seats array is then refused as too
            // long.
            int sieges = roster != null ? roster.SeatCount : 0;
            var verification = new SeatAppearanceVerificationV27(sieges);
            var comptes = new string[sieges];
            var casts = new string[sieges];
            var references = new SeatAppearanceRefV27[sieges];
            for (int seat = 0; seat < sieges; seat++)
            {
                MatchmadeSeat siege = roster.Seat(seat);
                // Seats without a reference keep a null account, so an entry served for them is
                // refused as not announced.
                if (siege == null || !siege.HasAppearanceRef) continue;
                comptes[seat] = siege.PublicIdentity;
                casts[seat] = siege.CreatureSlug;
                references[seat] = siege.AppearanceRef;
            }
            // A launch of 0 skips the launch check, and the response must have exactly the keys
            // match_id and seats.
            verification.RefusGlobal = Lire(json, ClefsDeLaReponse, matchId, 0, comptes, casts, references, verification);
            return verification;
        }

        /// <summary>Lit la réponse dans <paramref name="verification"/> ; un siège est
        /// attendu quand son compte est connu. Rend le refus global ou null.</summary>
        internal static string Lire(string json, string[] clefs, string matchId, int launch, string[] comptes,
            string[] casts, SeatAppearanceRefV27[] references, SeatAppearanceVerificationV27 verification)
        {
            SolvedexJsonValue reponse;
            string raison;
            if (!SolvedexJsonStrict.TryParse(json, out reponse, out raison)) return "reponse-illisible:" + raison;
            // The key count must equal the list's length and no key may be unknown, so the
            // response has exactly the listed keys.
            if (reponse.Kind != SolvedexJsonKind.Object || reponse.Count != clefs.Length
                || reponse.FirstUnknownKey(clefs) != null) return "reponse-forme-invalide";
            if (!string.Equals(reponse.Member("match_id").Text, matchId, StringComparison.Ordinal))
                return "match-id-divergent";
            // Checked only when the caller passes a positive launch; the value must then be a JSON
            // integer equal to it.
            if (launch > 0 && (reponse.Member("launch").Kind != SolvedexJsonKind.Integer
                || reponse.Member("launch").Integer != launch)) return "lancement-divergent";
            SolvedexJsonValue sieges = reponse.Member("seats");
            int nombre = verification.Apparences.Length;
            // More entries than roster seats is a shape fault. Fewer is allowed, and missing
            // expected seats are handled after the loop.
            if (sieges.Kind != SolvedexJsonKind.Array || sieges.Count > nombre) return "reponse-forme-invalide:seats";
            var vus = new bool[nombre];
            for (int i = 0; i < sieges.Count; i++)
            {
                int seat;
                string compte;
                string empreinte;
                SeatAppearanceV27 apparence;
                SeatRewardsV29 recompenses;
                string refus = null;
                string forme = LireLeSiege(sieges.Item(i), out seat, out compte, out apparence, out recompenses,
                    out empreinte, ref refus);
                // A shape fault in any seat refuses the whole response, while a refused value only
                // refuses its seat.
                if (forme != null) return forme;
                // LireLeSiege bounds the seat index only by the wire maximum; here it is checked
                // against the roster's size, and a repeated index is refused as well.
                if (seat >= nombre || vus[seat]) return "apparences-siege-hors-roster-ou-double:" + seat;
                vus[seat] = true;
                // With ??, the first reason found wins. For example, a placement refusal from
                // LireLeSiege outranks an account mismatch.
                if (comptes[seat] == null) refus = refus ?? "apparences-siege-non-annonce";
                if (!string.Equals(compte, comptes[seat], StringComparison.Ordinal)) refus = refus ?? "apparences-compte-divergent";
                // A digest left empty while no refusal is set is treated as a value that could not
                // be encoded.
                if (refus == null && empreinte.Length == 0) refus = "apparences-non-encodable";
                // The revision and digest comparisons run only when every earlier check passed, so
                // the seat is known to be announced and references[seat] holds its reference.
                if (refus == null && references != null && references[seat].Revision != apparence.Revision)
                    refus = "apparences-revision-divergente";
                if (refus == null && references != null
                    && !string.Equals(references[seat].Digest, empreinte, StringComparison.Ordinal))
                    refus = "apparences-empreinte-divergente";
                verification.Refus[seat] = refus;
                if (refus != null) continue;
                verification.Apparences[seat] = apparence;
                verification.Recompenses[seat] = recompenses;
                // A different fallback cast does not refuse the seat; it is only flagged, and only
                // when the roster named a creature.
                verification.CastsDivergents[seat] = casts[seat] != null
                    && !string.Equals(casts[seat], apparence.FallbackCastId, StringComparison.Ordinal);
            }
            for (int seat = 0; seat < nombre; seat++)
            {
                // Only announced seats are marked unserved; seats that were not announced and not
                // served stay without a refusal.
                if (!vus[seat] && comptes[seat] != null) verification.Refus[seat] = "apparences-siege-non-servi";
            }
            // Null means there is no global refusal, even if every seat was refused.
            return null;
        }

        /// <summary>Lit un siège : la raison de forme ou null ; une valeur refusée va
        /// dans <paramref name="refus"/>, l'apparence restant alors nulle.</summary>
        static string LireLeSiege(SolvedexJsonValue siege, out int seat, out string compte,
            out SeatAppearanceV27 apparence, out SeatRewardsV29 recompenses, out string empreinte, ref string refus)
        {
            seat = 0;
            compte = null;
            apparence = null;
            recompenses = null;
            empreinte = string.Empty;
            int nombreDeClefs = siege != null ? siege.Count : 0;
            // The key count picks the schema: 12 for disc, 11 for face, 10 for rewards, and any
            // other count for the six schema-2 keys. A count that matches none of these fails the
            // next check.
            string[] clefs = nombreDeClefs == 12 ? SeatDiscJsonV32.ClefsDuSiegeSchema5
                : nombreDeClefs == 11 ? SeatFaceJsonV30.ClefsDuSiegeSchema4
                : nombreDeClefs == 10 ? SeatRewardsJsonV29.ClefsDuSiegeSchema3 : ClefsDuSiegeSchema2;
            if (siege == null || siege.Kind != SolvedexJsonKind.Object || nombreDeClefs != clefs.Length
                || siege.FirstUnknownKey(clefs) != null) return "apparences-siege-invalide";
            SolvedexJsonValue valeur = siege.Member("seat");
            // The seat index must be an integer from 0 to MaximumSeatIndex.
            if (valeur.Kind != SolvedexJsonKind.Integer || valeur.Integer < 0
                || valeur.Integer > SeatAppearanceWireV27.MaximumSeatIndex) return "apparences-type-invalide:seat";
            seat = (int)valeur.Integer;
            compte = siege.Member("solvedex_id").Text;
            if (compte == null) return "apparences-type-invalide:solvedex_id";
            SolvedexJsonValue revision = siege.Member("appearance_revision");
            // Zero is accepted here, although the roster only announces revisions of 1 or more.
            if (revision.Kind != SolvedexJsonKind.Integer || revision.Integer < 0 || revision.Integer > uint.MaxValue)
                return "apparences-type-invalide:appearance_revision";
            SolvedexJsonValue cast = siege.Member("fallback_cast_id");
            if (!cast.IsNull && cast.Kind != SolvedexJsonKind.String) return "apparences-type-invalide:fallback_cast_id";
            SolvedexJsonValue corps = siege.Member("body");
            // The body must be JSON null or an object holding exactly id and sha256, both as text.
            if (!corps.IsNull && (!LesTextes(corps, ClefsDuCorps) || corps.Count != 2)) return "apparences-type-invalide:body";
            SolvedexJsonValue slots = siege.Member("slots");
            // Slots must hold exactly the slot names of SeatAppearanceV27, each one present.
            if (slots.Kind != SolvedexJsonKind.Object || slots.Count != SeatAppearanceV27.NombreDEmplacements
                || slots.FirstUnknownKey(SeatAppearanceV27.NomsDesEmplacements) != null) return "apparences-type-invalide:slots";
            var emplacements = new SeatAppearanceSlotV27[SeatAppearanceV27.NombreDEmplacements];
            var placements = new CosmeticPlacement[SeatAppearanceWireV27.PlacementSlotCount];
            bool placementsPoses = false;
            for (int i = 0; i < emplacements.Length; i++)
            {
                string nom = SeatAppearanceV27.NomsDesEmplacements[i];
                SolvedexJsonValue slot = slots.Member(nom);
                // Every slot starts empty, so a JSON null slot stays empty.
                emplacements[i] = SeatAppearanceSlotV27.Vide;
                if (slot.IsNull) continue;
                SolvedexJsonValue placement = slot.Member("placement");
                // The placement key is not counted among the piece's own keys.
                int clefsDeLaPiece = slot.Count - (placement != null ? 1 : 0);
                // A slot is either {"content_key"} alone or {"id","sha256"}; {"id":"x"} fails
                // because it has one key and no content_key. A placement is allowed only on the
                // first placements.Length slots.
                if (!LesTextes(slot, ClefsDeLEmplacement) || (placement != null && i >= placements.Length)
                    || (slot.Member("content_key") != null ? clefsDeLaPiece != 1 : clefsDeLaPiece != 2 || slot.Member("id") == null))
                    return "apparences-type-invalide:slots." + nom;
                emplacements[i] = slot.Member("content_key") != null
                    ? SeatAppearanceSlotV27.DuCatalogue(slot.Member("content_key").Text)
                    : SeatAppearanceSlotV27.Genere(slot.Member("id").Text, slot.Member("sha256").Text);
                if (placement == null) continue;
                if (placement.Kind != SolvedexJsonKind.Array || placement.Count != CosmeticPlacement.NombreDeValeurs)
                    return "apparences-type-invalide:slots." + nom + ".placement";
                // Each axis must be a JSON integer; ranges are left to
                // CosmeticPlacement.TryCreate.
                var axes = new long[CosmeticPlacement.NombreDeValeurs];
                for (int axe = 0; axe < axes.Length; axe++)
                {
                    if (placement.Item(axe).Kind != SolvedexJsonKind.Integer)
                        return "apparences-type-invalide:slots." + nom + ".placement";
                    axes[axe] = placement.Item(axe).Integer;
                }
                string refusDePlacement;
                if (!CosmeticPlacement.TryCreate(axes, out placements[i], out refusDePlacement))
                    refus = refus ?? "seat_appearance_" + refusDePlacement + ":" + nom;
                // Only placements that differ from the default raise the schema.
                placementsPoses |= !placements[i].EstDefaut;
            }

            string forme;
            string refusDeCreation;
            // More than the six schema-2 keys means a rewards block is present. The face and disc
            // are read only once the rewards have been created.
            if (nombreDeClefs > ClefsDuSiegeSchema2.Length)
            {
                string[] cles;
                forme = SeatRewardsJsonV29.LireLaForme(siege, out cles, ref refus);
                if (forme != null) return forme;
                if (!SeatRewardsV29.TryCreate(cles, out recompenses, out refusDeCreation)) refus = refus ?? refusDeCreation;
            }
            if (recompenses != null && nombreDeClefs > SeatRewardsJsonV29.ClefsDuSiegeSchema3.Length)
            {
                ReglagesDuVisageV30 visage;
                forme = SeatFaceJsonV30.LireLaForme(siege, out visage, ref refus);
                if (forme != null) return forme;
                recompenses = recompenses.AvecLeVisage(visage);
            }
            if (recompenses != null && nombreDeClefs > SeatFaceJsonV30.ClefsDuSiegeSchema4.Length)
            {
                string skin;
                forme = SeatDiscJsonV32.LireLaForme(siege, out skin, ref refus);
                if (forme != null) return forme;
                if (!recompenses.TryAvecLeDisque(skin, out recompenses, out refusDeCreation)) refus = refus ?? refusDeCreation;
            }
            // Any refusal returns here with apparence still null.
            if (refus != null) return null;

            // Le schéma de la vue : 2 sous des récompenses ou des placements, 1 sinon.
            byte schema = recompenses != null || placementsPoses
                ? SeatAppearanceWireV27.SchemaVersionPlacements : SeatAppearanceWireV27.SchemaVersion;
            // When TryCreate fails, it writes its reason into refus, which Lire uses to refuse the
            // seat.
            if (!SeatAppearanceV27.TryCreate(schema, seat, (uint)revision.Integer, cast.Text,
                    corps.IsNull ? null : corps.Member("id").Text, corps.IsNull ? null : corps.Member("sha256").Text,
                    emplacements[0], emplacements[1], emplacements[2], emplacements[3],
                    placements[0], placements[1], placements[2], out apparence, out refus)) return null;
            SeatAppearanceV29 complete;
            // Without rewards the V27 digest is used; with rewards the V29 digest covers them too.
            // If V29 creation fails, apparence is cleared and refus is already set.
            if (recompenses == null) empreinte = SeatAppearanceWireV27.DigestHex(apparence);
            else if (SeatAppearanceV29.TryCreate(apparence, recompenses, out complete, out refus))
                empreinte = SeatAppearanceWireV29.DigestHex(complete);
            else apparence = null;
            return null;
        }

        /// <summary>Vrai pour un objet dont les clés sont parmi <paramref name="clefs"/>
        /// et dont chaque valeur, hors placement, est un texte.</summary>
        static bool LesTextes(SolvedexJsonValue objet, string[] clefs)
        {
            // Listed keys may be missing; whether they are required is decided by the caller's key
            // counts.
            if (objet.Kind != SolvedexJsonKind.Object || objet.FirstUnknownKey(clefs) != null) return false;
            for (int i = 0; i < clefs.Length; i++)
            {
                SolvedexJsonValue valeur = objet.Member(clefs[i]);
                // The placement value is skipped here because it is an array, checked separately.
                if (valeur != null && clefs[i] != "placement" && valeur.Kind != SolvedexJsonKind.String) return false;
            }
            return true;
        }
    }
}
