/*
 * Value records for the playable online protocol. One holds per-window echo and acknowledgement
 * counters with averages and maxima. The other is a single event frame carrying ids, ticks, slots,
 * per-slot tallies and generic state fields.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct PlayableOnlineClientEchoWindow
{
    public long AuthorityFrames;
    public long EchoFrames;
    public long Exits;
    public long AckSamples;
    public double AckPositionAverage;
    public double AckPositionMaximum;
    public long SeamSamples;
    public double RenderedSeamPositionAverage;
    public double RenderedSeamPositionMaximum;
}

public struct PlayableOnlineEventFrame
{
    public uint EventId;
    public PlayableOnlineEventType Type;
    public uint ServerTick;
    public uint CausalInputTick;
    public int SubjectSlot;
    public int OtherSlot;
    public uint EntityId;
    /// <summary>
    /// The array fields are references, so copying the struct shares the same Scores, Suicides and
    /// TeamKills arrays.
    /// </summary>
    public int[] Scores;
    public byte[] Suicides;
    public byte[] TeamKills;
    public int RoundNumber;
    public byte StateCode;
    public float StateX;
    public float StateY;
    public float StateValue;
    public float StatePositionX;
    public float StatePositionY;
    public float StateVector0X;
    public float StateVector0Y;
    public float StateVector1X;
    public float StateVector1Y;
    public int StateData;
}
