/*
 * Declares the shared shapes for comparing server and client results of the online action
 * simulation and for watching its input queue. They are an observer of enqueue, consume,
 * starvation and drop events, a record of the first field that diverged with expected and actual
 * text, a per-tick frame pairing one input with server and client states before and after the
 * step, and bit flags for action transitions.
 */
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor {
    public interface IPlayerMotorInputQueueObserver {
        void OnInputEnqueued(uint tick);
        void OnInputConsumed(uint tick, int depth);
        void OnInputStarved();
        void OnInputDropped(
            PlayerMotorInputDropCause cause,
            int count);
    }

    [System.Serializable]
    public struct PlayableOnlineActionParityDivergence {
        public bool hasDivergence;
        public uint tick;
        public string phase;
        public string firstMismatchField;
        public string expectedValue;
        public string actualValue;
        public string reproduction;
    }

    [System.Serializable]
    public struct PlayableOnlineActionParityFrame {
        public uint tick;
        public PlayableOnlineSimInput input;
        public PlayableOnlineActionParityState serverPre;
        public PlayableOnlineActionParityState serverPost;
        public PlayableOnlineActionParityState clientPre;
        public PlayableOnlineActionParityState clientPost;
    }

    /// <summary>
    /// Backed by ushort, so at most sixteen flags fit; bits 0 through 9 are used and values can be
    /// combined.
    /// </summary>
    [System.Flags]
    public enum PlayableOnlineActionTransitionBits : ushort {
        None = 0,
        AttackAccepted = 1 << 0,
        DashAccepted = 1 << 1,
        DashStarted = 1 << 2,
        ThrowPredicted = 1 << 3,
        ThrowUnblocked = 1 << 4,
        ThrowRefusedByServerGates = 1 << 5,
        AimStarted = 1 << 6,
        AimAccumulated = 1 << 7,
        AimClosedByDash = 1 << 8,
        AimClosedByRelease = 1 << 9
    }
}
