// Stand-in for UnityEngine.LowLevel's player loop: a tree of systems that the code reads and replaces,
// starting from the built-in phases that it looks for.
using System;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;

        public delegate void UpdateFunction();
    }

    public static class PlayerLoop
    {
        private static PlayerLoopSystem current = DefaultPlayerLoop();

        /// <summary>
        /// Only a FixedUpdate phase with one subsystem, unlike Unity's many phases, and no stored
        /// updateDelegate is ever called here, while Unity runs them each frame.
        /// </summary>
        private static PlayerLoopSystem DefaultPlayerLoop()
        {
            return new PlayerLoopSystem
            {
                subSystemList = new[]
                {
                    new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.FixedUpdate), subSystemList = new[]
                    {
                        new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate) }
                    } }
                }
            };
        }

        public static PlayerLoopSystem GetCurrentPlayerLoop() { return current; }

        public static void SetPlayerLoop(PlayerLoopSystem loop) { current = loop; }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct FixedUpdate
    {
        public struct ScriptRunBehaviourFixedUpdate { }
    }
}
