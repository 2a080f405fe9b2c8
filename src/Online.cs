/*
 * Turns the split mod's local seats 2 to 4 into guest players of the current online room. Patch
 * finds the split mod's hidden members by reflection and hooks its Launch, Begin and Stop.
 * Launch_Prefix hands the join screen's pads to Begin. Begin_Prefix gives each guest its own input
 * copy, Player object and actor number, adds them to the room and publishes them on the host's
 * properties. The Stop hooks destroy the guests' objects and withdraw them. While _active is set,
 * other hooks keep guests' property changes local, rewrite their RPC targets and user ids, and let
 * Guests run their events inside their own seat's context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using EventData = ExitGames.Client.Photon.EventData;

namespace SplitScreenPlus
{
    // Online split screen: the split mod's extra players join the current online room as guests.
    // Guests get their own actor numbers (200 + host*4 + seat) and user ids, are added to the room's
    // player list, and are announced to friends through the host's properties ("SSPg" actors,
    // "SSPn" names, "SSPp<actor>" details). Inert outside an online room.
    internal static class Online
    {
        /// <summary>
        /// Split mod types. _split is cleared when any needed member is missing, which makes every
        /// online hook pass through and makes CantAddReason report it.
        /// </summary>
        static Type _split, _ctx;
        /// <summary>
        /// Static fields of the split mod, all read or written with a null instance; the arrays
        /// among them are indexed by seat, from 1 to Count.
        /// </summary>
        static System.Reflection.FieldInfo _requested, _count, _pads, _players, _actions, _actor,
            _splitActive, _ctxCur;
        static System.Reflection.MethodInfo _pin, _findSpawner, _ctxBegin, _ctxEnter, _stop, _seatOf;

        /// <summary>
        /// Filled in seat order by Begin_Prefix and cleared on Stop. Together with _active,
        /// membership here is what marks a player as one of ours.
        /// </summary>
        static readonly List<int> _guestActors = new List<int>();   // guest seat i>=2 → this actor
        /// <summary>
        /// _active runs from guest creation until the base Stop has finished; _starting is true
        /// from Launch_Prefix's Begin until OnGUI has drawn the status once.
        /// </summary>
        static bool _active, _starting;
        /// <summary>
        /// The local player at Begin, kept so that Stop_Postfix and guest property updates publish
        /// on the same player.
        /// </summary>
        static Photon.Realtime.Player _host;

        internal static bool Active => _active;
        /// <summary>
        /// False in offline mode even though a room exists then, so purely local split screen keeps
        /// the base mod's behaviour.
        /// </summary>
        internal static bool InOnlineRoom => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;

        // ---- setup ----
        internal static void Patch(Harmony h)
        {
            // SplitAccess.Split is set by SplitAccess.Init, which Plugin.Awake runs before this.
            _split = SplitAccess.Split;
            _ctx = AccessTools.TypeByName("PeakSplitScreen.Ctx");
            _requested = AccessTools.Field(_split, "requested");
            _count = AccessTools.Field(_split, "Count");
            _pads = AccessTools.Field(_split, "pads");
            _players = AccessTools.Field(_split, "players");
            _actions = AccessTools.Field(_split, "actions");
            _actor = AccessTools.Field(_split, "Actor");
            _splitActive = AccessTools.Field(_split, "Active");
            _pin = AccessTools.Method(_split, "PinPlayer1");
            _findSpawner = AccessTools.Method(_split, "FindSpawner");
            _stop = AccessTools.Method(_split, "Stop");
            _seatOf = AccessTools.Method(_split, "SeatOf");
            _ctxCur = AccessTools.Field(_ctx, "Cur");
            _ctxBegin = AccessTools.Method(_ctx, "Begin");
            _ctxEnter = AccessTools.Method(_ctx, "Enter");
            // If any member is missing, nothing is hooked and _split is cleared, so Launch_Prefix
            // passes through and CantAddReason explains why.
            if (new object[] { _requested, _count, _pads, _players, _actions, _actor, _splitActive,
                    _pin, _findSpawner, _stop, _seatOf, _ctxCur, _ctxBegin, _ctxEnter }.Any(x => x == null))
            {
                Plugin.Log.LogWarning("Online split screen: couldn't find what it needs in the split mod " +
                                      "(different version?) - online is off.");
                _split = null;
                return;
            }

            Hook(h, AccessTools.Method(_split, "Begin"), "Begin_Prefix");                         // split start
            Hook(h, _stop, "Stop_Prefix", "Stop_Postfix");                                        // split end
            Hook(h, AccessTools.Method(SplitAccess.Runner, "Launch"), "Launch_Prefix");           // join screen Start
            // Runs first among the prefixes on RPC, so the target is rewritten before other hooks
            // see it.
            Hook(h, AccessTools.Method(typeof(PhotonNetwork), "RPC",
                new[] { typeof(PhotonView), typeof(string), typeof(RpcTarget), typeof(Photon.Realtime.Player),
                        typeof(bool), typeof(object[]) }), "Rpc_Prefix", null, true);
            Hook(h, AccessTools.Method(AccessTools.TypeByName("PeakSplitScreen.Net"), "PreMasterClient"),
                "PreMasterClient_Prefix");
            // Runs last among the prefixes, so the rewritten id is the one the original method
            // receives.
            Hook(h, AccessTools.Method(typeof(Player), "AssignUserID"), "AssignUserID_Prefix", null, false, true);
            Hook(h, AccessTools.Method(typeof(Photon.Realtime.Player), "SetCustomProperties"), "SetProps_Prefix");

            // A player counts as our own guest only while split is active and its actor is in
            // _guestActors.
            Guests.IsOwnGuest = a => _active && _guestActors.Contains(a);
            Guests.RunForOwnGuest = RunForGuest;
        }
        static void Hook(Harmony h, System.Reflection.MethodBase m, string pre = null, string post = null,
            bool first = false, bool last = false)
        {
            // Priority.Last or Priority.First when asked for; otherwise -1, the value
            // HarmonyMethod uses when no priority is set.
            HarmonyMethod Hm(string n) => n == null ? null
                : new HarmonyMethod(typeof(Online), n) { priority = last ? Priority.Last : (first ? Priority.First : -1) };
            // A missing target only logs a warning, so one absent hook doesn't stop the others
            // from being installed.
            if (m == null) { Plugin.Log.LogWarning("Online split screen: missing hook for " + (pre ?? post)); return; }
            h.Patch(m, prefix: Hm(pre), postfix: Hm(post));
        }

        // ---- split control from outside ----
        static T Read<T>(System.Reflection.FieldInfo f) => (T)f.GetValue(null);
        /// <summary>
        /// Cur is the seat whose player context is active, and Enter switches to another seat.
        /// </summary>
        static int Cur => (int)_ctxCur.GetValue(null);
        static void Enter(int seat) => _ctxEnter.Invoke(null, new object[] { seat });
        static int SeatOf(int actor) => (int)_seatOf.Invoke(null, new object[] { actor });

        // Why adding players can't start right now, or null if it can.
        internal static string CantAddReason()
        {
            if (_split == null) return "online split screen isn't available with this version of the split mod";
            // Outside an online room nothing is checked here, so the base setup screen opens as
            // usual.
            if (!InOnlineRoom) return null;
            if (SplitAccess.Active) return "split screen is already on";
            if (Character.localCharacter == null) return "wait until you've spawned in";
            return null;
        }
        // Open the base mod's setup screen.
        internal static void OpenSetup()
        {
            string why = CantAddReason();
            if (why != null) { ShowError("Can't add split-screen players: " + why); return; }
            // Runner keeps its live instance in its static field I; without one there is no screen
            // to open.
            var runner = Traverse.Create(SplitAccess.Runner).Field("I").GetValue();
            if (runner == null) return;
            // BeginSetup takes one argument, which is passed as null.
            AccessTools.Method(SplitAccess.Runner, "BeginSetup").Invoke(runner, new object[1]);
            Plugin.Log.LogInfo("Online: setup screen opened to add players to this game.");
        }

        // Small on-screen message. Used when adding players can't start right now.
        internal static void ShowError(string msg)
        {
            _error = msg;
            // Unscaled time keeps the seven-second display counting down while the game is paused.
            _errorUntil = Time.unscaledTime + 7f;
            Plugin.Log.LogWarning(msg);
        }
        static string _error;
        static float _errorUntil;

        static bool Launch_Prefix(object __instance)
        {
            // Offline, or when the needed members are missing, the base Launch runs unchanged.
            if (!InOnlineRoom || _split == null) return true;
            try
            {
                var joined = Traverse.Create(__instance).Field("joined").GetValue<List<UnityEngine.InputSystem.Gamepad>>();
                bool vertical = Traverse.Create(__instance).Field("vertical").GetValue<bool>();
                AccessTools.Method(SplitAccess.Runner, "Close").Invoke(__instance, null);
                // Request gets a copy of the joined pads and the layout choice; then the requested
                // flag is cleared and Begin is called at once, so Begin_Prefix builds the guests
                // into the current game.
                AccessTools.Method(_split, "Request").Invoke(null, new object[] { joined.ToList(), vertical });
                _requested.SetValue(null, false);
                _starting = true;
                AccessTools.Method(_split, "Begin").Invoke(null, null);   // add players to this game
            }
            catch (Exception e) { _starting = false; ShowError("Online split screen failed to start: " + (e.InnerException?.Message ?? e.Message)); }
            // The base Launch is skipped even when starting failed; ShowError keeps the error on
            // screen.
            return false;
        }

        // ---- split start: build the guests instead of the base code ----
        static int GuestActor(int hostActor, int seat) => 200 + hostActor * 4 + seat;

        /// <summary>
        /// Offline the base Begin runs. Online it is replaced entirely, and it relies on Count and
        /// the seat pads already being set.
        /// </summary>
        static bool Begin_Prefix()
        {
            if (!InOnlineRoom) return true;
            int count = Read<int>(_count);
            var actor = Read<int[]>(_actor);
            var pads = Read<UnityEngine.InputSystem.Gamepad[]>(_pads);
            var players = Read<Photon.Realtime.Player[]>(_players);
            var actions = Read<UnityEngine.InputSystem.InputActionAsset[]>(_actions);
            var room = PhotonNetwork.CurrentRoom;
            _host = PhotonNetwork.LocalPlayer;

            // Per-seat inputs, fake players and actors first.
            var playerCtor = AccessTools.Constructor(typeof(Photon.Realtime.Player), new[] { typeof(string), typeof(int), typeof(bool) });
            var setUserId = AccessTools.PropertySetter(typeof(Photon.Realtime.Player), "UserId");
            // Seat 1 is the host itself and keeps its real actor number; only seats 2 and up
            // become guests.
            actor[1] = _host.ActorNumber;
            _guestActors.Clear();
            var names = new List<string>();
            for (int i = 2; i <= count; i++)
            {
                // Each guest gets its own copy of the game's action asset, bound only to that
                // seat's pad, so it doesn't read the other devices.
                actions[i] = UnityEngine.Object.Instantiate(UnityEngine.InputSystem.InputSystem.actions);
                actions[i].devices = new UnityEngine.InputSystem.Utilities.ReadOnlyArray<UnityEngine.InputSystem.InputDevice>(new UnityEngine.InputSystem.InputDevice[] { pads[i] });
                actions[i].Enable();

                // With host actor 1: seat 2 is 206, seat 3 is 207 and seat 4 is 208; host 2 starts
                // at 210. Seat 4 of one host equals seat 0 of the next, which is never used, so
                // guest seats 2 to 4 of different hosts don't collide.
                actor[i] = GuestActor(_host.ActorNumber, i);
                string name = Plugin.NameFor(i);
                // A blank name, or one still equal to that seat's default, falls back to the
                // host's nickname plus the seat number.
                if (string.IsNullOrWhiteSpace(name) || name.Trim() == $"Player {i}")
                    name = $"{_host.NickName} ({i})";          // nobody typed one: "Host (2)", "Host (3)", ..
                // Built as a remote player (last argument false) with the guest's name and actor
                // number.
                players[i] = (Photon.Realtime.Player)playerCtor.Invoke(new object[] { name, actor[i], false });
                // UserId's setter is set by reflection here; for example, host id abc and actor
                // 206 give splitguest-abc-206.
                setUserId.Invoke(players[i], new object[] { "splitguest-" + _host.UserId + "-" + actor[i] });
                _guestActors.Add(actor[i]);
                names.Add(name);
            }

            // Set before the split mod's own steps, so any hooks those calls reach already treat
            // the guests as ours.
            _active = true;
            // Pins player 1, starts the per-seat contexts with the guest players and their
            // actions, marks split as active, then finds the spawner.
            _pin.Invoke(null, null);
            _ctxBegin.Invoke(null, new object[] { count, players, actions });
            _splitActive.SetValue(null, true);
            _findSpawner.Invoke(null, null);

            // Guests in the room's player list, so NetworkingPeer.GetPlayerByUserID etc. work.
            for (int i = 2; i <= count; i++)
            {
                // Each guest is added to the room and announced to the room callbacks one at a
                // time, as if it had joined.
                room.AddPlayer(players[i]);
                var p = players[i];
                Guests.Each(cb => cb.OnPlayerEnteredRoom(p));
            }
            // Who's a guest, so every friend's client can re-create them.
            var props = new Hashtable { { Guests.KeyGuests, _guestActors.ToArray() }, { Guests.KeyNames, names.ToArray() } };
            // SSPn lists the names in the same order as SSPg, one entry per seat starting from
            // seat 2.
            _host.SetCustomProperties(props);
            Plugin.Log.LogInfo($"Online split screen started: {count} players on this PC (" +
                string.Join(", ", Enumerable.Range(1, count).Select(i => i == 1 ? $"player {i} = {_host.NickName} #{actor[i]}" : $"player {i} = {names[i - 2]} #{actor[i]}")) +
                "). Friends need Split Screen Plus to see the extra players.");
            // Returning false skips the base Begin.
            return false;
        }

        // ---- split end: let the base mod finish, THEN clean up ----
        static void Stop_Prefix()
        {
            // The guests' own network objects are destroyed here first, as player 1,
            // then the previous player context is restored.
            if (!_active) return;
            // The active seat is remembered so that the finally block can switch back, and does so
            // only if it actually changed.
            int cur = Cur;
            try
            {
                Enter(1);
                // Only networked objects that this client owns under a guest actor and that were
                // spawned at runtime are destroyed; scene objects stay.
                foreach (var pv in UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None))
                    if (pv != null && pv.IsMine && _guestActors.Contains(pv.OwnerActorNr)
                        && pv.isRuntimeInstantiated && InOnlineRoom)
                        PhotonNetwork.Destroy(pv.gameObject);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Online: removing guests' objects: " + e.Message); }
            finally { if (Cur != cur) Enter(cur); }
        }
        static void Stop_Postfix()
        {
            // Runs after the base Stop; a Stop without online guests leaves everything untouched.
            if (!_active) return;
            _active = false;
            // Our guests leave the room's player list, and the room callbacks hear it, as friends' guests do.
            var room = PhotonNetwork.CurrentRoom;
            foreach (var a in _guestActors)
                if (room?.GetPlayer(a) is { } p) { Guests.Each(cb => cb.OnPlayerLeftRoom(p)); room.RemovePlayer(p); }
            _guestActors.Clear();
            try
            {
                // An empty SSPg tells friends' clients there are no guests any more. Failures here
                // are ignored so the stop still completes.
                if (InOnlineRoom && _host != null)
                    _host.SetCustomProperties(new Hashtable { { Guests.KeyGuests, Array.Empty<int>() } });
            }
            catch { }
            Plugin.Log.LogInfo("Online split screen stopped.");
        }

        // ---- a guest's own RPCs run in that guest's player context ----
        static void RunForGuest(int guest, EventData ev)
        {
            // A seat below 2 is not a guest seat, so nothing is dispatched.
            int seat = SeatOf(guest);
            if (seat < 2) return;
            int cur = Cur;
            // The event is dispatched with the guest's seat active, so everything it triggers runs
            // as that guest; then the previous seat comes back.
            try { Enter(seat); Guests.Dispatch(PhotonNetwork.NetworkingClient, ev); }
            finally { if (Cur != cur) Enter(cur); }
        }

        // ---- a guest's props ----
        // Guest props are never sent on the wire. They are cached locally, the room callbacks fire,
        // and the whole set is published on the host player as "SSPp<actor>".
        static bool SetProps_Prefix(Photon.Realtime.Player __instance, Hashtable propertiesToSet, ref bool __result)
        {
            // Only changes to our own guests are intercepted while split is on. Everything else
            // goes through normally, including the host's SSPp update below, so there is no
            // recursion.
            if (!_active || __instance == null || !_guestActors.Contains(__instance.ActorNumber)
                || propertiesToSet == null)
                return true;
            try
            {
                // Stores the values on the guest's player object without sending anything.
                AccessTools.Method(typeof(Photon.Realtime.Player), "InternalCacheProperties")
                           .Invoke(__instance, new object[] { propertiesToSet });
                Guests.Each(cb => cb.OnPlayerPropertiesUpdate(__instance, propertiesToSet));
                // re-announce the per-player detail list (host's properties now)
                var detail = new Hashtable();
                // The full current set is copied, not just the change; for actor 206 it is
                // published under SSPp206, so friends get every value at once.
                foreach (System.Collections.DictionaryEntry e in __instance.CustomProperties) detail[e.Key] = e.Value;
                _host?.SetCustomProperties(new Hashtable { { Guests.KeyProps + __instance.ActorNumber, detail } });
            }
            catch (Exception e) { Plugin.Log.LogWarning("Online: guest details: " + e.Message); }
            // Reported as sent, and the original is skipped, even when caching failed.
            __result = true;   // pretend we sent them
            return false;
        }

        // ---- in an online room: skip the split mod's PreMasterClient; guests' user ids from their actors ----
        static bool PreMasterClient_Prefix(ref bool __result)
        {
            // Online, the split mod's PreMasterClient is skipped and reported as succeeded.
            if (!InOnlineRoom) return true;
            __result = true;
            return false;
        }
        static void AssignUserID_Prefix(ref ulong userID)
        {
            // Only ids 900000002 to 900000004 are rewritten, and only while guests exist; the seat
            // is the id minus 900000000.
            if (!_active || userID < 900000002UL || userID > 900000004UL) return;
            int seat = (int)(userID - 900000000UL);
            int[] actor = Read<int[]>(_actor);
            // Example: 900000003 gives seat 3; with actor[3] = 207 the id becomes 900000000207. A
            // seat beyond the actor array keeps its id.
            if (seat < actor.Length) userID = 900000000000UL + (ulong)actor[seat];
        }

        // ---- RPC targets: a guest's via-server RPCs are sent directly ----
        static void Rpc_Prefix(ref RpcTarget target)
        {
            // A Cur below 2 means the host's own context is active.
            if (!_active || Cur < 2) return;                  // only guests' own RPCs
            // AllViaServer becomes All and AllBufferedViaServer becomes AllBuffered; other targets
            // are left unchanged.
            if (target == RpcTarget.AllViaServer) { target = RpcTarget.All; return; }
            if (target == RpcTarget.AllBufferedViaServer) target = RpcTarget.AllBuffered;
        }

        internal static void Tick() { }

        // ---- "adding players" message once Begin has run + error messages ----
        internal static string Status =>
            _starting ? "Adding split-screen players..."
            : (Time.unscaledTime < _errorUntil ? _error : null);
        internal static void OnGUI()
        {
            var s = Status;
            if (s == null) return;
            // The font grows with screen height, for example 27 at 1080, and is never under 16.
            // The box spans the middle 60% of the width, starts 12% down, and is 3.4 font sizes
            // tall.
            int fs = Mathf.Max(16, Screen.height / 40);
            var style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true, fontSize = fs };
            var r = new Rect(Screen.width * 0.2f, Screen.height * 0.12f, Screen.width * 0.6f, fs * 3.4f);
            // The black background is drawn at 80% opacity, then the colour is reset so the label
            // isn't tinted.
            GUI.color = new Color(0, 0, 0, 0.8f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(r, s, style);
            // Begin ran inside one frame, so the "adding" status is cleared once a repaint has shown it.
            if (Event.current.type == EventType.Repaint) _starting = false;
        }

    }
}
