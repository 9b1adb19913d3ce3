/*
 * Gathers the realtime channel's constants: the route and protocol version, the message types, the
 * event subjects with their reasons, the bye and refusal codes, and the timing and size limits.
 * Because they are const fields, their values are compiled into every assembly that reads them, so
 * changing one requires rebuilding those callers.
 */
namespace SOLVEDEX.Online
{
    /// <summary>
    /// Constantes du canal temps réel.
    /// </summary>
    public static class SolvedexTempsReelContrat
    {
        public const string Tag = "SOLVEDEX_TEMPS_REEL";
        public const string Capacite = "realtime";
        /// <summary>
        /// SolvedexTempsReelTransportUwr appends this path to the base URL after trimming its
        /// trailing slashes, so a base URL ending in "/" still yields a single slash before "me".
        /// </summary>
        public const string Route = "/me/realtime/v1";
        public const int Version = 1;

        public const string TypeHello = "hello";
        public const string TypeBattement = "heartbeat";
        public const string TypeEvenement = "event";
        public const string TypeAuRevoir = "bye";

        /// <summary>
        /// Each Sujet constant is followed by its Raison values. Several subjects share the reason
        /// string "changed".
        /// </summary>
        public const string SujetCourrier = "mailbox";
        public const string RaisonCourrierCree = "created";
        public const string RaisonCourrierRevoque = "revoked";
        public const string SujetChat = "chat";
        public const string RaisonChatMessage = "message";
        public const string SujetAmis = "friends";
        public const string RaisonDemandeRecue = "request_received";
        public const string RaisonDemandeAcceptee = "request_accepted";
        public const string SujetEscouade = "party";
        public const string RaisonInvitationDEscouadeRecue = "invitation_received";
        public const string RaisonFileDEscouadeOuverte = "queue_opened";
        public const string RaisonFileDEscouadeFermee = "queue_closed";
        public const string RaisonEscouadeChangee = "changed";
        public const string SujetInvitations = "invitations";
        public const string RaisonInvitationRecue = "received";
        public const string SujetCreations = "creations";
        public const string RaisonCreationChangee = "changed";
        public const string SujetApparence = "appearance";
        public const string RaisonApparenceChangee = "changed";
        public const string SujetCapacites = "capabilities";
        public const string RaisonCapacitesChangees = "changed";

        public const string ByeJetonExpire = "token_expired";
        public const string ByeSessionRevoquee = "session_revoked";
        public const string ByeSupplante = "superseded";
        public const string ByeRedemarrage = "server_restart";
        public const string ByeIndisponible = "unavailable";
        public const string ByeProtocoleRetire = "protocol_retired";

        /// <summary>
        /// A refusal reaches ISolvedexTempsReelRecepteur.SurRefus with the HTTP status and a reason
        /// code extracted from the response body. That code is an empty string when none is
        /// extracted.
        /// </summary>
        public const string RefusVersionRetiree = "realtime_version_retired";
        public const string RefusIndisponible = "realtime_unavailable";
        public const string RefusBearerRequis = "bearer_token_required";
        public const string RefusSessionInvalide = "auth_session_invalid";
        public const string RefusDebit = "realtime_rate_limited";

        /// <summary>
        /// Durations are doubles in seconds; DisjoncteurSecondes is 900 seconds, or 15 minutes.
        /// EchecsAvantDisjoncteur and ReconnexionsImmediatesMaxi are counts, not durations.
        /// </summary>
        public const double AttenteDuHelloSecondes = 10.0;
        public const double InactiviteMaxiSecondes = 120.0;
        public const double ReculDeBaseSecondes = 1.0;
        public const double ReculPlafondSecondes = 60.0;
        public const double RemiseAZeroApresSecondes = 60.0;
        public const int EchecsAvantDisjoncteur = 8;
        public const double DisjoncteurSecondes = 900.0;
        public const double RetryAfterIndisponibleMaxiSecondes = 300.0;
        public const int ReconnexionsImmediatesMaxi = 2;
        public const double FenetreDesReconnexionsImmediatesSecondes = 60.0;
        /// <summary>
        /// 16 * 1024 = 16384 bytes. TamponPrealloueOctets sets the size of the 4096-byte buffer
        /// handed to the Unity download handler.
        /// </summary>
        public const int LongueurMaxiDeLigneOctets = 16 * 1024;
        public const int TamponPrealloueOctets = 4096;

        public const double FiletCouvertSecondes = 300.0;
        public const double FiletCoupeSecondes = 20.0;
        public const double FilPriveCouvertMiniSecondes = 30.0;
        /// <summary>
        /// The échéance bounds span 1 to 20 seconds; the upper bound matches FiletCoupeSecondes.
        /// </summary>
        public const double EcheanceMiniSecondes = 1.0;
        public const double EcheanceMaxiSecondes = 20.0;
    }
}
