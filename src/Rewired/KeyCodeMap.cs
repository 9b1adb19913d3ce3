/*
 * Translates between Unity KeyCode values and Input System Key values in both directions. The
 * static constructor builds the tables once, from contiguous enum ranges and explicit pairs.
 * Several KeyCodes can share one physical key, such as shifted symbols mapping onto the unshifted
 * digit or punctuation key. For that reason the forward table accepts many-to-one entries, while
 * the reverse table keeps only the first KeyCode registered for each key. Codes absent from the
 * table make TryToKey fail, which the keyboard and binding code treat as never pressed or as a
 * rejected binding.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityKey = UnityEngine.InputSystem.Key;

namespace Rewired {
    internal static class KeyCodeMap {
        /// <summary>
        /// A later Add for the same KeyCode overwrites the earlier value here.
        /// </summary>
        private static readonly Dictionary<KeyCode, UnityKey> toKey = new Dictionary<KeyCode, UnityKey>();
        /// <summary>
        /// The first registration wins here, so registration order decides which KeyCode a reverse
        /// lookup returns.
        /// </summary>
        private static readonly Dictionary<UnityKey, KeyCode> toKeyCode = new Dictionary<UnityKey, KeyCode>();

        static KeyCodeMap() {
            // Relies on both enums keeping A–Z contiguous: i = 2 maps KeyCode.C to Key.C.
            for (int i = 0; i < 26; i++) Add((KeyCode)((int)KeyCode.A + i), (UnityKey)((int)UnityKey.A + i));
            // Digit0 is handled apart and the rest are counted from Digit1, so i = 3 gives Alpha3
            // → Digit1 + 2 = Digit3.
            for (int i = 0; i < 10; i++) Add((KeyCode)((int)KeyCode.Alpha0 + i), i == 0 ? UnityKey.Digit0 : (UnityKey)((int)UnityKey.Digit1 + i - 1));
            // The keypad range here and the F1–F12 range below assume contiguous values in both
            // enums.
            for (int i = 0; i < 10; i++) Add((KeyCode)((int)KeyCode.Keypad0 + i), (UnityKey)((int)UnityKey.Numpad0 + i));
            for (int i = 0; i < 12; i++) Add((KeyCode)((int)KeyCode.F1 + i), (UnityKey)((int)UnityKey.F1 + i));

            Add(KeyCode.UpArrow, UnityKey.UpArrow);
            Add(KeyCode.DownArrow, UnityKey.DownArrow);
            Add(KeyCode.LeftArrow, UnityKey.LeftArrow);
            Add(KeyCode.RightArrow, UnityKey.RightArrow);

            Add(KeyCode.Space, UnityKey.Space);
            Add(KeyCode.Return, UnityKey.Enter);
            Add(KeyCode.Backspace, UnityKey.Backspace);
            Add(KeyCode.Escape, UnityKey.Escape);
            Add(KeyCode.Tab, UnityKey.Tab);
            Add(KeyCode.LeftShift, UnityKey.LeftShift);
            Add(KeyCode.RightShift, UnityKey.RightShift);
            Add(KeyCode.LeftControl, UnityKey.LeftCtrl);
            Add(KeyCode.RightControl, UnityKey.RightCtrl);
            Add(KeyCode.LeftAlt, UnityKey.LeftAlt);
            Add(KeyCode.RightAlt, UnityKey.RightAlt);

            Add(KeyCode.Comma, UnityKey.Comma);
            Add(KeyCode.Period, UnityKey.Period);
            Add(KeyCode.Slash, UnityKey.Slash);
            Add(KeyCode.Semicolon, UnityKey.Semicolon);
            Add(KeyCode.Quote, UnityKey.Quote);
            Add(KeyCode.LeftBracket, UnityKey.LeftBracket);
            Add(KeyCode.RightBracket, UnityKey.RightBracket);
            Add(KeyCode.Backslash, UnityKey.Backslash);
            Add(KeyCode.Minus, UnityKey.Minus);
            Add(KeyCode.Equals, UnityKey.Equals);
            Add(KeyCode.BackQuote, UnityKey.Backquote);

            Add(KeyCode.KeypadPeriod, UnityKey.NumpadPeriod);
            Add(KeyCode.KeypadDivide, UnityKey.NumpadDivide);
            Add(KeyCode.KeypadMultiply, UnityKey.NumpadMultiply);
            Add(KeyCode.KeypadMinus, UnityKey.NumpadMinus);
            Add(KeyCode.KeypadPlus, UnityKey.NumpadPlus);
            Add(KeyCode.KeypadEnter, UnityKey.NumpadEnter);
            Add(KeyCode.KeypadEquals, UnityKey.NumpadEquals);

            Add(KeyCode.PageUp, UnityKey.PageUp);
            Add(KeyCode.PageDown, UnityKey.PageDown);
            Add(KeyCode.Home, UnityKey.Home);
            Add(KeyCode.End, UnityKey.End);
            Add(KeyCode.Insert, UnityKey.Insert);
            Add(KeyCode.Delete, UnityKey.Delete);

            Add(KeyCode.CapsLock, UnityKey.CapsLock);
            Add(KeyCode.Numlock, UnityKey.NumLock);
            Add(KeyCode.ScrollLock, UnityKey.ScrollLock);
            Add(KeyCode.Print, UnityKey.PrintScreen);
            Add(KeyCode.Pause, UnityKey.Pause);
            Add(KeyCode.AltGr, UnityKey.AltGr);
            Add(KeyCode.LeftWindows, UnityKey.LeftWindows);
            Add(KeyCode.RightWindows, UnityKey.RightWindows);
            Add(KeyCode.LeftCommand, UnityKey.LeftCommand);
            Add(KeyCode.RightCommand, UnityKey.RightCommand);
            Add(KeyCode.Menu, UnityKey.ContextMenu);
            Add(KeyCode.F13, UnityKey.F13);
            Add(KeyCode.F14, UnityKey.F14);
            Add(KeyCode.F15, UnityKey.F15);

            // Shifted symbols are registered after the plain keys, so their reverse entries are
            // ignored: Exclaim looks up Digit1, but Digit1 still reverse-maps to Alpha1.
            Add(KeyCode.Exclaim, UnityKey.Digit1);
            Add(KeyCode.At, UnityKey.Digit2);
            Add(KeyCode.Hash, UnityKey.Digit3);
            Add(KeyCode.Dollar, UnityKey.Digit4);
            Add(KeyCode.Percent, UnityKey.Digit5);
            Add(KeyCode.Caret, UnityKey.Digit6);
            Add(KeyCode.Ampersand, UnityKey.Digit7);
            Add(KeyCode.Asterisk, UnityKey.Digit8);
            Add(KeyCode.LeftParen, UnityKey.Digit9);
            Add(KeyCode.RightParen, UnityKey.Digit0);
            Add(KeyCode.Underscore, UnityKey.Minus);
            Add(KeyCode.Plus, UnityKey.Equals);
            Add(KeyCode.Colon, UnityKey.Semicolon);
            Add(KeyCode.DoubleQuote, UnityKey.Quote);
            Add(KeyCode.Less, UnityKey.Comma);
            Add(KeyCode.Greater, UnityKey.Period);
            Add(KeyCode.Question, UnityKey.Slash);
            Add(KeyCode.Tilde, UnityKey.Backquote);
            Add(KeyCode.Pipe, UnityKey.Backslash);
            Add(KeyCode.LeftCurlyBracket, UnityKey.LeftBracket);
            Add(KeyCode.RightCurlyBracket, UnityKey.RightBracket);
        }

        private static void Add(KeyCode keyCode, UnityKey key) {
            toKey[keyCode] = key;
            // A reverse entry is added only if the key has none yet, which keeps the first KeyCode
            // for a shared key.
            if (!toKeyCode.ContainsKey(key)) toKeyCode.Add(key, keyCode);
        }

        /// <summary>
        /// Fails for any KeyCode not registered above, such as the mouse button codes.
        /// </summary>
        internal static bool TryToKey(KeyCode keyCode, out UnityKey key) {
            return toKey.TryGetValue(keyCode, out key);
        }

        /// <summary>
        /// Used by PollForFirstKeyDown, where a Key that was never registered yields false and is
        /// skipped.
        /// </summary>
        internal static bool TryToKeyCode(UnityKey key, out KeyCode keyCode) {
            return toKeyCode.TryGetValue(key, out keyCode);
        }
    }
}
