// Stand-in for PUN (Photon.Pun): PhotonNetwork over the one client, networked views, RPCs and the host-side
// Spawn that plays PhotonNetwork.Instantiate for an object made by a run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public static class PhotonNetwork
    {
        public const byte RpcEvent = 200, InstantiateEvent = 202, DestroyEvent = 204;
        static readonly Dictionary<int, int> _lastViewId = new Dictionary<int, int>();

        public static readonly LoadBalancingClient NetworkingClient = new LoadBalancingClient();
        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        public static Room CurrentRoom => NetworkingClient.CurrentRoom;
        public static bool InRoom => NetworkingClient.InRoom;
        public static bool OfflineMode { get; set; }
        public static bool IsConnected => OfflineMode || NetworkingClient.IsConnected;
        public static bool IsMasterClient => OfflineMode || (InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber);
        public static Player[] PlayerList =>
            CurrentRoom?.Players.Values.OrderBy(p => p.ActorNumber).ToArray() ?? Array.Empty<Player>();
        public static Player[] PlayerListOthers => PlayerList.Where(p => p.ActorNumber != LocalPlayer.ActorNumber).ToArray();
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }

        public static void AddCallbackTarget(object target)
        {
            if (target is IInRoomCallbacks r && !NetworkingClient.InRoomCallbackTargets.Contains(r)) NetworkingClient.InRoomCallbackTargets.Add(r);
            if (target is IMatchmakingCallbacks m && !NetworkingClient.MatchMakingCallbackTargets.Contains(m)) NetworkingClient.MatchMakingCallbackTargets.Add(m);
        }

        public static void RemoveCallbackTarget(object target)
        {
            if (target is IInRoomCallbacks r) NetworkingClient.InRoomCallbackTargets.Remove(r);
            if (target is IMatchmakingCallbacks m) NetworkingClient.MatchMakingCallbackTargets.Remove(m);
        }

        // Host side, in place of PhotonNetwork.Instantiate: gives go's PhotonView (added if missing) a new ViewID
        // (owner * 1000 + n), the owner and controller, isRuntimeInstantiated, and spawnedHere = local; then
        // activates go, so pass it inactive for Awake to see the view. local = made by this client (recorded as
        // event 202 online); local = false plays an object that a remote client instantiated.
        public static PhotonView Spawn(GameObject go, int ownerActor, bool local = true)
        {
            var v = go.GetComponent<PhotonView>();
            if (v == null) v = go.AddComponent<PhotonView>();
            _lastViewId.TryGetValue(ownerActor, out var n);
            _lastViewId[ownerActor] = ++n;
            v.ViewID = ownerActor * 1000 + n;
            v.OwnerActorNr = ownerActor;
            v.isRuntimeInstantiated = true;
            v.spawnedHere = local;
            if (local && InRoom && !OfflineMode)
                NetworkingClient.OpRaiseEvent(InstantiateEvent, new object[] { go.name, v.ViewID, ownerActor },
                    new RaiseEventOptions(), SendOptions.SendReliable);
            go.SetActive(true);
            return v;
        }

        // Only the view's owner/controller or the master client may remove it; online the removal is sent as
        // event 204 with the ViewID. The object goes at the end of the frame (Object.Destroy).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Destroy(GameObject targetGo)
        {
            if (targetGo == null) return;
            var v = targetGo.GetComponent<PhotonView>();
            if (v == null) { Debug.LogError($"Failed to 'network-remove' {targetGo.name}: it has no PhotonView."); return; }
            if (!v.IsMine && !IsMasterClient) { Debug.LogError($"Failed to 'network-remove' {targetGo.name}: not ours."); return; }
            if (InRoom && !OfflineMode)
                NetworkingClient.OpRaiseEvent(DestroyEvent, v.ViewID, new RaiseEventOptions(), SendOptions.SendReliable);
            Object.Destroy(targetGo);
        }

        // PUN's own events: 200 RPC (content object[] { viewId, methodName, object[] args }), 204 destroy (viewId).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code == RpcEvent && photonEvent.CustomData is object[] d && d.Length >= 3 && d[0] is int id)
            {
                var view = PhotonView.Find(id);
                if (view == null) Debug.LogWarning($"Received RPC \"{d[1]}\" for view ID {id}, which isn't here.");
                else ExecuteRpc(view, (string)d[1], d[2] as object[]);
            }
            else if (photonEvent.Code == DestroyEvent && photonEvent.CustomData is int vid && PhotonView.Find(vid) is { } gone)
                Object.Destroy(gone.gameObject);
        }

        // All/AllBuffered: sent to Others and run here at once. AllViaServer/AllBufferedViaServer: sent to All and
        // run here when the server's echo comes back. Others/OthersBuffered: sent only. MasterClient: run here
        // when we are the master, else sent. A player: run here when it's the local player, else sent to its
        // actor. Buffered targets send with AddToRoomCache. Offline nothing is sent and every target but Others
        // runs here at once.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RPC(PhotonView view, string methodName, RpcTarget target, Player player, bool encrypt, params object[] parameters)
        {
            if (view == null || !InRoom) { Debug.LogError($"RPC {methodName} can't be sent: no view or not in a room."); return; }
            parameters ??= Array.Empty<object>();
            var content = new object[] { view.ViewID, methodName, parameters };
            if (OfflineMode)
            {
                if (player != null ? player.IsLocal : target != RpcTarget.Others && target != RpcTarget.OthersBuffered)
                    ExecuteRpc(view, methodName, parameters);
                return;
            }
            RaiseEventOptions o;
            bool here = false;
            if (player != null)
            {
                here = player.ActorNumber == LocalPlayer.ActorNumber;
                o = here ? null : new RaiseEventOptions { TargetActors = new[] { player.ActorNumber } };
            }
            else
            {
                bool buffered = target == RpcTarget.AllBuffered || target == RpcTarget.OthersBuffered || target == RpcTarget.AllBufferedViaServer;
                o = new RaiseEventOptions { CachingOption = buffered ? EventCaching.AddToRoomCache : EventCaching.DoNotCache };
                switch (target)
                {
                    case RpcTarget.All: case RpcTarget.AllBuffered: here = true; break;
                    case RpcTarget.AllViaServer: case RpcTarget.AllBufferedViaServer: o.Receivers = ReceiverGroup.All; break;
                    case RpcTarget.MasterClient:
                        if (IsMasterClient) { here = true; o = null; }
                        else o.Receivers = ReceiverGroup.MasterClient;
                        break;
                }
            }
            if (o != null) NetworkingClient.OpRaiseEvent(RpcEvent, content, o, new SendOptions { Reliability = true, Encrypt = encrypt });
            if (here) ExecuteRpc(view, methodName, parameters);
        }

        // Runs the [PunRPC] method of that name and argument count on every MonoBehaviour of the view's object.
        static void ExecuteRpc(PhotonView view, string methodName, object[] args)
        {
            args ??= Array.Empty<object>();
            bool found = false;
            foreach (var mb in view.GetComponents<MonoBehaviour>())
                for (var t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == methodName && x.IsDefined(typeof(PunRPC), true) && x.GetParameters().Length == args.Length);
                    if (m == null) continue;
                    found = true;
                    try { m.Invoke(mb, args); }
                    catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                    break;
                }
            if (!found) Debug.LogError($"PhotonView with ID {view.ViewID} has no [PunRPC] method \"{methodName}\" taking {args.Length} arguments.");
        }
    }

    // IsMine: offline; or spawned by this client (spawnedHere, whatever actor owns it); or the controller is the
    // local actor (a view with controller 0 is the room's, the master client's).
    public class PhotonView : MonoBehaviour
    {
        int _owner;
        public int ViewID { get; set; }
        public bool isRuntimeInstantiated;
        public bool spawnedHere;
        public Player Owner { get; private set; }
        public int ControllerActorNr { get; set; }
        public Player Controller => PhotonNetwork.CurrentRoom?.GetPlayer(ControllerActorNr);

        // A change of value looks the owner up again in the current room (null when no such player) and moves
        // the controller with it.
        public int OwnerActorNr
        {
            get => _owner;
            set
            {
                if (_owner == value) return;
                _owner = value;
                Owner = PhotonNetwork.CurrentRoom?.GetPlayer(value);
                ControllerActorNr = value;
            }
        }

        public bool IsMine => PhotonNetwork.OfflineMode || spawnedHere
            || (ControllerActorNr == 0 ? PhotonNetwork.IsMasterClient : ControllerActorNr == PhotonNetwork.LocalPlayer.ActorNumber);

        public static PhotonView Find(int viewID) =>
            Object.FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault(v => v.ViewID == viewID);

        public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
            PhotonNetwork.RPC(this, methodName, target, null, false, parameters);
    }
}
