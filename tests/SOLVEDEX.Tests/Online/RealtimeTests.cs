using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Backend;
using SOLVEDEX.Online;
using Xunit;

namespace SOLVEDEX.Tests
{
    public class OnlineRealtimeTests
    {
        [Fact]
        public void TheChannelConnectsDeliversAndBacksOffThroughTheRealTransport()
        {
            // Horloge reads this stopwatch, so the channel's waits pass in real seconds while
            // pumping.
            Stopwatch clock = Stopwatch.StartNew();
            List<string> journal = new List<string>();
            List<string> events = new List<string>();
            string[] topics = null;
            // Hasard is fixed at 0.0 and Rotation answers false at once, so the channel's inputs
            // do not change from run to run.
            using (BackendStandIn backend = BackendStandIn.Start())
            {
                // The dependencies as the game's MonoBehaviour hands them in.
                SolvedexTempsReelEtat etat = new SolvedexTempsReelEtat(new SolvedexTempsReelDependances
                {
                    Horloge = () => clock.Elapsed.TotalSeconds,
                    Hasard = () => 0.0,
                    Transport = new SolvedexTempsReelTransportUwr(),
                    Bearer = () => "jeton",
                    Rotation = fini => fini(false),
                    CapaciteOuverte = () => true,
                    SessionVivante = () => true,
                    GenerationDeSession = () => 1,
                    BaseUrl = () => backend.BaseUrl,
                    DeviceId = () => "appareil",
                    Hello = (sujets, instant) => topics = sujets,
                    Evenement = (sujet, raison, salon) => events.Add(sujet + ":" + raison),
                    Journal = journal.Add
                });
                // Pumps every 5 ms until the condition holds. After 20 s it fails and shows the
                // channel's Etat() dump.
                Action<Func<bool>> pumpUntil = done =>
                {
                    Stopwatch limit = Stopwatch.StartNew();
                    while (!done())
                    {
                        Assert.True(limit.Elapsed.TotalSeconds < 20, etat.Etat());
                        etat.Pomper();
                        Thread.Sleep(5);
                    }
                };

                // The next single connect is refused with 429. The journal line must carry the
                // cause, the code, the counters 1/1 and a 1.0s wait.
                backend.Realtime.RefuseNext(429, "realtime_rate_limited", 1);
                pumpUntil(() => etat.Phase == SolvedexTempsReelPhase.Attente);
                Assert.EndsWith("cause=refus-429 connexion=- code=realtime_rate_limited echecs=1/1 attente=1.0s", journal[journal.Count - 1]);

                pumpUntil(() => etat.Phase == SolvedexTempsReelPhase.Connecte);
                // The hello is expected to carry exactly these topics, in this order.
                Assert.Equal(new[] { "mailbox", "chat" }, topics);
                backend.Realtime.Event("mailbox", "created");
                pumpUntil(() => events.Count > 0);
                Assert.Equal(new[] { "mailbox:created" }, events);

                // Closing the live connection is logged with cause fin, the counters 2/0 and the
                // same 1.0s wait.
                backend.Realtime.Drop();
                pumpUntil(() => etat.Phase == SolvedexTempsReelPhase.Attente);
                Assert.Contains("cause=fin ", journal[journal.Count - 1]);
                Assert.EndsWith("echecs=2/0 attente=1.0s", journal[journal.Count - 1]);
                pumpUntil(() => etat.Phase == SolvedexTempsReelPhase.Connecte);
                // Two connections are counted, the first success and the reconnect, so the refused
                // attempt is not among them.
                Assert.Equal(2, backend.Realtime.Connections);
                etat.Arreter("fin-du-test");
            }
        }
    }
}
