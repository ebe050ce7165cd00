// Stand-in for Unity's Input System: Keyboard.current and Mouse.current, whose keys and buttons a
// caller presses for one frame (Press), and the list of enabled input actions.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public abstract class InputDevice
    {
    }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// Keyboard.current, like Mouse.current below, always holds a device here unless a caller
        /// sets it, unlike Unity, where it is null while no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; set; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        public KeyControl this[Key key] { get { if (!keys.TryGetValue(key, out var k)) keys[key] = k = new KeyControl(); return k; } }
        public KeyControl escapeKey => this[Key.Escape];
        /// <summary>Presses the key for the next frame.</summary>
        public void Press(Key key) => this[key].Press();
        internal void EndFrame() { foreach (var k in keys.Values) k.EndFrame(); }
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; set; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
        /// <summary>Moves the pointer and presses the left button for the next frame.</summary>
        public void Click(Vector2 at) { position.Value = at; leftButton.Press(); }
        internal void EndFrame() { leftButton.EndFrame(); rightButton.EndFrame(); }
    }

    public class InputAction
    {
        public string name { get; }
        public bool enabled { get; private set; }
        public InputAction(string name = null) { this.name = name; }
        public void Enable() { if (!enabled) { enabled = true; InputSystem.enabledActions.Add(this); } }
        public void Disable() { enabled = false; InputSystem.enabledActions.Remove(this); }
    }

    public static class InputSystem
    {
        internal static readonly List<InputAction> enabledActions = new List<InputAction>();
        public static List<InputAction> ListEnabledActions() => enabledActions.ToList();
        internal static void EndFrame() { Keyboard.current?.EndFrame(); Mouse.current?.EndFrame(); }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        bool pressedNext;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }
        internal void Press() { wasPressedThisFrame = true; isPressed = true; }
        /// <summary>
        /// Every press lasts only one frame, because EndFrame clears isPressed.
        /// wasReleasedThisFrame then turns true on the frame after. A held key can't be modeled,
        /// unlike Unity, where isPressed stays true until release.
        /// </summary>
        internal void EndFrame() { wasReleasedThisFrame = wasPressedThisFrame; wasPressedThisFrame = false; isPressed = false; }
        public float ReadValue() => isPressed ? 1f : 0f;
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        internal Vector2 Value;
        public Vector2 ReadValue() => Value;
    }
}
