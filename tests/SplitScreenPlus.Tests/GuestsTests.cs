// Friends' guests: another PC's split-screen guests, listed on its host's properties, join and leave
// this client's room; events to them go through their host.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace SplitScreenPlus.Tests;

[Collection("AddOn")]
public class GuestsTests : IDisposable, IInRoomCallbacks
{
    readonly List<string> _seen = new();
    readonly List<byte> _events = new();
    GameObject _go;

    public GuestsTests()
    {
        RoomServer.Join(true, "Me", "me-id", 1);
        RoomServer.Sent.Clear();
        PhotonNetwork.AddCallbackTarget(this);
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
    }

    public void Dispose()
    {
        PhotonNetwork.RemoveCallbackTarget(this);
        PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
        RoomServer.Reset();
        if (_go != null) UnityEngine.Object.Destroy(_go);
        Host.Step();
    }

    void OnEvent(EventData e) => _events.Add(e.Code);
    void IInRoomCallbacks.OnPlayerEnteredRoom(Player p) => _seen.Add("in " + p.ActorNumber);
    void IInRoomCallbacks.OnPlayerLeftRoom(Player p) => _seen.Add("out " + p.ActorNumber);
    void IInRoomCallbacks.OnPlayerPropertiesUpdate(Player p, Hashtable c) => _seen.Add($"props {p.ActorNumber} x={c["x"]}");
    void IInRoomCallbacks.OnRoomPropertiesUpdate(Hashtable c) { }
    void IInRoomCallbacks.OnMasterClientSwitched(Player m) { }

    static object[] Sent(int i) => new object[] { RoomServer.Sent[i].Code }
        .Concat(RoomServer.Sent[i].Content as object[] ?? new[] { RoomServer.Sent[i].Content }).Concat(RoomServer.Sent[i].Targets.Cast<object>()).ToArray();

    static Player P(int actor) => RoomServer.Room.GetPlayer(actor);

    static void HostJoins(int[] guests, string[] names, int x = 1) => RoomServer.AddRemote(2, "Al", "al-id", new Hashtable
        { ["SSPg"] = guests, ["SSPn"] = names, ["SSPp210"] = new Hashtable { ["x"] = x } });

    // The job: a remote host's listed guests are players with its names, ids and properties, and leave with it.
    [Fact]
    public void A_friends_guests_join_shrink_and_leave_with_their_host()
    {
        HostJoins(new[] { 210, 211 }, new[] { "Bo", "Cy" });
        Assert.Equal(("Bo", "splitguest-al-id-210", 1), (P(210).NickName, P(210).UserId, P(210).CustomProperties["x"]));
        Assert.Equal(("Cy", "splitguest-al-id-211"), (P(211).NickName, P(211).UserId));

        RoomServer.SetRemoteProps(2, new Hashtable { ["SSPg"] = new[] { 210 } });
        Assert.Equal(new[] { 1, 2, 210 }, PhotonNetwork.PlayerList.Select(p => p.ActorNumber));

        RoomServer.RemoveRemote(2);
        Assert.Equal(new[] { 1 }, PhotonNetwork.PlayerList.Select(p => p.ActorNumber));
    }

    // A real player listed as a guest is left alone; events to a guest are wrapped to its host; a wrapper for a
    // guest that isn't ours is consumed.
    [Fact]
    public void Clashes_are_ignored_and_events_to_guests_go_through_their_host()
    {
        RoomServer.AddRemote(3, "Di", "di-id");
        HostJoins(new[] { 3, 210 }, new[] { "X", "Bo" });
        Assert.Contains(AddOn.Log, l => l.Contains("[Warning:Split Screen Plus] Split-screen guest 3 of Al clashes with a real player"));
        Assert.Equal(("Di", "di-id", "Bo"), (P(3).NickName, P(3).UserId, P(210).NickName));

        Assert.True(PhotonNetwork.NetworkingClient.OpRaiseEvent(5, "hi", new RaiseEventOptions { TargetActors = new[] { 3, 210 } },
            SendOptions.SendReliable));
        Assert.Equal(2, RoomServer.Sent.Count);
        Assert.Equal(new object[] { (byte)5, "hi", 3 }, Sent(0));
        Assert.Equal(new object[] { (byte)151, 210, (byte)5, "hi", 2 }, Sent(1));

        RoomServer.Deliver(151, new object[] { 210, (byte)5, "x" }, 2);
        RoomServer.Deliver(7, "plain", 2);
        Assert.Equal(new byte[] { 7 }, _events);
    }

    // A guest's view that came before its Player gets it as owner; later SSPp updates reach the guest and the
    // room callbacks; the guest's runtime objects go with it.
    [Fact]
    public void Guest_views_and_property_updates_follow_the_guest()
    {
        _go = new GameObject("guest thing");
        var view = PhotonNetwork.Spawn(_go, 210, local: false);
        Assert.Null(view.Owner);

        HostJoins(new[] { 210 }, new[] { "Bo" });
        Assert.Same(P(210), view.Owner);

        RoomServer.SetRemoteProps(2, new Hashtable { ["SSPp210"] = new Hashtable { ["x"] = 2 } });
        Assert.Equal(2, P(210).CustomProperties["x"]);

        RoomServer.RemoveRemote(2);
        Host.Step();
        Assert.True(_go == null);
        Assert.Equal(new[] { "in 210", "in 2", "props 210 x=2", "props 2 x=", "out 210", "out 2" }, _seen);
    }
}
