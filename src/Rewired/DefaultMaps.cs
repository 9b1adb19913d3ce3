/*
 * Builds default keyboard and joystick ControllerMaps whose elements bind action ids (named in
 * RewiredActions) to key codes or template element ids with a pole. Every call returns freshly
 * built lists, so callers may change them without affecting one another. Joystick maps depend on
 * shared static state: BuildJoystickMaps stores the hardware guid in _currentGuid before any J
 * call, and J reads it to compute each element's hardware id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired {

    /// <summary>
    /// Bindings par defaut des cartes clavier et manette.
    /// </summary>
    internal static class DefaultMaps {

        // Template element ids (identiques pour ControllerType.Joystick et .Keyboard)
        private const int StickX = 0;
        private const int StickY = 1;
        /// <summary>
        /// CompatEngine reads an id as an axis when it falls inside the joystick's axis array, and
        /// otherwise as a button only from 4 upward.
        /// </summary>
        private const int A = 4;
        private const int B = 5;
        private const int X = 7;
        private const int Y = 8;
        private const int LB = 10;
        private const int LT = 11;
        private const int RB = 12;
        private const int RT = 13;
        private const int Select = 14; // Back ("Start Menu")
        private const int Start = 15;  // Forward
        private const int DUp = 19;
        private const int DRight = 20;
        private const int DDown = 21;
        private const int DLeft = 22;

        // Guid du materiel de la carte de manette en cours de construction.
        private static Guid _currentGuid = Guid.Empty;

        /// <summary>
        /// Only the UI map, category 7, starts enabled; categories 0, 2 and 4 are built disabled.
        /// Some keys serve two actions in one map: in category 2, J drives both Dash (2) and
        /// UISubmit (18), and in category 4, V drives both Swipe and UITabRight. Once such a map is
        /// enabled, one key press contributes to both actions in the same frame.
        /// </summary>
        internal static List<ControllerMap> BuildKeyboardMaps() {
            var maps = new List<ControllerMap>();

            // Default UI, categorie 7 : Echap, fleches, Entree / Espace
            maps.Add(new ControllerMap(ControllerType.Keyboard, 7, true, new List<ActionElementMap> {
                K(19, KeyCode.Escape, Pole.Positive),                                     // UICancel
                K(17, KeyCode.UpArrow, Pole.Positive), K(17, KeyCode.DownArrow, Pole.Negative),   // UIVertical
                K(16, KeyCode.RightArrow, Pole.Positive), K(16, KeyCode.LeftArrow, Pole.Negative), // UIHorizontal
                K(18, KeyCode.Return, Pole.Positive), K(18, KeyCode.Space, Pole.Positive)          // UISubmit
            }));

            // Categorie 0, desactivee par defaut
            maps.Add(new ControllerMap(ControllerType.Keyboard, 0, false, new List<ActionElementMap> {
                K(1, KeyCode.UpArrow, Pole.Positive), K(1, KeyCode.DownArrow, Pole.Negative),
                K(0, KeyCode.RightArrow, Pole.Positive), K(0, KeyCode.LeftArrow, Pole.Negative),
                K(2, KeyCode.Space, Pole.Positive), K(2, KeyCode.Return, Pole.Positive),
                K(5, KeyCode.Escape, Pole.Positive),
                K(6, KeyCode.Equals, Pole.Positive)
            }));

            // Categorie 2 : fleches + J, K, L
            maps.Add(new ControllerMap(ControllerType.Keyboard, 2, false, new List<ActionElementMap> {
                K(1, KeyCode.UpArrow, Pole.Positive), K(1, KeyCode.DownArrow, Pole.Negative),
                K(0, KeyCode.RightArrow, Pole.Positive), K(0, KeyCode.LeftArrow, Pole.Negative),
                K(2, KeyCode.J, Pole.Positive),         // Dash
                K(3, KeyCode.K, Pole.Positive),         // Swipe
                K(4, KeyCode.L, Pole.Positive),         // Throw
                K(18, KeyCode.J, Pole.Positive),        // UISubmit
                K(25, KeyCode.K, Pole.Positive),        // UITabRight
                K(23, KeyCode.L, Pole.Positive)         // UIRestore
            }));

            // Categorie 4 : W A S D + Maj gauche, V, B, C
            maps.Add(new ControllerMap(ControllerType.Keyboard, 4, false, new List<ActionElementMap> {
                K(1, KeyCode.W, Pole.Positive), K(1, KeyCode.S, Pole.Negative),
                K(0, KeyCode.D, Pole.Positive), K(0, KeyCode.A, Pole.Negative),
                K(2, KeyCode.LeftShift, Pole.Positive), // Dash
                K(3, KeyCode.V, Pole.Positive),         // Swipe
                K(4, KeyCode.B, Pole.Positive),         // Throw
                K(18, KeyCode.C, Pole.Positive),        // UISubmit
                K(25, KeyCode.V, Pole.Positive),        // UITabRight
                K(23, KeyCode.B, Pole.Positive)         // UIRestore
            }));

            return maps;
        }

        /// <summary>
        /// Sets _currentGuid first so every J call in this build computes hardware ids for the
        /// given guid; the value stays there after the call returns.
        /// </summary>
        internal static List<ControllerMap> BuildJoystickMaps(Guid hardwareTypeGuid) {
            _currentGuid = hardwareTypeGuid;
            var maps = new List<ControllerMap>();

            // Both joystick maps start enabled. Dash is bound to A, RB and LB, so pressing two of
            // them gives 2, which ActionState.Commit clamps to 1; A also drives UISubmit in the UI
            // map, so one press sets both actions. Move Vertical sums StickY with D-pad up (+1)
            // and down (-1): a stick at 0.6 plus D-pad down reads -0.4.
            maps.Add(new ControllerMap(ControllerType.Joystick, 0, true, new List<ActionElementMap> {
                // Move Horizontal / Move Vertical
                J(0, StickX, Pole.Positive), J(1, StickY, Pole.Positive),
                // Dash : A + RB + LB
                J(2, A, Pole.Positive), J(2, RB, Pole.Positive), J(2, LB, Pole.Positive),
                // Back : B
                J(5, B, Pole.Positive),
                // Swipe : X + LT
                J(3, X, Pole.Positive), J(3, LT, Pole.Positive),
                // Throw : Y + RT
                J(4, Y, Pole.Positive), J(4, RT, Pole.Positive),
                // Start
                J(6, Start, Pole.Positive),
                // D-pad
                J(1, DUp, Pole.Positive), J(0, DRight, Pole.Positive),
                J(1, DDown, Pole.Negative), J(0, DLeft, Pole.Negative)
            }));

            // Default UI : sticks + D-pad + A/B/Y/Select + LT/RT
            maps.Add(new ControllerMap(ControllerType.Joystick, 7, true, new List<ActionElementMap> {
                J(16, StickX, Pole.Positive), J(16, DRight, Pole.Positive), J(16, DLeft, Pole.Negative), // UIHorizontal
                J(17, StickY, Pole.Positive), J(17, DUp, Pole.Positive), J(17, DDown, Pole.Negative),     // UIVertical
                J(18, A, Pole.Positive), J(19, B, Pole.Positive),                                         // UISubmit, UICancel
                J(23, Y, Pole.Positive), J(22, Select, Pole.Positive),                                    // UIRestore, UISelect
                J(24, LT, Pole.Positive), J(25, RT, Pole.Positive)                                        // UITabLeft, UITabRight
            }));

            return maps;
        }

        private static ActionElementMap K(int actionId, KeyCode keyCode, Pole pole = Pole.Positive) {
            return new ActionElementMap(actionId, keyCode, pole);
        }

        /// <summary>
        /// The hardware id comes from GlyphElementMap.ToHardwareId using the guid set by
        /// BuildJoystickMaps, while the template id is stored unchanged.
        /// </summary>
        private static ActionElementMap J(int actionId, int templateElementId, Pole pole) {
            int hardwareId = GlyphElementMap.ToHardwareId(_currentGuid, templateElementId);
            return new ActionElementMap(actionId, templateElementId, hardwareId, pole);
        }
    }
}
