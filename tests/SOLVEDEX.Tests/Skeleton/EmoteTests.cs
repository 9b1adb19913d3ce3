/*
 * Carries one emote from the client's request through the wire encoding and the server's judgment,
 * then back through the broadcast until EmoteJouee fires once. The seat stores and OnlineEmotes
 * are static, so the test publishes into them first and clears them in finally. The xUnit
 * collection keeps it from running in parallel with other tests in that collection.
 */
using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace SOLVEDEX.Tests
{
    [Collection("OnlineSeatStores")]
    public class EmoteTests
    {
        [Fact]
        public void AWheelEmoteGoesFromTheClientThroughTheServerCadenceAndBack()
        {
            SeatRewardsV29 wheel = SeatAppearanceTests.Rewards();
            // Seat 0 gets nothing; seat 1 gets an appearance and the wheel the server later judges
            // against.
            OnlineSeatRecompenses.PublierDepuisLeBackend(new[] { null, SeatAppearanceTests.Appearance(2, 1, 3u) }, new[] { null, wheel });
            var played = new List<EmoteJoueeV29>();
            OnlineEmotes.EmoteJouee += played.Add;
            try
            {
                OnlineEmotes.Activer(1);
                // Slot 1 is refused with emplacement-vide and slot 7 is accepted; a further
                // request one second later is refused with delai.
                Assert.False(OnlineEmotes.Demander(1, 100.0, out string refus));
                Assert.Equal("emplacement-vide", refus);
                Assert.True(OnlineEmotes.Demander(7, 100.0, out refus), refus);
                Assert.False(OnlineEmotes.Demander(0, 101.0, out refus));
                Assert.Equal("delai", refus);
                Assert.True(OnlineEmotes.TryPrendreDemande(out int index));

                byte[] request = EmoteWireV29.EncoderLaDemande(index);
                // Decoding starts at offset 1, past the payload's leading byte.
                Assert.True(EmoteWireV29.TryDecodeRequestPayload(request, 1, request.Length - 1, out int slot, out refus), refus);
                var server = new EmoteServeurV29();
                // The server accepts at 100.2, refuses seat 1 again at 102.0 with delai, and at
                // 104.0 refuses it on the Deguise state.
                Assert.True(server.Juger(1, slot, wheel, EtatDuJoueurPourEmoteV29.Montrable, 100.2, out string key, out refus), refus);
                Assert.False(server.Juger(1, 0, wheel, EtatDuJoueurPourEmoteV29.Montrable, 102.0, out _, out refus));
                Assert.Equal("delai", refus);
                Assert.False(server.Juger(1, 0, wheel, EtatDuJoueurPourEmoteV29.Deguise, 104.0, out _, out refus));
                Assert.Equal("joueur-deguise", refus);

                byte[] broadcast = EmoteWireV29.EncoderLaDiffusion(1, 6000u, key, out refus);
                Assert.True(EmoteWireV29.TryDecodePlayedPayload(broadcast, 1, broadcast.Length - 1, 2,
                    out int seat, out uint tick, out string playedKey, out refus), refus);
                // Passing 1 instead of 2 as the fourth argument makes the same payload fail on its
                // seat.
                Assert.False(EmoteWireV29.TryDecodePlayedPayload(broadcast, 1, broadcast.Length - 1, 1, out _, out _, out _, out refus));
                Assert.Equal("emote-played-seat", refus);
                OnlineEmotes.RecevoirDiffusion(seat, playedKey, tick, 100.3);

                EmoteJoueeV29 shown = Assert.Single(played);
                Assert.Equal("emote.laugh", shown.Cle);
                Assert.Equal(6000u, shown.InstantServeur);
                // The broadcast names seat 1, the seat activated at the start, so the played emote
                // is marked local.
                Assert.True(shown.EstLocale);
            }
            finally
            {
                OnlineEmotes.EmoteJouee -= played.Add;
                OnlineEmotes.Desactiver();
                OnlineSeatRecompenses.Clear();
            }
        }
    }
}
