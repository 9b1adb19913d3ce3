using System;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// Une trame du flux temps réel, telle que JsonUtility la restitue.
    /// </summary>
    [Serializable]
    public sealed class SolvedexTempsReelTrame
    {
        public int v;
        public string type = string.Empty;
        public int seq;
        public string connection_id = string.Empty;
        public int heartbeat_seconds;
        public int idle_timeout_seconds;
        public int expires_in_seconds;
        public string[] topics;
        public string topic = string.Empty;
        public string reason = string.Empty;
        public string room = string.Empty;
        public int retry_after_seconds;
        public string code = string.Empty;

        public const string ErreurIllisible = "trame-illisible";
        public const string ErreurVersion = "version";
        public const string ErreurSequence = "seq";
        public const string ErreurPremiereTrame = "premiere-trame-pas-hello";
        public const string ErreurHelloRepete = "hello-repete";
        public const string ErreurHelloInvalide = "hello-invalide";

        /// <summary>
        /// Décode le texte reçu. Une charge qui n’est pas un objet JSON ou une erreur
        /// de JsonUtility donnent échec : aucune trame inventée ne doit exister sur ce
        /// chemin.
        /// </summary>
        public static bool TryLire(string charge, out SolvedexTempsReelTrame trame)
        {
            trame = null;
            if (string.IsNullOrEmpty(charge)) return false;
            string texte = charge.Trim();
            // Only trimmed text framed by braces reaches JsonUtility, so arrays, scalars and stray
            // text fail here; "{}" is the shortest text accepted.
            if (texte.Length < 2 || texte[0] != '{' || texte[texte.Length - 1] != '}') return false;
            try
            {
                trame = UnityEngine.JsonUtility.FromJson<SolvedexTempsReelTrame>(texte);
            }
            catch (Exception)
            {
                trame = null;
                return false;
            }
            if (trame == null) return false;
            // Runs only on a parsed frame, so callers never meet a null string or a null topics
            // array.
            trame.Normaliser();
            return true;
        }

        /// <summary>
        /// Contrôles communs à toutes les trames, dans l’ordre où ils sont rendus. La
        /// première trame doit être le <c>hello</c>, qui ne peut pas être répété.
        /// Retourne null pour accepter, sinon le code du refus.
        /// </summary>
        public static string Verifier(SolvedexTempsReelTrame trame, int dernierSeq, bool helloRecu)
        {
            if (trame == null) return ErreurIllisible;
            if (trame.v != SolvedexTempsReelContrat.Version) return ErreurVersion;
            // Sequence numbers must follow with no gap or repeat: after seq 4 only 5 is accepted,
            // and this is checked before the type.
            if (trame.seq != dernierSeq + 1) return ErreurSequence;
            bool hello = string.Equals(trame.type, "hello", StringComparison.Ordinal);
            if (!helloRecu)
            {
                if (!hello) return ErreurPremiereTrame;
                // A heartbeat below one second is refused, since the tolerated inactivity is
                // derived from it.
                if (trame.heartbeat_seconds < 1) return ErreurHelloInvalide;
                return null;
            }
            if (hello) return ErreurHelloRepete;
            return null;
        }

        /// <summary>
        /// Délai sans signe de vie toléré, en durée horloge : deux battements annoncés
        /// par le serveur, élargi à son délai d’inactivité puis borné à deux minutes.
        /// </summary>
        public static double InactiviteToleree(int heartbeatSeconds, int idleTimeoutSeconds)
        {
            // A negative heartbeat counts as zero. Example: heartbeat 15 and idle timeout 20 give
            // max(20, 30) = 30 seconds, then the cap applies.
            double sousLaBase = 2.0 * Math.Max(0, heartbeatSeconds);
            double sousLeAnnonce = Math.Max((double)idleTimeoutSeconds, sousLaBase);
            return Math.Min(sousLeAnnonce, SolvedexTempsReelContrat.InactiviteMaxiSecondes);
        }

        /// <summary>
        /// Identifiant qui peut entrer dans le journal : la forme annoncée par le
        /// contrat, 32 minuscules hexadécimales, sinon un marqueur constant. Ce que
        /// produit le serveur deviendrait sinon une injection de lignes.
        /// </summary>
        public static string IdentifiantPourLeJournal(string connectionId)
        {
            // 35 characters are "rt_" plus the 32 checked below; uppercase hex digits are refused
            // as well.
            if (string.IsNullOrEmpty(connectionId) || connectionId.Length != 35 || !connectionId.StartsWith("rt_", StringComparison.Ordinal)) return "rt_?";
            for (int i = 3; i < connectionId.Length; i++)
            {
                char c = connectionId[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return "rt_?";
            }
            return connectionId;
        }

        /// <summary>
        /// Ramène les champs chaînes à une valeur non nulle ; un <c>topics</c> absent
        /// devient vide.
        /// </summary>
        private void Normaliser()
        {
            type = type ?? string.Empty;
            connection_id = connection_id ?? string.Empty;
            topic = topic ?? string.Empty;
            reason = reason ?? string.Empty;
            room = room ?? string.Empty;
            code = code ?? string.Empty;
            if (topics == null) topics = new string[0];
            // Null entries inside topics also become empty strings.
            for (int i = 0; i < topics.Length; i++) topics[i] = topics[i] ?? string.Empty;
        }
    }
}
