// Stand-in for Photon Realtime: players, the room, the client with its callback lists, event options and the
// callback interfaces. The server side is RoomServer (RoomServer.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public class Player
    {
        string _nickName;

        // Non-public as in Photon; the add-on builds players by reflection.
        internal Player(string nickName, int actorNumber, bool isLocal)
        {
            _nickName = nickName;
            ActorNumber = actorNumber;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; internal set; }
        public bool IsLocal { get; }
        public string UserId { get; internal set; }
        public Hashtable CustomProperties { get; set; } = new Hashtable();
        // The numeric user id given by AssignUserID.
        public ulong AssignedUserID { get; private set; }

        // Setting the local player's name in an online room publishes it (op 253 with key (byte)255).
        public string NickName
        {
            get => _nickName;
            set
            {
                if (_nickName == value) return;
                _nickName = value;
                var room = PhotonNetwork.CurrentRoom;
                if (IsLocal && room != null && !room.IsOffline)
                    RoomServer.Sent.Add(new RoomServer.Op(253, new Hashtable { { (byte)255, value } }, new[] { ActorNumber }, ReceiverGroup.All));
            }
        }

        // Online: sent to the server (recorded as op 253, Targets = { this actor }); the server's echo caches the
        // values on the room's player of that actor and raises OnPlayerPropertiesUpdate. Offline room: cached and
        // raised at once. Outside a room only the local player caches.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null, WebFlags webFlags = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            var room = PhotonNetwork.CurrentRoom;
            if (room == null)
            {
                if (!IsLocal) return false;
                InternalCacheProperties(propertiesToSet);
                return true;
            }
            if (room.IsOffline)
            {
                InternalCacheProperties(propertiesToSet);
                PhotonNetwork.NetworkingClient.EachInRoom(cb => cb.OnPlayerPropertiesUpdate(this, propertiesToSet));
                return true;
            }
            var sent = new Hashtable();
            foreach (var kv in (Dictionary<object, object>)propertiesToSet) sent[kv.Key] = kv.Value;
            RoomServer.Sent.Add(new RoomServer.Op(253, sent, new[] { ActorNumber }, ReceiverGroup.All));
            // The server refuses the change when an expected value doesn't match.
            var target = room.GetPlayer(ActorNumber);
            if (target != null && (expectedValues == null
                || ((Dictionary<object, object>)expectedValues).All(e => Equals(target.CustomProperties[e.Key], e.Value))))
                RoomServer.SetRemoteProps(ActorNumber, sent);
            return true;
        }

        // Merges the values in; a null value removes its key; (byte)255 is the nickname.
        internal void InternalCacheProperties(Hashtable properties)
        {
            if (properties == null) return;
            foreach (var kv in (Dictionary<object, object>)properties)
            {
                if (kv.Key is byte b && b == 255) { if (kv.Value is string n) _nickName = n; }
                else if (kv.Value == null) CustomProperties.Remove(kv.Key);
                else CustomProperties[kv.Key] = kv.Value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AssignUserID(ulong userID) => AssignedUserID = userID;

        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public class Room
    {
        public string Name { get; internal set; }
        public bool IsOpen { get; set; } = true;
        public bool IsOffline { get; internal set; }
        public int MasterClientId { get; internal set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;

        public Player GetPlayer(int id) => Players.TryGetValue(id, out var p) ? p : null;

        public bool AddPlayer(Player player)
        {
            if (player == null || Players.ContainsKey(player.ActorNumber)) return false;
            Players[player.ActorNumber] = player;
            return true;
        }

        public void RemovePlayer(Player player)
        {
            if (player != null && GetPlayer(player.ActorNumber) == player) Players.Remove(player.ActorNumber);
        }
    }

    public class LoadBalancingClient
    {
        public Player LocalPlayer { get; internal set; } = new Player("", -1, true);
        public Room CurrentRoom { get; internal set; }
        public bool IsConnected { get; internal set; }
        public bool InRoom => CurrentRoom != null;
        // The backing field of this event is the non-public field EventReceived (Action<EventData>).
        public event Action<EventData> EventReceived;
        internal List<IInRoomCallbacks> InRoomCallbackTargets = new List<IInRoomCallbacks>();
        internal List<IMatchmakingCallbacks> MatchMakingCallbackTargets = new List<IMatchmakingCallbacks>();

        // Callbacks run on a snapshot, so a target may add or remove targets meanwhile.
        internal void EachInRoom(Action<IInRoomCallbacks> call) { foreach (var cb in InRoomCallbackTargets.ToList()) call(cb); }
        internal void EachMatchmaking(Action<IMatchmakingCallbacks> call) { foreach (var cb in MatchMakingCallbackTargets.ToList()) call(cb); }

        // Online: recorded in RoomServer.Sent. The server sends an event back to this client when the local actor
        // is among the TargetActors, or with no targets for ReceiverGroup.All (or MasterClient when we are it).
        // Offline nothing is sent and only the local delivery happens.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OpRaiseEvent(byte eventCode, object customEventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            var room = CurrentRoom;
            if (room == null) return false;
            var o = raiseEventOptions ?? new RaiseEventOptions();
            int me = LocalPlayer.ActorNumber;
            bool self = o.TargetActors != null ? Array.IndexOf(o.TargetActors, me) >= 0
                : o.Receivers == ReceiverGroup.All || (o.Receivers == ReceiverGroup.MasterClient && room.MasterClientId == me);
            if (!room.IsOffline)
                RoomServer.Sent.Add(new RoomServer.Op(eventCode, customEventContent, o.TargetActors, o.Receivers, o.CachingOption, o.InterestGroup));
            if (self) RoomServer.Deliver(eventCode, customEventContent, me);
            return true;
        }

        // Codes 200 and up are PUN's own (RPCs), the rest go to EventReceived's listeners.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code >= 200) PhotonNetwork.OnEvent(photonEvent);
            else EventReceived?.Invoke(photonEvent);
        }
    }

    public class RaiseEventOptions
    {
        public int[] TargetActors;
        public EventCaching CachingOption;
        public byte InterestGroup;
        public ReceiverGroup Receivers;
    }

    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }
    public enum EventCaching : byte { DoNotCache = 0, AddToRoomCache = 4, AddToRoomCacheGlobal = 5, RemoveFromRoomCache = 6 }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    // Only named by the callback interfaces.
    public class FriendInfo { }
    public class WebFlags { }
}
