/*
 * Lets the keyboard and mouse act as an extra gamepad during split-screen joining, and fits
 * overlay canvases to one area of the screen. KeyboardMouse hooks methods on types that
 * SplitAccess names: each pairing call turns keys into a pad state, launch decides whether two
 * screens are wanted, close clears the pad or removes it, and the pin and repair hooks keep player
 * 1 on the keyboard. Its static Pad and _released are shared by all these hooks, and EnsurePad
 * must run before any state is queued. MainOnly.Tick runs at most every 0.2 seconds, moving canvas
 * children under a wrapper and recording what it moved so that UnwrapAll can undo it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zorro.ControllerSupport;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Photon.Pun;

namespace SplitScreenPlus;

    /// <summary>
    /// All members are static, so every Harmony hook below shares the one virtual pad and its
    /// release flag.
    /// </summary>
    static class KeyboardMouse {
        /// <summary>
        /// Null until EnsurePad runs, and null again after a close that removes the pad;
        /// Player1IsKeyboard compares against it by reference.
        /// </summary>
        internal static Gamepad Pad;
        /// <summary>
        /// Reset by every pairing pass and set when the pad is removed, so removal runs at most
        /// once between pairing passes.
        /// </summary>
        static bool _released;

        /// <summary>Whether split screen is on and the keyboard's pad holds slot 1.</summary>
        internal static bool Player1IsKeyboard =>
            Pad != null && SplitAccess.Active && SplitAccess.Pads is { } pads &&
            pads.Length > 1 && ReferenceEquals(pads[1], Pad);

        /// <summary>
        /// Hooks methods by name on the types from SplitAccess; Repair_Prefix returns bool and can
        /// skip its original, while the void prefixes only run first.
        /// </summary>
        internal static void Patch(Harmony h) {
            h.Patch(AccessTools.Method(SplitAccess.Runner, "Pairing"),
                prefix: new HarmonyMethod(typeof(KeyboardMouse), nameof(Pairing_Prefix)));
            h.Patch(AccessTools.Method(SplitAccess.Runner, "Close"),
                postfix: new HarmonyMethod(typeof(KeyboardMouse), nameof(Close_Postfix)));
            h.Patch(AccessTools.Method(SplitAccess.Runner, "Launch"),
                prefix: new HarmonyMethod(typeof(KeyboardMouse), nameof(Launch_Prefix)));
            h.Patch(AccessTools.Method(SplitAccess.Split, "PinPlayer1"),
                postfix: new HarmonyMethod(typeof(KeyboardMouse), nameof(Pin_Postfix)));
            h.Patch(AccessTools.Method(SplitAccess.Split, "Player1Pinned"),
                postfix: new HarmonyMethod(typeof(KeyboardMouse), nameof(Pinned_Postfix)));
            h.Patch(AccessTools.Method(SplitAccess.Split, "StartRepair"),
                prefix: new HarmonyMethod(typeof(KeyboardMouse), nameof(Repair_Prefix)));
        }

        /// <summary>Adds the virtual pad if it is missing and returns it.</summary>
        internal static Gamepad EnsurePad() {
            // A pad removed elsewhere reports added as false, so a fresh device is created instead
            // of reusing a dead one.
            if (Pad == null || !Pad.added) {
                Pad = InputSystem.AddDevice<Gamepad>("Keyboard & Mouse");
            }
            return Pad;
        }

        /// <summary>
        /// While pairing: turns the keys into a state for the virtual pad and
        /// queues it.
        /// </summary>
        static void Pairing_Prefix() {
            // With the option off or no keyboard present, nothing is queued and _released stays as
            // it was.
            if (!Plugin.KeyboardPlayer1.Value || Keyboard.current == null) {
                return;
            }
            EnsurePad();
            Keyboard k = Keyboard.current;
            // Starts from an all-zero state each pass, so any key that is no longer held reads as
            // a released button in the queued event.
            GamepadState s = new GamepadState();
            // While he types a username, no keystroke is a control: a letter is a
            // letter.
            bool typing = JoinScreen.TypingName();
            // On step 2 space presses the pad's south button.
            bool charSelect = JoinScreen.Step() == 2;
            // Elsewhere space joins the keyboard.
            if (!charSelect && !typing && k.spaceKey.wasPressedThisFrame) {
                JoinScreen.JoinKeyboard();
            }
            // Joining uses wasPressedThisFrame and fires once per press, but south uses isPressed
            // and stays held for as long as space is down.
            if (!typing && charSelect && k.spaceKey.isPressed) {
                s = s.WithButton(GamepadButton.South);
            }
            // Enter presses start.
            if (!typing && (k.enterKey.isPressed || k.numpadEnterKey.isPressed)) {
                s = s.WithButton(GamepadButton.Start);
            }
            // Left/A and right/D press the d-pad.
            if (!typing && (k.leftArrowKey.isPressed || k.aKey.isPressed)) {
                s = s.WithButton(GamepadButton.DpadLeft);
            }
            if (!typing && (k.rightArrowKey.isPressed || k.dKey.isPressed)) {
                s = s.WithButton(GamepadButton.DpadRight);
            }
            // The queued state replaces the whole pad state when the Input System next processes
            // events.
            InputSystem.QueueStateEvent(Pad, s);
            // The pad is live again, so the next close may remove it.
            _released = false;
        }

        /// <summary>
        /// Before launch: two screens are wanted only if chosen, at least two
        /// joined and at least two monitors are present.
        /// </summary>
        static void Launch_Prefix(object __instance) {
            // Reads the private joined list by reflection. For example, keyboard plus one gamepad
            // gives a count of 2, so with two monitors Want is true; one joined player gives
            // false.
            var joined = Traverse.Create(__instance).Field("joined")
                .GetValue<List<Gamepad>>();
            TwoScreens.Want =
                JoinScreen.TwoMonitorsChosen && joined != null && joined.Count >= 2 &&
                TwoScreens.MonitorCount() >= 2;
        }

        /// <summary>
        /// After the join closes: clears the pad's state; removes the pad once if
        /// it did not join, otherwise logs its seat.
        /// </summary>
        static void Close_Postfix(object __instance) {
            if (Pad == null) {
                return;
            }
            // Zeroes the pad so a button held at close, such as Start, does not stay pressed
            // afterwards.
            InputSystem.QueueStateEvent(Pad, new GamepadState());
            var joined = Traverse.Create(__instance).Field("joined")
                .GetValue<List<Gamepad>>();
            bool inRound = joined != null && joined.Contains(Pad);
            // A pad that did not join is removed on the first close; Pad then reads null and
            // Player1IsKeyboard is false until EnsurePad runs again.
            if (!inRound && !_released) {
                _released = true;
                // The field is cleared before removal so Pad never refers to a removed device.
                var pad = Pad;
                Pad = null;
                InputSystem.RemoveDevice(pad);
                return;
            }
            if (inRound) {
                Plugin.Log.LogInfo(
                    $"Keyboard & Mouse joined as player {joined.IndexOf(Pad) + 1}.");
            }
        }

        /// <summary>
        /// Player 1 on the keyboard: switches the player input to a scheme that
        /// supports the keyboard, and limits the actions to keyboard, mouse and
        /// the virtual pad.
        /// </summary>
        static void Pin_Postfix() {
            if (!Player1IsKeyboard || Keyboard.current == null) {
                return;
            }
            List<InputDevice> keep = new() { Keyboard.current };
            if (Mouse.current != null) {
                keep.Add(Mouse.current);
            }
            keep.Add(Pad);
            PlayerInput pin = SplitAccess.PlayerInput;
            if (pin != null && pin.actions != null) {
                // InputControlScheme is a struct, so when no scheme supports the keyboard
                // FirstOrDefault gives a default with a null name, which the check below skips.
                InputControlScheme scheme = pin.actions.controlSchemes.FirstOrDefault(
                    s => s.SupportsDevice(Keyboard.current));
                if (!string.IsNullOrEmpty(scheme.name)) {
                    try {
                        // Only the keyboard and mouse are paired with the scheme; if switching
                        // throws, it is logged and the device limit below is still applied.
                        pin.SwitchCurrentControlScheme(scheme.name,
                            keep.Where(d => d != Pad).ToArray());
                    } catch (Exception e) {
                        Plugin.Log.LogWarning($"Keyboard scheme switch: {e.Message}");
                    }
                }
            }
            // Limits the project-wide actions to keyboard, mouse and the virtual pad, so other
            // devices stop driving those actions.
            InputSystem.actions.devices = keep.ToArray();
            Plugin.Log.LogInfo("Player 1 is on keyboard and mouse.");
        }

        /// <summary>
        /// When the keyboard holds slot 1, being pinned means the project-wide action devices
        /// include the keyboard; a null device list gives false, and otherwise the original result
        /// stands.
        /// </summary>
        static void Pinned_Postfix(ref bool __result) {
            if (!Player1IsKeyboard) {
                return;
            }
            var devices = InputSystem.actions.devices;
            __result = devices is { } list && Keyboard.current != null
                && list.Contains(Keyboard.current);
        }

        /// <summary>
        /// With player 1 on the keyboard, flag 2 is dropped from the repair; the
        /// repair is skipped when no flag is left.
        /// </summary>
        static bool Repair_Prefix(ref int who) {
            if (!Player1IsKeyboard) {
                return true;
            }
            // For example, who = 3 becomes 1 and the original runs with 1, while who = 2 becomes 0
            // and false skips the original.
            who &= ~2;
            return who != 0;
        }
    }

/// <summary>
/// Moves the children of plain overlay canvases (not the split views' own) into a
/// wrapper laid over the main monitor's area, and moves them back when turned off.
/// </summary>
static class MainOnly {
    /// <summary>Canvases we hold the outside roots of, to undo.</summary>
    static readonly List<Canvas> _wrapped = new List<Canvas>();

    /// <summary>The offset given to each moved non-UI child, to undo.</summary>
    static readonly Dictionary<UnityEngine.Transform, Vector2> _shifted =
        new Dictionary<UnityEngine.Transform, Vector2>();

    /// <summary>
    /// Found by name as a direct child, so later ticks reuse the same wrapper.
    /// </summary>
    const string Wrapper = "SSP_MainMonitor";
    /// <summary>
    /// Earliest unscaled time for the next pass; unscaled time keeps it running when the time scale
    /// is zero.
    /// </summary>
    static float _next;

    /// <param name="main">The real monitor's corner and size on the desktop.</param>
    internal static void Tick(bool on, Rect main) {
        if (!on) {
            if (_wrapped.Count > 0) {
                UnwrapAll();
            }
            return;
        }
        if (Time.unscaledTime < _next) {
            return;
        }
        _next = Time.unscaledTime + 0.2f;
        // Collects the canvases of the HUD frames so they are never wrapped.
        HashSet<Canvas> frames = new HashSet<Canvas>();
        System.Collections.IEnumerable all = SplitAccess.HudFrames;
        if (all != null) {
            foreach (object frame in all) {
                Canvas cv = SplitAccess.ReadFrame(frame).Item1;
                if (cv != null) {
                    frames.Add(cv);
                }
            }
        }
        foreach (Canvas c in UnityEngine.Object.FindObjectsByType<Canvas>(
                     FindObjectsInactive.Exclude, FindObjectsSortMode.None)) {
            // Only active root overlay canvases are wrapped, and any canvas with a SplitView child
            // is left alone.
            if (c == null || !c.isRootCanvas || c.renderMode != RenderMode.ScreenSpaceOverlay
                || frames.Contains(c) || c.transform.Find("SplitView") != null) {
                continue;
            }
            Fit(c, main);
        }
        // Unity's equality check is true for destroyed objects, so canvases and transforms
        // destroyed by the game are pruned here; the transform map is only scanned once it holds
        // more than 64 entries.
        _wrapped.RemoveAll(c => c == null);
        if (_shifted.Count > 64) {
            List<UnityEngine.Transform> dead = new List<UnityEngine.Transform>();
            foreach (UnityEngine.Transform u in _shifted.Keys) {
                if (u == null) {
                    dead.Add(u);
                }
            }
            foreach (UnityEngine.Transform u in dead) {
                _shifted.Remove(u);
            }
        }
    }

    /// <summary>
    /// Puts the canvas's children under the wrapper, fits the wrapper to the given
    /// area and shifts non-UI children by half the wrapper's size.
    /// </summary>
    static void Fit(Canvas cv, Rect r) {
        RectTransform w = cv.transform.Find(Wrapper) as RectTransform;
        if (w == null) {
            GameObject go = new GameObject(Wrapper, typeof(RectTransform));
            w = go.GetComponent<RectTransform>();
            w.SetParent(cv.transform, false);
            _wrapped.Add(cv);
        }
        Vector2 screen = new Vector2(Screen.width, Screen.height);
        // The rect is used as screen fractions. For example, a 3840x1080 screen with r = (0, 0,
        // 0.5, 1) gives a target of 1920x1080.
        Vector2 target = new Vector2(r.width * screen.x, r.height * screen.y);
        CanvasScaler s = cv.GetComponent<CanvasScaler>();
        float rootScale = ScaleFor(s, screen);
        float wrapScale = ScaleFor(s, target);
        // The wrapper size is in the units the scaler would use at the target size. With a
        // 1920x1080 reference and match 0.5, the root scale is about 1.414 and the wrap scale is
        // 1, so half is (960, 540) and the local scale is about 0.707.
        Vector2 half = target / wrapScale * 0.5f;
        // Children are copied first because reparenting while enumerating would change the
        // collection.
        List<UnityEngine.Transform> kids = new List<UnityEngine.Transform>();
        foreach (UnityEngine.Transform k in cv.transform) {
            if (k != w) {
                kids.Add(k);
            }
        }
        foreach (UnityEngine.Transform k in kids) {
            k.SetParent(w, false);
            if (!(k is RectTransform)) {
                // The wrapper's pivot is its bottom-left corner, so adding half puts a child at
                // local zero on the wrapper's centre.
                k.localPosition += (Vector3)half;
                _shifted[k] = half;
            }
        }
        // Both anchors sit on one point, so sizeDelta alone sets the wrapper's full size.
        w.anchorMin = w.anchorMax = new Vector2(r.x, r.y);
        w.pivot = Vector2.zero;
        w.anchoredPosition = Vector2.zero;
        w.localScale = Vector3.one * (wrapScale / rootScale);
        w.sizeDelta = half * 2f;
        // If the size changed, children moved earlier get only the difference. For example, going
        // from (960, 540) to (1280, 720) adds (320, 180).
        foreach (UnityEngine.Transform k in w) {
            {
                if (!(k is RectTransform) && _shifted.TryGetValue(k, out Vector2 old))
                    if (old != half) { k.localPosition += (Vector3)(half - old); _shifted[k] = half; }
            }
        }
    }

    /// <summary>
    /// The scale factor a CanvasScaler gives a canvas of the given size.
    /// </summary>
    static float ScaleFor(CanvasScaler s, Vector2 size) {
        if (s == null) {
            return 1f;
        }
        // Constant modes give the same factor at any size, so the wrapper's scale ratio stays at
        // 1.
        if (s.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize) {
            return s.scaleFactor;
        }
        Vector2 reference = s.referenceResolution;
        switch (s.screenMatchMode) {
            case CanvasScaler.ScreenMatchMode.Expand:
                return Mathf.Min(size.x / reference.x, size.y / reference.y);
            case CanvasScaler.ScreenMatchMode.Shrink:
                return Mathf.Max(size.x / reference.x, size.y / reference.y);
            default:
                // Blends width and height matching in log2 space. For example, a size of 3840x1080
                // against 1920x1080 gives lw 1 and lh 0, so match 0.5 yields 2^0.5.
                float lw = Mathf.Log(size.x / reference.x, 2f);
                float lh = Mathf.Log(size.y / reference.y, 2f);
                return Mathf.Pow(2f, Mathf.Lerp(lw, lh, s.matchWidthOrHeight));
        }
    }

    /// <summary>
    /// Reverses Fit: children return to the canvas minus their recorded shift, and the wrapper is
    /// destroyed. Clearing both collections means the next enabled tick starts over.
    /// </summary>
    static void UnwrapAll() {
        foreach (Canvas cv in _wrapped) {
            if (cv == null) {
                continue;
            }
            UnityEngine.Transform w = cv.transform.Find(Wrapper);
            if (w == null) {
                continue;
            }
            List<UnityEngine.Transform> kids = new List<UnityEngine.Transform>();
            foreach (UnityEngine.Transform k in w) {
                kids.Add(k);
            }
            foreach (UnityEngine.Transform k in kids) {
                k.SetParent(cv.transform, false);
                if (_shifted.TryGetValue(k, out Vector2 half)) {
                    k.localPosition -= (Vector3)half;
                }
            }
            UnityEngine.Object.Destroy(w.gameObject);
        }
        _wrapped.Clear();
        _shifted.Clear();
    }
}
