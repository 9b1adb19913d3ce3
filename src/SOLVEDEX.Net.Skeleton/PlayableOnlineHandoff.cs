/*
 * Moves a built network session from the bootstrap to gameplay in one step inside the same
 * process. PlayableOnlineHandoff keeps static state. Arm picks the server or client role, and the
 * Stage calls park rejoin, tuning and persona facts keyed to a driver owner. PublishServer or
 * PublishClient then validates everything, builds a PlayableOnlineLease and holds it as pending,
 * and TryTake hands that lease over and resets the state. The lease carries the frozen custom
 * game, the connections and the seat facts, together with a PlayableOnlineTransport that forwards
 * only a fixed set of driver calls. CancelArm can back out only while nothing is published.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Unity.Collections;
using Unity.Networking.Transport;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Transport boundary handed to gameplay. Arbitrary transmissions are not part of the public
    /// surface.
    /// </summary>
    public sealed class PlayableOnlineTransport
    {
        /// <summary>
        /// This is the same driver owner the lease holds; the wrapper adds no state of its own.
        /// </summary>
        private readonly SOLVEDEX.Net.Transport.UtpDriverOwner owner;

        /// <summary>
        /// A null owner throws here.
        /// </summary>
        internal PlayableOnlineTransport (SOLVEDEX.Net.Transport.UtpDriverOwner owner)
        {
            this.owner = owner ?? throw new ArgumentNullException("owner");
        }

        /// <summary>
        /// Every member below forwards directly to the owner with no extra checks, and no member
        /// takes a raw payload to send.
        /// </summary>
        public bool IsCreated { get { return owner.IsCreated; } }
        public NetworkPipeline ControlReliable { get { return owner.ControlReliable; } }
        public NetworkPipeline CommandStream { get { return owner.CommandStream; } }
        public NetworkPipeline SnapshotStream { get { return owner.SnapshotStream; } }
        public void Pump () { owner.Pump(); }
        public void FlushSend () { owner.FlushSend(); }
        public NetworkEvent.Type PopEventForConnection (NetworkConnection connection,
                                                        out DataStreamReader reader,
                                                        out NetworkPipeline pipeline)
        {
            return owner.PopEventForConnection(connection, out reader, out pipeline);
        }
        public int BeginSendControlReliable (NetworkConnection connection, out DataStreamWriter writer)
        {
            return owner.BeginSendControlReliable(connection, out writer);
        }
        public int BeginSendCommandStream (NetworkConnection connection, out DataStreamWriter writer)
        {
            return owner.BeginSendCommandStream(connection, out writer);
        }
        public int BeginSendSnapshotStream (NetworkConnection connection, out DataStreamWriter writer)
        {
            return owner.BeginSendSnapshotStream(connection, out writer);
        }
        public int EndSend (DataStreamWriter writer) { return owner.EndSend(writer); }
        public void AbortSend (DataStreamWriter writer) { owner.AbortSend(writer); }
        public int Disconnect (NetworkConnection connection) { return owner.Disconnect(connection); }
        public NetworkConnection Accept () { return owner.Accept(); }
        public NetworkEndpoint GetRemoteEndpoint (NetworkConnection connection)
        {
            return owner.GetRemoteEndpoint(connection);
        }
        /// <summary>
        /// Forwards to the owner, which is the same object as the lease's internal Owner property.
        /// </summary>
        public void Dispose () { owner.Dispose(); }
    }

    /// <summary>
    /// Typed in-memory capability handed to gameplay. It borrows the driver owner but does not
    /// expose its arbitrary transmit method to game code.
    /// </summary>
    public sealed class PlayableOnlineLease
    {
        /// <summary>
        /// Kept internal so that Owns can match a published lease to its driver owner by reference.
        /// </summary>
        internal SOLVEDEX.Net.Transport.UtpDriverOwner Owner { get; }
        public PlayableOnlineTransport Transport { get; }
        public bool IsServer { get; }
        /// <summary>
        /// On a server lease this holds one entry per seat in slot order, with AI seats left
        /// uncreated. On a client lease it holds the single connection to the server.
        /// </summary>
        public NetworkConnection[] Connections { get; }
        public int ActorCount { get; }
        /// <summary>
        /// This is the client's own seat; PublishServer passes -1 for server leases, and the
        /// constructor does not check LocalSlot on the server path.
        /// </summary>
        public int LocalSlot { get; }
        public PlayableOnlineCustomGameSnapshot CustomGame { get; }
        public PlayableOnlineParticipantRoster ParticipantRoster { get; }
        public DedicatedServerEmptyShutdownPolicy EmptyShutdownPolicy { get; }
        /// <summary>
        /// These are server seats with no network connection; client leases always carry 0.
        /// </summary>
        public byte AiSeatMask { get; }
        /// <summary>
        /// Always a subset of AiSeatMask once set through AttacherLesFauxProfils.
        /// </summary>
        public byte PersonaSeatMask { get; private set; }
        /// <summary>
        /// Either null or a private copy of length ActorCount.
        /// </summary>
        private BotSeatProfile[] personaProfiles;

        /// <summary>
        /// Returns the default profile, rather than throwing, when no profiles are attached, the
        /// slot is out of range or the seat is not a persona seat. For example, with a mask of
        /// 0b0010, slot 1 returns its profile and slot 0 returns the default.
        /// </summary>
        public BotSeatProfile PersonaProfile (int slot)
        {
            if (personaProfiles == null || slot < 0 || slot >= personaProfiles.Length
                || (PersonaSeatMask & (1 << slot)) == 0)
            {
                return default(BotSeatProfile);
            }
            return personaProfiles[slot];
        }

        /// <summary>
        /// A zero mask clears any earlier attachment and skips every other check. A nonzero mask
        /// requires a server lease, persona seats within the AI seats, and exactly one profile per
        /// actor.
        /// </summary>
        internal void AttacherLesFauxProfils (byte personaSeatMask, BotSeatProfile[] profiles)
        {
            if (personaSeatMask == 0)
            {
                PersonaSeatMask = 0;
                personaProfiles = null;
                return;
            }
            // Example: with AiSeatMask 0b0100 and personaSeatMask 0b0110, seat 1 is a persona but
            // not an AI seat, so this throws.
            if (IsServer == false
                || (personaSeatMask & ~AiSeatMask) != 0
                || profiles == null || profiles.Length != ActorCount)
            {
                throw new InvalidOperationException(
                    "Playable server lease persona seats are inconsistent.");
            }
            // Only persona seats are checked; non-persona entries in the array may hold anything.
            for (int slot = 0; slot < ActorCount; slot++)
            {
                if ((personaSeatMask & (1 << slot)) != 0
                    && (!profiles[slot].IsDefined || !profiles[slot].IsPersona))
                {
                    throw new InvalidOperationException(
                        "Playable server lease persona profile is missing.");
                }
            }
            PersonaSeatMask = personaSeatMask;
            // The profiles are cloned so later writes to the staged array do not change this
            // lease.
            personaProfiles = (BotSeatProfile[])profiles.Clone();
        }

        public PlayableOnlineRejoinFoundations RejoinFoundations { get; private set; }

        // Match-shared tuning; Base until attached.
        public MatchTuningV28 MatchTuning { get; private set; } = MatchTuningV28.Base;

        /// <summary>
        /// Every argument is validated before any property is assigned, so a throw leaves no partly
        /// built lease behind.
        /// </summary>
        internal PlayableOnlineLease (SOLVEDEX.Net.Transport.UtpDriverOwner owner,
                                      bool isServer,
                                      NetworkConnection[] connections,
                                      int actorCount,
                                      int localSlot,
                                      PlayableOnlineCustomGameSnapshot customGame,
                                      PlayableOnlineParticipantRoster participantRoster,
                                      DedicatedServerEmptyShutdownPolicy emptyShutdownPolicy,
                                      byte aiSeatMask)
        {
            // customGame is checked for null first, so the later checks can read it safely.
            if (customGame == null || !OnlineLobbyLaunchPolicy.IsLaunchable(customGame))
            {
                throw new ArgumentException(
                    "Playable online handoff requires a launchable frozen custom game.", "customGame");
            }
            // A server lease must carry an empty-shutdown policy and a client lease must not.
            if (isServer != (emptyShutdownPolicy != null))
            {
                throw new ArgumentException(
                    "Only a playable server lease carries an empty-shutdown policy.",
                    "emptyShutdownPolicy");
            }
            // A server lease needs a roster with exactly one entry per actor; client leases may
            // pass null.
            if (isServer && (participantRoster == null || participantRoster.Count != actorCount))
            {
                throw new ArgumentException(
                    "Playable server lease requires the frozen participant roster.",
                    "participantRoster");
            }
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
            {
                throw new ArgumentOutOfRangeException("actorCount");
            }
            // The snapshot's occupied-seat count must equal actorCount, and its mask must be dense
            // per OnlineSessionPolicy.
            if (customGame.ActorCount != actorCount
                || !OnlineSessionPolicy.IsDenseOccupiedMask(customGame.OccupiedMask))
            {
                throw new ArgumentException(
                    "Playable online handoff requires a dense frozen roster.", "customGame");
            }
            // A server lease needs one connection per actor. A client lease needs exactly one
            // connection and a local slot inside 0..actorCount-1.
            if (connections == null
                || (isServer && connections.Length != actorCount)
                || (!isServer && (connections.Length != 1 || localSlot < 0 || localSlot >= actorCount)))
            {
                throw new ArgumentException("Playable online handoff connections do not match the frozen actor count.",
                                            "connections");
            }
            if (aiSeatMask != 0)
            {
                if (isServer == false || customGame == null)
                {
                    throw new ArgumentException("Only a server lease carries AI seats.", "aiSeatMask");
                }
                // aiSeatMask must sit inside the seat bits for actorCount and cannot equal them,
                // so at least one seat stays human. If those bits are 0b1111, then 0b0110 passes
                // while 0b1111 and 0b10000 throw.
                byte occupied = OnlineSessionPolicy.OccupiedMaskForCount(actorCount);
                if ((aiSeatMask & ~occupied) != 0 || aiSeatMask == occupied)
                {
                    throw new ArgumentOutOfRangeException("aiSeatMask");
                }
            }
            // Owner is checked after the other arguments, so bad seat arguments are reported even
            // when the owner is also null.
            Owner = owner ?? throw new ArgumentNullException("owner");
            Transport = new PlayableOnlineTransport(owner);
            IsServer = isServer;
            // The array is stored as passed; both publish paths hand in an array they have just
            // built.
            Connections = connections;
            ActorCount = actorCount;
            LocalSlot = localSlot;
            CustomGame = customGame;
            ParticipantRoster = participantRoster;
            EmptyShutdownPolicy = emptyShutdownPolicy;
            AiSeatMask = aiSeatMask;
        }

        /// <summary>
        /// Either lease kind may call this, and each call replaces the previous tuning and
        /// foundations.
        /// </summary>
        internal void AttacherLeFilV28 (MatchTuningV28 matchTuning,
                                        PlayableOnlineRejoinFoundations rejoinFoundations)
        {
            // A client lease never receives foundations.
            if (IsServer == false && rejoinFoundations != null)
            {
                throw new ArgumentException(
                    "Only a server lease carries rejoin foundations.", "rejoinFoundations");
            }
            // A null tuning falls back to MatchTuningV28.Base, so MatchTuning is never null.
            MatchTuning = matchTuning ?? MatchTuningV28.Base;
            RejoinFoundations = rejoinFoundations;
        }

        // True when this client lease carries a rejoin acceptance rather than a fresh start.
        public bool IsRejoin { get; private set; }

        // The server's acceptance on the client. Default on a fresh session, where IsRejoin is false.
        public RejoinAcceptedV28 RejoinAccepted { get; private set; }

        /// <summary>
        /// Throws on a server lease, or when the acceptance's seat, actor count or matchmade flag
        /// differs from this lease. The error message shows both sides of the mismatch.
        /// </summary>
        internal void AttacherLeRetourClient (RejoinAcceptedV28 accepted)
        {
            if (IsServer)
            {
                throw new InvalidOperationException(
                    "Only a client lease carries a rejoin acceptance.");
            }
            // Bind the acceptance to the lease it arrived with: a mismatched pairing would let a
            // stale or wrong acceptance flag a fresh session as a rejoin.
            if (accepted.Seat != LocalSlot
                || accepted.ActorCount != ActorCount
                || accepted.Matchmade != CustomGame.Matchmade)
            {
                throw new InvalidOperationException(
                    "Playable rejoin lease does not match its RejoinAccepted: seat=" + accepted.Seat
                    + " actors=" + accepted.ActorCount + " localSlot=" + LocalSlot
                    + " actorCount=" + ActorCount);
            }
            // Nothing here sets IsRejoin back to false once a rejoin acceptance is attached.
            IsRejoin = true;
            RejoinAccepted = accepted;
        }
    }

    /// <summary>
    /// One-shot, same-process transfer of a playable lease from the network bootstrap to gameplay.
    /// </summary>
    public static class PlayableOnlineHandoff
    {
        /// <summary>
        /// armed is set by Arm and cleared by CancelArm or TryTake; armedAsServer records which
        /// publish path is allowed.
        /// </summary>
        private static bool armed;
        private static bool armedAsServer;
        /// <summary>
        /// A non-null value means a lease has been published and not yet taken.
        /// </summary>
        private static PlayableOnlineLease pending;

        // Rejoin and persona facts are staged next to the custom-game snapshot and read only when
        // the staging owner is the owner being published, so a left-over stage is never read.
        private static SOLVEDEX.Net.Transport.UtpDriverOwner stagedOwner;
        /// <summary>
        /// These server-side facts are consumed only when stagedOwner is the owner passed to
        /// PublishServer.
        /// </summary>
        private static PlayableOnlineRejoinFoundations stagedFoundations;
        private static MatchTuningV28 stagedMatchTuning;
        private static SOLVEDEX.Net.Transport.UtpDriverOwner stagedRejoinOwner;
        private static RejoinAcceptedV28 stagedRejoinAccepted;
        private static SOLVEDEX.Net.Transport.UtpDriverOwner stagedPersonaOwner;
        private static byte stagedPersonaSeatMask;
        private static BotSeatProfile[] stagedPersonaProfiles;

        /// <summary>
        /// IsArmed stays true after publication until TryTake runs, so both flags can be true at
        /// once.
        /// </summary>
        public static bool IsArmed { get { return armed; } }
        public static bool IsPublished { get { return pending != null; } }

        /// <summary>
        /// Throws while armed or while a lease is pending, so each Arm must be followed by TryTake
        /// or CancelArm before the next one.
        /// </summary>
        public static void Arm (bool isServer)
        {
            if (armed || pending != null)
            {
                throw new InvalidOperationException("Playable online handoff was already armed.");
            }
            armed = true;
            armedAsServer = isServer;
        }

        // Returns false once a lease has been published.
        [SuppressMessage("Maintainability", "CA1513:UseObjectDisposedExceptionHelper", Justification = "This is a state-dependent cancellation predicate, not a ThrowIfDisposed guard; it returns false after publication to choose ordinary shutdown.")]
        public static bool CancelArm ()
        {
            // After publication this returns false and leaves both the lease and the armed flag in
            // place.
            if (pending != null)
            {
                return false;
            }
            armed = false;
            armedAsServer = false;
            ClearStaged();
            return true;
        }

        /// <summary>
        /// Overwrites any earlier stage without validation; the roster checks run later, in
        /// PublishServer.
        /// </summary>
        internal static void StageServerRejoinFoundations (
            SOLVEDEX.Net.Transport.UtpDriverOwner owner,
            PlayableOnlineRejoinFoundations foundations,
            MatchTuningV28 matchTuning)
        {
            stagedOwner = owner;
            stagedFoundations = foundations;
            stagedMatchTuning = matchTuning;
        }

        /// <summary>
        /// Overwrites any earlier client stage; PublishClient reads it only when the owner matches
        /// by reference.
        /// </summary>
        internal static void StageClientRejoin (SOLVEDEX.Net.Transport.UtpDriverOwner owner,
                                                RejoinAcceptedV28 accepted)
        {
            stagedRejoinOwner = owner;
            stagedRejoinAccepted = accepted;
        }

        internal static void StageServerPersonaSeats (SOLVEDEX.Net.Transport.UtpDriverOwner owner,
                                                      byte personaSeatMask,
                                                      BotSeatProfile[] profiles)
        {
            // A zero mask stores a null owner, so PublishServer never matches this stage and the
            // lease keeps a persona mask of 0.
            stagedPersonaOwner = personaSeatMask == 0 ? null : owner;
            stagedPersonaSeatMask = personaSeatMask;
            stagedPersonaProfiles = personaSeatMask == 0 || profiles == null
                ? null
                : (BotSeatProfile[])profiles.Clone();
        }

        /// <summary>
        /// Clears all three stage groups: server foundations and tuning, client rejoin, and server
        /// personas.
        /// </summary>
        private static void ClearStaged ()
        {
            stagedOwner = null;
            stagedFoundations = null;
            stagedMatchTuning = null;
            stagedRejoinOwner = null;
            stagedRejoinAccepted = default(RejoinAcceptedV28);
            stagedPersonaOwner = null;
            stagedPersonaSeatMask = 0;
            stagedPersonaProfiles = null;
        }

        /// <summary>
        /// Reads the stages that match this owner, clears every stage, validates the role and
        /// seats, builds the lease, re-checks the foundations, attaches tuning and personas, and
        /// only then publishes.
        /// </summary>
        internal static int PublishServer (SOLVEDEX.Net.Transport.UtpDriverOwner owner,
                                           NetworkConnection[] connections,
                                           PlayableOnlineCustomGameSnapshot customGame,
                                           PlayableOnlineParticipantRoster participantRoster,
                                           DedicatedServerEmptyShutdownPolicy emptyShutdownPolicy,
                                           byte aiSeatMask)
        {
            // Staged facts are one-shot and authoritative only for the owner passed here: a stage
            // from an abandoned supervisor is simply never matched by a different owner identity.
            bool ownerFoundations = stagedOwner != null && ReferenceEquals(stagedOwner, owner);
            // A stage from a different owner is ignored, so its foundations and tuning are treated
            // as null and the lease falls back to Base tuning.
            PlayableOnlineRejoinFoundations stagedRetained = ownerFoundations ? stagedFoundations : null;
            MatchTuningV28 stagedTuning = ownerFoundations ? stagedMatchTuning : null;
            bool stagedPersonas = stagedPersonaOwner != null && ReferenceEquals(stagedPersonaOwner, owner);
            byte stagedPersonaMask = stagedPersonas ? stagedPersonaSeatMask : (byte)0;
            BotSeatProfile[] stagedPersonaRows = stagedPersonas ? stagedPersonaProfiles : null;
            // Stages are cleared before validation, so a failed publish also discards them.
            ClearStaged();
            int expected = customGame == null ? 0 : customGame.ActorCount;
            // The role must be server, nothing may be pending, and the connection count must equal
            // the snapshot's occupied-seat count.
            if (!armed || !armedAsServer || pending != null || customGame == null || connections == null
                || connections.Length != expected
                || !OnlineSessionPolicy.IsDenseOccupiedMask(customGame.OccupiedMask))
            {
                throw new InvalidOperationException("Playable server handoff is inconsistent.");
            }
            // The connections are copied into a fresh array, so the lease does not share the
            // caller's array.
            NetworkConnection[] ownedCopy = new NetworkConnection[connections.Length];
            for (int slot = 0; slot < connections.Length; slot++)
            {
                bool isAi = (aiSeatMask & (1 << slot)) != 0;
                // An AI seat must have an uncreated connection and a human seat a created one. For
                // example, with aiSeatMask 0b0100, a created connection in slot 2 throws as a
                // connected AI seat.
                if (isAi == connections[slot].IsCreated)
                {
                    throw new InvalidOperationException(isAi
                        ? "Playable server handoff has a connected AI seat."
                        : "Playable server handoff has a missing slot.");
                }
                ownedCopy[slot] = connections[slot];
            }
            // The lease constructor runs its own checks; if it throws, pending stays null while
            // armed stays true.
            PlayableOnlineLease lease = new PlayableOnlineLease(
                owner, true, ownedCopy, expected, -1, customGame, participantRoster,
                emptyShutdownPolicy, aiSeatMask);
            // Re-check the foundations against this handoff's own roster and AI mask, once.
            string foundationsInconsistency = stagedRetained == null
                ? null
                : stagedRetained.DescribeInconsistency(expected, customGame, aiSeatMask);
            // A non-null description marks the foundations as inconsistent with this roster or AI
            // mask. Only the foundations are dropped, and the lease is still published.
            if (foundationsInconsistency != null)
            {
                UnityEngine.Debug.LogError("[SOLVEDEXNet] PLAYABLE_REJOIN_FOUNDATIONS_DROPPED cause="
                    + foundationsInconsistency + " consequence=retour-en-partie-refuse-pour-ce-match"
                    + " match=conserve");
                stagedRetained = null;
            }
            // Persona profiles are attached after tuning and can still throw; pending is assigned
            // last, so such a throw publishes nothing.
            lease.AttacherLeFilV28(stagedTuning, stagedRetained);
            lease.AttacherLesFauxProfils(stagedPersonaMask, stagedPersonaRows);
            pending = lease;
            // Success always returns 0; every failure throws instead of returning a code.
            return 0;
        }

        /// <summary>
        /// Reads and clears only the client rejoin stage; server-side stages stay until TryTake or
        /// CancelArm.
        /// </summary>
        internal static int PublishClient (SOLVEDEX.Net.Transport.UtpDriverOwner owner,
                                           NetworkConnection connection,
                                           int localSlot,
                                           PlayableOnlineCustomGameSnapshot customGame,
                                           MatchTuningV28 matchTuning)
        {
            bool ownerRejoin = stagedRejoinOwner != null && ReferenceEquals(stagedRejoinOwner, owner);
            // The acceptance is captured before the stage is cleared, and it is used only when the
            // owner matched.
            RejoinAcceptedV28 stagedAccepted = stagedRejoinAccepted;
            stagedRejoinOwner = null;
            stagedRejoinAccepted = default(RejoinAcceptedV28);
            int expected = customGame == null ? 0 : customGame.ActorCount;
            // The role must be client, nothing may be pending, the connection must be created, the
            // snapshot dense, and the local slot inside 0..ActorCount-1.
            if (!armed || armedAsServer || pending != null || !connection.IsCreated || customGame == null
                || !OnlineSessionPolicy.IsDenseOccupiedMask(customGame.OccupiedMask)
                || localSlot < 0 || localSlot >= expected)
            {
                throw new InvalidOperationException("Playable client handoff is inconsistent.");
            }
            NetworkConnection[] ownedCopy = new NetworkConnection[]{connection};
            // A client lease carries no participant roster, no shutdown policy and no AI seats.
            PlayableOnlineLease lease = new PlayableOnlineLease(
                owner, false, ownedCopy, expected, localSlot, customGame, null, null, 0);
            // Clients get tuning but never foundations; a null tuning becomes Base.
            lease.AttacherLeFilV28(matchTuning, null);
            // A mismatched acceptance throws from AttacherLeRetourClient before pending is set, so
            // nothing is published.
            if (ownerRejoin)
            {
                lease.AttacherLeRetourClient(stagedAccepted);
            }
            pending = lease;
            return 0;
        }

        /// <summary>
        /// True only while a lease is pending and its owner is this exact object.
        /// </summary>
        internal static bool Owns (SOLVEDEX.Net.Transport.UtpDriverOwner owner)
        {
            return pending != null && ReferenceEquals(pending.Owner, owner);
        }

        /// <summary>
        /// Hands out the pending lease once and resets the armed flags and all stages; later calls
        /// return false until the next Arm and publish.
        /// </summary>
        public static bool TryTake (out PlayableOnlineLease lease)
        {
            lease = pending;
            if (lease == null)
            {
                return false;
            }
            pending = null;
            armed = false;
            armedAsServer = false;
            ClearStaged();
            return true;
        }
    }
}
