/*
 * Fake motor environment for tests: an empty, endless floor where sweeps never hit, overlaps
 * resolve in place, every point has floor, is in bounds and has no hazard, and the local path
 * probe returns whatever Clearance holds.
 */
using SOLVEDEX.Simulation.Motor;
using UnityEngine;

namespace SOLVEDEX.Tests
{
    /// <summary>An open floor with no obstacle or hazard; the local path probe answers <see cref="Clearance"/>.</summary>
    internal sealed class MotorTestArena : IPlayableOnlineLocalPathEchoEnvironment
    {
        /// <summary>
        /// Tests can set this before a simulation step to choose the probe answer; ProbeLocalPath
        /// ignores all of its arguments.
        /// </summary>
        public PlayableOnlineLocalPathEchoClearance Clearance = PlayableOnlineLocalPathEchoClearance.Clear;

        public static PlayerMotorConfig Config()
        {
            // The same legacy configuration is shared by every motor test, so states from Config
            // and State always match.
            return PlayerMotorConfig.CreateLegacyDefaults(PlayerMotorConfig.LegacyFixedDelta, 0.66f, 1.33f);
        }

        public static PlayerMotorState State(uint tick = 0u)
        {
            PlayerMotorConfig config = Config();
            // The reference state starts at the origin facing right; only its fixed tick is
            // changed afterwards.
            PlayerMotorState state = PlayerMotorState.CreateReference(Vector2.zero, Vector2.right, in config);
            state.fixedTick = tick;
            return state;
        }

        public PlayerMotorSweepResult SweepStaticCircle(Vector2 start, float radius, Vector2 delta, int layerMask) { return PlayerMotorSweepResult.NoHit(); }
        public PlayerMotorOverlapResult ResolveStaticOverlap(Vector2 position, float radius, int layerMask) { return PlayerMotorOverlapResult.Clear(position); }
        public PlayerMotorBooleanQuery IsFloorAt(Vector2 position, float radius) { return PlayerMotorBooleanQuery.Supported(true); }
        public PlayerMotorBooleanQuery IsHazardAt(Vector2 position, float radius) { return PlayerMotorBooleanQuery.Supported(false); }
        public PlayerMotorBooleanQuery IsInBounds(Vector2 position) { return PlayerMotorBooleanQuery.Supported(true); }

        public PlayableOnlineLocalPathEchoClearance ProbeLocalPath(in PlayerMotorState state, Vector2 intendedMove, uint estimatedServerTick,
            uint remoteSampleServerTick, Vector2 remotePosition, Vector2 remoteVelocity, bool remoteCollidable)
        {
            return Clearance;
        }
    }
}
