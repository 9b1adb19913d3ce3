/*
 * Exposes one process-wide reserve of join ephemeral keys to Unity code. Preparer starts a
 * background generation. Prendre returns a key and logs where it came from: the reserve, a wait on
 * a generation, or a synchronous build. ClefDeRetourEnAttente drives a rejoin campaign's polling
 * through a caller-owned flag. The reserve's launcher is SuiviDesGenerations.Lancer, so each
 * background generation is counted in GenerationsDeFondEnVol until its delegate returns or throws.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using SOLVEDEX.Net.Attestation;
using UnityEngine;
using UnityDebug = UnityEngine.Debug;
using SysStopwatch = System.Diagnostics.Stopwatch;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// Passerelle étroite entre le fil principal Unity et la réserve de clef éphémère : une
    /// préparation hors fil principal et une prise non bloquante au moment du rejoin.
    /// </summary>
    public static class JoinEphemeralKeyReserve
    {
        public const string Tag = "JOIN_KEY_RESERVE";

        /// <summary>Générations démarrées mais non terminées.</summary>
        public static int GenerationsDeFondEnVol { get { return suivi.EnVol; } }

        public static bool Prete { get { return reserve.Prete; } }
        public static bool EnPreparation { get { return reserve.EnPreparation; } }
        public static bool PreparationEnFondPossible { get { return true; } }

        public static void Preparer()
        {
            reserve.Preparer();
        }

        public static JoinEphemeralKey Prendre()
        {
            // Elapsed time is logged only for the wait and synchronous paths, where Prendre may
            // block; the reserve path logs no duration.
            SysStopwatch mesure = SysStopwatch.StartNew();
            ReserveDeClef<JoinEphemeralKey>.Source source;
            JoinEphemeralKey cle = reserve.Prendre(out source);
            switch (source)
            {
                case ReserveDeClef<JoinEphemeralKey>.Source.Reserve:
                    UnityDebug.Log("[SOLVEDEXOnline] " + Tag + " source=reserve"); break;
                case ReserveDeClef<JoinEphemeralKey>.Source.Attente:
                    UnityDebug.Log("[SOLVEDEXOnline] " + Tag + " source=attente ms=" + mesure.ElapsedMilliseconds); break;
                default:
                    UnityDebug.Log("[SOLVEDEXOnline] " + Tag + " source=synchrone ms=" + mesure.ElapsedMilliseconds); break;
            }
            return cle;
        }

        /// <summary>
        /// Indique s'il faut encore attendre la clef de retour et lance au besoin sa préparation
        /// en fond. Une campagne dont la préparation s'est terminée sans clef n'attend plus.
        /// </summary>
        public static bool ClefDeRetourEnAttente(ref bool demandeeParCetteCampagne)
        {
            bool prete, enPreparation;
            // Both flags are read under one lock, so a generation that finishes between two
            // separate reads cannot yield an inconsistent pair.
            reserve.LireLEtat(out prete, out enPreparation);
            if (prete)
            {
                demandeeParCetteCampagne = false;
                return false;
            }
            if (enPreparation)
                return true;
            // Reaching here with the flag set means this campaign's own preparation ended without
            // storing a key (failed, null result, or emptied by Vider). The campaign stops waiting
            // and the caller generates on the spot.
            if (demandeeParCetteCampagne)
            {
                demandeeParCetteCampagne = false;
                UnityDebug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_REJOIN_KEY_BACKGROUND_EMPTY " +
                    "consequence=generation-sur-place");
                return false;
            }
            if (!PreparationEnFondPossible)
                return false;
            Preparer();
            // The flag mirrors whether a generation is now in flight, so the next call can tell a
            // preparation that finished empty from one that was never started.
            demandeeParCetteCampagne = EnPreparation;
            if (demandeeParCetteCampagne)
                UnityDebug.Log(
                    "[SOLVEDEXNet] PLAYABLE_REJOIN_KEY_BACKGROUND action=preparation-hors-fil-principal");
            return demandeeParCetteCampagne;
        }

        public static void Vider()
        {
            reserve.Vider();
        }

        private static readonly SuiviDesGenerations suivi = new SuiviDesGenerations();
        /// <summary>
        /// suivi is declared first, so it is already initialized when its Lancer method group is
        /// bound here. The null scheduler makes the reserve run its completion on
        /// TaskScheduler.Default.
        /// </summary>
        private static readonly ReserveDeClef<JoinEphemeralKey> reserve =
            new ReserveDeClef<JoinEphemeralKey>(
                JoinEphemeralKey.Create,
                suivi.Lancer,
                null);

        /// <summary>Compteur atomique de travaux encore potentiellement vivants.</summary>
        private sealed class SuiviDesGenerations
        {
            private int enVol;

            public int EnVol { get { return System.Threading.Volatile.Read(ref enVol); } }

            public System.Threading.Tasks.Task<JoinEphemeralKey> Lancer(Func<JoinEphemeralKey> generation)
            {
                // The count is incremented before Task.Run so no task goes uncounted. The inner
                // finally decrements when generation returns or throws, and the catch decrements
                // if Task.Run itself throws, keeping the counter balanced.
                System.Threading.Interlocked.Increment(ref enVol);
                try
                {
                    return System.Threading.Tasks.Task.Run(delegate
                    {
                        try { return generation(); }
                        finally { System.Threading.Interlocked.Decrement(ref enVol); }
                    });
                }
                catch
                {
                    System.Threading.Interlocked.Decrement(ref enVol);
                    throw;
                }
            }
        }
    }
}
