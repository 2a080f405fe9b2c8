/*
 * Lets the keyboard and mouse act as an extra gamepad during split-screen joining. KeyboardMouse
 * hooks methods on types that SplitAccess names: each pairing call turns keys into a pad state,
 * launch decides whether two screens are wanted, close clears the pad or removes it, and the pin
 * and repair hooks keep player 1 on the keyboard. Its static Pad and _released are shared by all
 * these hooks, and EnsurePad must run before any state is queued.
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
            bool layoutStep = JoinScreen.Step() == 2;
            // Elsewhere space joins the keyboard.
            if (!layoutStep && !typing && k.spaceKey.wasPressedThisFrame) {
                JoinScreen.JoinKeyboard();
            }
            // Joining uses wasPressedThisFrame and fires once per press, but south uses isPressed
            // and stays held for as long as space is down.
            if (!typing && layoutStep && k.spaceKey.isPressed) {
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
            PlayerInput input = SplitAccess.PlayerInput;
            if (input != null && input.actions != null) {
                // InputControlScheme is a struct, so when no scheme supports the keyboard
                // FirstOrDefault gives a default with a null name, which the check below skips.
                InputControlScheme scheme = input.actions.controlSchemes.FirstOrDefault(
                    s => s.SupportsDevice(Keyboard.current));
                if (!string.IsNullOrEmpty(scheme.name)) {
                    try {
                        // Only the keyboard and mouse are paired with the scheme; if switching
                        // throws, it is logged and the device limit below is still applied.
                        input.SwitchCurrentControlScheme(scheme.name,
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
