/* SOLVEDEX
 * Nom: SeatAppearanceWireV32.cs
 * Rôle: Lecture du bloc du visage et du bloc du disque dans l'invite et dans
 *       le fichier d'apparence.
 */
using System;
using SOLVEDEX.Net.Contracts;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>Lecture du bloc <c>disc</c> : le skin posé, clé
    /// du disque porté — <c>{"skin": null}</c> sans disque.</summary>
    internal static class SeatDiscJsonV32
    {
        /// <summary>Clés du siège en schéma 5 : le schéma 4 plus son bloc
        /// <c>disc</c>.</summary>
        internal static readonly string[] ClefsDuSiegeSchema5 = new string[]
        {
            "seat", "solvedex_id", "appearance_revision", "fallback_cast_id", "body", "slots",
            "card", "effects", "creature", "emote_wheel", "face", "disc",
        };

        /// <summary>Clé du bloc disque.</summary>
        internal static readonly string[] ClefsDuDisque = new string[] { "skin" };

        /// <summary>Lit la valeur posée d'un bloc
        /// <c>disc</c> exact — <c>{"skin": null}</c> ou une clé.
        /// Retourne la raison de <b>forme</b> (refus dur), y compris pour un
        /// bloc absent. Une clé refusée est rapportée dans
        /// <paramref name="refusDeValeur"/> et la lecture se poursuit, comme
        /// pour les récompenses.</summary>
        internal static string LireLaForme(SolvedexJsonValue siege, out string skin, ref string refusDeValeur)
        {
            // skin is cleared first, so every early return leaves no disc worn, whether the block
            // is refused or only its key is.
            skin = null;
            SolvedexJsonValue bloc = siege.Member("disc");
            // The block must hold exactly the one key "skin": a missing block, a non-object, or a
            // block with an extra or unknown key is a shape refusal.
            if (bloc == null || bloc.Kind != SolvedexJsonKind.Object
                || bloc.Count != ClefsDuDisque.Length || bloc.FirstUnknownKey(ClefsDuDisque) != null)
            {
                return RefusDeForme;
            }
            SolvedexJsonValue valeur = bloc.Member("skin");
            if (valeur == null)
            {
                return RefusDeForme;
            }
            // An explicit JSON null means no disc is worn and is not a refusal; skin stays null.
            if (valeur.IsNull)
            {
                return null;
            }
            // A non-string skin gets its own type reason rather than the shape refusal, but still
            // stops the read.
            if (valeur.Kind != SolvedexJsonKind.String)
            {
                return "apparences-type-invalide:disc.skin";
            }
            // A refused key is only a value refusal: the read still succeeds with skin left null.
            string refus = SeatRewardsV29.RefusDeCle(valeur.Text, "disc.skin");
            if (refus != null)
            {
                // The ?? keeps the first value refusal already reported for this seat, so a later
                // block never overwrites it.
                refusDeValeur = refusDeValeur ?? refus;
                return null;
            }
            skin = valeur.Text;
            return null;
        }

        internal const string RefusDeForme = "seat_appearance_disc_invalid";
    }

    /// <summary>Lecture du bloc <c>face</c> : trois éléments en tableaux fixes
    /// de cinq valeurs entières, dans l'ordre des éléments et des axes de
    /// <see cref="ReglagesDuVisageV30"/>. Un bloc absent est un refus de forme.</summary>
    internal static class SeatFaceJsonV30
    {
        internal const string RefusDeForme = "seat_appearance_face_invalid";

        /// <summary>Clés du siège en schéma 4 : le schéma 3 plus son bloc
        /// <c>face</c>.</summary>
        internal static readonly string[] ClefsDuSiegeSchema4 = new string[]
        {
            "seat", "solvedex_id", "appearance_revision", "fallback_cast_id", "body", "slots",
            "card", "effects", "creature", "emote_wheel", "face",
        };

        /// <summary>Lit la valeur bornée du bloc
        /// <c>face</c> exact — quinze entiers rangés par élément puis par axe.
        /// Retourne la raison de <b>forme</b> (refus dur, bloc indécodable)
        /// ou <c>null</c> ; une valeur hors bornes est rapportée dans
        /// <paramref name="refusDeValeur"/> et le visage reste celui par défaut.</summary>
        internal static string LireLaForme(SolvedexJsonValue siege, out ReglagesDuVisageV30 visage,
            ref string refusDeValeur)
        {
            // The default face is set before any check, so every return leaves a usable face in
            // visage.
            visage = ReglagesDuVisageV30.Defaut;
            SolvedexJsonValue bloc = siege.Member("face");
            if (bloc == null || bloc.Kind != SolvedexJsonKind.Object
                || bloc.Count != ReglagesDuVisageV30.NombreDElements || bloc.FirstUnknownKey(ReglagesDuVisageV30.NomsDesElements) != null)
            {
                return RefusDeForme;
            }
            // Values are stored flat, element by element: index = element * NombreDAxes + axis, so
            // with five axes element 2, axis 3 lands at 13.
            long[] valeurs = new long[ReglagesDuVisageV30.NombreDeValeurs];
            for (int element = 0; element < ReglagesDuVisageV30.NombreDElements; element++)
            {
                SolvedexJsonValue ligne = bloc.Member(ReglagesDuVisageV30.NomsDesElements[element]);
                // Each element must be an array of exactly NombreDAxes integers; a missing row, a
                // wrong kind or a wrong length is a shape refusal.
                if (ligne == null || ligne.Kind != SolvedexJsonKind.Array || ligne.Count != ReglagesDuVisageV30.NombreDAxes)
                {
                    return RefusDeForme;
                }
                for (int axe = 0; axe < ReglagesDuVisageV30.NombreDAxes; axe++)
                {
                    SolvedexJsonValue valeur = ligne.Item(axe);
                    if (valeur == null || valeur.Kind != SolvedexJsonKind.Integer)
                    {
                        return RefusDeForme;
                    }
                    valeurs[element * ReglagesDuVisageV30.NombreDAxes + axe] = valeur.Integer;
                }
            }
            // Bounds are checked only after the whole block decodes, so a shape refusal always
            // takes priority over a value refusal. Only the first out-of-range value is named:
            // index 13 maps back to element 13 / 5 = 2 and axis 13 % 5 = 3.
            for (int indice = 0; indice < valeurs.Length; indice++)
            {
                if (ReglagesDuVisageV30.RefusDeValeur(indice, valeurs[indice]) != null)
                {
                    refusDeValeur = refusDeValeur ?? "seat_appearance_face_value_out_of_range:"
                        + ReglagesDuVisageV30.NomsDesElements[indice / ReglagesDuVisageV30.NombreDAxes] + "."
                        + ReglagesDuVisageV30.NomsDesAxes[indice % ReglagesDuVisageV30.NombreDAxes];
                    return null;
                }
            }
            string refus;
            // TryCreate can still refuse after every value passes its bounds; the default face is
            // then restored, because the out parameter may already hold another value.
            if (!ReglagesDuVisageV30.TryCreate(valeurs, out visage, out refus))
            {
                refusDeValeur = refusDeValeur ?? refus;
                visage = ReglagesDuVisageV30.Defaut;
            }
            return null;
        }
    }
}
