/*
 * Reads and writes the split mod's static fields by reflection for the rest of the add-on. Init
 * must succeed first. It finds the two types and requires the active flag, count, pads and
 * cameras. The other fields are optional, and when one is missing its accessor returns null or -1,
 * or does nothing.
 */
using System;
using System.Collections;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Users;

namespace SplitScreenPlus
{
    // Reflection access to the "PEAK Local Split Screen" mod's non-public state.
    internal static class SplitAccess
    {
        internal static Type Split;
        internal static Type Runner;
        static System.Reflection.FieldInfo _active, _count, _pads, _cams, _hudFrames, _hudScreen, _playerInput, _players, _actor;

        internal static bool Init()
        {
            Split = AccessTools.TypeByName("PeakSplitScreen.Split");
            Runner = AccessTools.TypeByName("PeakSplitScreen.Runner");
            // Without either type, Init fails and Plugin skips every split patch.
            if (Split == null || Runner == null) return false;
            _active = AccessTools.Field(Split, "Active");
            _count = AccessTools.Field(Split, "Count");
            _pads = AccessTools.Field(Split, "pads");
            _cams = AccessTools.Field(Split, "cams");
            _hudFrames = AccessTools.Field(Split, "hudFrames");
            _hudScreen = AccessTools.Field(Split, "hudScreen");
            _playerInput = AccessTools.Field(Split, "playerInput");
            _players = AccessTools.Field(Split, "players");
            _actor = AccessTools.Field(Split, "Actor");
            return _active != null && _count != null && _pads != null && _cams != null;
        }

        /// <summary>
        /// Active reads false and Count reads 0 before Init or when their fields are missing.
        /// </summary>
        internal static bool Active => _active != null && (bool)_active.GetValue(null);
        internal static int Count => _count != null ? (int)_count.GetValue(null) : 0;
        internal static Gamepad[] Pads => (Gamepad[])_pads.GetValue(null);
        internal static Camera[] Cams => (Camera[])_cams.GetValue(null);
        internal static Photon.Realtime.Player[] Players => _players?.GetValue(null) as Photon.Realtime.Player[];
        internal static int ActorOf(int seat)
        {
            var a = _actor?.GetValue(null) as int[];
            // Returns -1 when the actor array is missing or the seat is past its end, for example
            // seat 5 with five entries.
            return a == null || seat >= a.Length ? -1 : a[seat];
        }
        internal static PlayerInput PlayerInput => _playerInput?.GetValue(null) as PlayerInput;
        // HUD frames; ReadFrame gets the canvas and x slot of one
        internal static IEnumerable HudFrames => _hudFrames?.GetValue(null) as IEnumerable;

        // Make the split mod re-fit its HUDs by resetting the screen size it last fitted to.
        internal static void ForceHudRefit()
        {
            // A size of -1 by -1 differs from any real screen size.
            if (_hudScreen != null) _hudScreen.SetValue(null, new Vector2Int(-1, -1));
        }
        internal static (Canvas canvas, int xSlot) ReadFrame(object frame)
        {
            // A frame is read through its Item2 and Item3 fields: a missing Item2 gives a null
            // canvas, and a missing Item3 gives slot 0.
            var t = frame.GetType();
            var canvas = t.GetField("Item2")?.GetValue(frame) as Canvas;
            var slot = (int)(t.GetField("Item3")?.GetValue(frame) ?? 0);
            return (canvas, slot);
        }
    }
}
