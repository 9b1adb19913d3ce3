using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Fait net des apparences par siege d'une session : cote serveur il detient ce que le
    /// Backend a publie, cote client ce que le serveur a annonce sur le fil. Le fait ne
    /// traverse jamais deux sessions.
    /// </summary>
    public static class OnlineSeatApparences
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Indexed by seat. A slot only ever holds an appearance whose Seat equals its index,
        /// because both publish paths check this.
        /// </summary>
        private static readonly SeatAppearanceV27[] seats = new SeatAppearanceV27[OnlineSessionPolicy.MaximumPlayers];
        private static Origine origine = Origine.Aucune;

        /// <summary><c>"NET_APPARENCE"</c> : la famille des lignes de publication.</summary>
        public const string Tag = "NET_APPARENCE";

        /// <summary>Vrai des qu'une publication a eu lieu — Backend ou fil.</summary>
        public static bool IsPublished { get { lock (Gate) return origine != Origine.Aucune; } }

        /// <summary>
        /// Masque des sieges ou une apparence est publiee (bit 0 = siege 0).
        /// <see cref="IsPublished"/> peut etre vrai alors que ce masque vaut zero.
        /// </summary>
        public static byte MasquePublie
        {
            get
            {
                lock (Gate)
                {
                    byte masque = 0;
                    for (int seat = 0; seat < seats.Length; seat++)
                        if (seats[seat] != null) masque |= (byte)(1 << seat);
                    return masque;
                }
            }
        }

        /// <summary>
        /// Cote Backend : remplace le fait par les apparences verifiees. <paramref name="verifiees"/>
        /// peut etre null ; seules les entrees dont le siege correspond a leur indice sont retenues.
        /// </summary>
        public static void PublierDepuisLeBackend(SeatAppearanceV27[] verifiees)
        {
            lock (Gate)
            {
                // Clearing first makes a Backend publication replace everything, including entries
                // from the wire. The origin is set even when the input is null, so IsPublished
                // becomes true with a zero mask.
                ClearNoLock();
                origine = Origine.Backend;
                if (verifiees == null) return;
                for (int i = 0; i < verifiees.Length && i < seats.Length; i++)
                {
                    SeatAppearanceV27 apparence = verifiees[i];
                    // Une entree qui porte un autre siege que sa place est ignoree.
                    if (apparence != null && apparence.Seat == i) seats[i] = apparence;
                }
            }
        }

        /// <summary>
        /// Cote client : publie une apparence venue du fil. Le Backend reste souverain s'il a
        /// deja publie. Une apparence dont la revision n'est pas superieure a celle deja
        /// publiee pour ce siege est refusee.
        /// </summary>
        public static bool PublierDepuisLeFil(SeatAppearanceV27 apparence, out string refus)
        {
            refus = null;
            lock (Gate)
            {
                // Once the Backend has published, every wire attempt is refused until Clear.
                if (origine == Origine.Backend) { refus = "backend-fait-autorite"; return false; }
                if (apparence == null) { refus = "apparence-absente"; return false; }
                int seat = apparence.Seat;
                if (seat < 0 || seat >= seats.Length) { refus = "siege-hors-session"; return false; }
                SeatAppearanceV27 existant = seats[seat];
                // The first entry for a seat is accepted at any revision. An equal revision is
                // refused, so a replayed message changes nothing.
                if (existant != null && apparence.Revision <= existant.Revision)
                {
                    refus = "revision-non-superieure";
                    return false;
                }
                seats[seat] = apparence;
                // The origin moves to Fil only on an accepted entry. A refused one leaves
                // IsPublished as it was.
                origine = Origine.Fil;
                return true;
            }
        }

        public static SeatAppearanceV27 Get(int slot)
        {
            // An out-of-range slot yields null instead of throwing.
            lock (Gate) return slot >= 0 && slot < seats.Length ? seats[slot] : null;
        }

        /// <summary>Nouvelle session : le fait ne traverse jamais deux sessions.</summary>
        public static void Clear()
        {
            lock (Gate) ClearNoLock();
        }

        private static void ClearNoLock()
        {
            // Resetting the origin to Aucune lets the wire publish again after a Backend session.
            System.Array.Clear(seats, 0, seats.Length);
            origine = Origine.Aucune;
        }

        private enum Origine { Aucune, Backend, Fil }

        /// <summary>
        /// Telemetrie du fait publie — la meme ligne cote Backend et cote client : le masque
        /// des sieges portant une apparence.
        /// </summary>
        public static void JournaliserLaPublication(string cote)
        {
            // MasquePublie takes the lock on its own, so the logged mask is a snapshot that may
            // already be stale.
            Debug.Log("[SOLVEDEXNet] NET_APPARENCE_PUBLIEES side=" + cote
                + " masque=" + MasquePublie);
        }
    }
}
