/*
 * Wraps Input System devices as compat controllers that game code polls each frame. A Joystick
 * copies state into fixed element arrays, with axes 0–3 in elementAxes and buttons 4–22 in
 * elementButtons. That state comes from a Gamepad, from a generic HID Joystick, or, when there is
 * no device, from values pushed through SetAxisValue/SetButtonValue. UpdateFrame must run once per
 * frame so the previous-button snapshot yields the rising edges behind GetAnyButtonDown. The
 * hardware GUID chosen at construction picks the default maps, and timed rumble stops only when
 * UpdateVibrationTimers is called with the real time. Keyboard reads Keyboard.current directly
 * through KeyCodeMap and can mute printable keys while text input is active.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Rewired {
    /// <summary>
    /// Manette : physique (Gamepad ou Joystick HID générique) ou virtuelle (sans device,
    /// alimentée par SetAxisValue / SetButtonValue).
    /// </summary>
    public sealed class Joystick : Controller {
        /// <summary>
        /// This is the size of the shared element index space. Buttons use indices 4–22, and slots
        /// 0–3 of elementButtons are never written by the code here.
        /// </summary>
        internal const int ElementCount = 23;

        internal InputDevice device;             // la manette physique d'origine (nullable)
        private readonly UnityEngine.InputSystem.Gamepad _gamepad;          // device as Gamepad
        private readonly UnityEngine.InputSystem.Joystick _genericJoystick; // non-Gamepad, non-null si applicable
        private readonly List<ButtonControl> _genericButtons;  // boutons génériques aplatis, dans l'ordre de collecte
        /// <summary>
        /// Each collected generic button maps to an element slot by position: the first collected
        /// button (the trigger when present) lands in slot 4, the tenth in slot 15.
        /// </summary>
        private static readonly int[] GenericButtonSlots =
            { 4, 5, 7, 8, 10, 11, 12, 13, 14, 15 };            // 10 boutons face/shoulders/select/start
        /// <summary>
        /// Slots 0–1 hold the left stick x/y and slots 2–3 the secondary stick x/y; generic
        /// joysticks only fill 0–1.
        /// </summary>
        internal readonly float[] elementAxes = new float[4];
        internal readonly bool[] elementButtons = new bool[ElementCount];
        internal readonly bool[] prevElementButtons = new bool[ElementCount];
        internal bool anyButtonDownThisFrame;
        internal List<ControllerMap> maps;
        internal float motorLeft;
        internal float motorRight;
        /// <summary>
        /// -1 means no timed stop is pending; any other value is the realtimeSinceStartup at which
        /// UpdateVibrationTimers zeroes that motor.
        /// </summary>
        internal float motorLeftStopAt = -1f;
        internal float motorRightStopAt = -1f;

        private readonly Guid _hardwareTypeGuid;
        private readonly bool _isVirtual;

        internal Joystick(InputDevice device, int controllerId) : base(ControllerType.Joystick) {
            this.device = device;
            id = controllerId;
            _isVirtual = device == null;
            _gamepad = device as UnityEngine.InputSystem.Gamepad;
            // The generic path is used only when the device is not a Gamepad. With no device, both
            // fields stay null and the controller is virtual.
            _genericJoystick = device != null && _gamepad == null
                ? device as UnityEngine.InputSystem.Joystick
                : null;
            if (_genericJoystick != null) _genericButtons = CollectGenericButtons(_genericJoystick);

            hardwareName = device != null ? device.displayName : "Touch Controller";
            name = hardwareName;
            // The GUID picks the default maps built below and is exposed through hardwareTypeGuid;
            // only gamepads get a device-specific GUID from CompatEngine.
            _hardwareTypeGuid = _gamepad != null
                ? CompatEngine.ResolveHardwareGuid(_gamepad)
                : _genericJoystick != null
                    ? CompatEngine.GuidGenericJoystick
                    : CompatEngine.GuidVirtualJoystick;
            maps = DefaultMaps.BuildJoystickMaps(_hardwareTypeGuid);
        }

        // Aplatit les ButtonControl hors stick et hors hat de device.allControls (trigger
        // d'abord s'il existe, puis dans l'ordre du device), capé au nombre de slots
        // disponibles (10).
        private static List<ButtonControl> CollectGenericButtons(UnityEngine.InputSystem.Joystick joystick) {
            var result = new List<ButtonControl>();
            // The trigger is added first so it always takes slot 4 when present. The Contains
            // check below then keeps it from being added a second time when allControls also lists
            // it.
            if (joystick.trigger != null) result.Add(joystick.trigger);
            foreach (var control in joystick.allControls) {
                var button = control as ButtonControl;
                if (button == null || result.Contains(button)) continue;
                // Buttons under the stick or the hat are skipped because the stick feeds the axes
                // and the hat feeds the d-pad slots in ReadGenericJoystick.
                if (IsChildOf(button, joystick.stick) || IsChildOf(button, joystick.hatswitch)) continue;
                result.Add(button);
                // Collection stops at 10 buttons. For example, a device with a trigger and 14
                // other buttons keeps the trigger plus the first 9 others in device order.
                if (result.Count >= GenericButtonSlots.Length) break;
            }
            return result;
        }

        private static bool IsChildOf(InputControl control, InputControl parent) {
            if (parent == null) return false;
            // The walk starts at the control itself, so a control counts as its own child. A null
            // parent, as on a device without a hat, never matches.
            for (var c = control; c != null; c = c.parent) {
                if (c == parent) return true;
            }
            return false;
        }

        public Guid hardwareTypeGuid { get { return _hardwareTypeGuid; } }
        public bool supportsVibration { get { return _gamepad != null; } }

        /// <summary>
        /// Sets both motors with no end time and cancels any pending timed stop. On a non-gamepad
        /// the levels are only stored, since ApplyMotorSpeeds acts on a Gamepad only.
        /// </summary>
        public void SetVibration(float leftMotorLevel, float rightMotorLevel) {
            motorLeft = leftMotorLevel;
            motorRight = rightMotorLevel;
            motorLeftStopAt = -1f;
            motorRightStopAt = -1f;
            ApplyMotorSpeeds();
        }

        /// <summary>Vibration d'un moteur, arretee apres duration secondes (0 : sans fin).</summary>
        public void SetVibration(int motorIndex, float motorLevel, float duration) {
            SetMotorTimed(motorIndex, motorLevel, duration);
        }

        public int templateCount { get { return 1; } }

        /// <summary>
        /// One read-only list is shared by every Joystick instance, so callers cannot add templates
        /// and it always matches templateCount's single entry.
        /// </summary>
        private static readonly IList<IControllerTemplate> SharedTemplates =
            new ReadOnlyCollection<IControllerTemplate>(
                new List<IControllerTemplate> { GamepadTemplateCompat.Instance });
        public IList<IControllerTemplate> Templates { get { return SharedTemplates; } }

        // Les virtuels n'ont pas de device : leur état passe par les setters ci-dessous.
        public bool isVirtual { get { return _isVirtual; } }

        /// <summary>
        /// Returns the cached slots 2–3 as of the last UpdateFrame or SetAxisValue; these stay at
        /// zero on generic joysticks, which never write them.
        /// </summary>
        public Vector2 GetSecondaryStick() {
            return new Vector2(elementAxes[2], elementAxes[3]);
        }

        /// <summary>
        /// Calls are ignored on physical controllers, whose arrays are filled from the device, and
        /// only axis ids 0–3 are accepted.
        /// </summary>
        public void SetAxisValue(int elementId, float value) {
            if (_isVirtual && elementId >= 0 && elementId < elementAxes.Length) {
                elementAxes[elementId] = value;
            }
        }

        public void SetButtonValue(int elementId, bool value) {
            if (_isVirtual && elementId >= 4 && elementId < ElementCount) { // seuls les éléments boutons
                elementButtons[elementId] = value;
            }
        }

        public override bool GetAnyButtonDown() {
            return anyButtonDownThisFrame;
        }

        /// <summary>
        /// Replaces the map list with a fresh default set; any edits made to the previous list are
        /// dropped with it.
        /// </summary>
        internal void ResetMapsToDefault() {
            maps = DefaultMaps.BuildJoystickMaps(_hardwareTypeGuid);
        }

        /// <summary>Relit le device sous-jacent une fois par frame d'update.</summary>
        internal void UpdateFrame() {
            if (device == null) {
                // Virtuel : aucun device à lire — fronts montants des boutons posés par
                // SetButtonValue.
                bool anyPressed = false;
                for (int i = 0; i < ElementCount; i++) {
                    // The virtual path compares against the snapshot taken at the end of the
                    // previous call. For example, SetButtonValue(4, true) between frames reports
                    // one rising edge, then none until the button is set false and true again.
                    if (elementButtons[i] && !prevElementButtons[i]) { anyPressed = true; break; }
                }
                anyButtonDownThisFrame = anyPressed;
                Array.Copy(elementButtons, prevElementButtons, ElementCount);
                return;
            }
            // The physical path snapshots before reading, the reverse of the virtual path, because
            // here the new values come from the read below rather than from earlier setter calls.
            Array.Copy(elementButtons, prevElementButtons, ElementCount);
            if (_gamepad != null) {
                ReadGamepad(_gamepad);
            } else if (_genericJoystick != null) {
                ReadGenericJoystick(_genericJoystick);
            }
            bool anyDown = false;
            // Only a button that went from released to pressed since the last call counts; held
            // buttons do not.
            for (int i = 0; i < ElementCount; i++) {
                if (elementButtons[i] && !prevElementButtons[i]) { anyDown = true; break; }
            }
            // Clics de stick hors de notre mapping de boutons, capturés séparément.
            if (!anyDown && _gamepad != null) {
                if (_gamepad.leftStickButton.wasPressedThisFrame || _gamepad.rightStickButton.wasPressedThisFrame) {
                    anyDown = true;
                }
            }
            anyButtonDownThisFrame = anyDown;
        }

        private void ReadGamepad(UnityEngine.InputSystem.Gamepad gamepad) {
            var left = gamepad.leftStick.ReadValue();
            elementAxes[0] = left.x;
            elementAxes[1] = left.y;
            var right = gamepad.rightStick.ReadValue();
            elementAxes[2] = right.x;
            elementAxes[3] = right.y;

            // The face and shoulder buttons use the same slots as GenericButtonSlots, so gamepads
            // and generic joysticks share one layout.
            elementButtons[4] = gamepad.buttonSouth.isPressed;
            elementButtons[5] = gamepad.buttonEast.isPressed;
            elementButtons[7] = gamepad.buttonWest.isPressed;
            elementButtons[8] = gamepad.buttonNorth.isPressed;
            elementButtons[10] = gamepad.leftShoulder.isPressed;
            // Triggers are analog, so they count as pressed only above 0.5: a read of 0.4 leaves
            // element 11 released, while 0.6 presses it.
            elementButtons[11] = gamepad.leftTrigger.ReadValue() > 0.5f;
            elementButtons[12] = gamepad.rightShoulder.isPressed;
            elementButtons[13] = gamepad.rightTrigger.ReadValue() > 0.5f;
            elementButtons[14] = gamepad.selectButton.isPressed;
            elementButtons[15] = gamepad.startButton.isPressed;
            // D-pad = CenterUp / CenterRight / CenterDown / CenterLeft du hat (19–22).
            elementButtons[19] = gamepad.dpad.up.isPressed;
            elementButtons[20] = gamepad.dpad.right.isPressed;
            elementButtons[21] = gamepad.dpad.down.isPressed;
            elementButtons[22] = gamepad.dpad.left.isPressed;
        }

        // Fallback pour les devices génériques HID : mapping positionnel (index 0..9 dans
        // l'ordre de CollectGenericButtons) + hatswitch → d-pad.
        private void ReadGenericJoystick(UnityEngine.InputSystem.Joystick joystick) {
            var stick = joystick.stick.ReadValue();
            elementAxes[0] = stick.x;
            elementAxes[1] = stick.y;
            // The mapping is positional only: the i-th collected button drives slot
            // GenericButtonSlots[i], so the third collected button sets element 7 whatever the
            // device calls it.
            for (int i = 0; i < _genericButtons.Count && i < GenericButtonSlots.Length; i++) {
                elementButtons[GenericButtonSlots[i]] = _genericButtons[i].isPressed;
            }
            if (joystick.hatswitch != null) {
                var hat = joystick.hatswitch.ReadValue();
                // Each hat direction needs more than half deflection, so a diagonal of (0.7, 0.7)
                // presses up and right together.
                elementButtons[19] = hat.y > 0.5f;
                elementButtons[20] = hat.x > 0.5f;
                elementButtons[21] = hat.y < -0.5f;
                elementButtons[22] = hat.x < -0.5f;
            }
        }

        internal void SetMotorTimed(int motorIndex, float level, float duration) {
            // Non-gamepad controllers return before storing anything.
            if (!supportsVibration) return;
            // A duration of 0 or less gives -1, meaning the motor runs until changed. For example,
            // a duration of 0.5 at realtime 10 gives a stopAt of 10.5.
            float stopAt = duration > 0f ? Time.realtimeSinceStartup + duration : -1f;
            // Index 0 or any negative index selects the left motor; every other index selects the
            // right one.
            if (motorIndex <= 0) {
                motorLeft = level;
                motorLeftStopAt = stopAt;
            } else {
                motorRight = level;
                motorRightStopAt = stopAt;
            }
            ApplyMotorSpeeds();
        }

        internal void UpdateVibrationTimers(float realtimeNow) {
            bool changed = false;
            // Only a motor whose deadline has passed is stopped. With a stopAt of 10.5, a call at
            // 10.6 zeroes that motor and resets the deadline to -1 so it is not stopped again.
            if (motorLeftStopAt >= 0f && realtimeNow >= motorLeftStopAt) {
                motorLeft = 0f;
                motorLeftStopAt = -1f;
                changed = true;
            }
            if (motorRightStopAt >= 0f && realtimeNow >= motorRightStopAt) {
                motorRight = 0f;
                motorRightStopAt = -1f;
                changed = true;
            }
            // New speeds are pushed to the device only when a deadline fired, not on every call.
            if (changed) ApplyMotorSpeeds();
        }

        private void ApplyMotorSpeeds() {
            if (_gamepad != null) _gamepad.SetMotorSpeeds(motorLeft, motorRight);
        }
    }

    public sealed class Keyboard : Controller {
        // Compteur de capture de texte : tant qu'il est > 0, les touches imprimables ne
        // résolvent plus les actions.
        private int textInputCaptureDepth;

        // Sonde optionnelle posée de l'extérieur : true quand un champ de saisie de l'UI
        // a le focus.
        public static Func<bool> TextInputFocusProbe;
        private bool textInputFocused;   // rafraîchi par RefreshTextInputFocus via la sonde

        internal Keyboard() : base(ControllerType.Keyboard) {
            name = "Keyboard";
            hardwareName = "Keyboard";
        }

        /// <summary>
        /// Calls nest: two Begin calls need two End calls before printable keys resolve again, and
        /// extra End calls are ignored once the count reaches zero.
        /// </summary>
        public void BeginTextInputCapture() { textInputCaptureDepth++; }
        public void EndTextInputCapture() {
            if (textInputCaptureDepth > 0) textInputCaptureDepth--;
        }
        /// <summary>
        /// Clears both the nesting count and the cached focus flag.
        /// </summary>
        internal void ResetTextInputCapture() {
            textInputCaptureDepth = 0;
            textInputFocused = false;
        }

        /// <summary>Vrai quand un champ de saisie consomme les caractères imprimables :
        /// le poll ne résout plus alors les touches imprimables en actions, mais les
        /// touches de contrôle (Escape, flèches) et GetAnyKeyDown restent écoutables.</summary>
        public bool IsTextInputActive { get { return textInputCaptureDepth > 0 || textInputFocused; } }

        internal void RefreshTextInputFocus() {
            var probe = TextInputFocusProbe;
            bool focused = false;
            if (probe != null) {
                // An exception thrown by the probe is swallowed and counts as not focused, so a
                // failing UI hook cannot break the refresh.
                try { focused = probe(); } catch (Exception) { focused = false; }
            }
            textInputFocused = focused;
        }

        /// <summary>Filtre les caractères imprimables pendant la saisie — Escape et les
        /// flèches (contrôle d'édition dans un InputField) restent d'usage.</summary>
        internal bool ShouldResolveToAction(KeyCode keyCode) {
            // Non-printable keys always pass, while printable ones pass only when no text input is
            // active. During capture, for example, A returns false and Escape returns true.
            return !IsTextInputActive || !IsTextInputCharacter(keyCode);
        }

        internal static bool IsTextInputCharacter(KeyCode keyCode) {
            int code = (int)keyCode;
            if (code >= (int)KeyCode.Space && code <= (int)KeyCode.Tilde) return true; // ASCII imprimable (32–126)
            if (code >= (int)KeyCode.Keypad0 && code <= (int)KeyCode.Keypad9) return true; // 256–265
            // The keypad operator keys count as characters, but KeypadEnter is not listed, so it
            // still resolves while typing.
            return keyCode == KeyCode.KeypadPeriod || keyCode == KeyCode.KeypadDivide || keyCode == KeyCode.KeypadMultiply
                || keyCode == KeyCode.KeypadMinus || keyCode == KeyCode.KeypadPlus || keyCode == KeyCode.KeypadEquals;
        }

        /// <summary>
        /// Returns false when there is no current keyboard or KeyCodeMap has no entry for the code,
        /// so an unmapped code reads as never pressed.
        /// </summary>
        public bool GetKeyDown(KeyCode keyCode) {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard == null) return false;
            UnityEngine.InputSystem.Key key;
            if (!KeyCodeMap.TryToKey(keyCode, out key)) return false;
            return keyboard[key].wasPressedThisFrame;
        }

        public bool GetKey(KeyCode keyCode) {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard == null) return false;
            UnityEngine.InputSystem.Key key;
            return KeyCodeMap.TryToKey(keyCode, out key) && keyboard[key].isPressed;
        }

        /// <summary>
        /// Scans keys in allKeys order and returns the first one pressed this frame that has a
        /// reverse mapping. A physical key shared by several codes reports the first KeyCode
        /// registered in KeyCodeMap, so Digit1 reports Alpha1 and never Exclaim. If nothing
        /// matches, the info is returned without success set.
        /// </summary>
        public ControllerPollingInfo PollForFirstKeyDown() {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard != null) {
                foreach (KeyControl key in keyboard.allKeys) {
                    if (key == null || !key.wasPressedThisFrame) continue;
                    KeyCode keyCode;
                    if (KeyCodeMap.TryToKeyCode(key.keyCode, out keyCode)) {
                        var info = new ControllerPollingInfo();
                        info.success = true;
                        info.keyboardKey = keyCode;
                        return info;
                    }
                }
            }
            return new ControllerPollingInfo();
        }

        // Nom affiché par le layout clavier courant ; repli sur KeyCode.ToString().
        public string GetKeyDisplayName(KeyCode keyCode) {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            UnityEngine.InputSystem.Key key;
            // default(Key) is Key.None; it is skipped, so that case falls back to the KeyCode
            // name.
            if (keyboard != null && KeyCodeMap.TryToKey(keyCode, out key) && key != default(UnityEngine.InputSystem.Key)) {
                var control = keyboard[key];
                if (control != null && !string.IsNullOrEmpty(control.displayName)) return control.displayName;
            }
            return keyCode.ToString();
        }

        /// <summary>
        /// Any key counts here, including printable keys while text input is active, because no
        /// ShouldResolveToAction filter applies.
        /// </summary>
        public override bool GetAnyButtonDown() {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            return keyboard != null && keyboard.anyKey.wasPressedThisFrame;
        }
    }
}
