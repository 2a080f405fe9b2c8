// Other mods: another plug-in, loaded from its own file, runs per player while split screen is on and its
// overlay HUD goes on player 1's view; Skip parts and Enabled=false leave it alone (example host runs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BepInEx.Bootstrap;
using PeakSplitScreen;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SplitScreenPlus.Tests;

[Collection("AddOn")]
public class ModCompatTests : IDisposable
{
    readonly Type _rec = Chainloader.PluginInfos["tests.othermod"].Instance.GetType().Assembly.GetType("OtherMod.Recorder");
    readonly List<Gamepad> _pads = new() { InputSystem.AddDevice<Gamepad>(), InputSystem.AddDevice<Gamepad>() };
    Character _me;

    List<Character> Seen => (List<Character>)_rec.GetField("Seen").GetValue(null);
    Canvas Hud => UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).First(b => b.GetType() == _rec).GetComponent<Canvas>();

    // Starts offline split screen for two pads, then makes seat 2 current; gives seat 2's character.
    Character StartSplit()
    {
        RoomServer.Join(online: false);
        Character.localCharacter = null;
        var go = new GameObject("Me");
        go.SetActive(false);
        _me = go.AddComponent<Character>();
        PhotonNetwork.Spawn(go, 1);
        Split.Request(_pads, true);
        Host.Frames(2);
        Assert.True(Split.Active);
        Ctx.Enter(2);
        Assert.NotSame(_me, Character.localCharacter);
        return Character.localCharacter;
    }

    public void Dispose()
    {
        _rec.GetField("Throw").SetValue(null, false);
        if (Split.Active) { Split.RequestStop(); Host.Frames(2); }
        Hud.renderMode = RenderMode.ScreenSpaceOverlay;
        Hud.worldCamera = null;
        if (_me != null) UnityEngine.Object.Destroy(_me.gameObject);
        _pads.ForEach(InputSystem.RemoveDevice);
        RoomServer.Reset();
        Host.Step();
    }

    // Each frame the mod's Update sees seat 2's character, then seat 1's, and the seat current before is
    // current again; its overlay canvas goes on Cams[1], again after a restart, the split mod's own HUDs stay as they are.
    [Fact]
    public void Other_mod_runs_per_seat_and_its_hud_sits_in_player_1s_view()
    {
        Assert.Contains(AddOn.Log, l => l.Contains("Other mods made per-player: Other Mod"));
        var two = StartSplit();
        Host.Step();
        Assert.Equal(new[] { two, _me }, Seen);
        Assert.Equal(2, Ctx.Cur);
        Assert.Same(two, Character.localCharacter);

        Host.Frames(5, 0.5f);
        Assert.Equal(RenderMode.ScreenSpaceCamera, Hud.renderMode);
        Assert.Same(Split.cams[1], Hud.worldCamera);
        Assert.All(Split.hudFrames, f => Assert.Equal(RenderMode.ScreenSpaceOverlay, f.Item2.renderMode));

        Split.RequestStop();
        Host.Frames(2);
        Split.Request(_pads, true);
        Host.Frames(5, 0.5f);
        Assert.True(Split.cams[1] != null);
        Assert.Same(Split.cams[1], Hud.worldCamera);
    }

    // A throwing Update still runs for every seat, is reported once, and the seat before is current again.
    [Fact]
    public void Throwing_update_runs_for_each_seat_is_reported_once_and_restores_the_seat()
    {
        var two = StartSplit();
        _rec.GetField("Throw").SetValue(null, true);
        Host.Frames(2);
        Assert.Equal(new[] { two, _me }, Seen);
        Assert.Equal(2, Ctx.Cur);
        Assert.Same(two, Character.localCharacter);
        Assert.Single(AddOn.Log, l => l.Contains("OtherMod.Recorder.Update for player 2: System.InvalidOperationException"));
    }

    // Hosts of their own, split on: a Skip part (trimmed, any case, empty parts dropped) and Enabled=false leave
    // the mod alone, its Update running once a frame as seat 1.
    [Fact]
    public async Task Skip_parts_and_compat_off_leave_other_mods_alone()
    {
        var runs = await Task.WhenAll(new[] { "Skip = , OTHERmod ,", "Enabled = false" }.Select((setting, i) => Task.Run(() =>
        {
            var dir = Path.Combine(AddOn.ConfigDir, "compat" + i);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, Plugin.Guid + ".cfg"), "[Other Mods]\n" + setting + "\n");
            File.WriteAllText(Path.Combine(dir, "tests.othermod.cfg"), "[Test]\nDrive = true\n");
            return AddOn.RunHost("--plugin", Path.Combine(AddOn.BinDir, "plugins", "OtherMod.dll"), "--config", dir, "--frames", "10");
        })));
        foreach (var (code, output) in runs)
        {
            Assert.True(code == 0, output);
            var start = output.IndexOf("Split screen started: 2 players");
            Assert.True(start > 0, output);
            var seen = Regex.Matches(output[start..], @"\[Info   :Other Mod\] frame (\d+): (\S*)").ToList();
            Assert.True(seen.Count >= 5, output);
            Assert.Equal(seen.Count, seen.Select(m => m.Groups[1].Value).Distinct().Count());
            Assert.All(seen, m => Assert.Equal("Me", m.Groups[2].Value));
            Assert.DoesNotContain("Other mods made per-player", output);
        }
        Assert.Contains("Other mods left alone: Other Mod (OtherMod.dll matches 'OTHERmod')", runs[0].Output);
        Assert.DoesNotContain("Other mods", runs[1].Output);
    }
}
