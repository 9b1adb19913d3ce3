/*
 * Encodes, decodes and decides the messages and rules of the private matchmade ready room.
 * MatchTuningV28 is an unchanging value that passes Validate on creation. MatchTuningWireV28 moves
 * it as a type byte plus a nine-byte little-endian payload, and TryRead and TryDecode both end in
 * TryCreate, so wire input obeys the same ranges as local input. MatchmadeLobbyPolicy holds
 * stateless decisions that the lobby feeds with its clocks and seat masks: retry cadences, seat
 * masks, cast-index defaulting, eviction choice and launch arming. MatchmadePresentationWireV25
 * checks a whole presentation before writing any byte, and on read reports truncation, bad names
 * or trailing bytes as a reason string.
 */
using System;
using System.Text;
using SOLVEDEX.Net.Contracts;
using Unity.Collections;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Match tuning carried in the lobby presentation message (0x19). Unknown flag
    /// bits and out-of-range ranges are refused, never clamped.
    /// </summary>
    public sealed class MatchTuningV28 : IEquatable<MatchTuningV28>
    {
        /// <summary>
        /// The first payload byte. TryDecode refuses any other value as
        /// match_tuning_version_unknown.
        /// </summary>
        public const byte FormatVersion = 1;
        /// <summary>
        /// Independent flag bits. KnownFlags is their union, 0xF, and any bit outside it makes
        /// Validate refuse. For example, flags 0x10 returns match_tuning_flags_reserved.
        /// </summary>
        public const uint FractionalCushionFlag = 0x1u;
        public const uint LocalPathEchoFlag = 0x2u;
        public const uint ExactSelfForAllFlag = 0x4u;
        public const uint CushionCapAt20HzFlag = 0x8u;
        public const uint KnownFlags = 0xfu;

        /// <summary>
        /// Inclusive ranges that Validate enforces: event window 0 to 3, dynamic states 1 to 8.
        /// Both fit the single wire byte that Encode gives each one.
        /// </summary>
        public const int MinimumEventWindow = 0;
        public const int MaximumEventWindow = 3;
        public const int MinimumDynamicStates = 1;
        public const int MaximumDynamicStates = 8;

        /// <summary>The base: R=2, dyn=2, variant 0.</summary>
        public const int BaseEventWindow = 2;
        public const int BaseDynamicStates = 2;
        public const ushort BaseVariantId = 0;

        /// <summary>The base: every flag off, R=2, dyn=2, variant 0.</summary>
        public static readonly MatchTuningV28 Base = new MatchTuningV28(0u, BaseEventWindow,
            BaseDynamicStates, BaseVariantId);

        /// <summary>
        /// The constructor is private, so only TryCreate and Base build instances, and every
        /// instance holds values that pass Validate.
        /// </summary>
        private MatchTuningV28(uint flags, int eventWindow, int dynamicStatesMaximum, ushort variantId)
        {
            Flags = flags;
            EventWindow = eventWindow;
            DynamicStatesMaximum = dynamicStatesMaximum;
            VariantId = variantId;
        }

        /// <summary>
        /// The setters are private and used only by the constructor, so an instance never changes
        /// after creation. This keeps its hash stable for its whole lifetime.
        /// </summary>
        public uint Flags { get; private set; }
        public int EventWindow { get; private set; }
        public int DynamicStatesMaximum { get; private set; }
        public ushort VariantId { get; private set; }

        public bool FractionalCushion { get { return (Flags & FractionalCushionFlag) != 0u; } }
        public bool LocalPathEcho { get { return (Flags & LocalPathEchoFlag) != 0u; } }
        public bool ExactSelfForAll { get { return (Flags & ExactSelfForAllFlag) != 0u; } }
        public bool CushionCapAt20Hz { get { return (Flags & CushionCapAt20HzFlag) != 0u; } }
        /// <summary>
        /// IsBase compares values, not references. A tuning decoded from the wire with flags 0,
        /// R=2, dyn=2 and variant 0 counts as base.
        /// </summary>
        public bool IsBase { get { return Equals(Base); } }

        /// <summary>Builds a tuning, refusing an unknown flag bit or an out-of-range window.</summary>
        public static bool TryCreate(uint flags, int eventWindow, int dynamicStatesMaximum,
            ushort variantId, out MatchTuningV28 tuning, out string refusal)
        {
            // tuning stays null on every false return, and refusal names the first failed check.
            tuning = null;
            refusal = Validate(flags, eventWindow, dynamicStatesMaximum);
            if (refusal != null)
            {
                return false;
            }
            tuning = new MatchTuningV28(flags, eventWindow, dynamicStatesMaximum, variantId);
            return true;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure is reported. For example, flags 0x10
        /// with window 9 reports the flags reason, not the window reason.
        /// </summary>
        internal static string Validate(uint flags, int eventWindow, int dynamicStatesMaximum)
        {
            if ((flags & ~KnownFlags) != 0u)
            {
                return "match_tuning_flags_reserved";
            }
            if (eventWindow < MinimumEventWindow || eventWindow > MaximumEventWindow)
            {
                return "match_tuning_event_window_out_of_range";
            }
            if (dynamicStatesMaximum < MinimumDynamicStates ||
                dynamicStatesMaximum > MaximumDynamicStates)
            {
                return "match_tuning_dynamic_out_of_range";
            }
            return null;
        }

        /// <summary>
        /// Value equality over all four fields. Null is never equal.
        /// </summary>
        public bool Equals(MatchTuningV28 other)
        {
            return other != null &&
                Flags == other.Flags &&
                EventWindow == other.EventWindow &&
                DynamicStatesMaximum == other.DynamicStatesMaximum &&
                VariantId == other.VariantId;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MatchTuningV28);
        }

        public override int GetHashCode()
        {
            // Combines the same four fields that Equals compares, so equal tunings hash alike. The
            // default unchecked int arithmetic wraps on overflow rather than throwing.
            return ((((int)Flags * 31 + EventWindow) * 31 + DynamicStatesMaximum) * 31) + VariantId;
        }

        /// <summary>A diagnostic printing every field.</summary>
        public override string ToString()
        {
            // Prints the constant format version and adds "(base)" when the values equal Base.
            return "v" + FormatVersion + " flags=0x" + Flags.ToString("X") + " R=" + EventWindow +
                " dyn=" + DynamicStatesMaximum + " variante=" + VariantId +
                (IsBase ? " (base)" : string.Empty);
        }
    }

    /// <summary>
    /// The wire form of <see cref="MatchTuningV28"/>: the message type followed by a
    /// nine-byte payload. Total: truncation, an unknown version, a trailing byte and every
    /// out-of-range field read as a refusal, never an exception.
    /// </summary>
    public static class MatchTuningWireV28
    {
        /// <summary>
        /// 25 is the 0x19 type byte. TryWrite puts it before the payload, and the caller consumes
        /// it before TryRead.
        /// </summary>
        public const byte MessageType = 25;
        /// <summary>1 version + 4 flags + 1 window + 1 dynamic + 2 variant.</summary>
        public const int PayloadBytes = 1 + 4 + 1 + 1 + 2;
        /// <summary>The type byte plus the payload.</summary>
        public const int MessageBytes = 1 + PayloadBytes;

        /// <summary>
        /// A null tuning yields null, which TryWrite turns into false. Multi-byte fields are
        /// little-endian. For example, flags 0x5 becomes 05 00 00 00 and variant 0x0102 becomes 02
        /// 01. Window and dynamic states each take one byte, which their validated ranges fit.
        /// </summary>
        public static byte[] Encode(MatchTuningV28 tuning)
        {
            if (tuning == null)
            {
                return null;
            }
            uint flags = tuning.Flags;
            return new[]
            {
                MatchTuningV28.FormatVersion,
                (byte)flags, (byte)(flags >> 8), (byte)(flags >> 16), (byte)(flags >> 24),
                (byte)tuning.EventWindow,
                (byte)tuning.DynamicStatesMaximum,
                (byte)tuning.VariantId, (byte)(tuning.VariantId >> 8)
            };
        }

        /// <summary>
        /// data, start and length describe the payload only, without the type byte.
        /// </summary>
        public static bool TryDecode(byte[] data, int start, int length, out MatchTuningV28 tuning,
            out string refusal)
        {
            tuning = null;
            refusal = null;
            try
            {
                // Bad buffer bounds are refused up front, so the indexing below stays inside data.
                if (data == null || start < 0 || length < 0 || start + length > data.Length)
                {
                    refusal = "match_tuning_truncated:buffer";
                    return false;
                }
                // The payload must be exactly nine bytes. Short input and long input get different
                // refusals.
                if (length < PayloadBytes)
                {
                    refusal = "match_tuning_truncated";
                    return false;
                }
                if (length > PayloadBytes)
                {
                    refusal = "match_tuning_trailing_bytes";
                    return false;
                }
                if (data[start] != MatchTuningV28.FormatVersion)
                {
                    refusal = "match_tuning_version_unknown";
                    return false;
                }
                // Rebuilds the little-endian flags. A byte shifted by 24 can make the int
                // negative, but the uint cast restores the original bits.
                int flags = data[start + 1] | (data[start + 2] << 8) |
                    (data[start + 3] << 16) | (data[start + 4] << 24);
                int window = data[start + 5];
                int dynamicStates = data[start + 6];
                ushort variant = (ushort)(data[start + 7] | (data[start + 8] << 8));
                // Decoded values go through the same Validate as local ones. For example, a window
                // byte of 4 is refused as match_tuning_event_window_out_of_range.
                return MatchTuningV28.TryCreate((uint)flags, window, dynamicStates,
                    variant, out tuning, out refusal);
            }
            catch (Exception exception)
            {
                tuning = null;
                // Any unexpected exception becomes a refusal carrying the exception's type name,
                // so the caller never has to catch.
                refusal = "match_tuning_unreadable:" + exception.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Writes the type byte and then the payload: MessageBytes, or 10 bytes, in total.
        /// </summary>
        public static bool TryWrite(ref DataStreamWriter writer, MatchTuningV28 tuning)
        {
            byte[] bytes = Encode(tuning);
            if (bytes == null)
            {
                return false;
            }
            writer.WriteByte(MessageType);
            for (int i = 0; i < bytes.Length; i++)
            {
                writer.WriteByte(bytes[i]);
            }
            return true;
        }

        /// <summary>
        /// Decodes the bytes that followed the 0x19 type; the remaining reader window
        /// must be exactly the payload.
        /// </summary>
        public static bool TryRead(ref DataStreamReader reader, out MatchTuningV28 tuning,
            out string refusal)
        {
            tuning = null;
            refusal = null;
            try
            {
                // The reader must hold exactly the payload. The bytes are copied out and handed to
                // TryDecode, so both entry points share every check.
                int remaining = reader.Length - reader.GetBytesRead();
                if (remaining < PayloadBytes)
                {
                    refusal = "match_tuning_truncated";
                    return false;
                }
                if (remaining > PayloadBytes)
                {
                    refusal = "match_tuning_trailing_bytes";
                    return false;
                }
                byte[] payload = new byte[PayloadBytes];
                for (int i = 0; i < payload.Length; i++)
                {
                    payload[i] = reader.ReadByte();
                }
                return TryDecode(payload, 0, payload.Length, out tuning, out refusal);
            }
            catch (Exception exception)
            {
                tuning = null;
                refusal = "match_tuning_unreadable:" + exception.GetType().Name;
                return false;
            }
        }
    }

    /// <summary>
    /// Pure policy for the private matchmade ready room.
    /// </summary>
    public static class MatchmadeLobbyPolicy
    {
        /// <summary>Presentation re-emission cadence.</summary>
        public const int PresentationReemitIntervalMilliseconds = 500;

        /// <summary>Loadout republication cadence.</summary>
        public const int LoadoutRetryIntervalMilliseconds = 500;

        /// <summary>Launch-grace retry cadence (20 Hz).</summary>
        public const int LaunchGraceRetryIntervalMilliseconds = 50;

        /// <summary>The earliest a persona may first arrive.</summary>
        public const double PersonaArrivalEarliestSeconds = 0.30d;

        /// <summary>The last ordinary arrival may precede the launch deadline by at most one second.</summary>
        public const double PersonaArrivalMarginBeforeDeadlineSeconds = 1.0d;

        /// <summary>
        /// Only six seats in two or three teams are accepted. Team numbers are 1-based, and each
        /// team must hold exactly 6 / teamCount seats. With teamCount 3, {1,2,3,1,2,3} passes and
        /// {1,1,1,2,2,3} fails because team 1 has 3 seats, not 2. List entries past seat 6 are
        /// ignored.
        /// </summary>
        public static bool IsTeamGeometryValid(int teamCount,
            System.Collections.Generic.IReadOnlyList<int> teams, int seatCount)
        {
            if (teamCount != 2 && teamCount != 3 || seatCount != 6 ||
                teams == null || teams.Count < seatCount)
            {
                return false;
            }

            for (int seat = 0; seat < seatCount; seat++)
            {
                if (teams[seat] < 1 || teams[seat] > teamCount)
                {
                    return false;
                }
            }

            for (int team = 1; team <= teamCount; team++)
            {
                int size = 0;
                for (int seat = 0; seat < seatCount; seat++)
                {
                    if (teams[seat] == team)
                    {
                        size++;
                    }
                }
                if (size != 6 / teamCount)
                {
                    return false;
                }
            }

            return true;
        }

        public static int ResolveMatchDefaultCastIndex(
            System.Collections.Generic.IReadOnlyList<string> orderedCatalogSlugs,
            Func<string, bool> isRetiredSlug,
            out OnlineCastDefaultSource source)
        {
            // No preferred slug is given, and the position predicate returns true for entries that
            // are not retired. Without a retired predicate, null is passed through.
            int index = OnlineCastDefault.ResolveIndex(null, orderedCatalogSlugs,
                isRetiredSlug == null ? null :
                    new Func<int, bool>(position => !isRetiredSlug(orderedCatalogSlugs[position])),
                out source);
            // A negative result, meaning nothing was resolved, falls back to index 0.
            return index < 0 ? 0 : index;
        }

        /// <summary>
        /// No retries happen outside the grace. Inside it, 50 ms must have passed since the last
        /// attempt. For example, last 10.00 and now 10.06 gives 60 ms, so a retry is due; now 10.03
        /// gives 30 ms, so it is not.
        /// </summary>
        public static bool ShouldRetryDuringLaunchGrace(
            bool dansLaGrace, double nowSeconds, double lastAttemptSeconds)
        {
            if (!dansLaGrace)
            {
                return false;
            }
            return (nowSeconds - lastAttemptSeconds) * 1000.0d >=
                LaunchGraceRetryIntervalMilliseconds;
        }

        /// <summary>
        /// Upper bound on launch-grace retry attempts per peer: one per retry
        /// interval across the grace, plus one.
        /// </summary>
        public static int MaximumLaunchRetriesPerPeer(double graceSeconds)
        {
            // A grace of zero or less allows no retries. For 1.0 s the bound is 1000 / 50 + 1 =
            // 21. For 0.07 s it is truncated 1.4 + 1 = 2.
            if (graceSeconds <= 0.0d)
            {
                return 0;
            }
            return (int)(graceSeconds * 1000.0d / LaunchGraceRetryIntervalMilliseconds) + 1;
        }

        /// <summary>Classifies a server lobby message by type: the lobby's own output is
        /// ignored, the listed control messages are handled, anything else is unknown.</summary>
        public static MatchmadeLobbyCommandDisposition ClassifyServerMessage(byte messageType)
        {
            // Type bytes fall into three groups, and any value not listed is Unknown.
            switch (messageType)
            {
                case 9:
                case 11:
                case 12:
                case 14:
                case 15:
                    return MatchmadeLobbyCommandDisposition.Ignored;
                case 1:
                case 4:
                case 6:
                case 17:
                case 21:
                    return MatchmadeLobbyCommandDisposition.Handled;
                default:
                    return MatchmadeLobbyCommandDisposition.Unknown;
            }
        }

        /// <summary>
        /// This overload never reports a retired slug because it passes no retired predicate.
        /// </summary>
        public static MatchmadeCastResolution ResolveCastIndex(
            string creatureSlug,
            System.Collections.Generic.IReadOnlyList<string> orderedCatalogSlugs,
            int defaultCastIndex,
            out int castIndex)
        {
            return ResolveCastIndex(creatureSlug, orderedCatalogSlugs, null,
                defaultCastIndex, out castIndex);
        }

        public static MatchmadeCastResolution ResolveCastIndex(
            string creatureSlug,
            System.Collections.Generic.IReadOnlyList<string> orderedCatalogSlugs,
            Func<string, bool> isRetiredSlug,
            int defaultCastIndex,
            out int castIndex)
        {
            // castIndex is set to the default first, so every result other than Resolved carries
            // the default index.
            castIndex = defaultCastIndex;
            if (creatureSlug == null)
            {
                return MatchmadeCastResolution.DefaultedNoChoice;
            }
            // A missing catalog is reported like an unknown slug.
            if (orderedCatalogSlugs == null)
            {
                return MatchmadeCastResolution.DefaultedUnknownSlug;
            }
            for (int index = 0; index < orderedCatalogSlugs.Count; index++)
            {
                // SameSlug decides the match and the first matching catalog position wins.
                if (OnlineCastDefault.SameSlug(orderedCatalogSlugs[index], creatureSlug))
                {
                    // Retired entries are defaulted, like an out-of-catalog slug.
                    if (isRetiredSlug != null && isRetiredSlug(orderedCatalogSlugs[index]))
                    {
                        return MatchmadeCastResolution.DefaultedRetiredSlug;
                    }
                    castIndex = index;
                    return MatchmadeCastResolution.Resolved;
                }
            }
            return MatchmadeCastResolution.DefaultedUnknownSlug;
        }

        /// <summary>
        /// When a resolved cast index names a retired slug, re-defaults it through the
        /// match-default rule. A live index, an out-of-range index and a missing
        /// predicate are untouched.
        /// </summary>
        public static bool ReplaceRetiredSelection(
            int castIndex,
            System.Collections.Generic.IReadOnlyList<string> orderedCatalogSlugs,
            Func<string, bool> isRetiredSlug,
            int maximumCastIndex,
            out int replacement)
        {
            // replacement starts as the input, so a false return leaves the selection as it was.
            replacement = castIndex;
            if (isRetiredSlug == null || orderedCatalogSlugs == null ||
                castIndex < 0 || castIndex >= orderedCatalogSlugs.Count ||
                !isRetiredSlug(orderedCatalogSlugs[castIndex]))
            {
                return false;
            }
            OnlineCastDefaultSource source;
            // Re-runs the match-default rule. If that index is not selectable under
            // maximumCastIndex, 0 is used instead.
            int resolved = ResolveMatchDefaultCastIndex(orderedCatalogSlugs,
                isRetiredSlug, out source);
            if (!PlayableOnlineCustomGameSnapshot.IsCastIndexSelected(resolved,
                maximumCastIndex))
            {
                resolved = 0;
            }
            replacement = resolved;
            return true;
        }

        /// <summary>Occupied seats that have not delivered a selection.</summary>
        public static byte ComputeAiSeatMask(byte occupiedMask, byte deliveredMask)
        {
            // For example, occupied 0b0111 and delivered 0b0101 give 0b0010. The mask with
            // MaximumOccupiedMask drops bits outside the seat range.
            return (byte)(occupiedMask & ~deliveredMask & OnlineSessionPolicy.MaximumOccupiedMask);
        }

        /// <summary>
        /// Occupied seats without a delivered selection that received no roster persona.
        /// </summary>
        public static byte ComputeNoShowMask(
            byte occupiedMask,
            byte deliveredMask,
            byte personaSeatMask)
        {
            // Continuing the example, persona mask 0b0010 gives 0, so there is no no-show. Persona
            // mask 0 leaves 0b0010.
            return (byte)(ComputeAiSeatMask(occupiedMask, deliveredMask) &
                ~personaSeatMask);
        }

        /// <summary>
        /// Arrival offset from a unit draw, bounded below by the earliest acceptable
        /// moment and above by one second before the presentation ends.
        /// </summary>
        public static double PersonaArrivalOffsetSeconds(
            float unitDraw,
            int presentationSeconds)
        {
            // For example, with presentationSeconds 10 the upper bound is 9, and a draw of 0.5
            // gives 0.3 + 8.7 × 0.5 = 4.65 s. With presentationSeconds 1 the upper bound is 0.3,
            // so every draw gives 0.3 s.
            double upper = Math.Max(
                PersonaArrivalEarliestSeconds,
                presentationSeconds - PersonaArrivalMarginBeforeDeadlineSeconds);
            // NaN counts as 0, and the draw is clamped to the range 0 to 1, infinities included,
            // so the result stays within the bounds.
            double clampedDraw = float.IsNaN(unitDraw)
                ? 0.0d
                : Math.Min(1.0d, Math.Max(0.0d, unitDraw));
            return PersonaArrivalEarliestSeconds +
                ((upper - PersonaArrivalEarliestSeconds) * clampedDraw);
        }

        /// <summary>
        /// Presentation delivery gate: emit while the server presentation window
        /// is open, the acknowledgement is absent, and the per-peer backoff has elapsed.
        /// </summary>
        public static bool ShouldEmitPresentationToPeer(
            bool presentationWindowOpen,
            bool acknowledged,
            double nowSeconds,
            double lastAttemptSeconds)
        {
            // A closed window or an acknowledgement stops emission whatever the time. Otherwise
            // the 500 ms backoff applies.
            if (!presentationWindowOpen || acknowledged)
            {
                return false;
            }
            return (nowSeconds - lastAttemptSeconds) * 1000.0d >=
                PresentationReemitIntervalMilliseconds;
        }

        /// <summary>
        /// Re-emission copies carry the match tuning only when it differs from the
        /// base, has not been delivered yet, and a presentation was already sent.
        /// </summary>
        public static bool ShouldReemissionCarryMatchTuning(
            bool matchTuningIsBase,
            bool matchTuningDelivered,
            int presentationsSent)
        {
            // A base tuning is never carried. The first presentation, sent while presentationsSent
            // is 0, does not count, so only re-emissions can carry it.
            return !matchTuningIsBase && !matchTuningDelivered && presentationsSent >= 1;
        }

        /// <summary>
        /// Loadout delivery gate: retry while loadouts are undelivered and the
        /// per-peer backoff has elapsed.
        /// </summary>
        public static bool ShouldDeliverLoadoutsToPeer(
            bool loadoutsFullyDelivered,
            double nowSeconds,
            double lastAttemptSeconds)
        {
            // Once delivery is complete nothing more is sent. Otherwise the same 500 ms backoff as
            // presentations applies.
            if (loadoutsFullyDelivered)
            {
                return false;
            }
            return (nowSeconds - lastAttemptSeconds) * 1000.0d >=
                PresentationReemitIntervalMilliseconds;
        }

        /// <summary>
        /// Same as the three-argument overload, with no custom launch engaged.
        /// </summary>
        public static MatchmadeWireLoadoutDisposition ClassifyWireLoadout(
            bool rosterSnapshotReceived,
            bool matchmade)
        {
            return ClassifyWireLoadout(rosterSnapshotReceived, matchmade, false);
        }

        public static MatchmadeWireLoadoutDisposition ClassifyWireLoadout(
            bool rosterSnapshotReceived,
            bool matchmade,
            bool customLaunchEngaged)
        {
            // Loadouts are retained until a roster snapshot arrives. After that they are published
            // for a matchmade or custom-launch match and dropped otherwise.
            if (!rosterSnapshotReceived)
            {
                return MatchmadeWireLoadoutDisposition.Retain;
            }

            return matchmade || customLaunchEngaged
                ? MatchmadeWireLoadoutDisposition.Publish
                : MatchmadeWireLoadoutDisposition.Drop;
        }

        /// <summary>
        /// No seats means complete. For seatCount 6 the full mask is 0x3F, so delivered 0x3F is
        /// complete and 0x1F is not.
        /// </summary>
        public static bool AreLoadoutsFullyDelivered(byte deliveredMask, int seatCount)
        {
            if (seatCount <= 0)
            {
                return true;
            }
            int full = (1 << seatCount) - 1;
            return (deliveredMask & full) == full;
        }

        /// <summary>
        /// May this peer be evicted to unblock a launch? Not when it already holds a
        /// seat, a refusal or release is in flight, or its proof is engaged.
        /// </summary>
        public static bool EstEvincable(
            bool aDejaUnSiege, bool enRefus, bool enRelache, bool preuveEngagee)
        {
            // A peer is evictable only when all four conditions are false.
            return !aDejaUnSiege && !enRefus && !enRelache && !preuveEngagee;
        }

        /// <summary>Among evincable peers, the one seated longest; -1 when none are
        /// evincable.</summary>
        public static int ChoisirLePlusAncienEvincable(bool[] evincables, double[] anciennetes)
        {
            // Null or mismatched arrays give -1, the same result as having no candidate.
            if (evincables == null || anciennetes == null ||
                evincables.Length != anciennetes.Length)
            {
                return -1;
            }
            int choisi = -1;
            // Starting from negative infinity lets any finite seniority win. A NaN entry never
            // compares greater, so it is never chosen.
            double meilleure = double.NegativeInfinity;
            for (int i = 0; i < evincables.Length; i++)
            {
                if (evincables[i] && anciennetes[i] > meilleure)
                {
                    // Strict > : a tie keeps the lower seat index.
                    meilleure = anciennetes[i];
                    choisi = i;
                }
            }
            return choisi;
        }

        /// <summary>Presentation/loadout delivery endpoint: every destination served, or the grace
        /// elapsed.</summary>
        public static bool LaDiffusionEstTerminee(byte destinataires, byte servis, bool dansLaGrace)
        {
            // For example, destinataires 0b0111 and servis 0b0101 leave 0b0010 unserved, so
            // delivery ends only once the grace is over.
            return ((byte)(destinataires & ~servis)) == 0 || !dansLaGrace;
        }

        public static bool ShouldArmLaunchAtDeadline(
            bool anchored,
            bool matchStarted,
            bool launchAlreadyPending,
            double elapsedSinceAnchorSeconds,
            int presentationSeconds)
        {
            // A missing anchor, a started match or a launch already pending blocks arming before
            // any timing check.
            if (!anchored || matchStarted || launchAlreadyPending)
            {
                return false;
            }
            // A presentation length outside the environment's allowed range never arms a launch.
            if (presentationSeconds < MatchmakingLobbyEnvironment.MinimumPresentationSeconds ||
                presentationSeconds > MatchmakingLobbyEnvironment.MaximumPresentationSeconds)
            {
                return false;
            }
            // Arms once elapsed time reaches the presentation length. For example, a 10 s
            // presentation arms at 10.0 s elapsed.
            return elapsedSinceAnchorSeconds >= presentationSeconds;
        }
    }

    /// <summary>
    /// A decoded presentation. Its fields are public and mutable, and TryRead fills them once.
    /// </summary>
    public sealed class MatchmadePresentationV25
    {
        public long ServerNowUnixMilliseconds;
        public long DeadlineUnixMilliseconds;
        public MatchmadePresentationSeatV25[] Seats;

        public long RemainingMilliseconds
        {
            // Not clamped. TryRead refuses deadline < now, so a decoded value is never negative.
            get { return this.DeadlineUnixMilliseconds - this.ServerNowUnixMilliseconds; }
        }
    }

    public static class MatchmadePresentationWireV25
    {
        /// <summary>
        /// Byte limits that TryWrite and TryRead enforce. A name's length goes in one byte, and 96
        /// is the per-name cap.
        /// </summary>
        public const int MaximumMessageBytes = 1000;
        public const int MaximumDisplayNameUtf8Bytes = 96;
        public const int HeaderBytes = 18;
        public const int SeatOverheadBytes = 2;
        public const int AcknowledgementBytes = 2;
        /// <summary>
        /// 18 + 6 × (2 + 96) = 606 bytes, under the 1000-byte cap, so six seats with maximum-length
        /// names still fit.
        /// </summary>
        public static int WorstCaseBytes
        {
            get { return HeaderBytes + (6 *
                (SeatOverheadBytes + MaximumDisplayNameUtf8Bytes)); }
        }

        /// <summary>
        /// Counts the same 18-byte header and per-seat 2 + name bytes that TryWrite emits. A null
        /// name counts as 0 bytes. For example, names "Ana" and "Bo" give 18 + 5 + 4 = 27.
        /// </summary>
        public static int MeasureBytes(MatchmadePresentationSeatV25[] seats)
        {
            if (seats == null)
            {
                throw new ArgumentNullException("seats");
            }
            int total = HeaderBytes;
            for (int index = 0; index < seats.Length; index++)
            {
                total += SeatOverheadBytes + Utf8.GetByteCount(seats[index].DisplayName ?? string.Empty);
            }
            return total;
        }

        public static bool TryWrite(
            ref DataStreamWriter writer,
            byte messageType,
            long serverNowUnixMilliseconds,
            long deadlineUnixMilliseconds,
            MatchmadePresentationSeatV25[] seats,
            out string failureReason)
        {
            failureReason = null;
            // The seat count must be a supported player count, and the deadline may equal now but
            // not precede it.
            if (seats == null || !OnlineSessionPolicy.IsSupportedPlayerCount(seats.Length))
            {
                failureReason = "presentation-seat-count-unsupported";
                return false;
            }
            if (deadlineUnixMilliseconds < serverNowUnixMilliseconds)
            {
                failureReason = "presentation-deadline-before-now";
                return false;
            }

            // All names are encoded and checked before anything is written, so on a false return
            // the writer is untouched.
            byte[][] bytes = new byte[seats.Length][];
            for (int index = 0; index < seats.Length; index++)
            {
                var name = seats[index].DisplayName;
                if (string.IsNullOrEmpty(name) || !MatchmadeRoster.IsDisplayNameWellFormed(name))
                {
                    failureReason = "presentation-display-name-invalid";
                    return false;
                }
                // The cast index must fit in a single byte, and 255 is excluded.
                if (seats[index].CastIndex < 0 || seats[index].CastIndex > 254)
                {
                    failureReason = "presentation-cast-index-invalid";
                    return false;
                }
                bytes[index] = Utf8.GetBytes(name);
                // The encoded name must be 1 to 96 bytes, because its length is written as one
                // byte.
                if (bytes[index].Length == 0 || bytes[index].Length > MaximumDisplayNameUtf8Bytes)
                {
                    failureReason = "presentation-display-name-too-long";
                    return false;
                }
            }
            // Same total as MeasureBytes, computed from the bytes already encoded.
            int total = HeaderBytes;
            for (int index = 0; index < bytes.Length; index++)
            {
                total += SeatOverheadBytes + bytes[index].Length;
            }
            if (total > MaximumMessageBytes)
            {
                failureReason = "presentation-message-too-large";
                return false;
            }

            // Layout: type, now as a long, deadline as a long, seat count, then for each seat the
            // cast index, name length and name bytes.
            writer.WriteByte(messageType);
            writer.WriteLong(serverNowUnixMilliseconds);
            writer.WriteLong(deadlineUnixMilliseconds);
            writer.WriteByte((byte)seats.Length);
            for (int index = 0; index < seats.Length; index++)
            {
                writer.WriteByte((byte)seats[index].CastIndex);
                writer.WriteByte((byte)bytes[index].Length);
                for (int byteIndex = 0; byteIndex < bytes[index].Length; byteIndex++)
                {
                    writer.WriteByte(bytes[index][byteIndex]);
                }
            }

            return true;
        }

        public static bool TryRead(
            ref DataStreamReader reader,
            out MatchmadePresentationV25 presentation,
            out string failureReason)
        {
            presentation = null;
            failureReason = null;
            try
            {
                // 17 is the 18-byte header without its type byte, which the caller has already
                // read.
                if (reader.Length - reader.GetBytesRead() < 17)
                {
                    failureReason = "presentation-header-truncated";
                    return false;
                }
                long now = reader.ReadLong();
                long deadline = reader.ReadLong();
                int count = reader.ReadByte();
                // The count is checked before the seat array is allocated, so only supported sizes
                // are allocated.
                if (!OnlineSessionPolicy.IsSupportedPlayerCount(count))
                {
                    failureReason = "presentation-seat-count-unsupported";
                    return false;
                }
                if (deadline < now)
                {
                    failureReason = "presentation-deadline-before-now";
                    return false;
                }
                var seats = new MatchmadePresentationSeatV25[count];
                for (int index = 0; index < count; index++)
                {
                    if (reader.Length - reader.GetBytesRead() < 2)
                    {
                        failureReason = "presentation-seat-truncated";
                        return false;
                    }
                    int castIndex = reader.ReadByte();
                    int byteCount = reader.ReadByte();
                    // A zero length, a length over 96 or a name longer than the rest of the
                    // message is refused before its buffer is allocated.
                    if (byteCount == 0 || byteCount > MaximumDisplayNameUtf8Bytes ||
                        reader.Length - reader.GetBytesRead() < byteCount)
                    {
                        failureReason = "presentation-display-name-truncated";
                        return false;
                    }
                    var bytes = new byte[byteCount];
                    for (int byteIndex = 0; byteIndex < byteCount; byteIndex++)
                    {
                        bytes[byteIndex] = reader.ReadByte();
                    }
                    string name;
                    // The strict decoder throws on invalid UTF-8, and that exception becomes a
                    // not_utf8 refusal.
                    try
                    {
                        name = Utf8.GetString(bytes);
                    }
                    catch (Exception)
                    {
                        failureReason = "presentation-display-name-not-utf8";
                        return false;
                    }
                    if (!MatchmadeRoster.IsDisplayNameWellFormed(name))
                    {
                        failureReason = "presentation-display-name-invalid";
                        return false;
                    }
                    seats[index] = new MatchmadePresentationSeatV25
                    {
                        CastIndex = castIndex,
                        DisplayName = name
                    };
                }
                // Any byte after the last seat is refused, so the message must end exactly where
                // the seats end.
                if (reader.Length != reader.GetBytesRead())
                {
                    failureReason = "presentation-trailing-bytes";
                    return false;
                }
                presentation = new MatchmadePresentationV25
                {
                    ServerNowUnixMilliseconds = now,
                    DeadlineUnixMilliseconds = deadline,
                    Seats = seats
                };
                return true;
            }
            catch (Exception)
            {
                failureReason = "presentation-unreadable";
                return false;
            }
        }

        /// <summary>
        /// No byte-order mark, and invalid bytes or characters throw instead of being replaced. The
        /// name checks above depend on that.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    }
}
