// Keyboard & mouse as player 1, the join screen by mouse and player names, driven as the program
// drives them: keys and pad buttons through Host, clicks on the screen's buttons, the room server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using PeakSplitScreen;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace SplitScreenPlus.Tests;

/// <summary>
/// Every test in this class runs in the shared "AddOn" collection, so the add-on is already loaded
/// and no other test runs at the same time; each test undoes its devices, settings and split state
/// in Dispose.
/// </summary>
[Collection("AddOn")]
public class JoinTests : IDisposable
{
    /// <summary>
    /// Name of the keyboard-and-mouse device; the tests look for it in InputSystem.devices, and
    /// Dispose removes any device carrying it.
    /// </summary>
    const string Kb = "Keyboard & Mouse";
    readonly List<Gamepad> _pads = new();
    readonly GameObject _es;
    readonly bool _nav;
    /// <summary>
    /// Captured at construction so Dispose can put back the Player2 and Player3 settings that the
    /// tests overwrite.
    /// </summary>
    readonly string[] _names = { Name(2).Value, Name(3).Value };
    Character _me;

    public JoinTests()
    {
        // An EventSystem is made only if none exists; a non-null _es then tells Dispose to destroy
        // it rather than restore the navigation flag.
        if (EventSystem.current == null) (_es = new GameObject("EventSystem")).AddComponent<EventSystem>();
        _nav = EventSystem.current.sendNavigationEvents;
        EventSystem.current.sendNavigationEvents = true;
    }

    public void Dispose()
    {
        // Split is stopped before the screen is closed and devices are removed; the three frames
        // give the stop time to finish.
        if (Split.Active) { Split.RequestStop(); Host.Frames(3); }
        Runner.I.Close();
        foreach (var k in new[] { Key.Space, Key.Enter, Key.D, Key.A, Key.RightArrow }) Host.Release(k);
        // Removes any keyboard-and-mouse device as well as the pads made by Pad, so later tests
        // start with neither.
        foreach (var d in InputSystem.devices.Where(d => d.name == Kb).Concat(_pads)) InputSystem.RemoveDevice(d);
        if (_me != null) Object.Destroy(_me.gameObject);
        RoomServer.Reset();
        Name(2).Value = _names[0];
        Name(3).Value = _names[1];
        if (_es != null) Object.DestroyImmediate(_es);
        else EventSystem.current.sendNavigationEvents = _nav;
        Host.Step();
    }

    /// <summary>
    /// Binding an existing section and key gives back the same entry; s = 3 gives Names/Player3
    /// with the default "Player 3".
    /// </summary>
    static ConfigEntry<string> Name(int s) =>
        ((BaseUnityPlugin)Chainloader.PluginInfos[Plugin.Guid].Instance).Config.Bind("Names", "Player" + s, "Player " + s);

    /// <summary>
    /// Keeps only the log lines after the first n, cut to the message after "] ", so "[Info
    /// :Split Screen Plus] Player 1 is on keyboard and mouse." becomes "Player 1 is on keyboard and
    /// mouse.".
    /// </summary>
    static string[] Since(int n) => AddOn.Log.Skip(n).Select(l => l[(l.IndexOf("] ") + 2)..]).ToArray();

    Gamepad Pad(string name)
    {
        var p = InputSystem.AddDevice<Gamepad>(name);
        _pads.Add(p);
        return p;
    }

    void Offline()
    {
        // An offline room with actor 1's character spawned inactive, which is what the launch
        // needs.
        RoomServer.Join(online: false);
        var go = new GameObject("Me");
        go.SetActive(false);
        _me = go.AddComponent<Character>();
        PhotonNetwork.Spawn(go, 1);
    }

    static void Open() { Runner.I.BeginSetup(null); Host.Step(); }
    /// <summary>
    /// Unlike AddOn.Tap, this waits two frames after the release.
    /// </summary>
    static void Tap(Key k) { Host.Press(k); Host.Step(); Host.Release(k); Host.Frames(2); }
    static void Tap(Gamepad p, GamepadButton b) { Host.Press(p, b); Host.Step(); Host.Release(p, b); Host.Step(); }
    static void Click(RectTransform rt) => rt.GetComponent<Button>().onClick.Invoke();
    static RectTransform Child(string name) => (RectTransform)SetupScreen.root.transform.Find(name);
    static TMP_InputField Box(int seat) => Child("Name" + seat).GetComponent<TMP_InputField>();

    [Fact] // Keys join, continue, pick the layout and launch; split screen then keeps player 1 on keyboard and mouse.
    public void Keyboard_and_mouse_play_as_player_1()
    {
        Offline();
        var a = Pad("Pad A");
        Open();
        // Space joins the keyboard before pad A presses South, so the keyboard is joined[0].
        Tap(Key.Space);
        Tap(a, GamepadButton.South);
        var joined = Runner.I.joined;
        Assert.Equal(new[] { Kb, "Pad A" }, joined.Select(p => p.name));
        Tap(Key.Enter);
        Assert.Equal(Runner.Step.Layout, Runner.I.step);
        Tap(Key.D);
        Assert.False(Runner.I.vertical);
        Tap(Key.A);
        Assert.True(Runner.I.vertical);
        Tap(Key.RightArrow);
        Assert.False(Runner.I.vertical);

        // Marks the log length so Since sees only the lines written by the launch.
        int n = AddOn.Log.Length;
        Tap(Key.Space);
        Host.Frames(3);
        Assert.True(Split.Active);
        Assert.False(Split.vertical);
        Assert.Single(Since(n), "Player 1 is on keyboard and mouse.");
        // Player 1's actions are expected to hold the keyboard, the mouse and the joined
        // keyboard-and-mouse device, in that order.
        Assert.Equal(new InputDevice[] { Keyboard.current, Mouse.current, joined[0] }, InputSystem.actions.devices.Value.ToArray());
        Assert.True(Split.Player1Pinned());

        n = AddOn.Log.Length;
        // Repair is asked for twice, but only one Repair line is expected, and it names seat 2
        // alone.
        Split.StartRepair(3);
        Split.StartRepair(2);
        Assert.Equal(new[] { "Repair 1: re-bound seats 2." }, Since(n).Where(l => l.StartsWith("Repair")));
        Assert.Equal(new InputDevice[] { a }, Split.actions[2].devices.Value.ToArray());
    }

