/*
 * Gives each floor a packed entity id built from its family and 1-based index, and replays server
 * floor transitions and floor-caused deaths up to a render tick. ObserveFloor and
 * ObservePlayerDied validate and queue events, rejecting conflicts and ignoring exact repeats.
 * Advance then appends, in a fixed sort order, the floor-state, actor-falling and death actions
 * whose server tick has been reached, marking each so it is emitted at most once. TrySample
 * separately reads the latest transition of one floor to derive phase progress, and
 * CancelPendingDeaths drops an actor's queued deaths while suppressing the matching falls.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;

/// <summary>
/// None is 0, so an id whose top byte is 0 never decodes to a valid family.
/// </summary>
public enum PlayableOnlineFloorFamilyV15 : byte { None=0, TrapFloor=1, FallingFloor=2 }
/// <summary>
/// The numeric values are not in phase order, because Fallen is 5 after Rising at 4. The TrapFloor
/// range check in IsValidPhase, 0 through 4, therefore admits Respawning and Rising but not Fallen.
/// </summary>
public enum PlayableOnlineFloorPhaseV15 : byte { Idle=0, Warning=1, Falling=2, Fallen=5, Respawning=3, Rising=4 }

/// <summary>
/// One phase change of a floor on the server. CausalActorMask has one bit per actor slot, and
/// ObserveFloor accepts a non-zero mask only for Falling.
/// </summary>
public struct PlayableOnlineFloorTransitionV15
{
    public uint EventId;
    public uint EntityId;
    public PlayableOnlineFloorFamilyV15 Family;
    public PlayableOnlineFloorPhaseV15 Phase;
    public uint ServerTick;
    public int CausalActorMask;
}

/// <summary>
/// TrySample fills this with the active phase, the tick it began, the seconds spent in it at 60
/// ticks per second, and a progress from 0 to 1.
/// </summary>
public struct PlayableOnlineFloorPresentationSampleV15
{
    public uint EntityId;
    public uint EventId;
    public uint PhaseStartTick;
    public PlayableOnlineFloorFamilyV15 Family;
    public PlayableOnlineFloorPhaseV15 Phase;
    public float ElapsedSeconds;
    public float NormalizedProgress;
}

/// <summary>
/// This numeric order is the tie-break after ServerTick when actions are sorted. On one tick, floor
/// states therefore come before actor falls, which come before deaths.
/// </summary>
public enum PlayableOnlineFloorPresentationActionKindV15 : byte
{
    FloorState=0,
    ActorFalling=1,
    PlayerDied=2
}

/// <summary>
/// ActorSlot is -1 for FloorState actions, and PlayerDied actions always carry Phase Falling.
/// </summary>
public struct PlayableOnlineFloorPresentationActionV15
{
    public PlayableOnlineFloorPresentationActionKindV15 Kind;
    public uint EventId;
    public uint EntityId;
    public uint ServerTick;
    public int ActorSlot;
    public PlayableOnlineFloorPhaseV15 Phase;
}

/// <summary>
/// One entry of BuildStableOrder: the family, the 0-based index within that family, and the encoded
/// id.
/// </summary>
public struct PlayableOnlineFloorRegistrySlotV15
{
    public PlayableOnlineFloorFamilyV15 Family;
    public int SourceIndex;
    public uint EntityId;
}

public static class PlayableOnlineFloorRegistryV15
{
    /// <summary>
    /// Ids put the family in the top 8 bits and the index plus one in the low 24 bits, so an id
    /// whose low 24 bits are zero never decodes.
    /// </summary>
    const int FamilyShift=24;
    const uint IndexMask=0x00FFFFFFu;

    /// <summary>
    /// Lists all trap floors, then all falling floors, each by ascending index, so the result
    /// depends only on the two counts. A negative count or one above 0xFFFFFF throws.
    /// </summary>
    public static PlayableOnlineFloorRegistrySlotV15[] BuildStableOrder(int trapFloorCount,int fallingFloorCount)
    {
        if(trapFloorCount<0||fallingFloorCount<0||(uint)trapFloorCount>IndexMask||(uint)fallingFloorCount>IndexMask) throw new ArgumentOutOfRangeException("floor-registry-count");
        var slots=new PlayableOnlineFloorRegistrySlotV15[checked(trapFloorCount+fallingFloorCount)];
        int output=0;
        for(int i=0;i<trapFloorCount;i++) slots[output++]=CreateSlot(PlayableOnlineFloorFamilyV15.TrapFloor,i);
        for(int i=0;i<fallingFloorCount;i++) slots[output++]=CreateSlot(PlayableOnlineFloorFamilyV15.FallingFloor,i);
        return slots;
    }

    /// <summary>
    /// TrapFloor with index 0 gives (1&lt;&lt;24)|1 = 0x01000001, and FallingFloor with index 2
    /// gives 0x02000003. The largest accepted index is 0xFFFFFE, and None or any other family
    /// throws.
    /// </summary>
    public static uint Encode(PlayableOnlineFloorFamilyV15 family,int sourceIndex)
    {
        if(!IsValidFamily(family)||sourceIndex<0||(uint)(sourceIndex+1)>IndexMask) throw new ArgumentOutOfRangeException("floor-registry-identity");
        return ((uint)family<<FamilyShift)|(uint)(sourceIndex+1);
    }

    /// <summary>
    /// Inverse of Encode. It fails with None and -1 when the top byte is not TrapFloor or
    /// FallingFloor, or when the low 24 bits are zero.
    /// </summary>
    public static bool TryDecode(uint entityId,out PlayableOnlineFloorFamilyV15 family,out int sourceIndex)
    {
        family=(PlayableOnlineFloorFamilyV15)(entityId>>FamilyShift);
        uint index=entityId&IndexMask;
        if(!IsValidFamily(family)||index==0U) { family=PlayableOnlineFloorFamilyV15.None; sourceIndex=-1; return false; }
        sourceIndex=(int)index-1;
        return true;
    }

    public static bool IsValidFamily(PlayableOnlineFloorFamilyV15 family) { return family==PlayableOnlineFloorFamilyV15.TrapFloor||family==PlayableOnlineFloorFamilyV15.FallingFloor; }

    public static bool IsValidPhase(PlayableOnlineFloorFamilyV15 family,PlayableOnlineFloorPhaseV15 phase)
    {
        if(family==PlayableOnlineFloorFamilyV15.TrapFloor) return phase>=PlayableOnlineFloorPhaseV15.Idle&&phase<=PlayableOnlineFloorPhaseV15.Rising;
        return family==PlayableOnlineFloorFamilyV15.FallingFloor&&(phase==PlayableOnlineFloorPhaseV15.Idle||phase==PlayableOnlineFloorPhaseV15.Warning||phase==PlayableOnlineFloorPhaseV15.Falling||phase==PlayableOnlineFloorPhaseV15.Fallen);
    }

    static PlayableOnlineFloorRegistrySlotV15 CreateSlot(PlayableOnlineFloorFamilyV15 family,int sourceIndex)
    {
        return new PlayableOnlineFloorRegistrySlotV15 { Family=family,SourceIndex=sourceIndex,EntityId=Encode(family,sourceIndex) };
    }
}

/// <summary>
/// Holds queued floor transitions and deaths until Advance reaches their tick. Reset and any change
/// of actor count clear all stored events.
/// </summary>
public sealed class PlayableOnlineFloorTimelineV15
{
    sealed class PresentationActionComparer : IComparer<PlayableOnlineFloorPresentationActionV15>
    {
        /// <summary>
        /// Orders by server tick, then action kind, then event id, then actor slot.
        /// </summary>
        public int Compare(PlayableOnlineFloorPresentationActionV15 left,PlayableOnlineFloorPresentationActionV15 right)
        {
            int comparison=left.ServerTick.CompareTo(right.ServerTick);
            if(comparison!=0) return comparison;
            comparison=left.Kind.CompareTo(right.Kind);
            if(comparison!=0) return comparison;
            comparison=left.EventId.CompareTo(right.EventId);
            return comparison==0?left.ActorSlot.CompareTo(right.ActorSlot):comparison;
        }
    }

    /// <summary>
    /// Arrival-order record of one accepted transition. Applied flips once Advance has emitted it.
    /// </summary>
    sealed class ObservedFloor
    {
        public PlayableOnlineFloorTransitionV15 Transition;
        public bool Applied;
    }
    /// <summary>
    /// Per-entity history. LastEventId and LastServerTick require each later transition to have a
    /// larger event id and a tick no smaller, which keeps Transitions sorted by tick for TrySample.
    /// </summary>
    sealed class FloorTrack
    {
        public PlayableOnlineFloorFamilyV15 Family;
        public uint LastEventId;
        public uint LastServerTick;
        public readonly List<PlayableOnlineFloorTransitionV15> Transitions=new List<PlayableOnlineFloorTransitionV15>(8);
    }
    /// <summary>
    /// A death queued by ObservePlayerDied. It stays in the list until its tick is reached and its
    /// causing Falling transition has been emitted.
    /// </summary>
    sealed class PendingDeath
    {
        public uint EventId;
        public int ActorSlot;
        public uint ServerTick;
        public uint FloorEntityId;
        public uint CausalFloorEventId;
        public bool Applied;
    }

    int actorCount;
    /// <summary>
    /// The parameterless form uses two actors.
    /// </summary>
    public PlayableOnlineFloorTimelineV15():this(2) { }
    /// <summary>
    /// Keyed by encoded entity id.
    /// </summary>
    readonly Dictionary<uint,FloorTrack> tracks=new Dictionary<uint,FloorTrack>();
    /// <summary>
    /// Searched linearly for duplicate event ids and by FindObservedFloor. It only grows until
    /// Reset.
    /// </summary>
    readonly List<ObservedFloor> observedFloors=new List<ObservedFloor>(32);
    readonly List<PendingDeath> pendingDeaths=new List<PendingDeath>(4);
    /// <summary>
    /// Holds ActorFallKey values for falls cancelled before being emitted. Advance removes a key
    /// when it suppresses the matching action.
    /// </summary>
    readonly HashSet<ulong> cancelledActorFalls=new HashSet<ulong>();
    static readonly PresentationActionComparer ActionComparer=new PresentationActionComparer();

    public PlayableOnlineFloorTimelineV15(int actorCount)
    {
        if(!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount)) throw new ArgumentOutOfRangeException("actorCount");
        this.actorCount=actorCount;
    }
    public int ActorCount { get { return actorCount; } }
    /// <summary>
    /// The same value is a no-op. Any other supported value clears every queued event first,
    /// because the stored slots and causal masks were checked against the old count.
    /// </summary>
    public void ConfigureActorCount(int value)
    {
        if(!OnlineSessionPolicy.IsSupportedPlayerCount(value)) throw new ArgumentOutOfRangeException("value");
        if(actorCount==value) return;
        Reset();
        actorCount=value;
    }

    /// <summary>
    /// Returns false for an exact repeat of a held event and true when the transition is newly
    /// queued. A malformed transition, a conflicting repeat, or one out of order for its entity
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    public bool ObserveFloor(in PlayableOnlineFloorTransitionV15 transition)
    {
        PlayableOnlineFloorFamilyV15 decodedFamily;
        int decodedIndex;
        // The mask must not exceed OccupiedMaskForCount for the current actor count, compared as
        // integers. Only Falling may name causal actors.
        if(transition.EventId==0U||transition.ServerTick==0U
            ||!PlayableOnlineFloorRegistryV15.TryDecode(transition.EntityId,out decodedFamily,out decodedIndex)
            ||decodedFamily!=transition.Family||decodedIndex<0
            ||!PlayableOnlineFloorRegistryV15.IsValidPhase(transition.Family,transition.Phase)
            ||transition.CausalActorMask>OnlineSessionPolicy.OccupiedMaskForCount(actorCount)
            ||(transition.Phase!=PlayableOnlineFloorPhaseV15.Falling&&transition.CausalActorMask!=0))
            throw new ArgumentOutOfRangeException("transition");
        // Duplicates are found by event id across all floors, not only within this entity.
        for(int i=0;i<observedFloors.Count;i++)
        {
            PlayableOnlineFloorTransitionV15 observed=observedFloors[i].Transition;
            if(observed.EventId!=transition.EventId) continue;
            if(SameTransition(observed,transition)) return false;
            throw new ArgumentOutOfRangeException("transition");
        }
        // A new entity starts a track. An existing track needs the same family, a strictly larger
        // event id and a tick no earlier than its last. For example, after event 9 at tick 300,
        // event 10 at tick 300 is accepted, but event 8 or tick 299 throws.
        FloorTrack track;
        if(!tracks.TryGetValue(transition.EntityId,out track))
        {
            track=new FloorTrack { Family=transition.Family };
            tracks.Add(transition.EntityId,track);
        }
        else if(track.Family!=transition.Family||transition.EventId<=track.LastEventId
            ||transition.ServerTick<track.LastServerTick) throw new ArgumentOutOfRangeException("transition");
        track.LastEventId=transition.EventId;
        track.LastServerTick=transition.ServerTick;
        track.Transitions.Add(transition);
        observedFloors.Add(new ObservedFloor { Transition=transition });
        return true;
    }

    /// <summary>
    /// Queues a death caused by a floor transition. The causing floor event id must be non-zero and
    /// smaller than the death's own id, and the floor id must decode. Whether that transition
    /// exists is checked only later, in Advance.
    /// </summary>
    public bool ObservePlayerDied(uint eventId,int actorSlot,uint serverTick,uint floorEntityId,uint causalFloorEventId)
    {
        PlayableOnlineFloorFamilyV15 decodedFamily;
        int decodedIndex;
        if(eventId==0U||actorSlot<0||actorSlot>=actorCount||serverTick==0U||causalFloorEventId==0U
            ||causalFloorEventId>=eventId
            ||!PlayableOnlineFloorRegistryV15.TryDecode(floorEntityId,out decodedFamily,out decodedIndex))
            throw new ArgumentOutOfRangeException("floor-death");
        // An exact repeat returns false, while the same event id with any differing field throws.
        for(int i=0;i<pendingDeaths.Count;i++)
        {
            PendingDeath observed=pendingDeaths[i];
            if(observed.EventId!=eventId) continue;
            if(observed.ActorSlot==actorSlot&&observed.ServerTick==serverTick
                &&observed.FloorEntityId==floorEntityId&&observed.CausalFloorEventId==causalFloorEventId)
                return false;
            throw new ArgumentOutOfRangeException("floor-death");
        }
        pendingDeaths.Add(new PendingDeath
        {
            EventId=eventId,
            ActorSlot=actorSlot,
            ServerTick=serverTick,
            FloorEntityId=floorEntityId,
            CausalFloorEventId=causalFloorEventId
        });
        return true;
    }

    /// <summary>
    /// Appends the actions due at or before renderServerTick after whatever destination already
    /// holds, and returns how many were appended. Only that appended range is sorted. Each event is
    /// emitted at most once across calls.
    /// </summary>
    public int Advance(double renderServerTick,List<PlayableOnlineFloorPresentationActionV15> destination)
    {
        if(destination==null||double.IsNaN(renderServerTick)||double.IsInfinity(renderServerTick)||renderServerTick<0.0) throw new ArgumentOutOfRangeException("renderServerTick");
        int start=destination.Count;
        for(int floorIndex=0;floorIndex<observedFloors.Count;floorIndex++)
        {
            ObservedFloor observed=observedFloors[floorIndex];
            PlayableOnlineFloorTransitionV15 transition=observed.Transition;
            if(observed.Applied||transition.ServerTick>renderServerTick) continue;
            destination.Add(new PlayableOnlineFloorPresentationActionV15
            {
                Kind=PlayableOnlineFloorPresentationActionKindV15.FloorState,
                EventId=transition.EventId,
                EntityId=transition.EntityId,
                ServerTick=transition.ServerTick,
                ActorSlot=-1,
                Phase=transition.Phase
            });
            observed.Applied=true;
            // Each set bit of the mask below actorCount yields one ActorFalling action, unless
            // CancelPendingDeaths recorded that floor event and slot. Remove both tests for and
            // consumes that cancellation. For example, mask 0b10 with two actors emits a fall for
            // slot 1 only.
            if(transition.Phase==PlayableOnlineFloorPhaseV15.Falling)
            {
                for(int actorSlot=0;actorSlot<actorCount;actorSlot++)
                {
                    if((transition.CausalActorMask&(1<<actorSlot))==0
                        ||cancelledActorFalls.Remove(ActorFallKey(transition.EventId,actorSlot))) continue;
                    destination.Add(new PlayableOnlineFloorPresentationActionV15
                    {
                        Kind=PlayableOnlineFloorPresentationActionKindV15.ActorFalling,
                        EventId=transition.EventId,
                        EntityId=transition.EntityId,
                        ServerTick=transition.ServerTick,
                        ActorSlot=actorSlot,
                        Phase=transition.Phase
                    });
                }
            }
        }
        // Runs after the floor loop, so a death can be emitted in the same call as its causing
        // Falling transition. A death stays queued and is retried on the next call when its floor
        // event is unknown, not yet emitted, for another entity, not Falling, later than the
        // death, or not naming this actor.
        for(int i=0;i<pendingDeaths.Count;i++)
        {
            PendingDeath observedDeath=pendingDeaths[i];
            if(observedDeath.Applied||observedDeath.ServerTick>renderServerTick) continue;
            ObservedFloor floor=FindObservedFloor(observedDeath.CausalFloorEventId);
            if(floor==null||!floor.Applied||floor.Transition.EntityId!=observedDeath.FloorEntityId
                ||floor.Transition.Phase!=PlayableOnlineFloorPhaseV15.Falling
                ||floor.Transition.ServerTick>observedDeath.ServerTick
                ||(floor.Transition.CausalActorMask&(1<<observedDeath.ActorSlot))==0) continue;
            destination.Add(new PlayableOnlineFloorPresentationActionV15
            {
                Kind=PlayableOnlineFloorPresentationActionKindV15.PlayerDied,
                EventId=observedDeath.EventId,
                EntityId=observedDeath.FloorEntityId,
                ServerTick=observedDeath.ServerTick,
                ActorSlot=observedDeath.ActorSlot,
                Phase=PlayableOnlineFloorPhaseV15.Falling
            });
            observedDeath.Applied=true;
        }
        int count=destination.Count-start;
        // A tick-120 death and a tick-120 floor state always end up with the floor state first,
        // whatever order they were appended in.
        if(count>1) destination.Sort(start,count,ActionComparer);
        return count;
    }

    /// <summary>
    /// Picks the entity's last transition at or before renderServerTick, stopping at the first
    /// later one because ticks never decrease within a track. Returns false for an unknown entity,
    /// a non-finite or negative tick, or a tick before the first transition. Unlike Advance, it
    /// does not depend on events having been emitted.
    /// </summary>
    public bool TrySample(uint entityId,double renderServerTick,out PlayableOnlineFloorPresentationSampleV15 sample)
    {
        sample=new PlayableOnlineFloorPresentationSampleV15();
        if(double.IsNaN(renderServerTick)||double.IsInfinity(renderServerTick)||renderServerTick<0.0) return false;
        FloorTrack track;
        if(!tracks.TryGetValue(entityId,out track)) return false;
        PlayableOnlineFloorTransitionV15 active=new PlayableOnlineFloorTransitionV15();
        bool found=false;
        for(int i=0;i<track.Transitions.Count;i++)
        {
            PlayableOnlineFloorTransitionV15 candidate=track.Transitions[i];
            if(candidate.ServerTick>renderServerTick) break;
            active=candidate;
            found=true;
        }
        if(!found) return false;
        // Ticks convert to seconds at 60 per second. Active tick 120 sampled at 150 gives 0.5 s,
        // which for a 2.5 s TrapFloor Warning is progress 0.2. Phases with zero duration report
        // progress 1.
        float elapsed=(float)(Math.Max(0.0,renderServerTick-active.ServerTick)/60.0);
        float duration=PhaseDurationSeconds(active.Family,active.Phase);
        sample=new PlayableOnlineFloorPresentationSampleV15
        {
            EntityId=entityId,
            EventId=active.EventId,
            PhaseStartTick=active.ServerTick,
            Family=active.Family,
            Phase=active.Phase,
            ElapsedSeconds=elapsed,
            NormalizedProgress=duration>0f?Math.Min(1f,elapsed/duration):1f
        };
        return true;
    }

    /// <summary>
    /// Clears all queued events and cancellations but keeps the actor count.
    /// </summary>
    public void Reset()
    {
        tracks.Clear();
        observedFloors.Clear();
        pendingDeaths.Clear();
        cancelledActorFalls.Clear();
    }

    /// <summary>
    /// Removes every queued death of the slot, whether emitted or not. For each one not yet
    /// emitted, the fall it names is recorded as cancelled, so Advance suppresses that ActorFalling
    /// action when the Falling transition comes due.
    /// </summary>
    public void CancelPendingDeaths(int actorSlot)
    {
        if(actorSlot<0||actorSlot>=actorCount) throw new ArgumentOutOfRangeException("actorSlot");
        for(int i=pendingDeaths.Count-1;i>=0;i--)
        {
            PendingDeath observed=pendingDeaths[i];
            if(observed.ActorSlot!=actorSlot) continue;
            if(!observed.Applied) cancelledActorFalls.Add(ActorFallKey(observed.CausalFloorEventId,actorSlot));
            pendingDeaths.RemoveAt(i);
        }
    }

    /// <summary>
    /// True when the floor tick is set, the snapshot still shows the actor alive, and the snapshot
    /// is not newer than the floor. For example, with floor tick 200 and a live actor, snapshot 200
    /// holds but snapshot 201 does not.
    /// </summary>
    public static bool ShouldHoldActorFalling(uint floorServerTick,uint snapshotServerTick,bool snapshotActorIsAlive)
    {
        return floorServerTick!=0U&&snapshotActorIsAlive&&snapshotServerTick<=floorServerTick;
    }

    /// <summary>
    /// Phase durations in seconds for TrySample progress. Any unlisted phase, including Idle and
    /// Fallen, is 0 and so reports full progress. Every non-trap family gets the falling-floor
    /// timings.
    /// </summary>
    static float PhaseDurationSeconds(PlayableOnlineFloorFamilyV15 family,PlayableOnlineFloorPhaseV15 phase)
    {
        if(family==PlayableOnlineFloorFamilyV15.TrapFloor)
        {
            if(phase==PlayableOnlineFloorPhaseV15.Warning) return 2.5f;
            if(phase==PlayableOnlineFloorPhaseV15.Falling) return 1f;
            if(phase==PlayableOnlineFloorPhaseV15.Respawning) return 4f;
            if(phase==PlayableOnlineFloorPhaseV15.Rising) return 0.5f;
            return 0f;
        }
        if(phase==PlayableOnlineFloorPhaseV15.Warning) return 2f;
        if(phase==PlayableOnlineFloorPhaseV15.Falling) return 0.75f;
        return 0f;
    }

    /// <summary>
    /// Compares every transition field, to tell an idempotent repeat from a conflicting reuse of an
    /// event id.
    /// </summary>
    static bool SameTransition(in PlayableOnlineFloorTransitionV15 left,in PlayableOnlineFloorTransitionV15 right)
    {
        return left.EventId==right.EventId&&left.EntityId==right.EntityId&&left.Family==right.Family
            &&left.Phase==right.Phase&&left.ServerTick==right.ServerTick
            &&left.CausalActorMask==right.CausalActorMask;
    }

    /// <summary>
    /// Linear search in arrival order. Returns null when no transition with that event id was
    /// observed.
    /// </summary>
    ObservedFloor FindObservedFloor(uint eventId)
    {
        for(int i=0;i<observedFloors.Count;i++)
            if(observedFloors[i].Transition.EventId==eventId) return observedFloors[i];
        return null;
    }

    /// <summary>
    /// Packs the floor event id above an 8-bit actor slot. For example, event 7 and slot 1 give
    /// 0x701.
    /// </summary>
    static ulong ActorFallKey(uint floorEventId,int actorSlot)
    {
        return ((ulong)floorEventId<<8)|(byte)actorSlot;
    }
}
