/*
 * Lists the phases of the realtime channel's connection lifecycle.
 */
namespace SOLVEDEX.Online
{
    public enum SolvedexTempsReelPhase
    {
        Inactif,
        Connexion,
        Connecte,
        Attente,
        Suspendu,
    }
}
