// Stand-in for the game's Zorro libraries: the resource singleton and the controller support (input handler,
// schemes, pad types and the button-prompt components).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Zorro.Core
{
    // In the game a resource asset; here made on first use.
    public abstract class RetrievableResourceSingleton<T> where T : RetrievableResourceSingleton<T>
    {
        static T _instance;
        public static T Instance => _instance ??= (T)Activator.CreateInstance(typeof(T), true);
    }
}

namespace Zorro.ControllerSupport
{
    using Zorro.Core;

    public enum InputScheme { Keyboard, XInput }
    public enum GamepadType { None, Xbox, Dualshock, DualSense, Switch }

    // Tracks the device last used: keyboard/mouse gives the Keyboard scheme, a pad XInput with its pad type.
    // The prompts listen to DeviceChanged and draw again.
    public class InputHandler : RetrievableResourceSingleton<InputHandler>
    {
        static InputScheme _scheme = InputScheme.Keyboard;
        GamepadType _gamepadType;
        public static event Action<InputScheme> DeviceChanged;

        public static GamepadType FindGamepadType(Gamepad pad)
        {
            if (pad == null) return GamepadType.None;
            var id = pad.name + " " + pad.displayName + " " + pad.description.product;
            bool Has(string s) => id.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;
            if (Has("DualSense")) return GamepadType.DualSense;
            if (Has("DualShock")) return GamepadType.Dualshock;
            if (Has("Switch") || Has("Pro Controller")) return GamepadType.Switch;
            return GamepadType.Xbox;
        }

        public static InputScheme GetCurrentUsedInputScheme() => _scheme;
        public static GamepadType GetGamepadType() => Instance._gamepadType;

        // Host side: the player touched this device (the game sees it through the input system).
        public static void DeviceUsed(InputDevice device)
        {
            var pad = device as Gamepad;
            _scheme = pad != null ? InputScheme.XInput : InputScheme.Keyboard;
            if (pad != null) Instance._gamepadType = FindGamepadType(pad);
            DeviceChanged?.Invoke(_scheme);
        }

        // What a prompt shows for a scheme with the current pad type: "Keyboard" or e.g. "XInput/Dualshock".
        internal static string Prompt(InputScheme scheme) =>
            scheme == InputScheme.Keyboard ? "Keyboard" : scheme + "/" + GetGamepadType();
    }

    // A button icon: drawn for the current scheme when enabled, and again on every device change.
    public class InputIcon : MonoBehaviour
    {
        public string drawn;
        public int draws;

        void OnEnable() { InputHandler.DeviceChanged += OnDeviceChange; OnDeviceChange(InputHandler.GetCurrentUsedInputScheme()); }
        void OnDisable() => InputHandler.DeviceChanged -= OnDeviceChange;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnDeviceChange(InputScheme scheme) { drawn = InputHandler.Prompt(scheme); draws++; }
    }

    // Text with button prompts in line; drawn like InputIcon.
    public class InLineInputPrompts : MonoBehaviour
    {
        public string drawn;
        public int draws;

        void OnEnable() { InputHandler.DeviceChanged += OnDeviceChange; OnDeviceChange(InputHandler.GetCurrentUsedInputScheme()); }
        void OnDisable() => InputHandler.DeviceChanged -= OnDeviceChange;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnDeviceChange(InputScheme scheme) { drawn = InputHandler.Prompt(scheme); draws++; }
    }
}
