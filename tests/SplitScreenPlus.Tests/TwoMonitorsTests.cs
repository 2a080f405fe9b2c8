// Two monitors: the window over the main and the next monitor, seats placed on them, menus kept on
// the main one; off by the hotkey or on quit; one monitor or not Windows stays off.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using PeakSplitScreen;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using static SplitScreenPlus.Tests.AddOn;

namespace SplitScreenPlus.Tests;

/// <summary>
/// Spans the game window over two monitors when the join screen's switch is on and checks the
/// window, the seat viewports, the HUD offsets and the menu wrapper before and after. Monitors are
/// described through the SSP_MONITORS variable as width x height + x + y per monitor. The window is
/// read back through user32 using the handle from the add-on's Native type. Each test launches
/// through Join and LaunchOnTwoMonitors, and Dispose undoes the environment, platform, screen and
/// the static _want flag so later tests start with two monitors off.
/// </summary>
[Collection("AddOn")]
public sealed class TwoMonitorsTests : IDisposable
{
    /// <summary>
    /// Two 1920x1080 monitors side by side, the second one starting at x 1920.
    /// </summary>
    const string Two = "1920x1080+0+0,1920x1080+1920+0";
    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] static extern int unsetenv(string name);
    [DllImport("libc")] static extern IntPtr getenv(string name);
    [DllImport("user32")] static extern long GetWindowLongPtrW(IntPtr hwnd, int index);
    [DllImport("user32")] static extern bool GetWindowRect(IntPtr hwnd, [Out] int[] rect);

    static readonly Type TwoScreens = typeof(Plugin).Assembly.GetType("SplitScreenPlus.TwoScreens");
    readonly string _env = Marshal.PtrToStringAnsi(getenv("SSP_MONITORS"));
    readonly (int, int) _screen = (Screen.width, Screen.height);
    readonly FullScreenMode _mode = Screen.fullScreenMode;
    readonly RuntimePlatform _platform = Host.Platform;
    readonly InputDevice[] _devices = InputSystem.devices.ToArray();
    readonly List<GameObject> _made = new();

    /// <summary>
    /// Returns the window style read at index -16 and the window rectangle as
    /// left,top,right,bottom, for example "0,0,3840,1080" when spanning both monitors.
    /// </summary>
    static (long Style, string Rect) Win()
    {
        var h = (IntPtr)typeof(Plugin).Assembly.GetType("SplitScreenPlus.Native")
            .GetMethod("GameWindow", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        var r = new int[4];
        Assert.True(GetWindowRect(h, r));
        return (GetWindowLongPtrW(h, -16), string.Join(",", r));
    }

    static void Monitors(string spec)
    {
        // Null removes the variable, which stands for no monitor list.
        if (spec == null) unsetenv("SSP_MONITORS"); else setenv("SSP_MONITORS", spec, 1);
        // Eight frames of 0.5 pass before the test reads anything after the change.
        Host.Frames(8, 0.5f);
    }

    static void Click(string name) => SetupScreen.root.transform.Find(name).GetComponent<Button>().onClick.Invoke();
    static string TwoLabel() => SetupScreen.root.transform.Find("TwoMonitors").GetComponentInChildren<TextMeshProUGUI>(true).text;
    static Rect[] Rects(int n) => Enumerable.Range(1, n).Select(Split.RectFor).ToArray();
    /// <summary>
    /// Captures the window, screen width and the four seat viewports in one string, so a single
    /// comparison shows that nothing moved.
    /// </summary>
    static string State() => $"{Win()} {Screen.width} {string.Join(" ", Rects(4))}";

    void Join(int pads)
    {
        // Player 1 is spawned only once per test because the third test calls Join a second time
        // after closing the join screen.
        if (!_made.Any(g => g.name == "Me"))
        {
            RoomServer.Join(online: false);
            var me = new GameObject("Me");
            me.SetActive(false);
            me.AddComponent<Character>();
            PhotonNetwork.Spawn(me, 1);
            _made.Add(me);
        }
        Runner.I.BeginSetup(null);
        Host.Step();
        Click("JoinKeyboard");
        // Each pad joins by tapping South, so pads players 2, 3 and so on join after the keyboard.
        for (int i = 0; i < pads; i++) Tap(InputSystem.AddDevice<Gamepad>("Pad " + (i + 2)), GamepadButton.South);
        Click("Start");
        Host.Step();
    }

    void LaunchOnTwoMonitors()
    {
        // The button toggles, so it is clicked only when the label does not already read ON.
        if (TwoLabel() != "TWO MONITORS: ON") Click("TwoMonitors");
        Click("Start");
        Host.Frames(20, 0.1f);
        Assert.True(Split.Active);
    }

    [Fact] // Chosen on the layout step, the window spans both monitors; Home in the game undoes it all.
    public void Two_monitors_chosen_on_the_join_screen_span_both_and_Home_turns_them_off()
    {
        Monitors(Two);
        var before = Win();
        var menu = new GameObject("Menu", typeof(RectTransform));
        _made.Add(menu);
        menu.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        var item = new GameObject("Item", typeof(RectTransform)).transform;
        item.SetParent(menu.transform, false);
        Join(1);
        Click("Stacked");
        LaunchOnTwoMonitors();

        // Style bits are changed as expected, and the rectangle covers both monitors: 1920 + 1920
        // = 3840 wide.
        Assert.Equal(((before.Style & ~0xCF0000L) | 0x90000000L, "0,0,3840,1080"), Win());
        Assert.Equal((3840, 1080), (Screen.width, Screen.height));
        // Viewports are fractions of the whole window, so seat 1 fills the first monitor (x 0 to
        // .5) and seat 2 the second, whichever layout was picked.
        Assert.Equal(new[] { new Rect(0, 0, .5f, 1), new Rect(.5f, 0, .5f, 1) }, Rects(2));
        // Seat 2's HUD frame is shifted by the first monitor's 1920 pixels.
        Assert.Equal(1920, Split.hudFrames.Single(f => f.Item1 == 2).Item3);
        var wrap = (RectTransform)item.parent;
        Assert.Equal("SSP_MainMonitor", wrap.name);
        // Overlay canvas children are moved into a wrapper sized to the main monitor, so menus
        // stay on the first screen.
        Assert.Equal((Vector2.zero, new Vector2(1920, 1080)), (wrap.anchorMin, wrap.sizeDelta));

        Tap(Key.Home);
        Host.Frames(5, 0.1f);
        Assert.Equal(before, Win());
        Assert.Equal(_screen, (Screen.width, Screen.height));
        Assert.Same(menu.transform, item.parent);
        Assert.Null(menu.transform.Find("SSP_MainMonitor"));
        // After Home the stacked layout applies on one screen: seat 1 on the top half, seat 2 on
        // the bottom.
        Assert.Equal(new[] { new Rect(0, .5f, 1, .5f), new Rect(0, 0, 1, .5f) }, Rects(2));
        Assert.Equal(0, Split.hudFrames.Single(f => f.Item1 == 2).Item3);
    }

    [Fact] // Three players: seats 2 and 3 halve the second monitor per the layout; quitting restores the window.
    public void Three_players_share_the_second_monitor_and_quit_restores_the_window()
    {
        Monitors(Two);
        var before = Win();
        Join(2);
        LaunchOnTwoMonitors();
        // Seats 2 and 3 each take a quarter of the window, that is half of the second monitor,
        // side by side.
        Assert.Equal(new[] { new Rect(0, 0, .5f, 1), new Rect(.5f, 0, .25f, 1), new Rect(.75f, 0, .25f, 1) }, Rects(3));
        Split.vertical = false;
        // With vertical off the two seats are stacked on the second monitor instead.
        Assert.Equal(new[] { new Rect(0, 0, .5f, 1), new Rect(.5f, .5f, .5f, .5f), new Rect(.5f, 0, .5f, .5f) }, Rects(3));
        Assert.NotEqual(before, Win());
        Host.Quit();
        Assert.Equal(before, Win());
    }

    [Fact] // Four joined with two monitors go to the layout step, the switch shows its ribbons; one monitor or not Windows: a warning and off.
    public void Four_players_pick_a_layout_and_one_monitor_or_not_Windows_stay_off()
    {
        Monitors(Two);
        Join(3);
        // With four players and two monitors, Start stops at the layout step without requesting
        // split screen.
        Assert.Equal((Runner.Step.Layout, false), (Runner.I.step, Split.requested));
        if (TwoLabel() == "TWO MONITORS: ON") { Click("TwoMonitors"); Host.Step(); }
        // If the switch is off, the stacked ribbon is hidden; switching it on shows both ribbons.
        Assert.False(SetupScreen.stacked.rt.gameObject.activeSelf);
        Click("TwoMonitors");
        Host.Step();
        Assert.Equal("TWO MONITORS: ON", TwoLabel());
        Assert.True(SetupScreen.side.rt.gameObject.activeSelf && SetupScreen.stacked.rt.gameObject.activeSelf);
        Runner.I.Close();

        Monitors(null);
        // Without a monitor list, the same joins end with split screen already running.
        Join(3);
        Host.Frames(3, 0.1f);
        Assert.True(Split.Active);
        var before = State();
        foreach (var (platform, warning) in new[] {
            (RuntimePlatform.WindowsPlayer, "Two monitors: Windows only sees one monitor."),
            (RuntimePlatform.LinuxPlayer, "Two monitors: only supported on Windows.") })
        {
            Host.Platform = platform;
            // Windows gets no list (one monitor); Linux gets two, yet must still refuse.
            Monitors(platform == RuntimePlatform.WindowsPlayer ? null : Two);
            var seen = AddOn.Log.Length;
            Tap(Key.Home);
            Host.Frames(10, 0.1f);
            // Each Home press logs its warning exactly once and leaves the window and viewports as
            // captured.
            Assert.Single(AddOn.Log.Skip(seen), l => l.Contains(warning));
            Assert.Equal(before, State());
        }
    }

    public void Dispose()
    {
        Split.requested = false;
        if (SetupScreen.root != null && SetupScreen.root.activeSelf) Runner.I.Close();
        if (Split.Active) { Split.RequestStop(); Host.Frames(5, 0.1f); }
        // The add-on's private _want flag is cleared so the next test does not start with two
        // monitors wanted.
        TwoScreens.GetField("_want", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
        Host.Platform = _platform;
        Monitors(_env);
        Host.SetScreen(_screen.Item1, _screen.Item2);
        Screen.fullScreenMode = _mode;
        foreach (var go in _made) UnityEngine.Object.Destroy(go);
        // Only devices added since construction are removed, which covers every pad created by
        // Join.
        foreach (var d in InputSystem.devices.ToArray().Except(_devices)) InputSystem.RemoveDevice(d);
        RoomServer.Reset();
        Host.Step();
    }
}
