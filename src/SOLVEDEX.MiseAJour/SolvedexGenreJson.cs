/*
 * One-byte tag compared with SolvedexValeurJson.Genre when plans and results are read.
 */
namespace SOLVEDEX.MiseAJour
{
    /// <summary>Genre d'une valeur JSON.</summary>
    public enum SolvedexGenreJson : byte
    {
        Objet = 0,
        Tableau = 1,
        Texte = 2,
        Entier = 3,
        Booleen = 4,
        Nul = 5
    }
}
