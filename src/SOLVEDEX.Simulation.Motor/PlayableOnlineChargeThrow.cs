/*
 * Plain data carriers for a charge-throw step: one struct gathers a tick number and the boolean
 * conditions seen at that tick, and the other gathers boolean outcome flags; neither declares any
 * methods.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    [Serializable]
    public struct PlayableOnlineChargeThrowInput
    {
        public uint tick;
        public bool held;
        public bool heldPreviousTick;
        public bool retrieveActive;
        public bool releaseEdge;
        public bool dashAccepted;
        public bool frozen;
        public bool discAvailable;
        public bool attackEdge;
        public bool throwBudgetAvailable;
    }

    /// <summary>
    /// A default-initialized transition has every flag false.
    /// </summary>
    [Serializable]
    public struct PlayableOnlineChargeThrowTransition
    {
        public bool throwPredicted;
        public bool throwUnblocked;
        public bool throwRefusedByServerGates;
        public bool aimStarted;
        public bool aimAccumulated;
        public bool aimClosedByDash;
        public bool aimClosedByRelease;
    }
}
