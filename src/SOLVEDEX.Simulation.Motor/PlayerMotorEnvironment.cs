/*
 * Defines the query surfaces through which the motor step reads the world: static circle sweeps,
 * overlap push-out, and floor, hazard and bounds tests, each returning a result type rather than a
 * bare value. Optional extensions add local path probing against a remote actor sample, moving
 * contacts and supports keyed by server tick, and wet floor and wading zones.
 */
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor {
    public interface IPlayerMotorEnvironment {
        PlayerMotorSweepResult SweepStaticCircle(
            Vector2 start,
            float radius,
            Vector2 delta,
            int layerMask);
        PlayerMotorOverlapResult ResolveStaticOverlap(
            Vector2 position,
            float radius,
            int layerMask);
        PlayerMotorBooleanQuery IsFloorAt(Vector2 position, float radius);
        PlayerMotorBooleanQuery IsHazardAt(Vector2 position, float radius);
        PlayerMotorBooleanQuery IsInBounds(Vector2 position);
    }

    public interface IPlayableOnlineLocalPathEchoEnvironment
        : IPlayerMotorEnvironment {
        PlayableOnlineLocalPathEchoClearance ProbeLocalPath(
            in PlayerMotorState state,
            Vector2 intendedMove,
            uint estimatedServerTick,
            uint remoteSampleServerTick,
            Vector2 remotePosition,
            Vector2 remoteVelocity,
            bool remoteCollidable);
    }

    /// <summary>
    /// Stands alone rather than extending IPlayerMotorEnvironment, so an implementation can provide
    /// it separately from the static queries.
    /// </summary>
    public interface IPlayerMotorDynamicMapEnvironment {
        PlayerMotorMovingContactResult ResolveMovingContact(
            Vector2 position,
            float radius,
            uint serverTick);
        PlayerMotorMovingSupportResult ResolveMovingSupport(
            Vector2 position,
            float radius,
            uint serverTick,
            int previousSupportId);
    }

    public interface IPlayerMotorZoneEnvironment {
        PlayerMotorBooleanQuery IsWetFloorAt(Vector2 position);
        PlayerMotorBooleanQuery IsWadingPlantAt(Vector2 position, float radius);
    }
}
