// Stand-in for the split-screen mod (namespace PeakSplitScreen): the split state by
// seat (1-4), starting and stopping split screen, viewports, HUD frames, player 1's input pin and repairs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;
using Player = Photon.Realtime.Player;

namespace PeakSplitScreen
{
    public static class Split
    {
        public static bool Active;
        public static int Count;
        public static Gamepad[] pads = new Gamepad[5];
        public static Camera[] cams = new Camera[5];
        // (seat, the seat's HUD canvas, x slot: the pixel x of the seat's frame)
        public static List<(int, Canvas, int)> hudFrames = new List<(int, Canvas, int)>();
        public static Vector2Int hudScreen;
        public static PlayerInput playerInput;
        public static Player[] players = new Player[5];
        public static int[] Actor = new int[5];
        // true: side by side (left/right), false: top and bottom
        public static bool vertical = true;
        public static bool requested;
        public static InputActionAsset[] actions = new InputActionAsset[5];

        internal static ManualLogSource Log;
        internal static readonly Character[] chars = new Character[5];
        internal static bool stopAsked;

        internal static void Info(string s) => Log?.LogInfo(s);

        // Host side: the driver stops split screen on its next Update.
        public static void RequestStop() => stopAsked = true;

        public static void Request(List<Gamepad> joined, bool vertical)
        {
            Count = Math.Min(joined.Count, 4);
            for (int i = 1; i <= 4; i++) pads[i] = i <= Count ? joined[i - 1] : null;
            Split.vertical = vertical;
            requested = true;
            Info($"Split screen requested: {Count} players, {(vertical ? "side by side" : "top and bottom")}.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Begin()
        {
            if (Active || Count < 1) return;
            var local = PhotonNetwork.LocalPlayer;
            players[1] = local;
            Actor[1] = local != null && local.ActorNumber > 0 ? local.ActorNumber : 1;
            actions[1] = InputSystem.actions;
            var ctor = typeof(Player).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(string), typeof(int), typeof(bool) }, null);
            for (int i = 2; i <= Count; i++)
            {
                Actor[i] = Actor[1] + i - 1;
                players[i] = (Player)ctor.Invoke(new object[] { "Player " + i, Actor[i], false });
                actions[i] = Object.Instantiate(InputSystem.actions);
                actions[i].devices = new InputDevice[] { pads[i] };
                actions[i].Enable();
            }
            EnsureInput();
            Views();
            PinPlayer1();
            Ctx.Begin(Count, players, actions);
            Active = true;
            FindSpawner();
            Info($"Split screen started: {Count} players, {(vertical ? "side by side" : "top and bottom")}.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Stop()
        {
            if (Ctx.Cur != 1) Ctx.Enter(1);
            for (int i = 1; i <= 4; i++)
            {
                if (i >= 2)
                {
                    if (chars[i] != null) Object.Destroy(chars[i].gameObject);
                    if (actions[i] != null) { actions[i].Disable(); Object.Destroy(actions[i]); }
                    actions[i] = null;
                    players[i] = null;
                    Actor[i] = 0;
                }
                if (cams[i] != null) Object.Destroy(cams[i].gameObject);
                cams[i] = null;
                pads[i] = null;
            }
            foreach (var f in hudFrames) if (f.Item2 != null) Object.Destroy(f.Item2.gameObject);
            hudFrames.Clear();
            hudScreen = default;
            if (chars[1] != null) Character.localCharacter = chars[1];
            Array.Clear(chars, 0, chars.Length);
            if (InputSystem.actions != null) InputSystem.actions.devices = null;
            Active = false;
            Count = 0;
            stopAsked = false;
            Ctx.Cur = 1;
            Info("Split screen stopped.");
        }

        // Viewports (Unity style, y from the bottom). 2: halves; 3: seat 1 a half, seats 2 and 3 the other half's
        // quarters; 4: quarters (1 top left, 2 top right, 3 bottom left, 4 bottom right).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Rect RectFor(int seat)
        {
            if (seat < 1 || seat > Count) return new Rect(0, 0, 1, 1);
            switch (Count)
            {
                case 2:
                    return vertical ? new Rect(seat == 1 ? 0 : .5f, 0, .5f, 1) : new Rect(0, seat == 1 ? .5f : 0, 1, .5f);
                case 3:
                    if (seat == 1) return vertical ? new Rect(0, 0, .5f, 1) : new Rect(0, .5f, 1, .5f);
                    return vertical ? new Rect(.5f, seat == 2 ? .5f : 0, .5f, .5f) : new Rect(seat == 2 ? 0 : .5f, 0, .5f, .5f);
                case 4:
                    return new Rect((seat - 1) % 2 * .5f, seat <= 2 ? .5f : 0, .5f, .5f);
            }
            return new Rect(0, 0, 1, 1);
        }

        // Player 1's input: the project-wide actions and player 1's PlayerInput, bound to pads[1] only.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PinPlayer1()
        {
            EnsureInput();
            var pad = pads[1];
            if (pad == null || InputSystem.actions == null) return;
            actions[1] = InputSystem.actions;
            var scheme = InputSystem.actions.controlSchemes.FirstOrDefault(s => s.SupportsDevice(pad));
            if (playerInput != null && !string.IsNullOrEmpty(scheme.name))
            {
                try { playerInput.SwitchCurrentControlScheme(scheme.name, pad); }
                catch (Exception e) { Log?.LogWarning("Pin player 1: " + e.Message); }
            }
            InputSystem.actions.devices = new InputDevice[] { pad };
            Info($"Player 1 pinned to {pad.name}.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Player1Pinned()
        {
            var d = InputSystem.actions?.devices;
            return pads[1] != null && d.HasValue && d.Value.Count == 1 && d.Value[0] == pads[1];
        }

        // who: flag 1 = seats 2..Count, flag 2 = player 1.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StartRepair(int who)
        {
            var fixedSeats = new List<int>();
            if ((who & 1) != 0)
                for (int i = 2; i <= Count; i++)
                    if (actions[i] != null && pads[i] != null)
                    {
                        actions[i].devices = new InputDevice[] { pads[i] };
                        actions[i].Enable();
                        fixedSeats.Add(i);
                    }
            if ((who & 2) != 0) { PinPlayer1(); fixedSeats.Insert(0, 1); }
            Info($"Repair {who}: re-bound seats {string.Join(", ", fixedSeats)}.");
        }

        // Spawns each seat's character (seat 1 keeps the local one), owned by the seat's actor, and the views.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void FindSpawner()
        {
            Views();
            for (int s = 1; s <= Count; s++)
            {
                if (chars[s] != null) continue;
                if (s == 1 && Character.localCharacter != null) { chars[1] = Character.localCharacter; continue; }
                var go = new GameObject("Character " + (players[s]?.NickName ?? "Player " + s));
                go.SetActive(false);
                var c = go.AddComponent<Character>();
                c.characterName = players[s]?.NickName ?? "Player " + s;
                PhotonNetwork.Spawn(go, Actor[s]);
                chars[s] = c;
            }
            var cur = Ctx.Cur >= 1 && Ctx.Cur <= Count ? Ctx.Cur : 1;
            if (chars[cur] != null) Character.localCharacter = chars[cur];
        }

        public static int SeatOf(int actor)
        {
            for (int s = 1; s <= Count; s++) if (Actor[s] == actor) return s;
            return 0;
        }

        static void EnsureInput()
        {
            if (playerInput != null) return;
            var go = new GameObject("Split Player 1");
            Object.DontDestroyOnLoad(go);
            playerInput = go.AddComponent<PlayerInput>();
            playerInput.actions = InputSystem.actions;
        }

        // A camera and a HUD canvas per seat, made once per start.
        static void Views()
        {
            for (int s = 1; s <= Count; s++)
            {
                if (cams[s] == null)
                {
                    var go = new GameObject("Split Camera " + s);
                    cams[s] = go.AddComponent<Camera>();
                    cams[s].depth = s;
                }
                cams[s].rect = RectFor(s);
                if (hudFrames.Any(f => f.Item1 == s && f.Item2 != null)) continue;
                var hud = new GameObject("Split HUD " + s, typeof(RectTransform));
                var canvas = hud.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 10 + s;
                var frame = new GameObject("Frame", typeof(RectTransform));
                frame.transform.SetParent(hud.transform, false);
                hudFrames.RemoveAll(f => f.Item1 == s);
                hudFrames.Add((s, canvas, 0));
            }
            FitHuds();
        }

        // Fits each seat's HUD frame to its viewport in pixels of the current screen.
        internal static void FitHuds()
        {
            for (int i = 0; i < hudFrames.Count; i++)
            {
                var (s, canvas, _) = hudFrames[i];
                if (canvas == null) continue;
                var r = RectFor(s);
                var frame = canvas.transform.Find("Frame") as RectTransform;
                if (frame != null)
                {
                    frame.anchorMin = frame.anchorMax = Vector2.zero;
                    frame.pivot = Vector2.zero;
                    frame.anchoredPosition = new Vector2(r.x * Screen.width, r.y * Screen.height);
                    frame.sizeDelta = new Vector2(r.width * Screen.width, r.height * Screen.height);
                }
                hudFrames[i] = (s, canvas, Mathf.RoundToInt(r.x * Screen.width));
            }
            hudScreen = new Vector2Int(Screen.width, Screen.height);
        }

        internal static void ApplyRects()
        {
            for (int s = 1; s <= Count; s++)
            {
                if (cams[s] == null) continue;
                cams[s].rect = RectFor(s);
                if (chars[s] != null) cams[s].transform.position = chars[s].transform.position + new Vector3(0, 1.6f, -3f);
            }
        }
    }
}
