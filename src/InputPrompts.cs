/*
 * Lets icon and inline prompt components draw buttons for the split-screen seat that owns them.
 * Prefix runs before each OnDeviceChange. It asks Owners.Of for the seat, replaces the scheme
 * argument, records the result in _applied, and for a gamepad writes that seat's pad type into the
 * InputHandler. Finalizer restores the saved type after the call, even when it throws. Tick acts
 * at most once per second of unscaled time and re-runs OnDeviceChange on active components whose
 * recorded key no longer matches their seat's current scheme and pad.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Zorro.ControllerSupport;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace SplitScreenPlus;

/// <summary>
/// Per-player button icons: an icon that belongs to an extra split-screen player
/// is made with that player's own input scheme and controller type instead of the
/// global one.
///
/// Around InputIcon.OnDeviceChange and InLineInputPrompts.OnDeviceChange the
/// scheme passed in and the input handler's controller type are switched to that
/// player's for the call (restored after), and once a second icons whose player
/// has switched what they press with are remade.
/// </summary>
static class InputPrompts
{
    static MethodInfo _ownerOf, _iconChange, _inlineChange;
    static FieldInfo _typeField;
    /// <summary>
    /// Component instance id mapped to the Key last applied to it. Entries are never removed.
    /// </summary>
    static readonly Dictionary<int, int> _applied = new();
    /// <summary>
    /// Carry one call's swapped pad type from its Prefix to its Finalizer.
    /// </summary>
    static GamepadType _savedType;
    static bool _swapped;
    static float _next;

    internal static void Patch(Harmony h)
    {
        // Owners.Of comes from the split-screen mod; without it there's nothing to do.
        _ownerOf = AccessTools.Method(AccessTools.TypeByName("PeakSplitScreen.Owners"), "Of",
            new[] { typeof(Component) });
        _typeField = AccessTools.Field(typeof(InputHandler), "_gamepadType");
        _iconChange = AccessTools.Method(typeof(InputIcon), "OnDeviceChange");
        _inlineChange = AccessTools.Method(typeof(InLineInputPrompts), "OnDeviceChange");
        // If any member is missing, neither method is patched.
        if (_ownerOf == null || _typeField == null || _iconChange == null || _inlineChange == null)
        {
            Plugin.Log.LogWarning("Per-player button icons: couldn't find what they need, leaving icons alone.");
            return;
        }

        var pre = new HarmonyMethod(typeof(InputPrompts), nameof(Prefix));
        var fin = new HarmonyMethod(typeof(InputPrompts), nameof(Finalizer));
        h.Patch(_iconChange, prefix: pre, finalizer: fin);
        h.Patch(_inlineChange, prefix: pre, finalizer: fin);
    }

    static int SeatOf(Component c)
    {
        // Any failure, including a null or non-int result, counts as seat 0, which For rejects.
        try { return (int)_ownerOf.Invoke(null, new object[] { c }); }
        catch { return 0; }
    }

    /// The scheme and controller an extra player uses to get their icons.
    static bool For(int seat, out InputScheme scheme, out GamepadType type)
    {
        scheme = InputScheme.XInput;
        type = GamepadType.None;
        // Seats below 1, or split screen being off, keep the global scheme.
        if (!SplitAccess.Active || seat < 1) return false;
        if (seat == 1 && KeyboardMouse.Player1IsKeyboard) { scheme = InputScheme.Keyboard; return true; }
        var pads = SplitAccess.Pads;
        // A seat beyond the pad array, or with no pad, keeps the global scheme.
        var pad = pads != null && seat < pads.Length ? pads[seat] : null;
        if (pad == null) return false;
        type = InputHandler.FindGamepadType(pad);
        return true;
    }

    /// Identifies the seat, scheme and controller an icon was last made for.
    static int Key(int seat, InputScheme s, GamepadType t) => seat * 100 + (int)s * 10 + (int)t;

    static void Prefix(Component __instance, ref InputScheme scheme)
    {
        int seat = SeatOf(__instance);
        if (!For(seat, out var s, out var t)) return;
        scheme = s;
        _applied[__instance.GetInstanceID()] = Key(seat, s, t);

        // Icons also read the controller type itself, so that's switched for the call.
        var handler = InputHandlerInstance();
        // Only the XInput scheme swaps the pad type. For the keyboard seat the handler is left
        // alone and _swapped stays false.
        if (handler == null || s != InputScheme.XInput) return;
        _savedType = (GamepadType)_typeField.GetValue(handler);
        _typeField.SetValue(handler, t);
        _swapped = true;
    }

    static Exception Finalizer(Exception __exception)
    {
        if (_swapped)
        {
            _swapped = false;
            var handler = InputHandlerInstance();
            if (handler != null) _typeField.SetValue(handler, _savedType);
        }
        // Returning the exception unchanged lets it still reach the caller.
        return __exception;
    }

    static InputHandler InputHandlerInstance()
    {
        try { return RetrievableResourceSingleton<InputHandler>.Instance; }
        catch { return null; }
    }

    internal static void Tick()
    {
        if (_ownerOf == null || !SplitAccess.Active || Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 1f;

        var global = InputHandler.GetCurrentUsedInputScheme();
        Component[] items = Object.FindObjectsByType<InputIcon>(FindObjectsSortMode.None);
        Refresh(items, _iconChange, global);
        items = Object.FindObjectsByType<InLineInputPrompts>(FindObjectsSortMode.None);
        Refresh(items, _inlineChange, global);
    }

    static void Refresh(Component[] items, MethodInfo change, InputScheme global)
    {
        foreach (var c in items)
            if (c != null && c.gameObject.activeInHierarchy)
            {
                int seat = SeatOf(c);
                // Refresh passes the global scheme. The patched Prefix then swaps in the seat's
                // own scheme and updates _applied, so on the next tick the key matches and the
                // component is skipped.
                if (For(seat, out var s, out var t)
                    && (!_applied.TryGetValue(c.GetInstanceID(), out var was) || was != Key(seat, s, t)))
                    try { change.Invoke(c, new object[] { global }); } catch (Exception e) { Plugin.Log.LogDebug("Icon refresh: " + e.Message); }
            }
    }
}
