using System;
using System.Collections.Generic;

namespace Rewired {

    /// <summary>
    /// Point d'entree Rewired : cycle de vie pilote par InputManager, joueurs et
    /// evenements de connexion des manettes.
    /// </summary>
    public static class ReInput {

        /// <summary>
        /// Both helpers are created once, and their properties read CompatEngine state on every
        /// call.
        /// </summary>
        public static readonly PlayerHelper players = new PlayerHelper();
        public static readonly ControllerHelper controllers = new ControllerHelper();

        public static event Action<ControllerStatusChangedEventArgs> ControllerConnectedEvent;
        public static event Action<ControllerStatusChangedEventArgs> ControllerDisconnectedEvent;

        /// <summary>
        /// Lifecycle calls go straight to CompatEngine, which holds the players, the keyboard and
        /// the virtual joysticks.
        /// </summary>
        internal static void Initialize(bool dontDestroyOnLoad) { CompatEngine.Initialize(); }
        internal static void RunUpdate() { CompatEngine.RunUpdate(); }
        internal static void Deinitialize() { CompatEngine.Deinitialize(); }

        internal static void RaiseControllerConnected(ControllerStatusChangedEventArgs args) {
            // The null-conditional reads the delegate once, so an event with no subscribers is
            // skipped and a handler removed mid-call cannot cause a null call.
            ControllerConnectedEvent?.Invoke(args);
        }

        internal static void RaiseControllerDisconnected(ControllerStatusChangedEventArgs args) {
            ControllerDisconnectedEvent?.Invoke(args);
        }

        public sealed class PlayerHelper {
            /// <summary>Les joueurs du jeu, sans le joueur System.</summary>
            public IList<Player> Players { get { return CompatEngine.playersReadOnly; } }
            /// <summary>Le joueur System en premier, puis les joueurs du jeu.</summary>
            public IList<Player> AllPlayers { get { return CompatEngine.allPlayersReadOnly; } }
        }

        public sealed class ControllerHelper {
            public Keyboard Keyboard { get { return CompatEngine.keyboard; } }

            /// <summary>Un bouton presse ce frame sur n'importe quel peripherique ?</summary>
            public bool GetAnyButtonDown() { return CompatEngine.GetAnyButtonDownGlobal(); }
            /// <summary>
            /// The same check, limited to one device kind.
            /// </summary>
            public bool GetAnyButtonDown(ControllerType controllerType) { return CompatEngine.GetAnyButtonDownGlobal(controllerType); }

            /// <summary>Manette sans device, alimentee par SetAxisValue / SetButtonValue.</summary>
            public Joystick CreateVirtualJoystick() { return CompatEngine.CreateVirtualJoystick(); }
        }
    }
}
