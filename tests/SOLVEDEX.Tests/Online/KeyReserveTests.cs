/*
 * Checks the match-creation retry rule and the key reserves. A reserve takes a generator and an
 * optional scheduler. Preparer starts a generation, Prendre hands out a value and reports through
 * Source how it was obtained, and Vider drops and disposes what is held. JoinEphemeralKeyReserve
 * is a shared static reserve for rejoin keys.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Online;
using Xunit;

namespace SOLVEDEX.Tests
{
    public class OnlineRetryAndKeyReserveTests
    {
        /// <summary>
        /// Records its own disposal, so the test can see that Vider disposes the value it drops.
        /// </summary>
        private sealed class Jeton : IDisposable
        {
            public bool Jete;
            public void Dispose() { Jete = true; }
        }

        [Fact]
        public void AMatchCreationIsRetriedOnceAndOnlyAfterA502MatchStartFailed()
        {
            // Only attempt 1 after a 502 with match_start_failed is retried. Attempt 2, another
            // code or another status is not.
            Assert.True(SolvedexRelanceDeCreation.DoitRelancer(502, "match_start_failed", 1));
            Assert.False(SolvedexRelanceDeCreation.DoitRelancer(502, "match_start_failed", 2));
            Assert.False(SolvedexRelanceDeCreation.DoitRelancer(502, "bad_gateway", 1));
            Assert.False(SolvedexRelanceDeCreation.DoitRelancer(503, "match_start_failed", 1));
        }

        [Fact]
        public void TheRejoinKeyIsPreparedInTheBackgroundThenTakenFromTheReserve()
        {
            // Empties the static reserve so the first call starts with no key prepared.
            JoinEphemeralKeyReserve.Vider();
            bool asked = false;
            // With no key ready, the call returns true and sets asked. Once Prete is true, the
            // same call returns false.
            Assert.True(JoinEphemeralKeyReserve.ClefDeRetourEnAttente(ref asked));
            Assert.True(asked);
            // Generation runs in the background, so the test spins for up to 30 s.
            Assert.True(SpinWait.SpinUntil(() => JoinEphemeralKeyReserve.Prete, 30000));
            Assert.False(JoinEphemeralKeyReserve.ClefDeRetourEnAttente(ref asked));
            using (JoinEphemeralKey key = JoinEphemeralKeyReserve.Prendre()) Assert.NotEmpty(key.ExportPublicKeySpki());
            // Prendre removes the key, so the reserve is no longer ready afterwards.
            Assert.False(JoinEphemeralKeyReserve.Prete);
        }

        [Fact]
        public void TheReserveWaitsForTheGenerationInFlightFallsBackToSynchronousAndDisposesWhatItDrops()
        {
            ReserveDeClef<Jeton>.Source source;
            // The scheduler waits 200 ms before generating, so Prendre called at once finds the
            // generation in flight and waits, giving Source.Attente.
            ReserveDeClef<Jeton> slow = new ReserveDeClef<Jeton>(() => new Jeton(),
                generer => Task.Delay(200).ContinueWith(t => generer()), null);
            slow.Preparer();
            Assert.NotNull(slow.Prendre(out source));
            Assert.Equal(ReserveDeClef<Jeton>.Source.Attente, source);

            // A faulted task from the scheduler still yields a value, because Prendre calls the
            // generator itself, giving Source.Synchrone.
            ReserveDeClef<Jeton> failing = new ReserveDeClef<Jeton>(() => new Jeton(),
                generer => Task.FromException<Jeton>(new InvalidOperationException()), null);
            failing.Preparer();
            Assert.NotNull(failing.Prendre(out source));
            Assert.Equal(ReserveDeClef<Jeton>.Source.Synchrone, source);

            Jeton ready = new Jeton();
            ReserveDeClef<Jeton> reserve = new ReserveDeClef<Jeton>(() => ready);
            reserve.Preparer();
            Assert.True(SpinWait.SpinUntil(() => reserve.Prete, 5000));
            // Vider drops the ready value and must dispose it.
            reserve.Vider();
            Assert.True(ready.Jete);
        }
    }
}
