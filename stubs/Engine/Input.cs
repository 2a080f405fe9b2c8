// Stand-in for the Unity engine: the Input System package (UnityEngine.InputSystem with .LowLevel,
// .Utilities, .Users and .UI). Devices hold button state fed by the Host (presses) and by queued
// state events, applied at the start of the next frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    public partial struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] _a;
        public ReadOnlyArray(TValue[] array) { _a = array; }
        public int Count => _a?.Length ?? 0;
        public TValue this[int index] => _a[index];
        public bool Contains(TValue value) => _a != null && Array.IndexOf(_a, value) >= 0;
        public TValue[] ToArray() => _a == null ? Array.Empty<TValue>() : (TValue[])_a.Clone();
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(_a ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public static implicit operator ReadOnlyArray<TValue>(TValue[] array) => new(array);
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputStateTypeInfo { }

    public partial struct GamepadState : IInputStateTypeInfo
    {
        public uint buttons;
        public float leftTrigger, rightTrigger;
        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            var s = this;
            if (button == GamepadButton.LeftTrigger) s.leftTrigger = value ? 1 : 0;
            else if (button == GamepadButton.RightTrigger) s.rightTrigger = value ? 1 : 0;
            else if (value) s.buttons |= 1u << (int)button;
            else s.buttons &= ~(1u << (int)button);
            return s;
        }
        internal bool Has(GamepadButton b) => b switch
        {
            GamepadButton.LeftTrigger => leftTrigger > 0.5f,
            GamepadButton.RightTrigger => rightTrigger > 0.5f,
            _ => (buttons & (1u << (int)b)) != 0,
        };
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class ButtonControl : InputControl
    {
        bool _pressed;
        int _downFrame = -1, _upFrame = -1;
        public bool isPressed => _pressed;
        public bool wasPressedThisFrame => _downFrame == Time.frameCount;
        public bool wasReleasedThisFrame => _upFrame == Time.frameCount;
        internal void Set(bool down)
        {
            if (down == _pressed) return;
            _pressed = down;
            if (down) _downFrame = Time.frameCount; else _upFrame = Time.frameCount;
        }
    }

    public partial class KeyControl : ButtonControl { }

    public partial class DpadControl : InputControl
    {
        public ButtonControl up { get; } = new() { name = "up" };
        public ButtonControl down { get; } = new() { name = "down" };
        public ButtonControl left { get; } = new() { name = "left" };
        public ButtonControl right { get; } = new() { name = "right" };
    }
}

namespace UnityEngine.InputSystem.Users
{
    public partial struct InputUser { }
}

