// Player 1's TFA info reaches the split players, button icons are drawn per seat, and an item
// eaten by a split player is released. Split screen is started through the join screen, keyboard as player 1.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using PeakSplitScreen;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Zorro.ControllerSupport;
using Object = UnityEngine.Object;

namespace SplitScreenPlus.Tests;

/// <summary>
/// Drives the add-on's per-player behaviour end to end by spawning characters, joining the keyboard
/// and virtual gamepads through the join screen, and stepping host frames. The tests check three
/// things: how player 1's custom properties are copied to the split players, which scheme and pad
/// type input icons are drawn with for each HUD seat, and when a consumed item is released. Shared
/// input and room state is restored in Dispose.
/// </summary>
[Collection("AddOn")]
public class PerPlayerTests : IDisposable
{
    readonly List<Object> _made = new();
    readonly List<Gamepad> _pads = new();
    /// <summary>
    /// Captured at construction because DeviceUsed and the icon redraws change the handler's scheme
    /// and pad type, and Dispose writes both back.
    /// </summary>
    readonly InputScheme _scheme = InputHandler.GetCurrentUsedInputScheme();
    readonly GamepadType _type = InputHandler.GetGamepadType();
    /// <summary>
    /// Static because Boom runs as a static Harmony prefix and can only report what it saw through
    /// a static field.
    /// </summary>
    static GamepadType _seen;

    public void Dispose()
    {
        // Split screen is stopped first and given three frames so it finishes before the join
        // screen is torn down and the devices it holds are removed.
        if (Split.Active) { Split.RequestStop(); Host.Frames(3); }
        Runner.I.BeginSetup(null); Host.Step(); Runner.I.Close();
        foreach (var o in _made) Object.Destroy(o);
        foreach (var p in _pads) InputSystem.RemoveDevice(p);
        Host.Step();
        RoomServer.Reset();
        Traverse.Create(typeof(InputHandler)).Field("_scheme").SetValue(_scheme);
        Traverse.Create(InputHandler.Instance).Field("_gamepadType").SetValue(_type);
    }

    Gamepad Pad(string name) { var p = InputSystem.AddDevice<Gamepad>(name); _pads.Add(p); return p; }
    static void Tap(Key k) { Host.Press(k); Host.Frames(3); Host.Release(k); Host.Frames(3); }

