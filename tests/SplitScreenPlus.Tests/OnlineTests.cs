// Online split screen from the Insert key, its rules and refusals; the pause-menu button.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using PeakSplitScreen;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using static SplitScreenPlus.Tests.AddOn;

namespace SplitScreenPlus.Tests;

// Records the seat its RPC ran in, the add-on's status as players enter and the labels drawn each frame.
public class Probe : MonoBehaviour, IInRoomCallbacks
{
    /// <summary>
    /// Seats gets Ctx.Cur each time Ping runs; Status gets the add-on's status each time a player
    /// enters; Drawn gets every label drawn.
    /// </summary>
    public readonly List<int> Seats = new();
    public readonly List<object> Status = new(), Drawn = new();
    /// <summary>
    /// Copies the labels from GUI.Drawn at each OnGUI call, so labels drawn earlier stay here after
    /// GUI.Drawn moves on.
    /// </summary>
    void OnGUI() => Drawn.AddRange(GUI.Drawn);
    [PunRPC] void Ping() => Seats.Add(Ctx.Cur);
    /// <summary>
    /// Online.Status is a non-public static property, so it is read through reflection when a
    /// player enters.
    /// </summary>
    public void OnPlayerEnteredRoom(Player p) => Status.Add(typeof(Plugin).Assembly.GetType("SplitScreenPlus.Online")
        .GetProperty("Status", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
    public void OnPlayerLeftRoom(Player p) { }
    public void OnRoomPropertiesUpdate(Hashtable h) { }
    public void OnPlayerPropertiesUpdate(Player p, Hashtable h) { }
    public void OnMasterClientSwitched(Player p) { }
}

[Collection("AddOn")]
public class OnlineTests : IDisposable
{
    /// <summary>
    /// The devices present before the test; Dispose removes every device added after this point,
    /// the two pads and any keyboard device included.
    /// </summary>
    readonly InputDevice[] _devices = InputSystem.devices.ToArray();
    readonly Gamepad _a = InputSystem.AddDevice<Gamepad>("Pad A"), _b = InputSystem.AddDevice<Gamepad>("Pad B");
    /// <summary>
    /// Dispose uses this entry and _name3Was to put back the Player3 name that Launch may type.
    /// </summary>
    readonly ConfigEntry<string> _name3 = Chainloader.PluginInfos[Plugin.Guid].Instance.Config.Bind("Names", "Player3", "Player 3");
    readonly string _name3Was;
    readonly List<GameObject> _made = new();
    TMP_InputField _box;
    Probe _probe;

    public OnlineTests() => _name3Was = _name3.Value;

    public void Dispose()
    {
        if (Split.Active) { Split.RequestStop(); Host.Frames(2); }
        Runner.I.Close();
        if (_probe is not null) PhotonNetwork.RemoveCallbackTarget(_probe);
        foreach (var go in _made) if (go != null) UnityEngine.Object.Destroy(go);
        if (_box != null) _box.text = _name3Was;
        _name3.Value = _name3Was;
        RoomServer.Reset();
        foreach (var d in InputSystem.devices.ToArray().Except(_devices)) InputSystem.RemoveDevice(d);
        // Fifteen frames of 0.5 s each pass 7.5 s, more than the 7 s a refusal stays on screen, so
        // no message carries into the next test.
        Host.Frames(15, 0.5f);
    }

    /// <summary>
    /// worldPositionStays false keeps the local transform; every object is tracked so Dispose can
    /// destroy those still alive.
    /// </summary>
    GameObject Make(string name, Transform parent = null, bool active = true)
    {
        var go = new GameObject(name);
        go.SetActive(active);
        go.transform.SetParent(parent, false);
        _made.Add(go);
        return go;
    }

    GameObject Spawn(int actor, params Type[] parts)
    {
        // Made inactive so every part is added before PhotonNetwork.Spawn gives the object a view
        // owned by the actor.
        var go = Make("Spawned " + actor, null, false);
        foreach (var t in parts) go.AddComponent(t);
        PhotonNetwork.Spawn(go, actor);
        return go;
    }

    // Online as actor 1 "Host", with a spawned local character.
    GameObject Join()
    {
        // Actor 1 with nickname "Host" and user id "hid"; guest ids below build on "hid".
        RoomServer.Join(true, "Host", "hid");
        return Spawn(1, typeof(Character), typeof(CharacterVoiceHandler));
    }

    // Insert, Space (keyboard joins), South per pad, name box 3 typed, Start, South (launch).
    Player[] Launch(int pads, string name3 = null)
    {
        Tap(Key.Insert);
        Assert.True(SetupScreen.root.activeSelf);
        // The keyboard joins first and is seat 1; each pad that presses South takes the next seat.
        Tap(Key.Space);
        foreach (var p in new[] { _a, _b }.Take(pads)) Tap(p, GamepadButton.South);
        if (name3 != null)
        {
            // Name3 is seat 3's name box, which with two pads belongs to pad B.
            _box = SetupScreen.root.transform.Find("Name3").GetComponent<TMP_InputField>();
            _box.ActivateInputField();
            _box.text = name3;
            _box.DeactivateInputField();
        }
        // Start moves to the layout step and South launches, so the call returns the split
        // players.
        Tap(_a, GamepadButton.Start);
        Tap(_a, GamepadButton.South);
        return Split.players;
    }

    // Insert, keyboard + two pads, launch: guests 206/207 named, with ids and inputs, published; stop withdraws
    // them from the room, a relaunch puts the new guest there.
    [Fact]
    public void Insert_and_launch_add_the_pads_as_guests_of_the_online_room()
    {
        Join();
        var ps = Launch(2, "Cy");
        Assert.False(Split.requested);
        // Seats 1 to 3 are expected to map to actors 1, 206 and 207.
        Assert.Equal(new[] { 1, 206, 207 }, Split.Actor[1..4]);
        Assert.Equal(new[] { "Host (2)", "Cy" }, new[] { ps[2].NickName, ps[3].NickName });
        Assert.Equal(new[] { "splitguest-hid-206", "splitguest-hid-207" }, new[] { ps[2].UserId, ps[3].UserId });
        Assert.Equal(_a, Assert.Single(Split.actions[2].devices.Value));
        Assert.Equal(_b, Assert.Single(Split.actions[3].devices.Value));
        Assert.Equal(new[] { 1, 206, 207 }, PhotonNetwork.PlayerList.Select(p => p.ActorNumber));
        var mine = PhotonNetwork.LocalPlayer.CustomProperties;
        Assert.Equal(new[] { 206, 207 }, (int[])mine["SSPg"]);
        Assert.Equal(new[] { "Host (2)", "Cy" }, (string[])mine["SSPn"]);

        // A view owned by guest 206; stopping split is expected to destroy it and send a
        // DestroyEvent carrying its view id.
        var thing = Spawn(206);
        int id = thing.GetComponent<PhotonView>().ViewID;
        Split.RequestStop();
        Host.Frames(2);
        Assert.False(Split.Active);
        Assert.True(thing == null);
        Assert.Contains(RoomServer.Sent, o => o.Code == PhotonNetwork.DestroyEvent && Equals(o.Content, id));
        Assert.DoesNotContain(Character.AllCharacters, c => c.refs.view.OwnerActorNr > 200);
        Assert.Empty((int[])mine["SSPg"]);
        Assert.Equal(new[] { 1 }, PhotonNetwork.PlayerList.Select(p => p.ActorNumber));
        // Relaunching with one pad puts the new seat 2 player in the room again as actor 206.
        Assert.Same(Launch(1)[2], PhotonNetwork.CurrentRoom.GetPlayer(206));
    }

    // Guests' props stay local, RPCs/user ids rewritten, forwarded events run in their seat, no mic; PreMasterClient offline only.
    [Fact]
    public void Guests_props_rpcs_ids_events_and_voice_follow_the_online_rules()
    {
        RoomServer.Join(false);
        // Two calls, one offline and one online, are expected to raise the count by only one, and
        // the online call returns true.
        int calls = Net.PreMasterCalls;
        Net.PreMasterClient();
        var me = Join();
        Assert.True(Net.PreMasterClient());
        Assert.Equal(calls + 1, Net.PreMasterCalls);

        var ps = Launch(2);
        RoomServer.Sent.Clear();
        // A guest's properties are set locally; the only property operation (253) goes to actor 1,
        // and the values show up under SSPp206 in the local player's properties.
        Assert.True(ps[2].SetCustomProperties(new Hashtable { { "x", 1 } }));
        Assert.Equal(1, ps[2].CustomProperties["x"]);
        Assert.Equal(new[] { 1 }, RoomServer.Sent.Where(o => o.Code == 253).Select(o => o.Targets[0]));
        Assert.Equal(1, ((Hashtable)PhotonNetwork.LocalPlayer.CustomProperties["SSPp206"])["x"]);

        var probe = Spawn(206, typeof(Probe)).GetComponent<Probe>();
        var view = probe.GetComponent<PhotonView>();
        // An AllViaServer RPC from seat 2 is expected to go to Others and one from seat 1 to All,
        // while Ping runs in seat 2 and then in seat 1.
        Ctx.Enter(2);
        PhotonNetwork.RPC(view, "Ping", RpcTarget.AllViaServer, null, false);
        Ctx.Enter(1);
        PhotonNetwork.RPC(view, "Ping", RpcTarget.AllViaServer, null, false);
        Assert.Equal(new[] { ReceiverGroup.Others, ReceiverGroup.All },
            RoomServer.Sent.Where(o => o.Code == PhotonNetwork.RpcEvent).Select(o => o.Receivers));
        Assert.Equal(new[] { 2, 1 }, probe.Seats);

        PhotonNetwork.LocalPlayer.AssignUserID(900000003);
        // 900000000207 is the value the test expects to read back after assigning 900000003 while
        // split is on.
        Assert.Equal(900000000207UL, PhotonNetwork.LocalPlayer.AssignedUserID);

        RoomServer.AddRemote(3, "Friend", "fid");
        probe.Seats.Clear();
        // Event 151 from friend actor 3 wraps an RPC event for guest 206; it should run in seat 2
        // and leave seat 1 current.
        RoomServer.Deliver(151, new object[] { 206, PhotonNetwork.RpcEvent, new object[] { view.ViewID, "Ping", new object[0] } }, 3);
        Assert.Equal(new[] { 2 }, probe.Seats);
        Assert.Equal(1, Ctx.Cur);

        var guests = Character.AllCharacters.Where(c => c.refs.view.OwnerActorNr > 200).ToList();
        Assert.Equal(2, guests.Count);
        // Voice handlers are added to the guests' characters after launch; one frame later the
        // host still transmits and every guest neither records nor transmits.
        foreach (var c in guests) c.gameObject.AddComponent<CharacterVoiceHandler>();
        Host.Step();
        Assert.True(me.GetComponent<Recorder>().TransmitEnabled);
        Assert.All(guests, c => Assert.True(c.GetComponent<Recorder>() is { TransmitEnabled: false, RecordingEnabled: false }));
    }

    // Insert before spawning: the reason shown 7 s; "Adding..." while guests are made and drawn once; while split is on
    // Insert does nothing.
    [Fact]
    public void Refusals_and_the_adding_status_show_on_screen()
    {
        RoomServer.Join(true, "Host", "hid");
        // Insert before any character has spawned does not open the screen but shows the reason
        // instead.
        Tap(Key.Insert);
        Assert.False(SetupScreen.root != null && SetupScreen.root.activeSelf);
        // Thirteen frames of 0.5 s make 6.5 s, so the reason is still drawn; one more 0.5 s step
        // reaches 7 s, and it is gone.
        Host.Frames(13, 0.5f);
        Assert.Contains("Can't add split-screen players: wait until you've spawned in", GUI.Drawn);
        Host.Step(0.5f);
        Assert.DoesNotContain(GUI.Drawn, s => s.StartsWith("Can't"));

        _probe = Make("Probe").AddComponent<Probe>();
        PhotonNetwork.AddCallbackTarget(_probe);
        Join();
        Launch(1);
        // Status is expected to be "Adding..." exactly once, when the single guest entered the
        // room.
        Assert.Equal(new object[] { "Adding split-screen players..." }, _probe.Status);
        Assert.Contains("Adding split-screen players...", _probe.Drawn);
        // The label was drawn while the guest was being added, but it is not in the latest frame's
        // labels.
        Assert.DoesNotContain("Adding split-screen players...", GUI.Drawn);
        // Insert while split is on shows no refusal and does not reopen the screen.
        Tap(Key.Insert);
        Assert.DoesNotContain(GUI.Drawn, s => s.StartsWith("Can't"));
        Assert.False(SetupScreen.root.activeSelf);
    }

    // The button below invite, once (first built offline); shown only online, open, split off; its click resumes and opens the join screen.
    [Fact]
    public void Pause_menu_button_adds_players_in_an_open_online_room()
    {
        var page = Make("Page", null, false);
        var list = Make("Buttons", page.transform).transform;
        var invite = Make("Invite", list).AddComponent<Button>();
        Make("Text", invite.transform).AddComponent<TextMeshProUGUI>().text = "INVITE FRIENDS";
        Make("Quit", list).AddComponent<Button>();
        var pm = page.AddComponent<PauseMenuMainPage>();
        // The page's private invite button is set through reflection, since the page only finds
        // its list through it.
        typeof(PauseMenuMainPage).GetField("m_inviteButton", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(pm, invite);
        // Toggling the page makes it rebuild; exactly one add button must sit right after invite,
        // and its active state is returned.
        bool Shown()
        {
            page.SetActive(false);
            page.SetActive(true);
            var add = Assert.Single(list.Cast<Transform>(), t => t.GetComponentInChildren<TMP_Text>(true)?.text == "ADD SPLIT-SCREEN PLAYERS");
            Assert.Equal(invite.transform.GetSiblingIndex() + 1, add.GetSiblingIndex());
            return add.gameObject.activeSelf;
        }

        RoomServer.Join(false);
        Assert.False(Shown());
        Join();
        Assert.True(Shown());
        // A second rebuild must not add a second button, which the Single check inside Shown
        // catches.
        Assert.True(Shown());
        // Invite is child 0, so the add button placed after it is child 1.
        var add = list.GetChild(1).GetComponent<Button>();
        Assert.True(add.interactable);
        add.onClick.Invoke();
        Assert.False(page.activeSelf);
        Assert.True(SetupScreen.root.activeSelf);
        Runner.I.Close();

        // A closed room hides the button even while online.
        RoomServer.Room.IsOpen = false;
        Assert.False(Shown());
        RoomServer.Join(true, "Host", "hid");
        // With split on, the button is hidden too.
        Launch(1);
        Assert.False(Shown());
    }
}
