// Stand-in for the Photon room server, in-process and host-side: one client (PhotonNetwork.NetworkingClient) in
// one room, remote players joining, leaving and setting properties, events delivered to the client, and a record
// of everything the client sent.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public static class RoomServer
    {
        // One thing the client sent: an OpRaiseEvent (Code = event code), or a property change (Code 253,
        // Content = the Hashtable, Targets = { actor whose properties }).
        public sealed record Op(byte Code, object Content, int[] Targets, ReceiverGroup Receivers,
            EventCaching Caching = EventCaching.DoNotCache, byte Group = 0);

        public static readonly List<Op> Sent = new List<Op>();
        static LoadBalancingClient Client => PhotonNetwork.NetworkingClient;
        public static Room Room => Client.CurrentRoom;

        // Creates and joins a room as the given local player (the master client); offline sets OfflineMode.
        // The local Player object lives on across rooms, with its properties.
        public static void Join(bool online, string nick = "Host", string userId = "host-id", int actor = 1)
        {
            if (Room != null) Leave();
            var me = Client.LocalPlayer;
            me.ActorNumber = actor;
            me.UserId = userId;
            me.InternalCacheProperties(new Hashtable { { (byte)255, nick } });
            Client.IsConnected = online;
            PhotonNetwork.OfflineMode = !online;
            var room = new Room { Name = online ? "room" : "offline room", IsOffline = !online, MasterClientId = actor };
            room.AddPlayer(me);
            Client.CurrentRoom = room;
            Client.EachMatchmaking(cb => cb.OnJoinedRoom());
        }

        public static void Leave()
        {
            if (Room == null) return;
            Client.CurrentRoom = null;
            Client.LocalPlayer.ActorNumber = -1;
            Client.EachMatchmaking(cb => cb.OnLeftRoom());
        }

        public static Player AddRemote(int actor, string nick, string userId, Hashtable props = null)
        {
            if (Room.GetPlayer(actor) != null) throw new System.ArgumentException($"actor {actor} is already in the room");
            var p = new Player(nick, actor, false) { UserId = userId };
            if (props != null) p.InternalCacheProperties(props);
            Room.AddPlayer(p);
            Client.EachInRoom(cb => cb.OnPlayerEnteredRoom(p));
            return p;
        }

        // The server's property-change event for any player in the room (also the echo of SetCustomProperties).
        public static void SetRemoteProps(int actor, Hashtable changed)
        {
            var p = Room?.GetPlayer(actor);
            if (p == null) return;
            p.InternalCacheProperties(changed);
            Client.EachInRoom(cb => cb.OnPlayerPropertiesUpdate(p, changed));
        }

        public static void RemoveRemote(int actor)
        {
            var p = Room?.GetPlayer(actor);
            if (p == null) return;
            Room.RemovePlayer(p);
            Client.EachInRoom(cb => cb.OnPlayerLeftRoom(p));
        }

        // An event from actor `sender` arriving at the client.
        public static void Deliver(byte code, object content, int sender)
        {
            var ev = new EventData { Code = code };
            ev.Parameters[ev.SenderKey] = sender;
            ev.Parameters[ev.CustomDataKey] = content;
            Client.OnEvent(ev);
        }

        // Leaves the room (OnLeftRoom fires), forgets what was sent and starts a fresh local player; callback
        // targets stay registered.
        public static void Reset()
        {
            Leave();
            Sent.Clear();
            Client.LocalPlayer = new Player("", -1, true);
            Client.IsConnected = false;
            PhotonNetwork.OfflineMode = false;
        }
    }
}
