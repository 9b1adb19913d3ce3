using System;
using System.Collections.Generic;

namespace Rewired {

    /// <summary>
    /// Point d'entree Rewired : cycle de vie pilote par InputManager, joueurs et
    /// evenements de connexion des manettes.
    /// </summary>
    public static class ReInput {

        public static readonly PlayerHelper players = new PlayerHelper();

        public static event Action<ControllerStatusChangedEventArgs> ControllerConnectedEvent;
        public static event Action<ControllerStatusChangedEventArgs> ControllerDisconnectedEvent;

        internal static void Initialize(bool dontDestroyOnLoad) { CompatEngine.Initialize(); }
        internal static void RunUpdate() { CompatEngine.RunUpdate(); }
        internal static void Deinitialize() { CompatEngine.Deinitialize(); }

        internal static void RaiseControllerConnected(ControllerStatusChangedEventArgs args) {
            ControllerConnectedEvent?.Invoke(args);
        }

        internal static void RaiseControllerDisconnected(ControllerStatusChangedEventArgs args) {
            ControllerDisconnectedEvent?.Invoke(args);
        }

        public sealed class PlayerHelper {
            /// <summary>Les joueurs du jeu, sans le joueur System.</summary>
            public IList<Player> Players { get { return CompatEngine.playersReadOnly; } }
        }
    }
}
