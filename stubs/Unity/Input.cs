// Stand-in for Unity's Input System package (UnityEngine.InputSystem, .Controls, .LowLevel,
// .EnhancedTouch, .UI): keyboards, mice, gamepads and touchscreens whose state a host sets or
// the code queues with InputSystem.QueueStateEvent; queued states apply at the next frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Imitates the Input System with devices whose controls keep this frame's and last frame's
    /// values: BeginFrame latches every added device and then applies the states queued by
    /// QueueStateEvent in order, while a host can also set controls directly through Keyboard.Hold
    /// and Mouse.Point.
    /// </summary>
    public enum Key { None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0, LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }
    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }

    public class InputDevice
    {
        static int nextId;
        public bool added { get; internal set; }
        public bool enabled => added;
        public string name => GetType().Name;
        public string displayName => name;
        public double lastUpdateTime { get; internal set; }
        internal virtual void Latch() { }
        internal virtual void Apply(object state) { }
        public void MakeCurrent() => InputSystem.MakeCurrent(this);
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public ButtonControl press { get; } = new ButtonControl();
        internal override void Latch() { position.Latch(); delta.Latch(); press.Latch(); }
    }

    public sealed class Keyboard : InputDevice
    {
        /// <summary>The engine starts with its keyboard and mouse added: the first use of either adds both.</summary>
        static Keyboard() => InputSystem.Update();
        public static Keyboard current { get; internal set; }
        readonly KeyControl[] keys = Enum.GetValues(typeof(Key)).Cast<Key>().Select(k => new KeyControl(k)).ToArray();
        public KeyControl this[Key key] => keys[(int)key];
        public ButtonControl anyKey { get; } = new ButtonControl();
        internal override void Latch() { foreach (var k in keys) k.Latch(); anyKey.Latch(); }
        internal override void Apply(object state)
        {
            if (!(state is KeyboardState s)) return;
            foreach (var k in keys) k.Set(s.Has(k.keyCode));
            anyKey.Set(keys.Skip(1).Any(k => k.isPressed));
        }
        /// <summary>Host input: holds or lets go of one key from this frame on.</summary>
        public void Hold(Key key, bool down) { this[key].Set(down); anyKey.Set(keys.Skip(1).Any(k => k.isPressed)); }
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl f1Key => this[Key.F1];
    }

    public sealed class Mouse : Pointer
    {
        static Mouse() => InputSystem.Update();
        public static Mouse current { get; internal set; }
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public Vector2Control scroll { get; } = new Vector2Control();
        internal override void Latch() { base.Latch(); leftButton.Latch(); rightButton.Latch(); middleButton.Latch(); scroll.Latch(); scroll.Set(Vector2.zero); delta.Set(Vector2.zero); }
        internal override void Apply(object state)
        {
            if (!(state is MouseState s)) return;
            // A zero delta in the queued state is replaced by the move from the last position,
            // unlike Unity, which takes the state's delta as given.
            delta.Set(s.delta == Vector2.zero ? s.position - position.ReadValue() : s.delta);
            position.Set(s.position);
            scroll.Set(s.scroll);
            leftButton.Set((s.buttons & 1) != 0);
            rightButton.Set((s.buttons & 2) != 0);
            middleButton.Set((s.buttons & 4) != 0);
            press.Set(leftButton.isPressed);
        }
        /// <summary>Host input: moves the pointer to a screen point (y up) and sets the left button.</summary>
        public void Point(Vector2 at, bool left)
        {
            delta.Set(at - position.ReadValue());
            position.Set(at);
            leftButton.Set(left);
            press.Set(left);
        }
    }

    public sealed class Gamepad : InputDevice
    {
        public static Gamepad current { get; internal set; }
        public static IReadOnlyList<Gamepad> all => InputSystem.devices.OfType<Gamepad>().ToList();
        readonly ButtonControl[] buttons = Enumerable.Range(0, 32).Select(_ => new ButtonControl()).ToArray();
        public ButtonControl this[GamepadButton b] => buttons[(int)b];
        public ButtonControl buttonSouth => this[GamepadButton.South];
        public ButtonControl buttonEast => this[GamepadButton.East];
        public ButtonControl buttonWest => this[GamepadButton.West];
        public ButtonControl buttonNorth => this[GamepadButton.North];
        public ButtonControl startButton => this[GamepadButton.Start];
        public ButtonControl selectButton => this[GamepadButton.Select];
        public ButtonControl leftShoulder => this[GamepadButton.LeftShoulder];
        public ButtonControl rightShoulder => this[GamepadButton.RightShoulder];
        public ButtonControl leftStickButton => this[GamepadButton.LeftStick];
        public ButtonControl rightStickButton => this[GamepadButton.RightStick];
        public ButtonControl leftTrigger => this[GamepadButton.LeftTrigger];
        public ButtonControl rightTrigger => this[GamepadButton.RightTrigger];
        public DpadControl dpad { get; }
        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();
        public float lowFrequency { get; private set; }
        public float highFrequency { get; private set; }
        public Gamepad() { dpad = new DpadControl(this[GamepadButton.DpadUp], this[GamepadButton.DpadDown], this[GamepadButton.DpadLeft], this[GamepadButton.DpadRight]); }
        /// <summary>
        /// Only stores the speeds; no device vibrates, unlike Unity, which sends them to the
        /// gamepad.
        /// </summary>
        public void SetMotorSpeeds(float low, float high) { lowFrequency = low; highFrequency = high; }
        internal override void Latch() { foreach (var b in buttons) b.Latch(); leftStick.Latch(); rightStick.Latch(); }
        internal override void Apply(object state)
        {
            if (!(state is GamepadState s)) return;
            for (int i = 0; i < 32; i++) if (i != (int)GamepadButton.LeftTrigger && i != (int)GamepadButton.RightTrigger) buttons[i].Set((s.buttons & (1u << i)) != 0);
            leftTrigger.Set(s.leftTrigger);
            rightTrigger.Set(s.rightTrigger);
            leftStick.Set(s.leftStick);
            rightStick.Set(s.rightStick);
        }
    }

    public sealed class Touchscreen : Pointer
    {
        public static Touchscreen current { get; internal set; }
        internal readonly Dictionary<int, int> slots = new Dictionary<int, int>();
        internal readonly Dictionary<int, (TouchState state, TouchPhase phase, Vector2 delta, bool fresh)> touches = new Dictionary<int, (TouchState, TouchPhase, Vector2, bool)>();
        internal override void Latch()
        {
            base.Latch();
            foreach (var id in touches.Keys.ToList())
            {
                var t = touches[id];
                if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled) { touches.Remove(id); slots.Remove(id); }
                else touches[id] = (t.state, TouchPhase.Stationary, Vector2.zero, false);
            }
        }
        internal override void Apply(object state)
        {
            if (!(state is TouchState s)) return;
            Vector2 delta = touches.TryGetValue(s.touchId, out var old) ? s.position - old.state.position : Vector2.zero;
            touches[s.touchId] = (s, s.phase, delta, true);
            if (!slots.ContainsKey(s.touchId)) slots[s.touchId] = Enumerable.Range(0, 10).First(i => !slots.ContainsValue(i));
            position.Set(s.position);
            press.Set(s.phase == TouchPhase.Began || s.phase == TouchPhase.Moved || s.phase == TouchPhase.Stationary);
        }
    }

    public class InputSettings
    {
        public enum BackgroundBehavior { ResetAndDisableNonBackgroundDevices, ResetAndDisableAllDevices, IgnoreFocus }
        public BackgroundBehavior backgroundBehavior { get; set; }
    }

    public static class InputSystem
    {
        static readonly List<InputDevice> list = new List<InputDevice>();
        static readonly List<(InputDevice device, object state)> queue = new List<(InputDevice, object)>();
        public static InputSettings settings { get; set; } = new InputSettings();
        public static IReadOnlyList<InputDevice> devices => list;

        static InputSystem()
        {
            AddDevice<Keyboard>();
            AddDevice<Mouse>();
        }

        public static T AddDevice<T>() where T : InputDevice, new()
        {
            var d = new T { added = true };
            list.Add(d);
            MakeCurrent(d);
            return d;
        }
        public static void RemoveDevice(InputDevice d)
        {
            list.Remove(d);
            d.added = false;
            queue.RemoveAll(q => q.device == d);
            if (Keyboard.current == d) Keyboard.current = list.OfType<Keyboard>().LastOrDefault();
            if (Mouse.current == d) Mouse.current = list.OfType<Mouse>().LastOrDefault();
            if (Gamepad.current == d) Gamepad.current = list.OfType<Gamepad>().LastOrDefault();
            if (Touchscreen.current == d) Touchscreen.current = list.OfType<Touchscreen>().LastOrDefault();
        }
        internal static void MakeCurrent(InputDevice d)
        {
            switch (d)
            {
                case Keyboard k: Keyboard.current = k; break;
                case Mouse m: Mouse.current = m; break;
                case Gamepad g: Gamepad.current = g; break;
                case Touchscreen t: Touchscreen.current = t; break;
            }
        }
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct
        {
            // The time argument is ignored, and the state waits in the queue until the next frame.
            lock (queue) queue.Add((device, state));
        }
        /// <summary>
        /// Does nothing here, unlike Unity, where Update processes queued events at once; only the
        /// next BeginFrame applies them.
        /// </summary>
        public static void Update() { }

        /// <summary>Starts a frame: last frame's values become "previous", then queued states apply in order.</summary>
        internal static void BeginFrame()
        {
            foreach (var d in list) d.Latch();
            List<(InputDevice device, object state)> pending;
            lock (queue) { pending = queue.ToList(); queue.Clear(); }
            foreach (var (device, state) in pending)
                if (device.added) { device.Apply(state); device.lastUpdateTime = Time.realtimeSinceStartup; }
        }
    }


    /// <summary>Holder for a PlayerInput's action set; the prototype turns it off and feeds its boat directly.</summary>
    public class PlayerInput : MonoBehaviour { }

    /// <summary>The value an action message carries to an On{Action} method.</summary>
    public class InputValue
    {
        readonly object value;
        public InputValue(object value) { this.value = value; }
        public TValue Get<TValue>() where TValue : struct => value is TValue v ? v : default;
        public bool isPressed => value is float f ? f >= 0.5f : value is bool b && b;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class InputControl
    {
        public string name { get; set; } = "";
        public InputDevice device { get; internal set; }
    }

    public class ButtonControl : InputControl
    {
        float value, before;
        public bool isPressed => value >= 0.5f;
        public bool wasPressedThisFrame => value >= 0.5f && before < 0.5f;
        public float ReadValue() => value;
        internal void Latch() => before = value;
        internal void Set(bool down) => value = down ? 1 : 0;
        internal void Set(float v) => value = v;
        public static implicit operator float(ButtonControl b) => b.value;
    }

    public sealed class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        public KeyControl(Key key) { keyCode = key; name = key.ToString(); }
    }

    public sealed class AxisControl : InputControl
    {
        internal float value;
        public float ReadValue() => value;
    }

    public class Vector2Control : InputControl
    {
        Vector2 value, before;
        public AxisControl x => new AxisControl { value = value.x };
        public AxisControl y => new AxisControl { value = value.y };
        public Vector2 ReadValue() => value;
        internal Vector2 previous => before;
        internal void Latch() => before = value;
        internal void Set(Vector2 v) => value = v;
    }

    public sealed class StickControl : Vector2Control
    {
        /// <summary>
        /// Each direction reads as the dot product of the stick with that axis, so it goes below
        /// zero for the opposite side, unlike Unity, which clamps each direction to the range 0 to
        /// 1.
        /// </summary>
        ButtonControl Direction(Vector2 axis) { var b = new ButtonControl(); b.Set(Vector2.Dot(ReadValue(), axis)); return b; }
        public ButtonControl up => Direction(Vector2.up);
        public ButtonControl down => Direction(Vector2.down);
        public ButtonControl left => Direction(Vector2.left);
        public ButtonControl right => Direction(Vector2.right);
    }

    public sealed class DpadControl : InputControl
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
        internal DpadControl(ButtonControl up, ButtonControl down, ButtonControl left, ButtonControl right) { this.up = up; this.down = down; this.left = left; this.right = right; }
        public Vector2 ReadValue() => new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public enum GamepadButton { DpadUp = 0, DpadDown = 1, DpadLeft = 2, DpadRight = 3, North = 4, East = 5, South = 6, West = 7, LeftStick = 8, RightStick = 9, LeftShoulder = 10, RightShoulder = 11, Start = 12, Select = 13, LeftTrigger = 32 - 2, RightTrigger = 32 - 1, Y = North, B = East, A = South, X = West }
    public enum MouseButton { Left, Right, Middle, Forward, Back }

    public struct KeyboardState
    {
        readonly Key[] keys;
        public KeyboardState(params Key[] pressed) { keys = pressed ?? new Key[0]; }
        internal bool Has(Key k) => keys != null && Array.IndexOf(keys, k) >= 0;
    }

    public struct GamepadState
    {
        public uint buttons;
        public Vector2 leftStick, rightStick;
        public float leftTrigger, rightTrigger;
        public GamepadState(params GamepadButton[] pressed) : this() { foreach (var b in pressed) buttons |= 1u << (int)b; }
        public GamepadState WithButton(GamepadButton b, bool value = true)
        {
            if (value) buttons |= 1u << (int)b; else buttons &= ~(1u << (int)b);
            return this;
        }
    }

    public struct MouseState
    {
        public Vector2 position, delta, scroll;
        public ushort buttons;
        public MouseState WithButton(MouseButton b, bool state = true)
        {
            if (state) buttons |= (ushort)(1 << (int)b); else buttons &= (ushort)~(1 << (int)b);
            return this;
        }
    }

    public struct TouchState
    {
        public int touchId;
        public Vector2 position, delta;
        public TouchPhase phase;
        public Vector2 startPosition;
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        public static bool enabled { get; private set; }
        public static void Enable() => enabled = true;
        public static void Disable() => enabled = false;
    }

    public sealed class Finger
    {
        public int index { get; }
        internal Finger(int index) { this.index = index; }
    }

    public struct Touch
    {
        public Finger finger { get; private set; }
        public int touchId { get; private set; }
        public TouchPhase phase { get; private set; }
        public Vector2 screenPosition { get; private set; }
        public Vector2 delta { get; private set; }
        public Vector2 startScreenPosition { get; private set; }
        public bool ended => phase == TouchPhase.Ended || phase == TouchPhase.Canceled;
        public Touchscreen screen { get; private set; }

        /// <summary>The touches of every touchscreen in this frame, in finger order.</summary>
        public static IReadOnlyList<Touch> activeTouches
        {
            get
            {
                var result = new List<Touch>();
                // Gives an empty list while support is off, unlike Unity, which throws until
                // EnhancedTouchSupport.Enable is called.
                if (!EnhancedTouchSupport.enabled) return result;
                foreach (var screen in InputSystem.devices.OfType<Touchscreen>())
                {
                    foreach (var kv in screen.touches.OrderBy(kv => kv.Key))
                        result.Add(new Touch
                        {
                            finger = new Finger(screen.slots[kv.Key]), touchId = kv.Key, phase = kv.Value.phase, screenPosition = kv.Value.state.position,
                            delta = kv.Value.delta, startScreenPosition = kv.Value.state.startPosition, screen = screen
                        });
                }
                return result;
            }
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// Has an empty body and feeds no pointer or navigation events to the UI, unlike Unity's
    /// module, which drives the UI from input actions.
    /// </summary>
    public sealed class InputSystemUIInputModule : EventSystems.BaseInputModule { }
}
