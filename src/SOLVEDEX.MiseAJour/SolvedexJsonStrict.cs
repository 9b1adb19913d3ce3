using System.Collections.Generic;
using System.Linq;
using SOLVEDEX.Net.Skeleton;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>Lecture JSON stricte de la mise a jour : le lecteur strict du reseau
    /// (<see cref="SOLVEDEX.Net.Skeleton.SolvedexJsonStrict"/>) sous les noms de ses appelants.</summary>
    public static class SolvedexJsonStrict
    {
        public static bool TryLireOctets(byte[] octets, out SolvedexValeurJson valeur, out string refus)
        {
            SolvedexJsonValue lue;
            // On failure refus holds the network parser's refusal and valeur is null.
            bool lisible = SOLVEDEX.Net.Skeleton.SolvedexJsonStrict.TryParse(octets, out lue, out refus);
            valeur = lisible ? new SolvedexValeurJson(lue) : null;
            return lisible;
        }
    }

    /// <summary>Valeur lue par <see cref="SolvedexJsonStrict"/>.</summary>
    public sealed class SolvedexValeurJson
    {
        /// <summary>Genre de chaque <see cref="SolvedexJsonKind"/>, dans son ordre.</summary>
        static readonly SolvedexGenreJson[] Genres =
        {
            SolvedexGenreJson.Nul, SolvedexGenreJson.Booleen, SolvedexGenreJson.Entier,
            SolvedexGenreJson.Texte, SolvedexGenreJson.Tableau, SolvedexGenreJson.Objet
        };

        readonly SolvedexJsonValue valeur;

        internal SolvedexValeurJson(SolvedexJsonValue valeur)
        {
            this.valeur = valeur;
        }

        /// <summary>
        /// Genres is indexed by the numeric value of Kind, so it must follow SolvedexJsonKind's
        /// declaration order; a kind beyond its length throws IndexOutOfRangeException.
        /// </summary>
        public SolvedexGenreJson Genre => Genres[(int)valeur.Kind];

        /// <summary>Noms des membres d'un objet, dans l'ordre du texte ; vide hors objet.</summary>
        public IReadOnlyList<string> Membres => Genre == SolvedexGenreJson.Objet
            ? valeur.Element.EnumerateObject().Select(p => p.Name).ToList() : new List<string>();

        /// <summary>Le membre nomme d'un objet, ou nul.</summary>
        public SolvedexValeurJson Membre(string nom)
        {
            SolvedexJsonValue membre = valeur.Member(nom);
            return membre == null ? null : new SolvedexValeurJson(membre);
        }

        public string Texte => valeur.Text;
    }
}
