// Stand-in for Unity's Input System package (UnityEngine.InputSystem) and UnityEngine.KeyCode: keyboard,
// mouse, gamepad and joystick devices whose control values a caller queues with
// InputSystem.QueueDeltaStateEvent; InputSystem.Update() applies them and marks the frame boundary that
// wasPressedThisFrame compares against. KeyCode and Key keep Unity's numbers and order.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Layouts;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27,
        Space = 32, Exclaim, DoubleQuote, Hash, Dollar, Percent, Ampersand, Quote, LeftParen, RightParen,
        Asterisk, Plus, Comma, Minus, Period, Slash,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon, Semicolon, Less, Equals, Greater, Question, At,
        LeftBracket = 91, Backslash, RightBracket, Caret, Underscore, BackQuote,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket, Pipe, RightCurlyBracket, Tilde, Delete,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand, LeftCommand, LeftWindows, RightWindows, AltGr, Print = 316, Menu = 319
    }
}

namespace UnityEngine.InputSystem.Layouts
{
    public struct InputDeviceDescription
    {
        public string manufacturer { get; set; }
        public string product { get; set; }
        public string serial { get; set; }
    }
}

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected }

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket,
        RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, AltGr = RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta,
        LeftWindows = LeftMeta, RightWindows = RightMeta, LeftCommand = LeftMeta, RightCommand = RightMeta,
        ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End,
        Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected,
        F13, F14, F15
    }

    public class InputControl
    {
        private readonly List<InputControl> children = new List<InputControl>();

        public InputControl parent { get; private set; }
        public string displayName { get; internal set; }

        internal T Child<T>(T control, string name) where T : InputControl
        {
            control.parent = this;
            control.displayName = name;
            children.Add(control);
            return control;
        }

        internal void Collect(List<InputControl> into)
        {
            foreach (InputControl c in children) { into.Add(c); c.Collect(into); }
        }

        /// <summary>One update: children first, then this control takes its queued value.</summary>
        internal virtual void Step()
        {
            foreach (InputControl c in children) c.Step();
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal TValue previous, current, queued;
        internal bool hasQueued;

        public TValue ReadValue() { return current; }

        internal override void Step()
        {
            base.Step();
            previous = current;
            if (hasQueued) { current = queued; hasQueued = false; }
        }
    }

    public class InputDevice : InputControl
    {
        public int deviceId { get; internal set; }
        public string layout { get { return GetType().Name; } }
        public InputDeviceDescription description { get; internal set; }

        public IReadOnlyList<InputControl> allControls
        {
            get { var all = new List<InputControl>(); Collect(all); return all; }
        }
    }

    public static class InputSystem
    {
        private static readonly List<InputDevice> added = new List<InputDevice>();
        private static int lastDeviceId;

        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

        public static IReadOnlyList<InputDevice> devices { get { return added.ToArray(); } }

        public static T AddDevice<T>() where T : InputDevice, new()
        {
            var device = new T { displayName = typeof(T).Name };
            AddDevice(device);
            return device;
        }

        /// <summary>Adds a new device, or gives a removed one back to the system with its deviceId.</summary>
        public static void AddDevice(InputDevice device)
        {
            if (device.deviceId == 0) device.deviceId = ++lastDeviceId;
            // Adding a device that is already in the list puts it in twice and raises Added again,
            // while Unity's AddDevice throws InvalidOperationException for a device that has
            // already been added.
            added.Add(device);
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (added.Remove(device)) onDeviceChange?.Invoke(device, InputDeviceChange.Removed);
        }

        /// <summary>Queues a new value for a control; the next Update() applies it.</summary>
        public static void QueueDeltaStateEvent<TDelta>(InputControl control, TDelta delta)
            where TDelta : struct
        {
            var target = (InputControl<TDelta>)control;
            // A second call before Update() overwrites the first value, so only the last one is
            // ever applied, whereas Unity processes each queued event in turn.
            target.queued = delta;
            target.hasQueued = true;
        }

        /// <summary>A manual update: applies the queued values and starts a new input frame.</summary>
        public static void Update()
        {
            foreach (InputDevice device in added) device.Step();
        }

        internal static IReadOnlyList<T> All<T>() where T : InputDevice { return added.OfType<T>().ToArray(); }
        /// <summary>
        /// The most recently added device of the type is current, and getting input never makes a
        /// device current here, unlike Unity, where the device used last also becomes current.
        /// </summary>
        internal static T Current<T>() where T : InputDevice { return added.OfType<T>().LastOrDefault(); }
    }

    public class Keyboard : InputDevice
    {
        private readonly KeyControl[] keys = new KeyControl[(int)Key.F15];

        public Keyboard()
        {
            for (int i = 0; i < keys.Length; i++)
            {
                Key key = (Key)(i + 1);
                keys[i] = Child(new KeyControl { keyCode = key }, key.ToString());
            }
            anyKey = Child(new AnyKeyControl(), "Any Key");
        }

        public static Keyboard current { get { return InputSystem.Current<Keyboard>(); } }
        public IReadOnlyList<KeyControl> allKeys { get { return keys; } }
        public AnyKeyControl anyKey { get; }
        public KeyControl this[Key key] { get { return keys[(int)key - 1]; } }
    }

    public class Mouse : InputDevice
    {
        public Mouse()
        {
            leftButton = Child(new ButtonControl(), "Left Button");
            rightButton = Child(new ButtonControl(), "Right Button");
            middleButton = Child(new ButtonControl(), "Middle Button");
        }

        public static Mouse current { get { return InputSystem.Current<Mouse>(); } }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
    }

    public class Gamepad : InputDevice
    {
        public Gamepad()
        {
            leftStick = Child(new StickControl(), "Left Stick");
            rightStick = Child(new StickControl(), "Right Stick");
            dpad = Child(new DpadControl(), "D-Pad");
            buttonSouth = Child(new ButtonControl(), "Button South");
            buttonEast = Child(new ButtonControl(), "Button East");
            buttonWest = Child(new ButtonControl(), "Button West");
            buttonNorth = Child(new ButtonControl(), "Button North");
            leftShoulder = Child(new ButtonControl(), "Left Shoulder");
            rightShoulder = Child(new ButtonControl(), "Right Shoulder");
            leftTrigger = Child(new ButtonControl(), "Left Trigger");
            rightTrigger = Child(new ButtonControl(), "Right Trigger");
            selectButton = Child(new ButtonControl(), "Select");
            startButton = Child(new ButtonControl(), "Start");
            leftStickButton = Child(new ButtonControl(), "Left Stick Press");
            rightStickButton = Child(new ButtonControl(), "Right Stick Press");
        }

        public static IReadOnlyList<Gamepad> all { get { return InputSystem.All<Gamepad>(); } }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl startButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }

        /// <summary>Rumble goes to the hardware; there are no motors here.</summary>
        public void SetMotorSpeeds(float lowFrequency, float highFrequency) { }
    }

    public class Joystick : InputDevice
    {
        public Joystick()
        {
            trigger = Child(new ButtonControl(), "Trigger");
            stick = Child(new StickControl(), "Stick");
            hatswitch = Child(new DpadControl(), "Hat Switch");
        }

        public static IReadOnlyList<Joystick> all { get { return InputSystem.All<Joystick>(); } }
        public ButtonControl trigger { get; }
        public StickControl stick { get; }
        public Vector2Control hatswitch { get; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float> { }

    public class ButtonControl : AxisControl
    {
        private const float PressPoint = 0.5f;

        public bool isPressed { get { return current >= PressPoint; } }
        public bool wasPressedThisFrame { get { return current >= PressPoint && previous < PressPoint; } }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    /// <summary>Pressed while any key of its keyboard is pressed.</summary>
    public class AnyKeyControl : ButtonControl
    {
        internal override void Step()
        {
            queued = ((Keyboard)parent).allKeys.Any(k => k.isPressed) ? 1f : 0f;
            hasQueued = true;
            base.Step();
        }
    }

    public class Vector2Control : InputControl<Vector2> { }

    public class StickControl : Vector2Control { }

    public class DpadControl : Vector2Control
    {
        public DpadControl()
        {
            up = Child(new ButtonControl(), "Up");
            down = Child(new ButtonControl(), "Down");
            left = Child(new ButtonControl(), "Left");
            right = Child(new ButtonControl(), "Right");
        }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        /// <summary>The direction is read from the four buttons.</summary>
        internal override void Step()
        {
            base.Step();
            current = new Vector2((right.isPressed ? 1f : 0f) - (left.isPressed ? 1f : 0f),
                (up.isPressed ? 1f : 0f) - (down.isPressed ? 1f : 0f));
        }
    }
}
