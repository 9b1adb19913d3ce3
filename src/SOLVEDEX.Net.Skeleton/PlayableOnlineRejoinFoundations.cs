/*
 * Holds what the host keeps for a rejoin. There is an optional admission registry, one admission
 * attempt per seat, an optional catalog fingerprint and a frozen launch packet.
 * PlayableOnlineLaunchPacket validates and clones every launch message on the way in and clones
 * again on the way out, so callers cannot alter the stored bytes. DescribeInconsistency compares
 * the per-seat attempts and frozen config against the live actor count, the custom game and the AI
 * seat mask. PlayableOnlineRoundRandomV15 draws round values from a seeded System.Random, apart
 * from UnityEngine.Random.
 */
using System;
using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton
{
    // Foundation: registries + one launch-snapshot packet.
    public sealed class PlayableOnlineRejoinFoundations
    {
        /// <summary>
        /// Indexed by seat slot. A null entry means that seat has no admission attempt.
        /// </summary>
        private readonly JoinAdmissionAttempt[] seatAdmissions;
        /// <summary>
        /// Null until a valid fingerprint is attached.
        /// </summary>
        private byte[] catalogFingerprint;

        internal PlayableOnlineRejoinFoundations(
            JoinAdmissionRegistry admissionRegistry,
            JoinAdmissionAttempt[] seatAdmissions,
            PlayableOnlineLaunchPacket launchPacket)
        {
            // AdmissionRegistry is not null-checked; a null registry changes how
            // ReplaceSeatAdmission and DescribeInconsistency treat empty seats.
            if (seatAdmissions == null)
                throw new ArgumentNullException("seatAdmissions");

            AdmissionRegistry = admissionRegistry;
            // Array.Clone is a shallow copy: the seat array is owned here, but the attempt objects
            // are shared with the caller.
            this.seatAdmissions =
                (JoinAdmissionAttempt[])seatAdmissions.Clone();
            if (launchPacket == null)
                throw new ArgumentNullException("launchPacket");
            LaunchPacket = launchPacket;
        }

        public JoinAdmissionRegistry AdmissionRegistry { get; private set; }
        public PlayableOnlineLaunchPacket LaunchPacket { get; private set; }
        public int SeatCount { get { return seatAdmissions.Length; } }

        public JoinAdmissionAttempt GetSeatAdmission(int slot)
        {
            if (slot < 0 || slot >= seatAdmissions.Length)
                throw new ArgumentOutOfRangeException("slot");
            return seatAdmissions[slot];
        }

        // Moves a seat from an event-owned registry to the stable
        // one-seat proof handed to that seat's wrapper process. Null is
        // meaningful only when no match registry exists (AI/no-token).
        public bool ReplaceSeatAdmission(
            int slot, JoinAdmissionAttempt attempt)
        {
            // Returns false instead of throwing. A null attempt is accepted only while no registry
            // is present.
            if (slot < 0 || slot >= seatAdmissions.Length
                || (attempt == null && AdmissionRegistry != null))
                return false;
            seatAdmissions[slot] = attempt;
            return true;
        }

        public byte[] CopyCatalogFingerprint()
        {
            // Returns a copy, so callers cannot change the stored fingerprint.
            return catalogFingerprint == null
                ? null : (byte[])catalogFingerprint.Clone();
        }

        internal PlayableOnlineRejoinFoundations AttachCatalogFingerprint(
            byte[] fingerprint)
        {
            // A null or invalid fingerprint clears any value attached earlier. Returning this lets
            // the call chain after construction.
            catalogFingerprint = fingerprint != null
                && OnlineCastCatalogFingerprint.IsValid(fingerprint)
                    ? (byte[])fingerprint.Clone() : null;
            return this;
        }

        /// <summary>
        /// Returns null when everything agrees; otherwise it returns the first failing check as a
        /// short token. Checks run in order: seat count, frozen config, then each seat. For
        /// example, with 4 actors and aiSeatMask 0b0101, seats 0 and 2 must have no attempt. When a
        /// registry exists, seats 1 and 3 need an attempt that is not in progress.
        /// </summary>
        internal string DescribeInconsistency(int actorCount,
            PlayableOnlineCustomGameSnapshot customGame, byte aiSeatMask)
        {
            if (seatAdmissions.Length != actorCount)
                return "sieges=" + seatAdmissions.Length + "!=" + actorCount;
            if (customGame == null
                || LaunchPacket.ActorCount != actorCount
                || !LaunchPacket.FrozenConfig.HasSameContent(customGame))
                return "config-gelee-differente";

            for (int seat = 0; seat < actorCount; seat++)
            {
                // Bit n of the mask marks seat n as AI.
                bool ai = (aiSeatMask & (1 << seat)) != 0;
                JoinAdmissionAttempt attempt = seatAdmissions[seat];
                if (ai && attempt != null)
                    return "tentative-sur-siege-ia=" + seat;
                // Without a registry, human seats are not checked at all.
                if (!ai && AdmissionRegistry != null
                    && (attempt == null || attempt.IsInProgress))
                    return "siege-humain-sans-preuve=" + seat;
            }
            return null;
        }

        public override string ToString()
        {
            // Bit i is set when seat i holds an attempt. For example, attempts on seats 0 and 2
            // print as 5.
            int occupied = 0;
            for (int i = 0; i < seatAdmissions.Length; i++)
            {
                if (seatAdmissions[i] != null)
                    occupied |= 1 << i;
            }

            return "registre=" + (AdmissionRegistry != null ? "arme" : "inerte")
                + " tentatives=" + occupied + " " + LaunchPacket;
        }
    }

    // Frozen launch/config snapshot facts retained by the host process.
    public sealed class PlayableOnlineLaunchPacket
    {
        /// <summary>
        /// Every stored array is a private clone. Roster and match-start are always non-empty;
        /// tuning, names and per-seat entries may be null.
        /// </summary>
        private readonly byte[] rosterSnapshotMessage;
        private readonly byte[] matchTuningMessage;
        private readonly byte[][] seatMessages;
        private readonly byte[][] seatRewardsMessages;
        private readonly byte[][] seatWheelMessages;
        private readonly byte[] customSeatNamesMessage;
        private readonly byte[] matchStartMessage;

        /// <summary>
        /// Passes null rewards and wheel parts, so no seat carries either.
        /// </summary>
        internal PlayableOnlineLaunchPacket(PlayableOnlineCustomGameSnapshot frozenConfig,
            MatchTuningV28 matchTuning,
            byte[] rosterSnapshotMessage, byte[] matchTuningMessage,
            byte[][] seatMessages,
            byte[] customSeatNamesMessage, byte[] matchStartMessage)
            : this(frozenConfig, matchTuning, rosterSnapshotMessage,
                matchTuningMessage, seatMessages, null, null,
                customSeatNamesMessage, matchStartMessage)
        {
        }

        // The durable launch packet owns the frozen 23 per-seat rewards
        // component.
        internal PlayableOnlineLaunchPacket(PlayableOnlineCustomGameSnapshot frozenConfig,
            MatchTuningV28 matchTuning,
            byte[] rosterSnapshotMessage, byte[] matchTuningMessage,
            byte[][] seatMessages, byte[][] seatRewardsMessages,
            byte[][] seatWheelMessages,
            byte[] customSeatNamesMessage, byte[] matchStartMessage)
        {
            FrozenConfig = frozenConfig
                ?? throw new ArgumentNullException("frozenConfig");
            MatchTuning = matchTuning
                ?? throw new ArgumentNullException("matchTuning");
            // Roster and match-start are the only messages that must be present and non-empty.
            if (rosterSnapshotMessage == null || rosterSnapshotMessage.Length == 0
                || matchStartMessage == null || matchStartMessage.Length == 0)
                throw new ArgumentException(
                    "Launch packet requires the frozen roster and MATCH_START.");
            // There must be exactly one entry per seat, though an individual seat's entry may
            // still be null.
            if (seatMessages == null || seatMessages.Length != frozenConfig.ActorCount)
                throw new ArgumentException(
                    "Launch packet seat messages must cover every seat.",
                    "seatMessages");

            this.rosterSnapshotMessage =
                (byte[])rosterSnapshotMessage.Clone();
            this.matchTuningMessage = matchTuningMessage == null
                ? null : (byte[])matchTuningMessage.Clone();
            // All three per-seat arrays end up with one entry per seat, because a null source
            // becomes an all-null array.
            this.seatMessages = CopyPerSeat(
                seatMessages, seatMessages.Length);
            this.seatRewardsMessages = CopyPerSeat(
                seatRewardsMessages, seatMessages.Length);
            this.seatWheelMessages = CopyPerSeat(
                seatWheelMessages, seatMessages.Length);
            // The rewards and wheel parts are present together or not at all.
            for (int seat = 0; seat < seatMessages.Length; seat++)
            {
                bool rewards = this.seatRewardsMessages[seat] != null;
                if (rewards
                    != (this.seatWheelMessages[seat] != null))
                    throw new ArgumentException(
                        "Launch packet seat " + seat
                        + " carries only one rewards part.");
                // A seat with rewards must also have a seat message whose first byte is 23.
                if (rewards && !IsPlayableOnlinePerSeatRewardsMessage(
                        this.seatMessages[seat]))
                    throw new ArgumentException(
                        "Launch packet seat " + seat
                        + " carries rewards without its 23.");
            }
            this.customSeatNamesMessage = customSeatNamesMessage == null
                ? null : (byte[])customSeatNamesMessage.Clone();
            this.matchStartMessage = (byte[])matchStartMessage.Clone();
        }

        public PlayableOnlineCustomGameSnapshot FrozenConfig { get; private set; }
        public MatchTuningV28 MatchTuning { get; private set; }
        public int ActorCount { get { return FrozenConfig.ActorCount; } }
        public bool Matchmade { get { return FrozenConfig.Matchmade; } }

        public byte[] CopyRosterSnapshotMessage()
        {
            return (byte[])rosterSnapshotMessage.Clone();
        }

        public byte[] CopyMatchTuningMessage()
        {
            return matchTuningMessage == null
                ? null : (byte[])matchTuningMessage.Clone();
        }

        public byte[] CopySeatMessage(int seat)
        {
            if (seat < 0 || seat >= seatMessages.Length)
                throw new ArgumentOutOfRangeException("seat");
            byte[] message = seatMessages[seat];
            return message == null ? null : (byte[])message.Clone();
        }

        /// <summary>
        /// Returns a clone of the seat's rewards message, or null if it has none. Throws when the
        /// seat is out of range.
        /// </summary>
        public byte[] CopySeatRewardsMessage(int seat)
        {
            return CopyOrMint(seatRewardsMessages, seat);
        }

        public byte[] CopySeatWheelMessage(int seat)
        {
            return CopyOrMint(seatWheelMessages, seat);
        }

        public byte SeatRewardsMask
        {
            get
            {
                // Bit i marks a seat with a rewards message. For example, seats 1 and 3 give
                // 0b1010 = 10.
                byte mask = 0;
                for (int i = 0; i < seatRewardsMessages.Length; i++)
                {
                    if (seatRewardsMessages[i] != null)
                        mask |= (byte)(1 << i);
                }
                return mask;
            }
        }

        public byte[] CopyCustomSeatNamesMessage()
        {
            return customSeatNamesMessage == null
                ? null : (byte[])customSeatNamesMessage.Clone();
        }

        public byte[] CopyMatchStartMessage()
        {
            return (byte[])matchStartMessage.Clone();
        }

        public byte SeatMessageMask
        {
            get
            {
                byte mask = 0;
                for (int i = 0; i < seatMessages.Length; i++)
                {
                    if (seatMessages[i] != null)
                        mask |= (byte)(1 << i);
                }
                return mask;
            }
        }

        public override string ToString()
        {
            // Tuning prints "base" when no tuning message was stored; otherwise it prints the
            // variant id of MatchTuning.
            return "paquet=[revision=" + FrozenConfig.Revision
                + " sieges=" + ActorCount + " regime="
                + (Matchmade ? "matchmade" : "custom")
                + " tuning=" + (matchTuningMessage == null ? "base"
                    : "v" + MatchTuning.VariantId)
                + " messagesDeSiege=" + SeatMessageMask
                + " recompenses=" + SeatRewardsMask
                + " noms=" + (customSeatNamesMessage == null ? 0 : 1) + "]";
        }

        /// <summary>
        /// A null source yields an all-null array of the given size. A source of any other length
        /// throws. Each non-null entry is cloned.
        /// </summary>
        private static byte[][] CopyPerSeat(byte[][] source, int seats)
        {
            byte[][] copy = new byte[seats][];
            if (source == null)
                return copy;
            if (source.Length != seats)
                throw new ArgumentException(
                    "Launch packet per-seat messages must cover every seat.");
            for (int i = 0; i < seats; i++)
                copy[i] = source[i] == null ? null : (byte[])source[i].Clone();
            return copy;
        }

        private static byte[] CopyOrMint(byte[][] messages, int seat)
        {
            if (seat < 0 || seat >= messages.Length)
                throw new ArgumentOutOfRangeException("seat");
            byte[] message = messages[seat];
            return message == null ? null : (byte[])message.Clone();
        }

        private static bool IsPlayableOnlinePerSeatRewardsMessage(byte[] message)
        {
            // True only for a non-empty message whose first byte is 23.
            return message != null && message.Length != 0
                && message[0] == 23;
        }
    }

    // Headless same-seed random facade that does not touch UnityEngine.Random.
    public sealed class PlayableOnlineRoundRandomV15
    {
        private readonly System.Random random;

        public uint Seed { get; private set; }

        public PlayableOnlineRoundRandomV15(uint seed)
        {
            Seed = seed;
            // The unchecked cast reinterprets the seed's bits, so 0xFFFFFFFF seeds System.Random
            // with -1.
            random = new System.Random(unchecked((int)seed));
        }

        public bool PercentageTrue(float probability)
        {
            // Draws an integer from 0 to 99 and compares it with the probability. For example, 30
            // is true for 0..29 (30 of 100 values), 0 is never true and 100 is always true.
            return random.Next(0, 100) < probability;
        }

        public int Range(int minimumInclusive, int maximumExclusive)
        {
            // The maximum is exclusive. System.Random.Next throws when the minimum exceeds the
            // maximum.
            return random.Next(minimumInclusive, maximumExclusive);
        }

        public float Range(float minimumInclusive, float maximumInclusive)
        {
            // NextDouble lies in [0, 1), so bounds 2 and 4 with a draw of 0.5 give 3.
            return (float)(minimumInclusive
                + (maximumInclusive - minimumInclusive) * random.NextDouble());
        }

        public float Value()
        {
            return (float)random.NextDouble();
        }
    }
}