    [Fact] // Space while a name box is focused joins nothing; a close without the keyboard removes its pad.
    public void Typing_space_or_closing_without_the_keyboard()
    {
        var a = Pad("Pad A");
        var b = Pad("Pad B");
        Open();
        Tap(a, GamepadButton.South);
        Tap(b, GamepadButton.South);
        var box = Box(2);
        box.ActivateInputField();
        Assert.True(box.isFocused);
        // The box has focus, so this Space is typing and joins nothing.
        Tap(Key.Space);
        Assert.Equal(new[] { a, b }, Runner.I.joined);
        box.DeactivateInputField();
        Assert.Contains(InputSystem.devices, d => d.name == Kb);
        // East on a pad closes the screen; the keyboard never joined, so its device is expected to
        // be gone.
        Tap(a, GamepadButton.East);
        Assert.False(SetupScreen.root.activeSelf);
        Assert.DoesNotContain(InputSystem.devices, d => d.name == Kb);
    }

    [Fact] // Start, layout ribbons, keyboard button, a name box and Back by mouse; captions per step and room.
    public void Join_screen_works_by_mouse()
    {
        Offline();
        Open();
        // Opening the screen turns navigation events off, even though the constructor turned them
        // on.
        Assert.False(EventSystem.current.sendNavigationEvents);
        Assert.StartsWith("CONTROLLER PLAYERS: PRESS A TO JOIN", SetupScreen.sub.text);
        Assert.StartsWith("2 TO 4 PLAYERS", SetupScreen.hint.text);
        Click(Child("JoinKeyboard"));
        Assert.Equal(Kb, Runner.I.joined.Single().name);
        Click(SetupScreen.start.rt);
        Click(SetupScreen.stacked.rt);
        Host.Step();
        Assert.Equal(Runner.Step.Players, Runner.I.step);
        Assert.True(Runner.I.vertical);
        Tap(Pad("Pad A"), GamepadButton.South);
        Tap(Pad("Pad B"), GamepadButton.South);
        Assert.StartsWith("CLICK START (OR ENTER", SetupScreen.hint.text);

        var box = Box(3);
        box.ActivateInputField();
        // The padded text is expected to be stored trimmed, "  Zed " becoming "Zed", once the box
        // loses focus, and to be written to the .cfg file.
        box.text = "  Zed ";
        box.DeactivateInputField();
        Assert.Equal("Zed", Name(3).Value);
        Assert.Contains("Player3 = Zed\n", File.ReadAllText(AddOn.ConfigPath));

        Click(SetupScreen.start.rt);
        Host.Step();
        Assert.Equal(Runner.Step.Layout, Runner.I.step);
        Assert.Equal("PLAYER 1: CHOOSE HOW TO SPLIT THE SCREEN", SetupScreen.sub.text);
        Assert.StartsWith("CLICK YOUR CHOICES, THEN START", SetupScreen.hint.text);
        Click(SetupScreen.stacked.rt);
        Assert.False(Runner.I.vertical);
        Click(SetupScreen.side.rt);
        Assert.True(Runner.I.vertical);
        Click(SetupScreen.back.rt);
        Assert.False(SetupScreen.root.activeSelf);
        Assert.True(EventSystem.current.sendNavigationEvents);

        // Opening again in an online room switches both captions to the online wording.
        RoomServer.Join(online: true);
        Open();
        Assert.StartsWith("ADDING PLAYERS TO THIS ONLINE GAME", SetupScreen.sub.text);
        Assert.StartsWith("PLAYER 1: JOIN FIRST", SetupScreen.hint.text);
    }

    [Fact] // The config's names become the split players' nicknames at start; a blank one keeps the mod's.
    public void Config_names_name_the_split_players()
    {
        // " Bo " is trimmed to "Bo"; " " counts as blank, so seat 3 keeps "Player 3".
        Name(2).Value = " Bo ";
        Name(3).Value = " ";
        Offline();
        var pads = new[] { Pad("Pad A"), Pad("Pad B"), Pad("Pad C") };
        Open();
        foreach (var p in pads) Tap(p, GamepadButton.South);
        // Start leaves the players step and South launches, using the default layout.
        Tap(pads[0], GamepadButton.Start);
        Tap(pads[0], GamepadButton.South);
        Host.Frames(2);
        Assert.True(Split.Active);
        Assert.Equal(new[] { "Bo", "Player 3" }, Split.players.Skip(2).Take(2).Select(p => p.NickName));
    }
}
