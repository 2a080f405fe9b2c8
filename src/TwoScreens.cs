/*
 * Stretches the game window across the main monitor and its nearest neighbour, then remaps each
 * split-screen seat's viewport onto them. Driver's Update watches the hotkey and the active player
 * count and runs Apply or Undo as a coroutine, with _busy allowing only one at a time. Apply
 * measures the monitors and stores the window's style and rect along with Unity's screen mode and
 * size before resizing. Undo and OnApplicationQuit put those stored values back. The RectFor
 * postfix reads _p1 and _p2, the monitors as fractions of the stretched window, only while On is
 * true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using BepInEx.Logging;

namespace SplitScreenPlus;

// Use a second monitor for split-screen players.
//
// The game window is put over both monitors, and each player's view is
// placed on one monitor or on half of one.
internal static class TwoScreens
{
	internal static bool On => _applied && SplitAccess.Active && SplitAccess.Count >= 2;
	internal static bool Want { get => _want; set => _want = value; }
	internal static Rect MainRect => _p1;
	internal static int MonitorCount()
	{
		// The monitor count is cached and re-read at most every 3 seconds. A value of -1 means it
		// has not been read yet, and non-Windows or a failed query counts as 1.
		if (_monCount < 0 || Time.unscaledTime - _monAt > 3f)
		{
			_monAt = Time.unscaledTime;
			try { _monCount = Native.IsWindows ? Native.Monitors().Count : 1; }
			catch { _monCount = 1; }
		}
		return _monCount;
	}
	private static bool _want, _applied;
	private static int _monCount = -1;
	private static float _monAt;

	internal static void Patch(Harmony h)
	{
		h.Patch(AccessTools.Method(SplitAccess.Split, "RectFor"),
			postfix: new HarmonyMethod(typeof(TwoScreens), nameof(RectFor_Postfix)));
	}

	private static void RectFor_Postfix(int seat, ref Rect __result)
	{
		if (!On) return;
		var vert = _vertical != null && (bool)_vertical.GetValue(null);
		// Viewports are fractions of the window. With 2 players each gets a monitor; with 3, seat
		// 1 keeps the main one and seats 2 and 3 share the other; with 4, each monitor is halved.
		// Any other count keeps the split mod's own rect.
		switch (SplitAccess.Count)
		{
			case 2: __result = seat == 1 ? _p1 : _p2; break;
			case 3: __result = seat == 1 ? _p1 : Half(_p2, seat - 2, vert); break;
			case 4: __result = seat <= 2 ? Half(_p1, seat - 1, vert)
										 : Half(_p2, seat - 3, vert); break;
		}
	}

	// One half of a monitor's part: left/right when side by side, else
	// top/bottom.
	private static Rect Half(Rect m, int i, bool sideBySide)
	{
		if (sideBySide)
			return new Rect(m.x + (i == 0 ? 0f : m.width * .5f), m.y, m.width * .5f, m.height);
		// Unity viewports count y from the bottom, so index 0 is the upper half when stacked.
		return new Rect(m.x, m.y + (i == 0 ? m.height * .5f : 0f), m.width, m.height * .5f);
	}

	internal class Driver : MonoBehaviour
	{
		private float _nextFit;
		private bool _busy;
		private void OnGUI()
		{
			try { Online.OnGUI(); }
			catch (System.Exception e) { Plugin.Log.LogWarning($"Online: {e.Message}"); }
		}

		private void Start()
		{
			_want = Plugin.TwoMonitors.Value;
			if (Plugin.CompatOn.Value) ModCompat.WrapMods(Plugin.H);
		}

		private void Update()
		{
			// A key name that doesn't parse falls back to Home. The toggle only counts while
			// split-screen is running and the join screen is closed.
			if (Keyboard.current != null
				&& Keyboard.current[System.Enum.TryParse<Key>(Plugin.TwoMonitorKey.Value, true, out var key)
					? key : Key.Home].wasPressedThisFrame
				&& SplitAccess.Active && !JoinScreen.Open)
			{
				_want = !_want;
				Plugin.Log.LogInfo($"Two monitors: {(_want ? "on" : "off")}");
			}
			// Mod panels show up after this plugin is loaded or after the run
			// starts, so the fit has to keep happening.
			if (SplitAccess.Active && Plugin.CompatOn.Value && Time.unscaledTime > _nextFit)
			{
				_nextFit = Time.unscaledTime + 2f;
				try { ModCompat.FitModCanvases(); }
				catch (System.Exception e) { Plugin.Log.LogWarning($"Mod compat fit: {e.Message}"); }
			}
			try { Online.Tick(); }
			catch (System.Exception e) { Plugin.Log.LogWarning($"Online: {e}"); }

			// The same add-players panel the offline menu uses, when this is
			// an online room.
			if (Keyboard.current != null
				&& Keyboard.current[System.Enum.TryParse<Key>(
					Plugin.AddPlayersKey.Value, true, out var addKey) ? addKey : Key.Insert].wasPressedThisFrame
				&& Online.InOnlineRoom && !JoinScreen.Open && !SplitAccess.Active)
				Online.OpenSetup();
			try { InputPrompts.Tick(); }
			catch (System.Exception e) { Plugin.Log.LogWarning($"Button icons: {e.Message}"); }
			try { TfaPlayers.Tick(); }
			catch (System.Exception e) { Plugin.Log.LogWarning($"TFA players: {e.Message}"); }
			try { MainOnly.Tick(_applied, _p1); }
			catch (System.Exception e) { Plugin.Log.LogWarning($"Main monitor menus: {e.Message}"); }
			// Skips while an Apply or Undo coroutine is still running, so a second one can't start
			// on top of it.
			if (_busy) return;
			var want = _want && SplitAccess.Active && SplitAccess.Count >= 2;
			if (want && !_applied) StartCoroutine(Run(Apply()));
			else if (!want && _applied) StartCoroutine(Run(Undo()));
		}

		private IEnumerator Run(IEnumerator job) { _busy = true; yield return job; _busy = false; }

		private void OnApplicationQuit()
		{
			if (_applied && _hwnd != IntPtr.Zero) Native.Restore(_hwnd, _style, _rect);
		}
	}

	private static IEnumerator Apply()
	{
		if (!Native.IsWindows)
		{
			Plugin.Log.LogWarning("Two monitors: only supported on Windows.");
			// Clearing _want on failure stops Update from restarting Apply every frame.
			_want = false;
			yield break;
		}
		var mons = Native.Monitors();
		Plugin.Log.LogInfo("Two monitors: Windows reports " +
			string.Join(", ", mons.Select(m => $"{m.Rect.W}x{m.Rect.H} at ({m.Rect.Left},{m.Rect.Top})" +
												(m.Primary ? " main" : ""))));
		if (mons.Count < 2) { Plugin.Log.LogWarning("Two monitors: Windows only sees one monitor."); _want = false; yield break; }
		// The other monitor is the one closest to the main one.
		var main  = mons.FirstOrDefault(m => m.Primary) ?? mons[0];
		var other = mons.Where(m => m != main).OrderBy(m => Gap(main.Rect, m.Rect)).First();
		var u = new Native.RECT
		{
			Left = Mathf.Min(main.Rect.Left, other.Rect.Left),
			Top = Mathf.Min(main.Rect.Top, other.Rect.Top),
			Right = Mathf.Max(main.Rect.Right, other.Rect.Right),
			Bottom = Mathf.Max(main.Rect.Bottom, other.Rect.Bottom)
		};
		_p1 = Part(main.Rect, u);
		_p2 = Part(other.Rect, u);
		_hwnd  = Native.GameWindow();
		if (_hwnd == IntPtr.Zero) { Plugin.Log.LogWarning("Two monitors: couldn't find the game window."); _want = false; yield break; }
		_style = Native.GetStyle(_hwnd);
		_rect  = Native.GetRect(_hwnd);
		_mode  = Screen.fullScreenMode;
		_w     = Screen.width;
		_h     = Screen.height;
		// Unity's size is set first, then the window is moved over both
		// monitors, twice a couple of frames apart.
		Screen.SetResolution(u.W, u.H, FullScreenMode.Windowed);
		yield return null;
		yield return null;
		Native.Cover(_hwnd, u);
		yield return null;
		yield return null;
		Native.Cover(_hwnd, u);
		_applied = true;
		SplitAccess.ForceHudRefit();
		Plugin.Log.LogInfo($"Two monitors: window now {u.W}x{u.H} at ({u.Left},{u.Top}) for {SplitAccess.Count} players. Game sees {Screen.width}x{Screen.height}.");
	}

	private static IEnumerator Undo()
	{
		// Cleared first so that On turns false and RectFor returns the split mod's own rects
		// straight away.
		_applied = false;
		if (_hwnd != IntPtr.Zero)
		{
			Native.Restore(_hwnd, _style, _rect);
			yield return null;
			Screen.SetResolution(_w, _h, _mode);
		}
		SplitAccess.ForceHudRefit();
		Plugin.Log.LogInfo("Two monitors: off, window restored.");
	}

	// How far apart two monitors are, in pixels either way. Zero means
	// they touch or overlap.
	private static int Gap(Native.RECT a, Native.RECT b)
	{
		int dx = Mathf.Max(0, Mathf.Max(a.Left - b.Right, b.Left - a.Right));
		int dy = Mathf.Max(0, Mathf.Max(a.Top - b.Bottom, b.Top - a.Bottom));
		// For example, a ending at x 1920 and b starting at x 2020 gives dx 100, while monitors
		// placed side by side give 0.
		return dx + dy;
	}

	// A monitor as the fraction of the whole window it covers.
	private static Rect Part(Native.RECT m, Native.RECT u)
	{
		float x  = (float)(m.Left - u.Left) / u.W, w = (float)m.W / u.W, h = (float)m.H / u.H;
		float y  = (float)(m.Top - u.Top) / u.H;
		// Flips the top-down pixel offset into Unity's bottom-up viewport. A 1920x1080 main at
		// (0,0) with another at (1920,-200) gives a 3840x1280 union, y 200/1280 and h 1080/1280,
		// so the main rect is (0, 0, 0.5, 0.84375).
		return new Rect(x, 1f - y - h, w, h);
	}

	// The split-screen mod's "vertical" setting, read by reflection.
	private static readonly FieldInfo
		_vertical = AccessTools.Field(AccessTools.TypeByName("PeakSplitScreen.Split"), "vertical");
	/// <summary>
	/// Default halves, used until Apply measures the real monitors.
	/// </summary>
	private static Rect _p1 = new Rect(0, 0, .5f, 1), _p2 = new Rect(.5f, 0, .5f, 1);
	private static IntPtr _hwnd;
	private static long _style;
	private static Native.RECT _rect;
	private static FullScreenMode _mode;
	private static int _w, _h;
}