namespace UnityEngine.InputSystem.UI
{
    public partial class InputSystemUIInputModule : BaseInputModule { }
}

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged, SoftReset, HardReset, Destroyed }

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected,
        AltGr = RightAlt, LeftWindows = LeftMeta, LeftApple = LeftMeta, LeftCommand = LeftMeta,
        RightWindows = RightMeta, RightApple = RightMeta, RightCommand = RightMeta,
    }

    public enum GamepadButton
    {
        DpadUp = 0, DpadDown = 1, DpadLeft = 2, DpadRight = 3, North = 4, East = 5, South = 6, West = 7,
        LeftStick = 8, RightStick = 9, LeftShoulder = 10, RightShoulder = 11, Start = 12, Select = 13,
        LeftTrigger = 32, RightTrigger = 33,
        X = West, Y = North, A = South, B = East, Cross = South, Square = West, Triangle = North, Circle = East,
    }

    public partial struct InputDeviceDescription
    {
        public string product { get; set; }
    }

    public partial class InputControl
    {
        string _display;
        public string name { get; set; } = "";
        public string displayName { get => _display ?? name; set => _display = value; }
        public override string ToString() => $"{GetType().Name}:{name}";
    }

    public partial class InputDevice : InputControl
    {
        static int _nextId;
        public int deviceId { get; internal set; }
        public bool added { get; internal set; }
        public InputDeviceDescription description { get; set; }
        internal void Added() { added = true; if (deviceId == 0) deviceId = ++_nextId; }
        protected static T Control<T>(string n) where T : InputControl, new() => new T { name = n };
    }

    public partial class Keyboard : InputDevice
    {
        readonly Dictionary<Key, KeyControl> _keys = new();
        public Keyboard() { name = "Keyboard"; }
        public static Keyboard current { get { InputSystem.Init(); return _current; } }
        internal static Keyboard _current;

        public KeyControl this[Key key] =>
            _keys.TryGetValue(key, out var k) ? k : _keys[key] = Control<KeyControl>(key.ToString());

        internal static void Queue(Key k, bool down) => InputSystem.Post(() => current?[k].Set(down));

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
    }

    public partial class Mouse : InputDevice
    {
        public Mouse() { name = "Mouse"; }
        public static Mouse current { get { InputSystem.Init(); return _current; } }
        internal static Mouse _current;
        public ButtonControl leftButton { get; } = Control<ButtonControl>("leftButton");
    }

    // A pad's button state is the union of the buttons the Host holds and the last queued state.
    public partial class Gamepad : InputDevice
    {
        internal static readonly List<Gamepad> _all = new();
        internal static Gamepad _current;
        public static Gamepad current { get { InputSystem.Init(); return _current; } }
        public static ReadOnlyArray<Gamepad> all => _all.ToArray();

        readonly Dictionary<GamepadButton, ButtonControl> _buttons = new();
        readonly HashSet<GamepadButton> _held = new();
        GamepadState _state;
        static readonly GamepadButton[] Buttons = (GamepadButton[])Enum.GetValues(typeof(GamepadButton));

        public Gamepad()
        {
            name = "Gamepad";
            dpad = Control<DpadControl>("dpad");
            foreach (var b in Buttons.Distinct())
                _buttons[b] = b switch
                {
                    GamepadButton.DpadUp => dpad.up, GamepadButton.DpadDown => dpad.down,
                    GamepadButton.DpadLeft => dpad.left, GamepadButton.DpadRight => dpad.right,
                    _ => Control<ButtonControl>(b.ToString()),
                };
        }

        public ButtonControl this[GamepadButton button] => _buttons[button];
        public DpadControl dpad { get; }
        public ButtonControl buttonSouth => this[GamepadButton.South];
        public ButtonControl buttonEast => this[GamepadButton.East];
        public ButtonControl buttonWest => this[GamepadButton.West];
        public ButtonControl buttonNorth => this[GamepadButton.North];
        public ButtonControl startButton => this[GamepadButton.Start];
        public ButtonControl selectButton => this[GamepadButton.Select];
        public ButtonControl leftShoulder => this[GamepadButton.LeftShoulder];
        public ButtonControl rightShoulder => this[GamepadButton.RightShoulder];
        public ButtonControl leftTrigger => this[GamepadButton.LeftTrigger];
        public ButtonControl rightTrigger => this[GamepadButton.RightTrigger];

        internal void QueueHost(GamepadButton b, bool down) => InputSystem.Post(() =>
        {
            if (down) _held.Add(b); else _held.Remove(b);
            Commit();
        });
        internal void QueueState(GamepadState s) => InputSystem.Post(() => { _state = s; Commit(); });

        void Commit()
        {
            foreach (var kv in _buttons) kv.Value.Set(_held.Contains(kv.Key) || _state.Has(kv.Key));
        }
    }

    public static partial class InputSystem
    {
        static readonly List<InputDevice> _devices = new();
        static readonly List<Action> _queue = new();
        static InputActionAsset _actions;
        static bool _init;

        internal static void Init()
        {
            if (_init) return;
            _init = true;
            AddDevice(new Keyboard());
            AddDevice(new Mouse());
        }

        public static ReadOnlyArray<InputDevice> devices { get { Init(); return _devices.ToArray(); } }
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

        public static InputActionAsset actions
        {
            // The getter builds a default asset with a keyboard-and-mouse scheme and a gamepad
            // scheme when none was set, so it is never null here; in Unity this returns null when
            // no project-wide actions are configured.
            get => _actions ??= InputActionAsset.Default();
            set => _actions = value;
        }

        public static T AddDevice<T>(string name = null) where T : InputDevice
        {
            var d = (T)Activator.CreateInstance(typeof(T), true);
            if (name != null) d.name = name;
            AddDevice(d);
            return d;
        }

        public static void AddDevice(InputDevice device)
        {
            Init();
            if (device == null || device.added) return;
            device.Added();
            _devices.Add(device);
            Track(device, true);
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !device.added) return;
            device.added = false;
            _devices.Remove(device);
            Track(device, false);
            onDeviceChange?.Invoke(device, InputDeviceChange.Removed);
        }

        // The whole pad state is replaced when the next frame's input update runs.
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct, IInputStateTypeInfo
        {
            // Only a Gamepad with a GamepadState is accepted and the time argument is ignored; any
            // other device or state type throws, whereas Unity accepts state events for any device
            // whose layout matches the state format.
            if (device is Gamepad pad && state is GamepadState gs) pad.QueueState(gs);
            else throw new NotSupportedException($"State {typeof(TState).Name} for {device}");
        }

        // An added device becomes its kind's current one; a removed current one leaves it null.
        static void Track(InputDevice d, bool add)
        {
            switch (d)
            {
                case Keyboard k: if (add) Keyboard._current = k; else if (Keyboard._current == k) Keyboard._current = null; break;
                case Mouse m: if (add) Mouse._current = m; else if (Mouse._current == m) Mouse._current = null; break;
                case Gamepad p:
                    // Current changes here only when a device is added or removed; in Unity a
                    // device also becomes current when it receives input.
                    if (add) { Gamepad._all.Add(p); Gamepad._current = p; }
                    else { Gamepad._all.Remove(p); if (Gamepad._current == p) Gamepad._current = null; }
                    break;
            }
        }

        internal static void Post(Action a) => _queue.Add(a);

        // Applies queued input in order; Host.Step calls it at the start of each frame.
        internal static void Update()
        {
            Init();
            var q = _queue.ToArray();
            _queue.Clear();
            foreach (var a in q) a();
        }
    }

    public partial struct InputControlScheme
    {
        readonly string[] _devices;
        public InputControlScheme(string name, params string[] deviceLayouts) { this.name = name; _devices = deviceLayouts; }
        public string name { get; }
        /// <summary>
        /// A device is matched by its C# type for the three known names, and any other string must
        /// equal the device's class name exactly; Unity instead matches device requirement paths
        /// against layouts.
        /// </summary>
        public bool SupportsDevice(InputDevice device) => device != null && _devices != null && _devices.Any(k => k switch
        {
            "Keyboard" => device is Keyboard,
            "Mouse" => device is Mouse,
            "Gamepad" => device is Gamepad,
            _ => device.GetType().Name == k,
        });
    }

    public partial class InputActionAsset : ScriptableObject
    {
        public ReadOnlyArray<InputDevice>? devices { get; set; }
        public ReadOnlyArray<InputControlScheme> controlSchemes { get; set; } = Array.Empty<InputControlScheme>();
        public bool enabled { get; private set; }
        /// <summary>
        /// Only a flag is flipped here; no action maps or actions are enabled or disabled as in
        /// Unity.
        /// </summary>
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        internal static InputActionAsset Default() => new InputActionAsset
        {
            name = "InputSystem_Actions",
            controlSchemes = new[] { new InputControlScheme("Keyboard&Mouse", "Keyboard", "Mouse"), new InputControlScheme("Gamepad", "Gamepad") },
            enabled = true,
        };
    }

    public partial class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
        public string currentControlScheme { get; private set; }
        public ReadOnlyArray<InputDevice> devices { get; private set; } = Array.Empty<InputDevice>();
        void OnEnable() => actions?.Enable();
        void OnDisable() => actions?.Disable();

        // Pairs the devices and limits the actions to them, as the user association does.
        public void SwitchCurrentControlScheme(string controlScheme, params InputDevice[] devices)
        {
            if (actions == null || !actions.controlSchemes.Any(s => s.name == controlScheme))
                throw new ArgumentException($"Cannot find control scheme '{controlScheme}' in actions '{actions?.name}'", nameof(controlScheme));
            // The devices are only stored and copied into actions.devices: no InputUser pairing
            // happens and no controls-changed notification is sent, as Unity's PlayerInput would
            // do.
            currentControlScheme = controlScheme;
            this.devices = devices ?? Array.Empty<InputDevice>();
            actions.devices = this.devices;
        }
    }
}
