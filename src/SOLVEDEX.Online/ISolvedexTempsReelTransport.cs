/*
 * Abstracts the realtime channel's transport: a transport opens a connection, and the caller pumps
 * that connection with a receiver that gets liveness, frame, refusal, end and protocol-error
 * callbacks, or abandons it.
 */
namespace SOLVEDEX.Online
{
    public interface ISolvedexTempsReelTransport
    {
        ISolvedexTempsReelConnexion Ouvrir(string baseUrl, string bearer, string deviceId);
    }

    public interface ISolvedexTempsReelConnexion
    {
        void Pomper(ISolvedexTempsReelRecepteur recepteur);
        void Abandonner();
    }

    public interface ISolvedexTempsReelRecepteur
    {
        void SurSigneDeVie();
        void SurTrame(string charge);
        void SurRefus(long statut, string reasonCode, int retryAfterSecondes);
        void SurFin(string detail);
        void SurErreurDeProtocole(string detail);
    }
}
