/*
 * Names where a presented pose comes from, with None as the zero default, and holds a predicted
 * pose made of position, rotation, velocity and a dashing flag.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    public enum PlayableOnlinePresentationPoseSource
    {
        None,
        Authoritative,
        Predicted,
        Suspended,
        DashOverride,
        RespawnReset,
        LocalPathEcho
    }

    [Serializable]
    public struct PlayableOnlinePredictedPose
    {
        public Vector2 position;
        public Quaternion rotation;
        public Vector2 velocity;
        public bool isDashing;
    }
}
