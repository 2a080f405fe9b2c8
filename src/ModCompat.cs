/*
 * Makes other BepInEx mods work per split-screen player. Init reads the Skip setting and wraps the
 * mods loaded so far; TwoScreens.Driver calls WrapMods again at its Start for mods loaded after
 * this one. Each wrapped mod's behaviours get their own Update and LateUpdate hooked: while split
 * screen runs with two or more seats, a call runs once per seat inside that seat's context (the
 * split mod's Ctx.Enter), the other seats first and player 1 last, and the seat current before is
 * entered again afterwards. FitModCanvases puts the wrapped mods' overlay HUDs on player 1's camera,
 * and again on the new one when the camera it put them on is gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace SplitScreenPlus;

internal static class ModCompat
{
    static string[] _skip = Array.Empty<string>();
    // Plug-ins already wrapped or left alone, by GUID, and the assemblies whose behaviours are hooked.
    static readonly HashSet<string> _seen = new HashSet<string>();
    static readonly HashSet<Assembly> _wrapped = new HashSet<Assembly>();
    // Methods whose call for another seat threw; each is reported once.
    static readonly HashSet<MethodBase> _reported = new HashSet<MethodBase>();
    static FieldInfo _cur;
    static MethodInfo _enter;
    // True while a hooked call runs for the seats, so the calls it makes run plainly.
    static bool _running;
    // Canvases FitModCanvases put on a camera.
    static readonly HashSet<Canvas> _fitted = new HashSet<Canvas>();

    internal static void Init(Harmony h)
    {
        _skip = (Plugin.CompatSkip.Value ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        var ctx = AccessTools.TypeByName("PeakSplitScreen.Ctx");
        _cur = ctx == null ? null : AccessTools.Field(ctx, "Cur");
        _enter = ctx == null ? null : AccessTools.Method(ctx, "Enter", new[] { typeof(int) });
        if (_cur == null || _enter == null)
        {
            Plugin.Log.LogWarning("Other mods: the split mod has no player context here; other mods are left as they are.");
            return;
        }
        WrapMods(h);
    }

    internal static void WrapMods(Harmony h)
    {
        if (_cur == null || _enter == null) return;
        var made = new List<string>();
        var left = new List<string>();
        foreach (var info in Chainloader.PluginInfos.Values.ToList())
        {
            // The add-on itself is still in its Awake when Init runs, so it has no instance yet.
            var asm = info.Instance != null ? info.Instance.GetType().Assembly : null;
            if (asm == null || asm == typeof(ModCompat).Assembly || asm == SplitAccess.Split?.Assembly) continue;
            if (!_seen.Add(info.Metadata.GUID)) continue;
            var file = Path.GetFileName(info.Location ?? "");
            var part = _skip.FirstOrDefault(s => file.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);
            if (part != null) { left.Add($"{info.Metadata.Name} ({file} matches '{part}')"); continue; }
            if (!_wrapped.Add(asm)) { made.Add(info.Metadata.Name); continue; }
            int n = 0;
            foreach (var t in AccessTools.GetTypesFromAssembly(asm))
            {
                if (!typeof(MonoBehaviour).IsAssignableFrom(t) || t.ContainsGenericParameters) continue;
                foreach (var name in new[] { "Update", "LateUpdate" })
                {
                    var m = AccessTools.DeclaredMethod(t, name, Type.EmptyTypes);
                    if (m == null || m.IsStatic || m.IsAbstract) continue;
                    try
                    {
                        h.Patch(m, prefix: new HarmonyMethod(typeof(ModCompat), nameof(Seats_Prefix)),
                            finalizer: new HarmonyMethod(typeof(ModCompat), nameof(Seats_Finalizer)));
                        n++;
                    }
                    catch (Exception e) { Plugin.Log.LogWarning($"Other mods: {t.FullName}.{name}: {e.Message}"); }
                }
            }
            if (n > 0) made.Add(info.Metadata.Name);
            else left.Add($"{info.Metadata.Name} (nothing per frame)");
        }
        if (made.Count > 0) Plugin.Log.LogInfo("Other mods made per-player: " + string.Join(", ", made));
        if (left.Count > 0) Plugin.Log.LogInfo("Other mods left alone: " + string.Join(", ", left));
    }

    // Runs the call for seats 2..Count here, then enters seat 1 and lets the original run for it.
    // __state is the seat to go back to, or -1 when the call runs plainly.
    static void Seats_Prefix(object __instance, MethodBase __originalMethod, out int __state)
    {
        __state = -1;
        if (_running || !SplitAccess.Active || SplitAccess.Count < 2) return;
        __state = (int)_cur.GetValue(null);
        _running = true;
        for (int seat = 2; seat <= SplitAccess.Count; seat++)
        {
            _enter.Invoke(null, new object[] { seat });
            try { __originalMethod.Invoke(__instance, null); }
            catch (TargetInvocationException e)
            {
                // As in the game, one behaviour's exception doesn't stop the next call.
                if (_reported.Add(__originalMethod))
                    Plugin.Log.LogError($"{__originalMethod.DeclaringType.FullName}.{__originalMethod.Name} for player {seat}: {e.InnerException}");
            }
        }
        _enter.Invoke(null, new object[] { 1 });
    }

    static Exception Seats_Finalizer(Exception __exception, int __state)
    {
        if (__state >= 0)
        {
            _running = false;
            _enter.Invoke(null, new object[] { __state });
        }
        return __exception;
    }

    // Root overlay canvases holding a wrapped mod's component go on player 1's camera, as do those put on a
    // camera here before once that camera is gone.
    internal static void FitModCanvases()
    {
        var cams = SplitAccess.Cams;
        var cam = cams != null && cams.Length > 1 ? cams[1] : null;
        if (cam == null || _wrapped.Count == 0) return;
        foreach (var c in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (c == null || !c.isRootCanvas) continue;
            if (c.renderMode != RenderMode.ScreenSpaceOverlay && !(_fitted.Contains(c) && c.worldCamera == null)) continue;
            if (!c.GetComponentsInChildren<MonoBehaviour>(true).Any(b => b != null && _wrapped.Contains(b.GetType().Assembly))) continue;
            c.renderMode = RenderMode.ScreenSpaceCamera;
            c.worldCamera = cam;
            // Close to the camera, so the world doesn't hide the HUD.
            c.planeDistance = cam.nearClipPlane + 0.05f;
            _fitted.Add(c);
            Plugin.Log.LogInfo($"Other mods: {c.name} is on player 1's view.");
        }
    }
}
