using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// Lecture des champs de premier niveau d'un objet JSON, dans l'ordre du texte : chaque lecteur de
    /// politique décide lui-même de ses champs. Une clé répétée reste répétée ; le lecteur garde la dernière.
    /// </summary>
    public static class SolvedexLecteurDePolitiqueDeCoquille
    {
        public readonly struct ChampDePremierNiveau
        {
            public readonly string Nom;

            /// <summary>Le texte déséchappé d'une chaîne, sinon le JSON brut de la valeur.</summary>
            public readonly string Valeur;

            public readonly bool EstUneStructure;
            public readonly bool EstUnTexte;
            public readonly bool EstUnNombre;

            /// <summary>
            /// The three flags are exclusive; true, false and null leave all three false, and
            /// Valeur then holds their raw JSON text.
            /// </summary>
            public ChampDePremierNiveau(string nom, JsonElement valeur)
            {
                Nom = nom;
                EstUnTexte = valeur.ValueKind == JsonValueKind.String;
                EstUnNombre = valeur.ValueKind == JsonValueKind.Number;
                EstUneStructure = valeur.ValueKind == JsonValueKind.Object || valeur.ValueKind == JsonValueKind.Array;
                Valeur = EstUnTexte ? valeur.GetString() : valeur.GetRawText();
            }
        }

        /// <summary>
        /// Les membres de l'objet ; <paramref name="lisible"/> reste faux, la liste vide, quand le texte
        /// n'est pas un objet JSON.
        /// </summary>
        public static List<ChampDePremierNiveau> ChampsDePremierNiveau(string json, ref bool lisible)
        {
            List<ChampDePremierNiveau> champs = new List<ChampDePremierNiveau>();
            lisible = false;
            try
            {
                // A null text is parsed as an empty one, which throws and ends with lisible left
                // false.
                using (JsonDocument document = JsonDocument.Parse(json ?? string.Empty))
                {
                    if (document.RootElement.ValueKind != JsonValueKind.Object) return champs;
                    foreach (JsonProperty membre in document.RootElement.EnumerateObject())
                        champs.Add(new ChampDePremierNiveau(membre.Name, membre.Value));
                }
            }
            catch (Exception)
            {
                // Any parse failure yields an empty list, never a partial one.
                champs.Clear();
                return champs;
            }
            // Set only once the whole object has been read and the document released.
            lisible = true;
            return champs;
        }
    }
}