    /// <summary>
    /// The GameObject stays inactive while Character is added and until PhotonNetwork.Spawn has
    /// given it an actor number; actor 1 is player 1 and local false makes a character owned
    /// elsewhere.
    /// </summary>
    Character Spawn(string name, int actor, bool local = true)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        var c = go.AddComponent<Character>();
        PhotonNetwork.Spawn(go, actor, local);
        _made.Add(go);
        return c;
    }

    // Keyboard (Space) joins as player 1, then each pad (South); Enter goes on, Space launches.
    Character Start(bool online, params Gamepad[] pads)
    {
        RoomServer.Join(online);
        var me = Spawn("Me", 1);
        Runner.I.BeginSetup(null);
        Host.Step();
        Tap(Key.Space);
        foreach (var p in pads) { Host.Press(p, GamepadButton.South); Host.Frames(3); Host.Release(p, GamepadButton.South); Host.Frames(3); }
        Tap(Key.Enter);
        Tap(Key.Space);
        Host.Frames(3);
        Assert.True(Split.Active);
        return me;
    }

    [Fact]
    public void Player_1s_tfa_info_reaches_the_split_players_at_start_and_every_second()
    {
        RoomServer.Join(false);
        PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { "FAver", 3 }, { "FAmb", 1 }, { "Foo", "a" },
            { "UserID", "u" }, { "PlatformFamily", "pf" }, { "ProductUserID", "pu" }, { "FAbk", 5 } });
        // Only log lines written after this point are searched, so output from earlier tests
        // cannot satisfy the assertion.
        int lines = AddOn.Log.Length;
        Start(false, Pad("Pad A"), Pad("Pad B"));
        // Seats 2 and 3 are the two pads; seat 1 is player 1 on the keyboard.
        var ps = new[] { Split.players[2], Split.players[3] };
        foreach (var d in ps.Select(p => p.CustomProperties))
        {
            // FAbk is set to 5 but read back as 63, so that key is not a plain copy.
            Assert.Equal(new object[] { 3, 1, "a", 63 }, new[] { d["FAver"], d["FAmb"], d["Foo"], d["FAbk"] });
            Assert.False(d.ContainsKey("UserID") || d.ContainsKey("PlatformFamily") || d.ContainsKey("ProductUserID"));
        }
        // Four keys survive the filter and there are two split players, so the add-on reports 4 ×
        // 2 = 8 values.
        Assert.Contains(AddOn.Log.Skip(lines), l => l.Contains("True Final Ascent info (8 values updated)"));

        // Overwrites three copied values on seat 2 only, to see which of them the periodic sync
        // puts back.
        ps[0].CustomProperties["Foo"] = "b"; ps[0].CustomProperties["FAver"] = 9; ps[0].CustomProperties["FAmb"] = 7;
        PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { "Bar", 2 } });
        lines = AddOn.Log.Length;
        // Two frames of 0.51 add up to just over one second, enough for one sync pass.
        Host.Frames(2, 0.51f);
        // FAver and FAmb are put back while Foo keeps "b", and the new Bar key arrives; with Bar
        // on both seats that makes 2 + 2 = 4 updated values.
        Assert.Equal(new object[] { "b", 3, 1, 2 }, new[] { "Foo", "FAver", "FAmb", "Bar" }.Select(k => ps[0].CustomProperties[k]));
        Assert.Equal(2, ps[1].CustomProperties["Bar"]);
        Assert.Contains(AddOn.Log.Skip(lines), l => l.Contains("(4 values updated)"));
    }

    T Add<T>(Transform parent) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        if (parent != null) go.transform.SetParent(parent, false);
        _made.Add(go);
        return go.AddComponent<T>();
    }

    /// <summary>
    /// Finds the HUD frame whose seat matches and parents new icons under it, so each icon resolves
    /// to that seat.
    /// </summary>
    static Transform Hud(int seat) => Split.hudFrames.First(f => f.Item1 == seat).Item2.transform;
    /// <summary>
    /// Records the pad type in force while OnDeviceChange runs, then throws to check that the
    /// add-on still restores the global pad type.
    /// </summary>
    static void Boom() { _seen = InputHandler.GetGamepadType(); throw new InvalidOperationException("boom"); }

    [Fact]
    public void Icons_are_drawn_with_their_seats_scheme_and_pad_and_redrawn_when_it_changes()
    {
        var xbox = Pad("Xbox Controller");
        var sw = Pad("Switch Pro Controller");
        Start(false, Pad("DualShock 4"));
        InputHandler.DeviceUsed(xbox);
        var icon = Add<InputIcon>(Hud(2));
        // The icon under seat 2 uses that seat's DualShock pad even though the Xbox pad was used
        // last, and the global type stays Xbox.
        Assert.Equal("XInput/Dualshock", icon.drawn);
        Assert.Equal(GamepadType.Xbox, InputHandler.GetGamepadType());
        Assert.Equal("Keyboard", Add<InputIcon>(Hud(1)).drawn);
        Assert.Equal("XInput/Dualshock", Add<InLineInputPrompts>(Hud(2)).drawn);

        int n = icon.draws;
        // Swapping seat 2's pad must cause one redraw in the next second, and no more while the
        // pad stays the same.
        Split.pads[2] = sw;
        Host.Frames(2, 0.51f);
        Assert.Equal(("XInput/Switch", n + 1), (icon.drawn, icon.draws));
        Host.Frames(4, 0.51f);
        Assert.Equal(n + 1, icon.draws);

        var h = new Harmony("tests.perplayer");
        h.Patch(AccessTools.Method(typeof(InputIcon), "OnDeviceChange"), prefix: new HarmonyMethod(typeof(PerPlayerTests), nameof(Boom)));
        try { Assert.Throws<InvalidOperationException>(() => InputHandler.DeviceUsed(xbox)); }
        finally { h.UnpatchAll("tests.perplayer"); }
        // During the throwing handler the pad type was seat 2's Switch; afterwards it is back to
        // Xbox.
        Assert.Equal((GamepadType.Switch, GamepadType.Xbox), (_seen, InputHandler.GetGamepadType()));

        Split.RequestStop();
        Host.Frames(3);
        var off = Add<InputIcon>(null);
        Host.Frames(3, 0.51f);
        // Once split screen has stopped, a new icon draws once with the global Xbox type.
        Assert.Equal(("XInput/Xbox", 1), (off.drawn, off.draws));
    }

    /// <summary>
    /// The item is given a true holder and an override holder, then Consume is called, so release
    /// depends on which character ate it.
    /// </summary>
    Item Eat(Character held, Character over)
    {
        var item = Add<Item>(null);
        item.trueHolderCharacter = held;
        item.overrideHolderCharacter = over;
        item.Consume(0);
        return item;
    }

    [Fact]
    public void An_item_eaten_by_a_split_player_owned_here_is_released()
    {
        var me = Start(true, Pad("Pad A"));
        var remote = Spawn("Remote", 5, local: false);
        // The eater is the character owned by seat 2 and the override holder is player 1, so this
        // item must be released.
        var eaten = Eat(Character.AllCharacters.First(c => Owners.Of(c) == 2), me);
        Assert.True(eaten.released);
        var kept = Eat(remote, me);
        // An item held by a remote player is left alone and keeps its override holder.
        Assert.Equal((false, me), (kept.released, kept.overrideHolderCharacter));

        Split.RequestStop();
        Host.Frames(3);
        // With split screen off, no release happens even when player 1 is the holder.
        kept = Eat(me, remote);
        Assert.Equal((false, remote), (kept.released, kept.overrideHolderCharacter));
    }
}
