namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Decide si le client adopte un MATCH_START recu, a partir du roster en cache et du
    /// snapshot recu.
    /// </summary>
    public static class OnlineMatchStartAdoptionPolicy
    {
        /// <summary>Client pret a recevoir le debut du match.</summary>
        public static bool IsClientReadyForMatchStart(
            bool waitingForMatch,
            bool presentationRecue,
            bool payloadMatchmade,
            bool selecting,
            bool preconditionsRecuesEnHandshaking)
        {
            // Any one flag suffices. payloadMatchmade counts only together with selecting or with
            // preconditions received during handshaking.
            return waitingForMatch
                || presentationRecue
                || (payloadMatchmade && selecting)
                || (payloadMatchmade && preconditionsRecuesEnHandshaking);
        }

        /// <summary>
        /// Adoption is signalled by null. Every refusal constant is non-null, so callers test
        /// against null.
        /// </summary>
        public const string Adopt = null;
        public const string RefusedState = "etat-client";
        public const string RefusedAlreadyConsumed = "match-start-deja-consomme";
        public const string RefusedSlotUnassigned = "siege-local-non-attribue";
        public const string RefusedRosterMissing = "aucun-roster-recu";
        public const string RefusedPayloadMissing = "payload-absent";
        public const string RefusedNotFrozen = "roster-non-gele";
        public const string RefusedRevisionRollback = "revision-en-recul";
        public const string RefusedRevisionContentConflict = "contenu-different-a-revision-egale";
        public const string RefusedRegimeMismatch = "regime-de-lobby-different";
        public const string RefusedSeatUnoccupied = "siege-local-absent-du-roster-gele";
        public const string RefusedSeatNotReady = "siege-local-non-pret-dans-le-payload";

        /// <summary>
        /// Renvoie <see cref="Adopt"/> (null) si et seulement si le debut du match est adoptable;
        /// sinon le motif du refus.
        /// </summary>
        public static string Evaluate(
            bool waitingForMatch,
            bool matchStartAlreadyConsumed,
            int localSlot,
            PlayableOnlineCustomGameSnapshot cachedRoster,
            PlayableOnlineCustomGameSnapshot receivedConfig)
        {
            // The check order decides which reason is reported when several apply.
            if (!waitingForMatch)
                return RefusedState;
            if (matchStartAlreadyConsumed)
                return RefusedAlreadyConsumed;
            // Six seats, so only 0..5 are assigned.
            if (localSlot < 0 || localSlot >= 6)
                return RefusedSlotUnassigned;
            if (cachedRoster == null)
                return RefusedRosterMissing;
            if (receivedConfig == null)
                return RefusedPayloadMissing;
            // Snapshot non gele ou non lancable.
            if (!OnlineLobbyLaunchPolicy.IsLaunchable(receivedConfig))
                return RefusedNotFrozen;
            // Revision monotone: pas de recul.
            if (receivedConfig.Revision < cachedRoster.Revision)
                return RefusedRevisionRollback;
            // Meme regime de lobby.
            if (cachedRoster.Matchmade != receivedConfig.Matchmade)
                return RefusedRegimeMismatch;
            // A revision egale, le contenu doit etre le meme.
            if (receivedConfig.Revision == cachedRoster.Revision
                && !cachedRoster.HasSameContent(receivedConfig))
                return RefusedRevisionContentConflict;
            // Le siege local doit etre occupe et pret dans le snapshot recu.
            if (!receivedConfig.IsOccupied(localSlot))
                return RefusedSeatUnoccupied;
            if (!receivedConfig.IsReady(localSlot))
                return RefusedSeatNotReady;
            return null;
        }

        /// <summary>
        /// Ligne de diagnostic d'un refus.
        /// </summary>
        public static string DescribeRefusal(
            string reason,
            string state,
            int localSlot,
            PlayableOnlineCustomGameSnapshot cachedRoster,
            PlayableOnlineCustomGameSnapshot receivedConfig)
        {
            // A missing snapshot prints revision 0, masks 0 and geleRecu=false, which look the
            // same as real zero values.
            return "MATCH_START refuse : cause=" + (reason ?? "aucune")
                + " state=" + (state ?? "inconnu")
                + " slot=" + localSlot
                + " revisionLocale=" + (cachedRoster?.Revision ?? 0u)
                + " revisionRecue=" + (receivedConfig?.Revision ?? 0u)
                + " occupiedRecu=" + (receivedConfig?.OccupiedMask ?? 0)
                + " readyRecu=" + (receivedConfig?.ReadyMask ?? 0)
                + " geleRecu=" + (receivedConfig?.IsFrozen == true);
        }

        /// <summary>
        /// Vrai si le snapshot recu differe du cache courant.
        /// </summary>
        public static bool DivergesFromCache(
            PlayableOnlineCustomGameSnapshot cachedRoster,
            PlayableOnlineCustomGameSnapshot receivedConfig)
        {
            // Either side null counts as diverging.
            return cachedRoster == null
                || receivedConfig == null
                || !cachedRoster.HasSameContent(receivedConfig);
        }
    }
}
