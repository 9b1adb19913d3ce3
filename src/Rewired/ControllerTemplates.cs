using UnityEngine;

namespace Rewired {

    /// <summary>
    /// Marker interface with no members.
    /// </summary>
    public interface IControllerTemplate { }

    /// <summary>Le gabarit de manette unique partage par tous les Joystick.</summary>
    public sealed class GamepadTemplateCompat : IControllerTemplate {
        /// <summary>
        /// A single shared instance, so every Joystick exposes the same template object.
        /// </summary>
        public static readonly GamepadTemplateCompat Instance = new GamepadTemplateCompat();

        private GamepadTemplateCompat() { }
    }

    /// <summary>Resultat d'un sondage : la premiere touche pressee ce frame.</summary>
    public struct ControllerPollingInfo {
        /// <summary>
        /// The default value, with success false, means no key was pressed this frame.
        /// </summary>
        public bool success;
        public KeyCode keyboardKey;
    }
}
