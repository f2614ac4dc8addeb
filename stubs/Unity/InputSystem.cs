// Part of a stand-in for the Unity engine (see README): the Input System package's Keyboard and
// Mouse. There are no devices here: the player sets the key and button states between frames
// (Keyboard.StandInSet, Mouse.StandInMove/StandInButton/StandInScroll) and the engine loop calls
// InputState.StandInEndFrame() after each frame, so wasPressedThisFrame and wasReleasedThisFrame
// hold for exactly the frame in which the state changed.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    // The Input System's Key enum, in its order (the game compares ranges of it).
    public enum Key
    {
        None,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, AltGr = RightAlt, LeftCtrl, RightCtrl,
        LeftMeta, RightMeta, LeftWindows = LeftMeta, RightWindows = RightMeta,
        LeftApple = LeftMeta, RightApple = RightMeta, LeftCommand = LeftMeta, RightCommand = RightMeta,
        ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OEM1, OEM2, OEM3, OEM4, OEM5,
        IMESelected,
    }

    public abstract class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public InputDevice device { get; internal set; }
        public override string ToString() => name;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public abstract class InputDevice : InputControl
    {
        /// <summary>
        /// Both are fixed at true in this stub. In the Input System, enabled and added follow the
        /// device's actual state and can be false.
        /// </summary>
        public bool enabled => true;
        public bool added => true;
        public int deviceId { get; internal set; }
    }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// The keyboard is created once when the type loads, so current is never null in this stub.
        /// In the Input System, Keyboard.current is null while no keyboard is present.
        /// </summary>
        public static Keyboard current { get; private set; } = new Keyboard();
        static Keyboard() => InputState.Hook();

        readonly KeyControl[] keys;
        readonly ButtonControl shift, ctrl, alt;

        Keyboard()
        {
            name = displayName = "Keyboard";
            // This id is fixed here, and the mouse gets another fixed id. The Input System assigns
            // device ids as devices are added.
            deviceId = 1;
            int count = (int)Key.IMESelected;
            keys = new KeyControl[count];
            for (int i = 0; i < count; i++)
            {
                var k = (Key)(i + 1);
                var n = KeyControl.NameOf(k);
                // Display names are fixed key caps taken from DisplayNameOf. The Input System
                // takes a key's displayName from the keyboard layout in use, so it can change with
                // that layout.
                keys[i] = new KeyControl(k) { name = char.ToLowerInvariant(n[0]) + n.Substring(1), displayName = KeyControl.DisplayNameOf(k), device = this };
            }
            shift = new ButtonControl(() => Parts(Key.LeftShift, Key.RightShift)) { name = "shift", displayName = "Shift", device = this };
            ctrl = new ButtonControl(() => Parts(Key.LeftCtrl, Key.RightCtrl)) { name = "ctrl", displayName = "Control", device = this };
            alt = new ButtonControl(() => Parts(Key.LeftAlt, Key.RightAlt)) { name = "alt", displayName = "Alt", device = this };
        }
        IEnumerable<ButtonControl> Parts(Key a, Key b) => new ButtonControl[] { this[a], this[b] };

        public KeyControl this[Key key]
        {
            get
            {
                if (key <= Key.None || key >= Key.IMESelected) throw new ArgumentOutOfRangeException(nameof(key));
                return keys[(int)key - 1];
            }
        }
        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(keys);
        /// <summary>
        /// This is a fixed string in the stub. The Input System reports the layout the system is
        /// actually using.
        /// </summary>
        public string keyboardLayout => "00000409";

        public ButtonControl shiftKey => shift;
        public ButtonControl ctrlKey => ctrl;
        public ButtonControl altKey => alt;
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftBracketKey => this[Key.LeftBracket];
        public KeyControl rightBracketKey => this[Key.RightBracket];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];

        // The player's side: hold or let go of a key from the next frame on.
        public void StandInSet(Key key, bool down) => this[key].Set(down);

        internal void EndFrame() { foreach (var k in keys) k.EndFrame(); }
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; }
        public DeltaControl delta { get; }
        internal Vector2 pos, moved;

        internal Pointer()
        {
            position = new Vector2Control(() => pos) { name = "position", displayName = "Position", device = this };
            delta = new DeltaControl(() => moved) { name = "delta", displayName = "Delta", device = this };
        }
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; private set; } = new Mouse();
        static Mouse() => InputState.Hook();

        readonly ButtonControl[] buttons;
        Vector2 wheel;

        Mouse()
        {
            buttons = new[] { new ButtonControl { name = "leftButton", displayName = "Left Button", device = this },
                              new ButtonControl { name = "rightButton", displayName = "Right Button", device = this },
                              new ButtonControl { name = "middleButton", displayName = "Middle Button", device = this } };
            name = displayName = "Mouse";
            deviceId = 2;
            scroll = new DeltaControl(() => wheel) { name = "scroll", displayName = "Scroll", device = this };
            pos = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        }

        public DeltaControl scroll { get; }
        public ButtonControl leftButton => buttons[0];
        public ButtonControl rightButton => buttons[1];
        public ButtonControl middleButton => buttons[2];

        // The player's side: move the pointer to screen pixels, press or release button 0 (left),
        // 1 (right) or 2 (middle), turn the wheel (120 a notch, as on Windows).
        public void StandInMove(Vector2 position) { moved += position - pos; pos = position; }
        public void StandInButton(int button, bool down) => buttons[button].Set(down);
        public void StandInScroll(Vector2 delta) => wheel += delta;

        internal void EndFrame()
        {
            foreach (var b in buttons) b.EndFrame();
            moved = Vector2.zero;
            wheel = Vector2.zero;
        }
    }

    public class InputAction
    {
        readonly Func<object> read;
        readonly ButtonControl button;
        public InputAction(string name = null) { this.name = name; }
        internal InputAction(string name, Func<object> read, ButtonControl button) { this.name = name; this.read = read; this.button = button; }

        public string name { get; }
        /// <summary>
        /// The action is always enabled here, and there is no Enable or Disable. An Input System
        /// action stays disabled until Enable is called, and a disabled action reads its default
        /// value.
        /// </summary>
        public bool enabled => true;
        /// <summary>
        /// When the source does not give the requested TValue, this stub returns default. The Input
        /// System throws InvalidOperationException when TValue does not match the value type of the
        /// bound control.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (read != null && read() is TValue v) return v;
            if (button != null && typeof(TValue) == typeof(float)) return (TValue)(object)button.ReadValue();
            return default;
        }
        public bool WasPressedThisFrame() => button != null && button.wasPressedThisFrame;
        public override string ToString() => name;
    }

    public class InputActionReference : ScriptableObject
    {
        InputAction actionValue;
        public InputAction action => actionValue;
        public static InputActionReference Create(InputAction action)
        {
            var r = CreateInstance<InputActionReference>();
            r.actionValue = action;
            r.name = action?.name;
            return r;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        readonly Func<IEnumerable<ButtonControl>> parts;
        bool down, pressedThisFrame, releasedThisFrame;

        public ButtonControl() { }
        internal ButtonControl(Func<IEnumerable<ButtonControl>> parts) { this.parts = parts; }

        public bool isPressed
        {
            get
            {
                if (parts == null) return down;
                foreach (var p in parts()) if (p.isPressed) return true;
                return false;
            }
        }
        public bool wasPressedThisFrame
        {
            get
            {
                if (parts == null) return pressedThisFrame;
                foreach (var p in parts()) if (p.wasPressedThisFrame) return true;
                return false;
            }
        }
        public bool wasReleasedThisFrame
        {
            get
            {
                if (parts == null) return releasedThisFrame;
                if (isPressed) return false;
                foreach (var p in parts()) if (p.wasReleasedThisFrame) return true;
                return false;
            }
        }
        public override float ReadValue() => isPressed ? 1f : 0f;

        internal void Set(bool value)
        {
            if (value == down) return;
            down = value;
            if (value) pressedThisFrame = true; else releasedThisFrame = true;
        }
        internal void EndFrame() { pressedThisFrame = false; releasedThisFrame = false; }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) { keyCode = key; }
        public Key keyCode { get; }

        // The key's own name where the enum has aliases (AltGr is RightAlt, LeftWindows is LeftMeta …).
        internal static string NameOf(Key k) => k switch
        {
            Key.RightAlt => "RightAlt", Key.LeftMeta => "LeftMeta", Key.RightMeta => "RightMeta", _ => k.ToString(),
        };

        // What a US layout prints on the key cap.
        internal static string DisplayNameOf(Key k)
        {
            if (k >= Key.A && k <= Key.Z) return k.ToString();
            if (k >= Key.Digit1 && k <= Key.Digit9) return ((char)('1' + (k - Key.Digit1))).ToString();
            if (k >= Key.Numpad0 && k <= Key.Numpad9) return "Num " + (k - Key.Numpad0);
            switch (k)
            {
                case Key.Digit0: return "0";
                case Key.Backquote: return "`";
                case Key.Quote: return "'";
                case Key.Semicolon: return ";";
                case Key.Comma: return ",";
                case Key.Period: return ".";
                case Key.Slash: return "/";
                case Key.Backslash: return "\\";
                case Key.LeftBracket: return "[";
                case Key.RightBracket: return "]";
                case Key.Minus: return "-";
                case Key.Equals: return "=";
                case Key.Escape: return "Esc";
                case Key.LeftCtrl: return "Left Control";
                case Key.RightCtrl: return "Right Control";
                case Key.LeftMeta: return "Left System";
                case Key.RightMeta: return "Right System";
                case Key.Backspace: return "Backspace";
                case Key.PageUp: return "Page Up";
                case Key.PageDown: return "Page Down";
                case Key.CapsLock: return "Caps Lock";
                case Key.NumLock: return "Num Lock";
                case Key.ScrollLock: return "Scroll Lock";
                case Key.PrintScreen: return "Print Screen";
                case Key.ContextMenu: return "Context Menu";
                case Key.NumpadEnter: return "Num Enter";
                case Key.NumpadDivide: return "Num /";
                case Key.NumpadMultiply: return "Num *";
                case Key.NumpadPlus: return "Num +";
                case Key.NumpadMinus: return "Num -";
                case Key.NumpadPeriod: return "Num .";
                case Key.NumpadEquals: return "Num =";
            }
            // Split a camel-case name into words: LeftArrow -> "Left Arrow".
            var n = NameOf(k);
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < n.Length; i++)
            {
                if (i > 0 && char.IsUpper(n[i]) && char.IsLower(n[i - 1])) sb.Append(' ');
                sb.Append(n[i]);
            }
            return sb.ToString();
        }
    }

    public class AxisControl : InputControl<float>
    {
        readonly Func<float> read;
        internal AxisControl(Func<float> read) { this.read = read; }
        public override float ReadValue() => read();
    }

    public class Vector2Control : InputControl<Vector2>
    {
        readonly Func<Vector2> read;
        internal Vector2Control(Func<Vector2> read)
        {
            this.read = read;
            // The child axes get no device, so x.device and y.device are null. In the Input
            // System, every control belongs to its device, child controls included.
            x = new AxisControl(() => read().x) { name = "x", displayName = "X" };
            y = new AxisControl(() => read().y) { name = "y", displayName = "Y" };
        }
        public AxisControl x { get; }
        public AxisControl y { get; }
        public override Vector2 ReadValue() => read();
    }

    public class DeltaControl : Vector2Control
    {
        /// <summary>
        /// This stub has only x and y. The Input System's DeltaControl also has up, down, left and
        /// right axis controls.
        /// </summary>
        internal DeltaControl(Func<Vector2> read) : base(read) { }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public static class InputState
    {
        static bool hooked;
        static int endedFrame = -1;

        // Called once at the end of every frame (the engine's FrameEnded, which the devices join
        // when they are first used; a second call in the same frame does nothing): the "this frame"
        // flags and the pointer and wheel deltas go back to rest.
        public static void StandInEndFrame()
        {
            if (endedFrame == Time.frameCount) return;
            endedFrame = Time.frameCount;
            Keyboard.current.EndFrame();
            Mouse.current.EndFrame();
        }

        internal static void Hook()
        {
            if (hooked) return;
            hooked = true;
            Engine.FrameEnded += StandInEndFrame;
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] array;
        public ReadOnlyArray(TValue[] array) { this.array = array; }
        public int Count => array?.Length ?? 0;
        public TValue this[int index] => array[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(array ?? new TValue[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.UI
{
    using UnityEngine.EventSystems;

    // The UI module with the Input System's default UI actions: Navigate (arrow keys and WASD),
    // Submit (Enter) and Cancel (Escape), plus the Mouse as the pointer.
    public class InputSystemUIInputModule : BaseInputModule
    {
        InputActionReference m_Move, m_Submit, m_Cancel;
        MoveDirection lastMoveDir = MoveDirection.None;
        float nextMoveTime;

        public InputActionReference move { get => m_Move ??= InputActionReference.Create(new InputAction("Navigate", () => Navigate(), null)); set => m_Move = value; }
        public InputActionReference submit { get => m_Submit ??= InputActionReference.Create(new InputAction("Submit", null, Either(Key.Enter, Key.NumpadEnter))); set => m_Submit = value; }
        public InputActionReference cancel { get => m_Cancel ??= InputActionReference.Create(new InputAction("Cancel", null, Keyboard.current.escapeKey)); set => m_Cancel = value; }
        public float moveRepeatDelay { get; set; } = 0.5f;
        public float moveRepeatRate { get; set; } = 0.1f;

        static Controls.ButtonControl Either(Key a, Key b) => new Controls.ButtonControl(() => new Controls.ButtonControl[] { Keyboard.current[a], Keyboard.current[b] });
        static object Navigate()
        {
            var k = Keyboard.current;
            float Axis(Key p1, Key p2, Key n1, Key n2) => (k[p1].isPressed || k[p2].isPressed ? 1f : 0f) - (k[n1].isPressed || k[n2].isPressed ? 1f : 0f);
            return new Vector2(Axis(Key.RightArrow, Key.D, Key.LeftArrow, Key.A), Axis(Key.UpArrow, Key.W, Key.DownArrow, Key.S));
        }

        public override void Process()
        {
            var es = eventSystem;
            if (es == null) return;
            es.pointer.Process();
            ProcessNavigation(es);
        }

        public override void DeactivateModule() => eventSystem?.pointer.Deactivate();
        /// <summary>
        /// The pointerId argument is ignored, so every id reports the mouse's hover state. The
        /// Input System module looks up the pointer or touch with the given id.
        /// </summary>
        public override bool IsPointerOverGameObject(int pointerId) => eventSystem != null && eventSystem.pointer.lastOver != null;

        void ProcessNavigation(EventSystem es)
        {
            bool used = false;
            var data = new BaseEventData(es);
            if (es.currentSelectedGameObject != null)
            {
                ExecuteEvents.Execute(es.currentSelectedGameObject, data, ExecuteEvents.updateSelectedHandler);
                used = data.used;
            }
            if (!es.sendNavigationEvents) return;

            var movement = move.action.ReadValue<Vector2>();
            var dir = movement.sqrMagnitude < 0.36f ? MoveDirection.None
                : Mathf.Abs(movement.x) > Mathf.Abs(movement.y) ? (movement.x > 0 ? MoveDirection.Right : MoveDirection.Left)
                : (movement.y > 0 ? MoveDirection.Up : MoveDirection.Down);
            if (dir == MoveDirection.None) lastMoveDir = MoveDirection.None;
            else if (!used)
            {
                float now = Time.unscaledTime;
                bool send = dir != lastMoveDir || now >= nextMoveTime;
                if (send)
                {
                    nextMoveTime = now + (dir == lastMoveDir ? moveRepeatRate : moveRepeatDelay);
                    lastMoveDir = dir;
                    var axis = new AxisEventData(es) { moveVector = movement, moveDir = dir };
                    ExecuteEvents.Execute(es.currentSelectedGameObject, axis, ExecuteEvents.moveHandler);
                    used = axis.used;
                }
            }
            if (used) return;
            data.Reset();
            if (cancel.action.WasPressedThisFrame()) ExecuteEvents.Execute(es.currentSelectedGameObject, data, ExecuteEvents.cancelHandler);
            if (!data.used && submit.action.WasPressedThisFrame()) ExecuteEvents.Execute(es.currentSelectedGameObject, data, ExecuteEvents.submitHandler);
        }
    }
}
