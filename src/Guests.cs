/*
 * Turns guest actor numbers that a remote host lists in its player properties into Player objects
 * in the local room, and removes them again. Receiver is registered by Starter once Unity starts
 * it. It hears room callbacks and calls Sync, which compares the host's list against _hostOf and
 * calls AddGuest or RemoveGuest, keeping _hostOf and _guestPlayers in step. OpRaiseEvent_Prefix
 * sends events meant for a guest to its host inside a ForwardCode wrapper, and OnEvent_Prefix
 * unwraps such wrappers and hands them to RunForOwnGuest. Voice_Postfix turns off the recorder on
 * characters owned by this machine's own guests. Patch must run first, since it caches every
 * reflected member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace SplitScreenPlus;

/// <summary>
/// Makes the extra split-screen players of other PCs show up in everyone's game as
/// players of their own: a Player entry with its own number.
///
/// The list of guests rides on the host's own properties in the room. Everyone
/// else adds a Player for each guest listed there, sends events addressed to a
/// guest through its host, and removes the guest again when the host drops it
/// or leaves.
/// </summary>
static class Guests
{
    /// <summary>
    /// Host property keys: KeyGuests holds an int[] of guest actor numbers and KeyNames a string[]
    /// of names in the same order. KeyProps followed by an actor number in decimal holds that
    /// guest's properties as a Hashtable.
    /// </summary>
    internal const string KeyGuests = "SSPg";
    internal const string KeyNames = "SSPn";
    internal const string KeyProps = "SSPp";

    /// Event code used to forward an event to a guest through its host.
    internal const byte ForwardCode = 151;

    /// <summary>
    /// Resolved once in Patch and invoked by the methods below, so Patch has to run before any
    /// guest is synced, added or removed.
    /// </summary>
    static ConstructorInfo _playerCtor;
    static MethodInfo _setUserId, _cacheProps, _removePlayer, _punOnEvent;
    static FieldInfo _callbackTargets, _eventReceived;
    static Receiver _receiver;

    /// Handles an event that was forwarded to one of our own guests.
    internal static Action<int, EventData> RunForOwnGuest;

    // ------------------------------------------------------------------ patching

    internal static void Patch(Harmony h)
    {
        // Invoked in AddGuest as (name, actor, false) to build a Player object that is not the
        // local one.
        _playerCtor = AccessTools.Constructor(typeof(Player),
            new[] { typeof(string), typeof(int), typeof(bool) });
        _setUserId = AccessTools.PropertySetter(typeof(Player), nameof(Player.UserId));
        _cacheProps = AccessTools.Method(typeof(Player), "InternalCacheProperties");
        _removePlayer = AccessTools.Method(typeof(Room), nameof(Room.RemovePlayer), new[] { typeof(Player) });
        _punOnEvent = AccessTools.Method(typeof(PhotonNetwork), nameof(PhotonNetwork.OnEvent));
        _callbackTargets = AccessTools.Field(typeof(LoadBalancingClient), "InRoomCallbackTargets");
        _eventReceived = AccessTools.Field(typeof(LoadBalancingClient), "EventReceived");

        // --- events: sending one to a guest, and getting one from them ------------
        h.Patch(AccessTools.Method(typeof(LoadBalancingClient), nameof(LoadBalancingClient.OpRaiseEvent)),
            prefix: new HarmonyMethod(typeof(Guests), nameof(OpRaiseEvent_Prefix)));
        // Runs before the normal event handlers so ForwardCode wrappers can be consumed here.
        h.Patch(AccessTools.Method(typeof(LoadBalancingClient), nameof(LoadBalancingClient.OnEvent)),
            prefix: new HarmonyMethod(typeof(Guests), nameof(OnEvent_Prefix)));

        // --- voice: a character of one of our own guests must not stream the local mic
        var voiceUpdate = AccessTools.Method(typeof(CharacterVoiceHandler), "Update");
        // When Update isn't found the postfix is skipped, and guest characters are not muted.
        if (voiceUpdate != null)
            h.Patch(voiceUpdate, postfix: new HarmonyMethod(typeof(Guests), nameof(Voice_Postfix)));

        // The receiver is only created here; Starter.Start registers it with PhotonNetwork once
        // Unity starts the component.
        _receiver = new Receiver();
        var go = new GameObject("SplitScreenPlus_Guests");
        Object.DontDestroyOnLoad(go);
        // Kept across scene loads so the Starter is not destroyed with a scene.
        go.hideFlags = HideFlags.HideAndDontSave;
        go.AddComponent<Starter>();
    }

    // ------------------------------------------------------------------ the register

    static readonly Dictionary<int, int> _hostOf = new();       // guest actor -> host actor
    /// <summary>
    /// Guest actor mapped to the Player that AddGuest built for it. Sync ignores the local host, so
    /// only remote hosts' guests appear here.
    /// </summary>
    static readonly Dictionary<int, Player> _guestPlayers = new();

    /// True for an actor number that is one of our own guests.
    internal static Func<int, bool> IsOwnGuest = _ => false;

    static readonly AccessTools.FieldRef<CharacterVoiceHandler, Character> VoiceChar =
        AccessTools.FieldRefAccess<CharacterVoiceHandler, Character>("m_character");
    static readonly FieldInfo VoiceRec = AccessTools.Field(typeof(CharacterVoiceHandler), "m_Recorder");

    internal static bool IsGuestOfOther(int actor) => _hostOf.ContainsKey(actor);

    /// <summary>
    /// True for any guest Player, whether a remote host's or our own, so callbacks about a guest
    /// are never treated as a host arriving, leaving or changing.
    /// </summary>
    static bool IsGuestObject(Player p) => p != null && (_guestPlayers.ContainsKey(p.ActorNumber) || IsOwnGuest(p.ActorNumber));

    static void Clear()
    {
        _hostOf.Clear();
        _guestPlayers.Clear();
    }

    /// Bring a host's guests into line with what its properties say: add ones that
    /// have appeared, drop ones that have gone.
    static void Sync(Player host)
    {
        // Our own properties are skipped, because our own guests are never added as remote
        // Players.
        if (host == null || host.IsLocal || PhotonNetwork.CurrentRoom == null) return;
        try
        {
            // A missing key or a value of the wrong type counts as an empty list, so every guest
            // of this host is then removed below.
            var actors = host.CustomProperties.TryGetValue(KeyGuests, out var v) && v is int[] a ? a : Array.Empty<int>();
            var names = host.CustomProperties.TryGetValue(KeyNames, out var n) && n is string[] s ? s : Array.Empty<string>();

            // ToList takes a snapshot of the keys, because RemoveGuest changes _hostOf during the
            // loop.
            foreach (var gone in _hostOf.Where(kv => kv.Value == host.ActorNumber && !actors.Contains(kv.Key))
                                        .Select(kv => kv.Key).ToList())
                RemoveGuest(gone);

            // Names pair with actors by index. A missing name is built from the host's nickname
            // and i + 2, so index 0 gets "(2)". Known actors are skipped, so a later name change
            // doesn't rename an existing guest.
            for (int i = 0; i < actors.Length; i++)
                if (!_hostOf.ContainsKey(actors[i]))
                    AddGuest(host, actors[i], i < names.Length ? names[i] : $"{host.NickName} ({i + 2})");
        }
        catch (Exception e) { Plugin.Log.LogWarning("Split-screen guests: " + e); }
    }

    static void AddGuest(Player host, int actor, string name)
    {
        var room = PhotonNetwork.CurrentRoom;
        // A real player already holds this actor number. Leave it alone.
        if (room.GetPlayer(actor) != null && !_guestPlayers.ContainsKey(actor))
        {
            Plugin.Log.LogWarning($"Split-screen guest {actor} of {host.NickName} clashes with a real player; ignoring it.");
            return;
        }

        // The UserId joins the host's UserId with the actor number, which gives each guest a
        // distinct id.
        var p = (Player)_playerCtor.Invoke(new object[] { name, actor, false });
        _setUserId.Invoke(p, new object[] { $"splitguest-{host.UserId}-{actor}" });

        // Fill in the guest's properties from the host's copy of them.
        if (host.CustomProperties.TryGetValue(KeyProps + actor, out var pv) && pv is Hashtable ph)
            _cacheProps.Invoke(p, new object[] { ph });

        // The Player is in the room and in the register before views are re-pointed and callbacks
        // fire, so both can already find it.
        room.AddPlayer(p);
        _hostOf[actor] = host.ActorNumber;
        _guestPlayers[actor] = p;

        // Views that arrived for this actor before its Player existed get their owner looked up
        // again.
        RefreshViews(actor);
        Each(cb => cb.OnPlayerEnteredRoom(p));

        Plugin.Log.LogInfo($"Split-screen guest joined: '{name}' (player {actor}, on {host.NickName}'s PC)");
    }

    static void RemoveGuest(int actor)
    {
        // The _hostOf entry is dropped even when no Player was built, and the method then stops
        // early.
        _hostOf.Remove(actor);
        if (!_guestPlayers.TryGetValue(actor, out var p)) return;
        _guestPlayers.Remove(actor);

        // Leave callbacks run while the Player is still in the room, before its views are
        // destroyed and it is removed. Errors from them and from the removal are ignored.
        try { Each(cb => cb.OnPlayerLeftRoom(p)); } catch { }

        // Destroy what was instantiated for them at runtime.
        foreach (var view in Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None))
            if (view != null && view.OwnerActorNr == actor && view.isRuntimeInstantiated)
                Object.Destroy(view.gameObject);

        try { _removePlayer.Invoke(PhotonNetwork.CurrentRoom, new object[] { p }); } catch { }
        Plugin.Log.LogInfo($"Split-screen guest left: '{p.NickName}' (player {actor})");
    }

    // ------------------------------------------------------------------ ownership

    /// Re-point an actor's views that have no resolved owner at it.
    static void RefreshViews(int actor)
    {
        // Inactive objects are included, so views that are switched off are re-pointed too.
        foreach (var view in Object.FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (view != null && view.OwnerActorNr == actor && view.Owner == null)
            {
                // Writing 0 first makes the second write a real change of value, so the view
                // resolves its owner again now that the Player exists.
                view.OwnerActorNr = 0;
                view.OwnerActorNr = actor;
                view.ControllerActorNr = actor;
            }
    }

    /// <summary>
    /// Called for every KeyProps entry in a host's update. Actors with no guest Player are ignored.
    /// </summary>
    static void ApplyGuestProps(int actor, Hashtable props)
    {
        if (!_guestPlayers.TryGetValue(actor, out var p)) return;
        _cacheProps.Invoke(p, new object[] { props });
        Each(cb => cb.OnPlayerPropertiesUpdate(p, props));
    }

    // ------------------------------------------------------------------ dispatch

    /// Let every other in-room callback target see a thing, our own receiver aside.
    /// Works on a snapshot of the list, so a callback that adds or removes targets
    /// doesn't break it.
    internal static void Each(Action<IInRoomCallbacks> call)
    {
        // Returns without calling anything when the field wasn't found or doesn't hold an
        // enumerable list.
        if (_callbackTargets?.GetValue(PhotonNetwork.NetworkingClient) is not System.Collections.IEnumerable list) return;
        foreach (var cb in list.Cast<IInRoomCallbacks>().ToList())
            if (cb != _receiver)
                try { call(cb); }
                catch (Exception e) { Plugin.Log.LogDebug($"{cb.GetType().Name}: {e.Message}"); }
    }

    /// <summary>
    /// Returning false skips the original send, and __result is true only if every send succeeded.
    /// Example: targets [2, 7], where 7 is a guest of host 3, give one send of the event to [2] and
    /// one ForwardCode send of [7, code, content] to [3].
    /// </summary>
    static bool OpRaiseEvent_Prefix(LoadBalancingClient __instance, ref bool __result, byte eventCode,
        object customEventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
    {
        var targets = raiseEventOptions?.TargetActors;
        // Broadcasts with no target list, and events that target no remote guest, go through
        // unchanged.
        if (targets == null || targets.Length == 0 || !targets.Any(t => _hostOf.ContainsKey(t))) return true;

        // Send the event once to the real targets, then once per guest, wrapped
        // and addressed to its host.
        var ours = targets.Where(t => !_hostOf.ContainsKey(t)).ToArray();
        bool ok = true;
        // This nested call runs this prefix again, but its targets hold no guests, so it goes
        // straight through. Only the caching option and interest group are copied over.
        if (ours.Length > 0)
            ok &= __instance.OpRaiseEvent(eventCode, customEventContent,
                new RaiseEventOptions { TargetActors = ours, CachingOption = raiseEventOptions.CachingOption,
                                        InterestGroup = raiseEventOptions.InterestGroup }, sendOptions);
        // Each guest gets its own wrapper, sent only to its host, with default options.
        foreach (var t in targets.Where(t => _hostOf.ContainsKey(t)))
            ok &= __instance.OpRaiseEvent(ForwardCode,
                new object[] { t, eventCode, customEventContent },
                new RaiseEventOptions { TargetActors = new[] { _hostOf[t] } }, sendOptions);
        __result = ok;
        return false;
    }

    static bool OnEvent_Prefix(LoadBalancingClient __instance, EventData photonEvent)
    {
        // Other event codes and other clients pass through. A ForwardCode event is always consumed
        // here, even a malformed or failing one.
        if (photonEvent.Code != ForwardCode || __instance != PhotonNetwork.NetworkingClient) return true;
        try
        {
            if (photonEvent.CustomData is not object[] d || d.Length < 3) return false;
            var actor = Convert.ToInt32(d[0]);
            // Rebuild the event as if it had come straight from its sender.
            var ev = new EventData { Code = Convert.ToByte(d[1]) };
            // The sender is the peer that raised the wrapper, so the guest sees the event as
            // coming from whoever originally sent it.
            ev.Parameters[ev.SenderKey] = photonEvent.Sender;
            ev.Parameters[ev.CustomDataKey] = d[2];
            if (IsOwnGuest(actor) && RunForOwnGuest != null) RunForOwnGuest(actor, ev);
            else Plugin.Log.LogDebug($"Message for split-screen guest {actor} arrived, but they're not here any more.");
        }
        catch (Exception e) { Plugin.Log.LogWarning("Message for a split-screen guest failed: " + (e.InnerException?.Message ?? e.Message)); }
        return false;
    }

    /// Hand an event straight to the code that listens for it on this connection.
    /// Codes 200 and up go to PhotonNetwork itself, the rest through EventReceived.
    internal static void Dispatch(LoadBalancingClient client, EventData ev)
    {
        // PhotonNetwork.OnEvent is static, so it is invoked with a null target.
        if (ev.Code >= 200) _punOnEvent.Invoke(null, new object[] { ev });
        else (_eventReceived?.GetValue(client) as Action<EventData>)?.Invoke(ev);
    }

    /// Stop the local recorder from transmitting and recording for a character of
    /// one of our own guests.
    static void Voice_Postfix(CharacterVoiceHandler __instance)
    {
        var ch = VoiceChar(__instance);
        // Only characters whose view is ours and whose owner is one of our own guests are muted.
        if (ch == null || ch.refs?.view == null || !ch.refs.view.IsMine) return;
        if (!IsOwnGuest(ch.refs.view.OwnerActorNr)) return;
        var rec = VoiceRec?.GetValue(__instance);
        if (rec == null) return;
        var t = Traverse.Create(rec);
        // Each property is read first and written only while it is on. This runs after every
        // Update call.
        if (t.Property("TransmitEnabled").GetValue<bool>()) t.Property("TransmitEnabled").SetValue(false);
        if (t.Property("RecordingEnabled").GetValue<bool>()) t.Property("RecordingEnabled").SetValue(false);
    }

    // ------------------------------------------------------------------ callbacks

    sealed class Starter : MonoBehaviour
    {
        void Start()
        {
            try
            {
                PhotonNetwork.AddCallbackTarget(_receiver);
                Plugin.Log.LogInfo("Split-screen guests: ready to show friends' split-screen players.");
            }
            catch (Exception e) { Plugin.Log.LogError("Split-screen guests: " + e); }
        }
    }

    /// <summary>
    /// Registered with PhotonNetwork by Starter. It rebuilds the register on joining a room and
    /// clears it on leaving.
    /// </summary>
    sealed class Receiver : IInRoomCallbacks, IMatchmakingCallbacks
    {
        public void OnJoinedRoom()
        {
            // Clearing first drops every guest of a previous room before the current hosts are
            // read.
            Clear();
            foreach (var p in PhotonNetwork.PlayerList)
                Sync(p);
        }

        public void OnLeftRoom() => Clear();

        public void OnPlayerEnteredRoom(Player p)
        {
            if (IsGuestObject(p)) return;
            Sync(p);
        }

        public void OnPlayerLeftRoom(Player p)
        {
            if (IsGuestObject(p)) return;
            // Every guest this player hosted is removed when it leaves. ToList takes a snapshot,
            // because RemoveGuest edits _hostOf.
            foreach (var a in _hostOf.Where(kv => kv.Value == p.ActorNumber).Select(kv => kv.Key).ToList())
                RemoveGuest(a);
        }

        public void OnPlayerPropertiesUpdate(Player p, Hashtable changed)
        {
            // Updates from guests or from ourselves are ignored.
            if (p == null || IsGuestObject(p) || p.IsLocal) return;
            if (changed.ContainsKey(KeyGuests) || changed.ContainsKey(KeyNames))
                Sync(p);
            // A key made of KeyProps followed by 12 applies its Hashtable to actor 12. Keys whose
            // suffix isn't a number are skipped.
            foreach (System.Collections.DictionaryEntry kv in changed)
                if (kv.Key is string k && k.StartsWith(KeyProps) && int.TryParse(k.Substring(KeyProps.Length), out var a)
                    && kv.Value is Hashtable props)
                    ApplyGuestProps(a, props);
        }

        /// <summary>
        /// The remaining callbacks are required by the interfaces and do nothing.
        /// </summary>
        public void OnRoomPropertiesUpdate(Hashtable changed) { }
        public void OnMasterClientSwitched(Player m) { }
        public void OnFriendListUpdate(System.Collections.Generic.List<FriendInfo> l) { }
        public void OnCreatedRoom() { }
        public void OnCreateRoomFailed(short c, string m) { }
        public void OnJoinRoomFailed(short c, string m) { }
        public void OnJoinRandomFailed(short c, string m) { }
    }
}
