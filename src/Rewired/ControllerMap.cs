/*
 * Holds the binding data for one controller. A ControllerMap groups ActionElementMap entries under
 * a controller type and category, with an enabled flag. Each entry ties an action id either to a
 * keyboard KeyCode or to a template element plus a hardware element id, together with an axis
 * pole. Keyboard entries accept only codes that KeyCodeMap can translate to an Input System key.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using KeyCode = UnityEngine.KeyCode;

namespace Rewired {
    public class ControllerMap {
        public ControllerType controllerType { get; }
        public int categoryId { get; }
        public int layoutId { get; }
        public bool enabled { get; set; }

        /// <summary>
        /// The list passed to the constructor is stored by reference, not copied, and AllMaps hands
        /// out that same list.
        /// </summary>
        internal readonly List<ActionElementMap> elements;

        internal ControllerMap(ControllerType controllerType, int categoryId, bool enabled, List<ActionElementMap> elements) {
            this.controllerType = controllerType;
            this.categoryId = categoryId;
            this.layoutId = 0;
            this.enabled = enabled;
            this.elements = elements;
        }

        public IEnumerable<ActionElementMap> AllMaps { get { return elements; } }
    }

    public class ActionElementMap {
        public int actionId { get; }
        private KeyCode _keyCode;
        public KeyCode keyCode {
            get { return _keyCode; }
            set {
                UnityEngine.InputSystem.Key key;
                // None skips the lookup so a binding can be cleared. Any other code without a
                // KeyCodeMap entry leaves _keyCode unchanged, so in the first constructor it stays
                // at default(KeyCode).
                if (value != KeyCode.None && !KeyCodeMap.TryToKey(value, out key)) {
                    // Code sans équivalent Input System : ignoré, la valeur courante est
                    // conservée (None reste accepté comme touche morte).
                    Debug.LogWarning("[RewiredCompat] KeyCode non mappable ignoré pour l'action " + actionId + " : " + value + " → conservation du défaut " + _keyCode + " (pas de touche morte).");
                    return;
                }
                _keyCode = value;
            }
        }
        internal readonly int templateElementId;
        private readonly int _hardwareElementId;
        public int elementIdentifierId { get { return _hardwareElementId; } }
        public Pole axisContribution { get; }

        internal ActionElementMap(int actionId, KeyCode keyCode, Pole axisContribution) {
            this.actionId = actionId;
            // actionId is assigned first because the setter's warning message includes it.
            this.keyCode = keyCode;
            // -1 marks the template and hardware ids as unused for a keyboard binding.
            this.templateElementId = -1;
            this._hardwareElementId = -1;
            this.axisContribution = axisContribution;
        }

        internal ActionElementMap(int actionId, int templateElementId, int hardwareElementId, Pole axisContribution) {
            this.actionId = actionId;
            // This goes through the setter, and None always passes, so joystick bindings carry no
            // key code.
            this.keyCode = KeyCode.None;
            this.templateElementId = templateElementId;
            this._hardwareElementId = hardwareElementId;
            this.axisContribution = axisContribution;
        }
    }
}
