/*
 * Holds each seat's published reward set and its revision in shared static state behind one lock,
 * fed either in bulk from the backend or piece by piece from the wire. After a backend
 * publication, wire input is refused until Clear. Each seat's wire rewards arrive as two parts,
 * which are paired by revision and assembled. The result is held pending until the seat's
 * appearance has the same revision, and then RecevoirDuFil or ApparencePubliee publishes it.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    public static class OnlineSeatRecompenses
    {
        public const string Tag = "NET_RECOMPENSES";

        private static readonly object Gate = new object();
        private static readonly SeatRewardsV29[] seats = new SeatRewardsV29[OnlineSessionPolicy.MaximumPlayers];
        private static readonly uint[] revisions = new uint[OnlineSessionPolicy.MaximumPlayers];
        private static readonly SeatRewardsV29[] enAttente = new SeatRewardsV29[OnlineSessionPolicy.MaximumPlayers];
        private static readonly uint[] revisionsEnAttente = new uint[OnlineSessionPolicy.MaximumPlayers];
        private static readonly SeatRewardsPartV29[] visiblesRecues =
            new SeatRewardsPartV29[OnlineSessionPolicy.MaximumPlayers];
        private static readonly SeatRewardsPartV29[] rouesRecues =
            new SeatRewardsPartV29[OnlineSessionPolicy.MaximumPlayers];
        /// <summary>
        /// Records where the current publication came from; Aucune means nothing is published, and
        /// Clear always returns to it.
        /// </summary>
        private static Origine origine = Origine.Aucune;

        private enum Origine { Aucune, Backend, Fil }

        public static bool IsPublished { get { lock (Gate) { return origine != Origine.Aucune; } } }

        /// <summary>
        /// Bit n is set when slot n has a published reward set.
        /// </summary>
        public static byte MasquePublie
        {
            get
            {
                lock (Gate)
                {
                    byte masque = 0;
                    for (int slot = 0; slot < seats.Length; slot++)
                        if (seats[slot] != null)
                            masque |= (byte)(1 << slot);
                    return masque;
                }
            }
        }

        public static void PublierDepuisLeBackend(SeatAppearanceV27[] apparences,
            SeatRewardsV29[] recompenses)
        {
            lock (Gate)
            {
                // Each backend publication first drops all earlier state, including pending and
                // half-received wire data. It sets the origin even when the inputs are null, which
                // still blocks wire input.
                ClearNoLock();
                origine = Origine.Backend;
                if (apparences == null || recompenses == null) return;
                // Only slots present in all three arrays are copied, and a slot whose appearance
                // names a different Seat is skipped.
                int bornes = seats.Length < apparences.Length ? seats.Length : apparences.Length;
                if (recompenses.Length < bornes) bornes = recompenses.Length;
                for (int slot = 0; slot < bornes; slot++)
                {
                    SeatAppearanceV27 apparence = apparences[slot];
                    if (apparence == null || recompenses[slot] == null || apparence.Seat != slot) continue;
                    seats[slot] = recompenses[slot];
                    revisions[slot] = apparence.Revision;
                }
            }
        }

        public static bool RecevoirUnePartieDuFil(SeatRewardsPartV29 partie, out string refus)
        {
            refus = null;
            if (partie == null) { refus = "recompenses-absentes"; return false; }
            int seat = partie.Seat;
            if (seat < 0 || seat >= seats.Length) { refus = "siege-hors-session"; return false; }
            SeatRewardsV29 assemblees;
            lock (Gate)
            {
                if (origine == Origine.Backend) { refus = "backend-fait-autorite"; return false; }
                // The seat's current revision is the higher of its two stored parts, or 0 when
                // neither is stored.
                uint ancienne = Math.Max(visiblesRecues[seat] != null ? visiblesRecues[seat].Revision : 0u,
                    rouesRecues[seat] != null ? rouesRecues[seat].Revision : 0u);
                if (partie.Revision < ancienne) { refus = "revision-perimee"; return false; }
                // A newer revision drops any half-received pair from the older one; e.g. with the
                // Visibles part held at revision 4, a part at revision 5 empties both before it is
                // stored.
                if (partie.Revision > ancienne)
                {
                    visiblesRecues[seat] = null;
                    rouesRecues[seat] = null;
                }
                bool visibles = partie.Partie == PartieDesRecompensesV29.Visibles;
                if ((visibles ? visiblesRecues[seat] : rouesRecues[seat]) != null)
                { refus = "partie-deja-recue"; return false; }
                if (visibles) visiblesRecues[seat] = partie;
                else rouesRecues[seat] = partie;
                if (visiblesRecues[seat] == null || rouesRecues[seat] == null)
                { refus = "en-attente-de-sa-jumelle"; return false; }
                string raison;
                bool assemble = SeatRewardsV29.TryAssembler(visiblesRecues[seat], rouesRecues[seat],
                    out assemblees, out raison);
                // Both parts are dropped after any assembly attempt, successful or not, so a
                // failed pair must arrive again in full.
                visiblesRecues[seat] = null;
                rouesRecues[seat] = null;
                if (!assemble) { refus = "recompenses-inassemblables:" + raison; return false; }
            }
            return RecevoirDuFil(seat, partie.Revision, assemblees, out refus);
        }

        public static bool RecevoirDuFil(int seat, uint revision, SeatRewardsV29 recompenses, out string refus)
        {
            refus = null;
            if (recompenses == null) { refus = "recompenses-absentes"; return false; }
            if (seat < 0 || seat >= seats.Length) { refus = "siege-hors-session"; return false; }
            SeatAppearanceV27 apparence = OnlineSeatApparences.Get(seat);
            lock (Gate)
            {
                if (origine == Origine.Backend) { refus = "backend-fait-autorite"; return false; }
                // When the appearance is missing or at another revision, the rewards are held. A
                // later set replaces the held one only if its revision is higher, so 7 followed by
                // 5 keeps 7.
                if (apparence == null || apparence.Revision != revision)
                {
                    if (enAttente[seat] == null || revision > revisionsEnAttente[seat])
                    {
                        enAttente[seat] = recompenses;
                        revisionsEnAttente[seat] = revision;
                    }
                    refus = "en-attente-de-l-apparence";
                    return false;
                }
                return PublierNoLock(seat, revision, recompenses, out refus);
            }
        }

        /// <summary>
        /// Publishes held rewards only when they wait for exactly this appearance revision.
        /// </summary>
        public static bool ApparencePubliee(int seat, uint revision)
        {
            if (seat < 0 || seat >= seats.Length) return false;
            lock (Gate)
            {
                if (origine == Origine.Backend || enAttente[seat] == null ||
                    revisionsEnAttente[seat] != revision) return false;
                string refus;
                return PublierNoLock(seat, revision, enAttente[seat], out refus);
            }
        }

        private static bool PublierNoLock(int seat, uint revision, SeatRewardsV29 recompenses,
            out string refus)
        {
            refus = null;
            // Revisions must strictly increase per seat; publishing revision 3 over a published
            // revision 3 is refused.
            if (seats[seat] != null && revision <= revisions[seat])
            { refus = "revision-non-superieure"; return false; }
            seats[seat] = recompenses;
            revisions[seat] = revision;
            enAttente[seat] = null;
            revisionsEnAttente[seat] = 0;
            // Any successful wire publication sets the origin to Fil, which IsPublished reports.
            origine = Origine.Fil;
            return true;
        }

        public static SeatRewardsV29 Get(int slot)
        {
            lock (Gate) return slot >= 0 && slot < seats.Length ? seats[slot] : null;
        }
        public static uint Revision(int slot)
        {
            // Empty or out-of-range slots report revision 0.
            lock (Gate) return slot >= 0 && slot < seats.Length && seats[slot] != null ? revisions[slot] : 0;
        }
        public static void Clear() { lock (Gate) ClearNoLock(); }
        private static void ClearNoLock()
        {
            Array.Clear(seats, 0, seats.Length);
            Array.Clear(revisions, 0, revisions.Length);
            Array.Clear(enAttente, 0, enAttente.Length);
            Array.Clear(revisionsEnAttente, 0, revisionsEnAttente.Length);
            Array.Clear(visiblesRecues, 0, visiblesRecues.Length);
            Array.Clear(rouesRecues, 0, rouesRecues.Length);
            origine = Origine.Aucune;
        }
        public static void JournaliserLaPublication(string cote)
        {
            // The mask is read through MasquePublie, which takes the lock on its own.
            Debug.Log("[SOLVEDEXNet] NET_RECOMPENSES_PUBLIEES side=" + cote +
                " masque=" + MasquePublie.ToString());
        }
    }
}
