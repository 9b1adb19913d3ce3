/*
 * Checks three static text helpers: whether a joiner who never got a seat is told why, which
 * language that message uses, and what text stands in for an unknown or null message key.
 */
using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace SOLVEDEX.Tests
{
    /// <summary>What a player who never got a seat is told, and in which language.</summary>
    public class JoinRefusalMessageTests
    {
        [Fact]
        public void AMissingSeatIsExplainedOnlyToAJoinerNeverSeatedThatTimedOutDisconnectedOrLostTheLobby()
        {
            // Reasons match regardless of case, and lobby-failed-twice does not count as
            // lobby-failed.
            Assert.True(OnlineJoinRefusalPolicy.ShouldExplainMissingSeat(false, false, "Connect-TIMEOUT"));
            Assert.True(OnlineJoinRefusalPolicy.ShouldExplainMissingSeat(false, false, "transport-disconnected"));
            Assert.True(OnlineJoinRefusalPolicy.ShouldExplainMissingSeat(false, false, "Lobby-Failed"));
            Assert.False(OnlineJoinRefusalPolicy.ShouldExplainMissingSeat(false, false, "lobby-failed-twice"));

            // Either of the first two flags set, or a null reason, suppresses the explanation.
            Assert.False(OnlineJoinRefusalPolicy.ShouldExplainMissingSeat(true, false, "timeout"));
            Assert.False(OnlineJoinRefusalPolicy.ShouldExplainMissingSeat(false, true, "timeout"));
            Assert.False(OnlineJoinRefusalPolicy.ShouldExplainMissingSeat(false, false, null));
        }

        [Fact]
        public void TheNeverSeatedMessageReadsInFrenchForFrenchOrNoLanguageAndInEnglishOtherwise()
        {
            string french = OnlineJoinRefusalPolicy.NeverSeatedMessageFor("fr-CA");
            Assert.StartsWith("Cette partie ne t'a pas donné de place", french);
            // An empty language falls back to French, while de gets the same text as en.
            Assert.Equal(french, OnlineJoinRefusalPolicy.NeverSeatedMessageFor(""));
            Assert.StartsWith("This match didn't give you a seat", OnlineJoinRefusalPolicy.NeverSeatedMessageFor("en-US"));
            Assert.Equal(OnlineJoinRefusalPolicy.NeverSeatedMessageFor("en"), OnlineJoinRefusalPolicy.NeverSeatedMessageFor("de"));
        }

        [Fact]
        public void AnUnknownOrMissingMessageKeyReadsAsTheGenericNetworkFailure()
        {
            string generic = OnlineUserMessages.Texte(OnlineUserMessages.EchecGenerique, "en");
            Assert.Equal("The network connection failed. Return to the menu, then try again.", generic);
            Assert.Equal(generic, OnlineUserMessages.Texte("net_no_such_key", "en"));
            // A null key falls back to the generic text, and the language tag ignores case, so FR
            // reads as fr.
            Assert.Equal(OnlineUserMessages.Texte(OnlineUserMessages.EchecGenerique, "fr"), OnlineUserMessages.Texte(null, "FR"));
        }
    }
}
