/*
 * Decides whether the server accepts incoming rejoin handshakes, which seat a returning player
 * maps to, and whether a round or a promotion may go ahead. OnlineRejoinAddressKey reduces a raw
 * transport address to a family and a prefix, so handshakes from the same host, or the same IPv6
 * /64, compare equal. ResolveAccept uses these keys over a table of handshake views whose size
 * comes from HandshakeCapacity. OnlineRejoinVerificationBudget is a token bucket that limits how
 * often verifications run. The remaining methods are pure checks that turn supplied facts into
 * verdicts, seat indices or cause strings.
 */
using System;
using System.Globalization;
using Unity.Networking.Transport;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    public enum OnlineRejoinAcceptVerdict
    {
        Admit,
        AdmitReplacingSameAddress,
        AdmitEvictingOldest,
        RefuseSameAddressEngaged,
        RefuseTableFull,
    }

    /// <summary>
    /// Equality uses only Family and Prefix. Every unreadable address becomes (FamilyUnknown, 0),
    /// so all such addresses compare equal to one another.
    /// </summary>
    public readonly struct OnlineRejoinAddressKey : IEquatable<OnlineRejoinAddressKey>
    {
        public const byte FamilyUnknown = 0;
        public const byte FamilyIpv4 = 4;
        public const byte FamilyIpv6Prefix64 = 6;

        public readonly byte Family;
        public readonly ulong Prefix;

        public OnlineRejoinAddressKey(byte family, ulong prefix)
        {
            Family = family;
            Prefix = prefix;
        }

        /// <summary>
        /// An IPv6 address of the form ::ffff:a.b.c.d, with ten zero bytes then two 0xFF bytes,
        /// folds to the same IPv4 key as a.b.c.d. Any other IPv6 address keeps only its first 8
        /// bytes, so the whole /64 shares one key. A null array, an array that is too short or any
        /// other family gives an unknown key.
        /// </summary>
        public static OnlineRejoinAddressKey FromRawAddress(NetworkFamily family, byte[] raw)
        {
            if (raw == null) return new OnlineRejoinAddressKey(FamilyUnknown, 0);
            if (family == NetworkFamily.Ipv4 && raw.Length >= 4) return Ipv4(raw, 0);
            if (family == NetworkFamily.Ipv6 && raw.Length >= 16)
            {
                bool mapped = raw[10] == 0xFF && raw[11] == 0xFF;
                for (int i = 0; mapped && i < 10; i++) mapped = raw[i] == 0;
                if (mapped) return Ipv4(raw, 12);
                ulong prefix = 0;
                // Packs the first 8 bytes big-endian, so bytes 01 02 03 04 05 06 07 08 give prefix
                // 0x0102030405060708.
                for (int i = 0; i < 8; i++) prefix = (prefix << 8) | raw[i];
                return new OnlineRejoinAddressKey(FamilyIpv6Prefix64, prefix);
            }
            return new OnlineRejoinAddressKey(FamilyUnknown, 0);
        }

        static OnlineRejoinAddressKey Ipv4(byte[] raw, int offset)
        {
            ulong value = ((ulong)raw[offset] << 24) | ((ulong)raw[offset + 1] << 16)
                | ((ulong)raw[offset + 2] << 8) | raw[offset + 3];
            return new OnlineRejoinAddressKey(FamilyIpv4, value);
        }

        public bool Equals(OnlineRejoinAddressKey other) => Family == other.Family && Prefix == other.Prefix;
        public override bool Equals(object obj) => obj is OnlineRejoinAddressKey other && Equals(other);
        public override int GetHashCode() => unchecked((Family * 397) ^ Prefix.GetHashCode());

        /// <summary>
        /// Multiplies the prefix by a fixed constant with wraparound and keeps the top 24 bits as
        /// exactly six hex digits, prefixed by the family label. Equal keys always give the same
        /// token, and different keys may collide.
        /// </summary>
        public string ToLogToken()
        {
            const ulong OpaqueSalt = 0x9E3779B97F4A7C15;
            ulong mixed = unchecked(Prefix * OpaqueSalt);
            string label = Family == FamilyIpv4 ? "v4" : Family == FamilyIpv6Prefix64 ? "v6/64" : "inconnue";
            return label + ":" + ((uint)(mixed >> 40)).ToString("x6", CultureInfo.InvariantCulture);
        }
    }

    public static class OnlineRejoinAdmissionPolicy
    {
        public const int HandshakeSlotsPerSeat = 2;
        public const double HelloDeadlineSeconds = 3.0;
        public const double VerificationsPerSecond = 8.0;
        public const double VerificationBurst = 8.0;
        public const double RejectionLingerSeconds = 0.5;
        public const int MaximumLingeringRejections = 16;
        public const double ReturneeLoadSeconds = 15.0;
        public const double InviteeTransitionGraceSeconds = 60.0;

        /// <summary>
        /// Allows two handshake slots per actor, so 3 actors give 6. An unsupported actor count
        /// falls back to 4 slots, as for two actors.
        /// </summary>
        public static int HandshakeCapacity(int actorCount)
        {
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount)) return HandshakeSlotsPerSeat * 2;
            return HandshakeSlotsPerSeat * actorCount;
        }

        /// <summary>
        /// A same-address entry wins first: it is refused if engaged, otherwise it is replaced at
        /// index. With room left the result is Admit with index -1. When the table is full, the
        /// non-engaged entry with the smallest AcceptedAtSeconds is evicted, and ties keep the
        /// lowest index. If every entry is engaged the result is RefuseTableFull.
        /// </summary>
        public static OnlineRejoinAcceptVerdict ResolveAccept(
            OnlineRejoinHandshakeView[] entries,
            int count,
            int capacity,
            OnlineRejoinAddressKey key,
            out int index)
        {
            index = -1;
            if (entries == null || count < 0 || count > entries.Length || capacity <= 0)
                return OnlineRejoinAcceptVerdict.RefuseTableFull;
            for (int i = 0; i < count; i++)
            {
                if (!entries[i].Key.Equals(key)) continue;
                index = i;
                return entries[i].Engaged
                    ? OnlineRejoinAcceptVerdict.RefuseSameAddressEngaged
                    : OnlineRejoinAcceptVerdict.AdmitReplacingSameAddress;
            }
            if (count < capacity) return OnlineRejoinAcceptVerdict.Admit;
            double oldest = double.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                // The negated comparison also skips entries whose time is NaN, because NaN <
                // oldest is false.
                if (entries[i].Engaged || !(entries[i].AcceptedAtSeconds < oldest)) continue;
                oldest = entries[i].AcceptedAtSeconds;
                index = i;
            }
            return index < 0 ? OnlineRejoinAcceptVerdict.RefuseTableFull : OnlineRejoinAcceptVerdict.AdmitEvictingOldest;
        }

        public static int ResolveSeatForAccount(string account, string[] seatAccounts)
        {
            if (string.IsNullOrEmpty(account) || seatAccounts == null) return -1;
            for (int i = 0; i < seatAccounts.Length; i++)
            {
                if (seatAccounts[i] != null
                    && string.Equals(seatAccounts[i], account, StringComparison.Ordinal)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns the single seat that is Absent and not flagged as waiting, -1 if there is none,
        /// and -2 if more than one qualifies. For example, presences [Present, Absent, Absent] with
        /// waiting [false, true, false] gives 2.
        /// </summary>
        public static int ResolveInertSeat(OnlineSeatPresence[] presences, bool[] waiting)
        {
            if (presences == null) return -1;
            int resolved = -1;
            for (int siege = 0; siege < presences.Length; siege++)
            {
                if (presences[siege] != OnlineSeatPresence.Absent) continue;
                if (waiting != null && siege < waiting.Length && waiting[siege]) continue;
                if (resolved >= 0) return -2;
                resolved = siege;
            }
            return resolved;
        }

        /// <summary>
        /// Checks are ordered by priority, with parked first. A NaN load start means the load time
        /// is unknown and never holds the round. With a start at 100 and a 15 s window, returnees
        /// hold the round until 115.
        /// </summary>
        public static OnlineReturneeBarrierVerdict ResolveRoundStart(
            bool humansConnected,
            bool parked,
            int inviteesPending,
            int inviteesPromotable,
            double nowSeconds,
            double levelLoadStartedAtSeconds,
            double returneeLoadSeconds)
        {
            if (parked) return OnlineReturneeBarrierVerdict.StationWithoutHuman;
            if (!humansConnected && inviteesPromotable <= 0) return OnlineReturneeBarrierVerdict.StationWithoutHuman;
            if (inviteesPending > 0 && !double.IsNaN(levelLoadStartedAtSeconds)
                && nowSeconds < levelLoadStartedAtSeconds + returneeLoadSeconds)
                return OnlineReturneeBarrierVerdict.HoldForReturnees;
            return OnlineReturneeBarrierVerdict.Proceed;
        }

        /// <summary>
        /// Returns the cause for the first fact that fails in this fixed order, or null when every
        /// fact holds. The earliest failing check names the reason even if later ones also fail.
        /// </summary>
        public static string VerifyPromotion(in OnlinePromotionFacts facts)
        {
            string cause = facts.RejoinPossible ? null : "match-plus-rejoignable";
            if (cause == null && !facts.ConnectionReady) cause = "connexion-pas-prete";
            if (cause == null && !facts.LoadedThisEpoch) cause = "non-charge";
            if (cause == null && !facts.HeardWithinLiveness) cause = "silencieux";
            if (cause == null && !facts.SeatAbsent) cause = "siege-pas-absent";
            if (cause == null && !facts.SeatBotControlled) cause = "siege-pas-bot";
            if (cause == null && !facts.SeatBotAnnounced) cause = "bot-pas-annonce";
            if (cause == null && !facts.SeatTakeoverSettled) cause = "bascule-en-cours";
            if (cause == null && !facts.NoFailClosePending) cause = "fail-close-en-attente";
            if (cause == null && !facts.AckPublished) cause = "ack-non-publie";
            if (cause == null && !facts.WorldReady) cause = "monde-pas-pret";
            if (cause == null && !facts.SeatRestoredValid) cause = "seat-restored-invalide";
            if (cause == null && !facts.NoHandbackPending) cause = "handback-deja-en-cours";
            return cause;
        }

        /// <summary>
        /// Any value not listed, such as a cast integer, maps to "inconnu".
        /// </summary>
        public static string Label(OnlineRejoinAcceptVerdict verdict) => verdict switch
        {
            OnlineRejoinAcceptVerdict.Admit => "admis",
            OnlineRejoinAcceptVerdict.AdmitReplacingSameAddress => "remplace-meme-adresse",
            OnlineRejoinAcceptVerdict.AdmitEvictingOldest => "deloge-le-plus-ancien",
            OnlineRejoinAcceptVerdict.RefuseSameAddressEngaged => "refus-adresse-engagee",
            OnlineRejoinAcceptVerdict.RefuseTableFull => "refus-table-pleine",
            _ => "inconnu",
        };
    }

    /// <summary>
    /// Token bucket that starts full at burst. It regains perSecond tokens per elapsed second up to
    /// burst, and each granted take spends one token.
    /// </summary>
    public sealed class OnlineRejoinVerificationBudget
    {
        readonly double perSecond;
        readonly double burst;
        double tokens;
        double lastRefillAtSeconds = double.NaN;

        public OnlineRejoinVerificationBudget(double perSecond, double burst)
        {
            // The negated comparisons also reject NaN. A burst below 1 could never grant a take.
            if (!(perSecond > 0d) || double.IsInfinity(perSecond)
                || !(burst >= 1d) || double.IsInfinity(burst))
                throw new ArgumentOutOfRangeException(nameof(perSecond));
            this.perSecond = perSecond;
            this.burst = burst;
            tokens = burst;
        }

        /// <summary>
        /// Running totals of granted and denied calls to TryTake, for the lifetime of the instance.
        /// </summary>
        public long Granted { get; private set; }
        public long Denied { get; private set; }

        public double Available(double nowSeconds)
        {
            Refill(nowSeconds);
            return tokens;
        }

        public bool TryTake(double nowSeconds)
        {
            Refill(nowSeconds);
            if (tokens >= 1d)
            {
                tokens -= 1d;
                Granted++;
                return true;
            }
            Denied++;
            return false;
        }

        /// <summary>
        /// A non-finite now leaves both tokens and timestamp unchanged. The first call, or a clock
        /// that moved backwards, only resets the timestamp and adds no tokens. With rate 8, burst 8
        /// and 2 tokens, 0.25 s later gives 4.
        /// </summary>
        void Refill(double nowSeconds)
        {
            if (double.IsNaN(nowSeconds) || double.IsInfinity(nowSeconds)) return;
            if (double.IsNaN(lastRefillAtSeconds) || nowSeconds < lastRefillAtSeconds)
            {
                lastRefillAtSeconds = nowSeconds;
                return;
            }
            tokens = Math.Min(burst, tokens + ((nowSeconds - lastRefillAtSeconds) * perSecond));
            lastRefillAtSeconds = nowSeconds;
        }
    }
}
