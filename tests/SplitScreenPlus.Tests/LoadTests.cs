// Load: the loader starts the add-on with its settings, hooks and driver; without the split mod the
// example host still starts friends' guests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace SplitScreenPlus.Tests;

[Collection("AddOn")]
public class LoadTests
{
    // Every setting Plugin.Awake binds, with its default as the .cfg file writes it.
    static readonly Dictionary<string, string> Defaults = new()
    {
        ["Keyboard and Mouse/Enabled"] = "true",
        ["Two Monitors/Enabled"] = "false",
        ["Two Monitors/ToggleKey"] = "Home",
        ["Names/Player2"] = "Player 2",
        ["Names/Player3"] = "Player 3",
        ["Names/Player4"] = "Player 4",
        ["Online/AddPlayersKey"] = "Insert",
        ["Other Mods/Enabled"] = "true",
        ["Other Mods/Skip"] = "TrueFinalAscent,SevenAmulets",
    };

    /// <summary>
    /// Turns .cfg text into "Section/Key" → value: under "[Names]", "Player2 = Player 2" becomes
    /// "Names/Player2" = "Player 2"; lines starting with # are skipped, and a key that appears
    /// twice keeps its last value.
    /// </summary>
    static Dictionary<string, string> Settings(string cfg)
    {
        var d = new Dictionary<string, string>();
        string section = "";
        foreach (var line in cfg.Split('\n').Select(l => l.Trim()))
        {
            if (line.StartsWith("[")) section = line.Trim('[', ']');
            else if (!line.StartsWith("#") && line.Contains(" = "))
                d[section + "/" + line[..line.IndexOf(" = ")]] = line[(line.IndexOf(" = ") + 3)..];
        }
        return d;
    }

    [Fact]
    public void Loader_starts_the_add_on_with_defaults_hooks_and_driver()
    {
        // Compares the text read right after Awake, so settings changed by other tests cannot
        // affect it.
        Assert.Equal(Defaults, Settings(AddOn.ConfigAtLoad));
        Assert.Contains("# Default value: TrueFinalAscent,SevenAmulets", AddOn.ConfigAtLoad);

        var order = Chainloader.PluginInfos.Keys.ToList();
        // The split mod has to come before the add-on in the loader's order.
        Assert.True(order.IndexOf("peak.splitscreen") < order.IndexOf(Plugin.Guid));
        Assert.IsType<Plugin>(Chainloader.PluginInfos[Plugin.Guid].Instance);

        Assert.Contains(AddOn.Log, l => l.StartsWith("[Info   :Split Screen Plus] Split Screen Plus 0.7.0 loaded.")
                                        && l.Contains("Keyboard player 1: True"));
        Assert.DoesNotContain(AddOn.Log, l => l.Contains("isn't installed"));
        Assert.Contains(AddOn.Log, l => l.Contains("Split-screen guests: ready"));

        // Hooks from each part are in: the split mod's pairing and rect, the room client's events.
        var ours = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid))
            .Select(m => m.DeclaringType.FullName + ":" + m.Name).ToList();
        Assert.Contains("PeakSplitScreen.Runner:Pairing", ours);
        Assert.Contains("PeakSplitScreen.Split:RectFor", ours);
        // Matched by prefix, because a name alone does not tell which OpRaiseEvent overload was
        // patched.
        Assert.Contains(ours, m => m.StartsWith("Photon.Realtime.LoadBalancingClient:OpRaiseEvent"));

        Assert.Contains(UnityEngine.Object.FindObjectsByType<UnityEngine.MonoBehaviour>(UnityEngine.FindObjectsSortMode.None),
            b => b.GetType().FullName == "SplitScreenPlus.TwoScreens+Driver" && b.gameObject.name == "SplitScreenPlus");
    }

    [Fact]
    public void Without_the_split_mod_the_host_warns_and_guests_still_start()
    {
        // A folder of its own under the test config folder, so the child host writes a fresh .cfg
        // that can be read afterwards.
        var dir = Path.Combine(AddOn.ConfigDir, "no-split");
        var (code, output) = AddOn.RunHost("--no-split", "--config", dir, "--frames", "10");
        // The child's output is the failure message, so a crash shows what the host printed.
        Assert.True(code == 0, output);
        Assert.Contains("isn't installed (or is a different version)", output);
        Assert.Contains("[Info   :Split Screen Plus] Split-screen guests: ready", output);
        Assert.DoesNotContain("loaded. Keyboard player 1", output);
        Assert.DoesNotContain("peak.splitscreen", output);
        // Even without the split mod, the add-on is expected to bind every setting with the same
        // defaults.
        Assert.Equal(Defaults, Settings(File.ReadAllText(Path.Combine(dir, Plugin.Guid + ".cfg"))));
    }
}
