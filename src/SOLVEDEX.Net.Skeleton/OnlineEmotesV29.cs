/*
 * Declares the EmoteJoueeV29 record, the seven-value EtatDuJoueurPourEmoteV29 enum and the
 * two-value PartieDesRecompensesV29 enum, all plain data.
 */
namespace SOLVEDEX.Net.Skeleton
{
    public struct EmoteJoueeV29
    {
        public int Siege;
        public string Cle;
        public uint InstantServeur;
        public double RecueA;
        public bool EstLocale;
    }

    /// <summary>
    /// Zero is Montrable, so a defaulted state holds that value.
    /// </summary>
    public enum EtatDuJoueurPourEmoteV29 : byte
    {
        Montrable = 0,
        Absent = 1,
        Mort = 2,
        Cache = 3,
        DansLOmbre = 4,
        Deguise = 5,
        Leurre = 6
    }

    public enum PartieDesRecompensesV29 : byte
    {
        Visibles = 0,
        Roue = 1
    }
}
