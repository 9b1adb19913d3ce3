/*
 * Keeps one loadout per seat for six seats under a single lock, with an origin tag that decides
 * which publications are accepted. Roster or custom-launch publication first clears everything,
 * including OnlineSeatApparences and OnlineSeatRecompenses, then marks the data as roster-sourced.
 * Backend appearances may only overlay data from that source, and wire publication is accepted
 * only while it is absent. Get hides unserved seats behind Absent. The hat resolver installed by
 * the scene is called outside the lock, and its failures are reduced to index 0.
 */
using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Client cote scene: tenues des sieges du match, publiees depuis le snapshot gele.
    /// </summary>
    public static class OnlineMatchmadeLoadouts
    {
        /// <summary>
        /// Roster blocks wire publications and is required for backend appearances; Fil lets
        /// further wire seats accumulate.
        /// </summary>
        private enum Origine
        {
            // Rien n'est publie.
            Aucune,
            // Publication depuis le roster gele ou le lancement; source autoritaire.
            Roster,
            // Publication siege par siege depuis le reseau.
            Fil
        }

        public const string Tag = "MATCHMADE_LOADOUT";

        private static readonly object Gate = new object();
        /// <summary>
        /// Indexed by seat slot 0..5; every clear refills all entries with Absent.
        /// </summary>
        private static readonly MatchmadeSeatLoadoutV26[] seats =
            new MatchmadeSeatLoadoutV26[6];
        private static Origine origine = Origine.Aucune;

        /// <summary>
        /// Resolveur de chapeau gameplay installe par la scene.
        /// </summary>
        private static System.Func<MatchmadeSeatLoadoutV26, int> gameplayHatResolver;

        public static bool IsPublished
        {
            get { lock (Gate) { return origine != Origine.Aucune; } }
        }

        /// <summary>
        /// Bit n is set when seat n is served; for example, seats 0 and 2 served give 0b101 = 5.
        /// </summary>
        public static byte PublishedSeatMask
        {
            get
            {
                lock (Gate)
                {
                    byte mask = 0;
                    for (int slot = 0; slot < seats.Length; slot++)
                    {
                        if (seats[slot].Servi)
                            mask |= (byte)(1 << slot);
                    }
                    return mask;
                }
            }
        }
            

        /// <summary>
        /// Publication depuis le roster gele: seuls les sieges servis sont retenus.
        /// </summary>
        public static void PublishFromRoster(MatchmadeRoster roster)
        {
            lock (Gate)
            {
                // Clearing first means seats the roster does not serve end up Absent instead of
                // keeping older values; a null roster leaves everything cleared with origin
                // Aucune.
                Clear_NoLock();
                if (roster == null)
                    return;
                int served = 0;
                // Bounded by both the roster seat count and the six local seats, so extra roster
                // seats are ignored.
                for (int slot = 0; slot < roster.SeatCount && slot < seats.Length; slot++)
                {
                    MatchmadeSeatLoadoutV26 delivered = roster.Seat(slot).Loadout;
                    if (!delivered.Servi)
                        continue;
                    seats[slot] = delivered.Normalise();
                    served++;
                }
                // Set even when no seat was served, so wire publications are refused from here on
                // until Clear.
                origine = Origine.Roster;
                UnityEngine.Debug.Log(
                    "[SOLVEDEXNet] MATCHMADE_LOADOUT_PUBLISHED source=roster seats=" + roster.SeatCount
                    + " served=" + served);
            }
        }

        /// <summary>
        /// Publication depuis le lancement d'une partie personnalisee.
        /// </summary>
        public static void PublishFromCustomLaunch(MatchmadeSeatLoadoutV26[] vues)
        {
            lock (Gate)
            {
                Clear_NoLock();
                int served = 0;
                // A null or short array still results in a cleared, roster-sourced publication.
                for (int slot = 0; vues != null && slot < vues.Length && slot < seats.Length; slot++)
                {
                    if (!vues[slot].Servi)
                        continue;
                    seats[slot] = vues[slot].Normalise();
                    served++;
                }
                origine = Origine.Roster;
                UnityEngine.Debug.Log(
                    "[SOLVEDEXNet] MATCHMADE_LOADOUT_PUBLISHED source=custom-launch served=" + served);
            }
        }

        /// <summary>
        /// Complete les tenues avec les apparences du backend; refuse tant que le roster
        /// n'est pas publie.
        /// </summary>
        public static bool PublishFromBackendAppearances(
            MatchmadeSeatLoadoutV26[] vues)
        {
            lock (Gate)
            {
                // Only data already sourced from the roster may be completed, so a wire-only
                // publication is refused here.
                if (origine != Origine.Roster)
                {
                    UnityEngine.Debug.LogWarning(
                        "[SOLVEDEXNet] MATCHMADE_LOADOUT_APPEARANCES_REFUSED reason=roster-not-published");
                    return false;
                }

                int served = 0;

                // Unlike roster publication this does not clear first: unserved entries leave the
                // existing seat as it was, and the origin stays Roster.
                for (int slot = 0;
                    vues != null && slot < vues.Length && slot < seats.Length;
                    slot++)
                {
                    if (!vues[slot].Servi)
                        continue;

                    seats[slot] = vues[slot].Normalise();
                    served++;
                }

                UnityEngine.Debug.Log(
                    "[SOLVEDEXNet] MATCHMADE_LOADOUT_PUBLISHED source=backend-appearances served="
                    + served);

                return true;
            }
        }

        /// <summary>
        /// Publication d'un siege recu par le reseau; refusee si le roster fait autorite.
        /// </summary>
        public static bool PublishFromWire(int slot, MatchmadeSeatLoadoutV26 loadout)
        {
            lock (Gate)
            {
                // Once the roster is authoritative, wire data cannot overwrite any seat until
                // Clear.
                if (origine == Origine.Roster)
                {
                    UnityEngine.Debug.LogWarning(
                        "[SOLVEDEXNet] MATCHMADE_LOADOUT_WIRE_REFUSED reason=roster-is-authoritative slot="
                        + slot);
                    return false;
                }
                if (slot < 0 || slot >= seats.Length)
                {
                    UnityEngine.Debug.LogWarning(
                        "[SOLVEDEXNet] MATCHMADE_LOADOUT_WIRE_REFUSED reason=slot-out-of-range slot=" + slot);
                    return false;
                }
                if (!loadout.Servi)
                {
                    UnityEngine.Debug.LogWarning(
                        "[SOLVEDEXNet] MATCHMADE_LOADOUT_WIRE_REFUSED reason=not-served slot=" + slot);
                    return false;
                }
                seats[slot] = loadout.Normalise();
                // Marks the data as wire-sourced; other seats keep their current values, so
                // successive wire seats build up one by one.
                origine = Origine.Fil;
                return true;
            }
        }

        /// <summary>
        /// Tenue publiee du siege, ou <see cref="MatchmadeSeatLoadoutV26.Absent"/>.
        /// </summary>
        public static MatchmadeSeatLoadoutV26 Get(int slot)
        {
            lock (Gate)
            {
                if (slot < 0 || slot >= seats.Length)
                    return MatchmadeSeatLoadoutV26.Absent;
                // A stored unserved entry is reported as Absent, the same as an out-of-range slot.
                return seats[slot].Servi ? seats[slot] : MatchmadeSeatLoadoutV26.Absent;
            }
        }

        public static void Clear()
        {
            lock (Gate)
            {
                Clear_NoLock();
            }
        }

        /// <summary>
        /// Efface les tenues ainsi que <see cref="OnlineSeatApparences"/> et
        /// <see cref="OnlineSeatRecompenses"/>.
        /// </summary>
        private static void Clear_NoLock()
        {
            for (int slot = 0; slot < seats.Length; slot++)
                seats[slot] = MatchmadeSeatLoadoutV26.Absent;
            origine = Origine.Aucune;
            // Every roster or launch publication and every Clear also wipes these two seat stores,
            // tying their lifetime to this one.
            OnlineSeatApparences.Clear();
            OnlineSeatRecompenses.Clear();
        }

        /// <summary>
        /// Installe le resolveur de chapeau gameplay.
        /// </summary>
        public static void InstallGameplayHatResolver(System.Func<MatchmadeSeatLoadoutV26, int> resolver)
        {
            // Passing null uninstalls the resolver; the log runs after the lock is released.
            lock (Gate) { gameplayHatResolver = resolver; }
            UnityEngine.Debug.Log(
                "[SOLVEDEXNet] MATCHMADE_LOADOUT_HAT_RESOLVER_INSTALLED present=" + (resolver != null));
        }

        public static bool HasGameplayHatResolver
        {
            get { lock (Gate) { return gameplayHatResolver != null; } }
        }

        /// <summary>
        /// Index de chapeau gameplay d'une tenue; 0 si la tenue n'est pas servie, si le
        /// resolveur manque ou echoue, ou si l'index est hors bornes.
        /// </summary>
        public static int ResolveGameplayHatIndex(MatchmadeSeatLoadoutV26 loadout)
        {
            // Same rules as the overload below, with the source discarded.
            return ResolveGameplayHatIndex(loadout, out _);
        }

        public static int ResolveGameplayHatIndex(
            MatchmadeSeatLoadoutV26 loadout,
            out string source)
        {
            System.Func<MatchmadeSeatLoadoutV26, int> resolver;
            // The resolver is read under the lock and then called outside it, so a slow resolver
            // does not hold Gate.
            lock (Gate)
                resolver = gameplayHatResolver;
            // The checks run in order, and the first one that fails sets the source reported with
            // the 0 result.
            if (!loadout.Servi)
            {
                source = "tenue-non-servie";
                return 0;
            }
            if (resolver == null)
            {
                source = "resolveur-absent";
                return 0;

            }
            int brut;
            try
            {
                // An exception from the resolver becomes 0, with the exception type name appended
                // to the source.
                brut = resolver(loadout);
            }
            catch (Exception erreur)
            {
                source = "resolveur-en-echec:" + erreur.GetType().Name;
                return 0;

            }
            // An out-of-range result, for example a resolver returning 999, yields 0 with source
            // "index-hors-borne:999".
            if (!PlayableOnlineCustomGameSnapshot.IsHatIndexValid(brut))
            {
                source = "index-hors-borne:" + brut;
                return 0;

            }
            source = "tenue";
            return brut;
        }
    }
}
