/*
 * Fits overlay canvases to one area of the screen. MainOnly.Tick runs at most every 0.2 seconds,
 * moving canvas children under a wrapper and recording what it moved so that UnwrapAll can undo it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SplitScreenPlus;

/// <summary>
/// Moves the children of plain overlay canvases (not the split views' own) into a
/// wrapper laid over the main monitor's area, and moves them back when turned off.
/// </summary>
static class MainOnly {
    /// <summary>Canvases we hold the outside roots of, to undo.</summary>
    static readonly List<Canvas> _wrapped = new List<Canvas>();

    /// <summary>The offset given to each moved non-UI child, to undo.</summary>
    static readonly Dictionary<UnityEngine.Transform, Vector2> _shifted =
        new Dictionary<UnityEngine.Transform, Vector2>();

    /// <summary>
    /// Found by name as a direct child, so later ticks reuse the same wrapper.
    /// </summary>
    const string Wrapper = "SSP_MainMonitor";
    /// <summary>
    /// Earliest unscaled time for the next pass; unscaled time keeps it running when the time scale
    /// is zero.
    /// </summary>
    static float _next;

    /// <param name="main">The real monitor's corner and size on the desktop.</param>
    internal static void Tick(bool on, Rect main) {
        if (!on) {
            if (_wrapped.Count > 0) {
                UnwrapAll();
            }
            return;
        }
        if (Time.unscaledTime < _next) {
            return;
        }
        _next = Time.unscaledTime + 0.2f;
        // Collects the canvases of the HUD frames so they are never wrapped.
        HashSet<Canvas> frames = new HashSet<Canvas>();
        System.Collections.IEnumerable all = SplitAccess.HudFrames;
        if (all != null) {
            foreach (object frame in all) {
                Canvas cv = SplitAccess.ReadFrame(frame).canvas;
                if (cv != null) {
                    frames.Add(cv);
                }
            }
        }
        foreach (Canvas c in UnityEngine.Object.FindObjectsByType<Canvas>(
                     FindObjectsInactive.Exclude, FindObjectsSortMode.None)) {
            // Only active root overlay canvases are wrapped, and any canvas with a SplitView child
            // is left alone.
            if (c == null || !c.isRootCanvas || c.renderMode != RenderMode.ScreenSpaceOverlay
                || frames.Contains(c) || c.transform.Find("SplitView") != null) {
                continue;
            }
            Fit(c, main);
        }
        // Unity's equality check is true for destroyed objects, so canvases and transforms
        // destroyed by the game are pruned here; the transform map is only scanned once it holds
        // more than 64 entries.
        _wrapped.RemoveAll(c => c == null);
        if (_shifted.Count > 64) {
            List<UnityEngine.Transform> dead = new List<UnityEngine.Transform>();
            foreach (UnityEngine.Transform u in _shifted.Keys) {
                if (u == null) {
                    dead.Add(u);
                }
            }
            foreach (UnityEngine.Transform u in dead) {
                _shifted.Remove(u);
            }
        }
    }

    /// <summary>
    /// Puts the canvas's children under the wrapper, fits the wrapper to the given
    /// area and shifts non-UI children by half the wrapper's size.
    /// </summary>
    static void Fit(Canvas cv, Rect r) {
        RectTransform w = cv.transform.Find(Wrapper) as RectTransform;
        if (w == null) {
            GameObject go = new GameObject(Wrapper, typeof(RectTransform));
            w = go.GetComponent<RectTransform>();
            w.SetParent(cv.transform, false);
            _wrapped.Add(cv);
        }
        Vector2 screen = new Vector2(Screen.width, Screen.height);
        // The rect is used as screen fractions. For example, a 3840x1080 screen with r = (0, 0,
        // 0.5, 1) gives a target of 1920x1080.
        Vector2 target = new Vector2(r.width * screen.x, r.height * screen.y);
        CanvasScaler s = cv.GetComponent<CanvasScaler>();
        float rootScale = ScaleFor(s, screen);
        float wrapScale = ScaleFor(s, target);
        // The wrapper size is in the units the scaler would use at the target size. With a
        // 1920x1080 reference and match 0.5, the root scale is about 1.414 and the wrap scale is
        // 1, so half is (960, 540) and the local scale is about 0.707.
        Vector2 half = target / wrapScale * 0.5f;
        // Children are copied first because reparenting while enumerating would change the
        // collection.
        List<UnityEngine.Transform> kids = new List<UnityEngine.Transform>();
        foreach (UnityEngine.Transform k in cv.transform) {
            if (k != w) {
                kids.Add(k);
            }
        }
        foreach (UnityEngine.Transform k in kids) {
            k.SetParent(w, false);
            if (!(k is RectTransform)) {
                // The wrapper's pivot is its bottom-left corner, so adding half puts a child at
                // local zero on the wrapper's centre.
                k.localPosition += (Vector3)half;
                _shifted[k] = half;
            }
        }
        // Both anchors sit on one point, so sizeDelta alone sets the wrapper's full size.
        w.anchorMin = w.anchorMax = new Vector2(r.x, r.y);
        w.pivot = Vector2.zero;
        w.anchoredPosition = Vector2.zero;
        w.localScale = Vector3.one * (wrapScale / rootScale);
        w.sizeDelta = half * 2f;
        // If the size changed, children moved earlier get only the difference. For example, going
        // from (960, 540) to (1280, 720) adds (320, 180).
        foreach (UnityEngine.Transform k in w) {
            if (!(k is RectTransform) && _shifted.TryGetValue(k, out Vector2 old))
                if (old != half) { k.localPosition += (Vector3)(half - old); _shifted[k] = half; }
        }
    }

    /// <summary>
    /// The scale factor a CanvasScaler gives a canvas of the given size.
    /// </summary>
    static float ScaleFor(CanvasScaler s, Vector2 size) {
        if (s == null) {
            return 1f;
        }
        // Constant modes give the same factor at any size, so the wrapper's scale ratio stays at
        // 1.
        if (s.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize) {
            return s.scaleFactor;
        }
        Vector2 reference = s.referenceResolution;
        switch (s.screenMatchMode) {
            case CanvasScaler.ScreenMatchMode.Expand:
                return Mathf.Min(size.x / reference.x, size.y / reference.y);
            case CanvasScaler.ScreenMatchMode.Shrink:
                return Mathf.Max(size.x / reference.x, size.y / reference.y);
            default:
                // Blends width and height matching in log2 space. For example, a size of 3840x1080
                // against 1920x1080 gives lw 1 and lh 0, so match 0.5 yields 2^0.5.
                float lw = Mathf.Log(size.x / reference.x, 2f);
                float lh = Mathf.Log(size.y / reference.y, 2f);
                return Mathf.Pow(2f, Mathf.Lerp(lw, lh, s.matchWidthOrHeight));
        }
    }

    /// <summary>
    /// Reverses Fit: children return to the canvas minus their recorded shift, and the wrapper is
    /// destroyed. Clearing both collections means the next enabled tick starts over.
    /// </summary>
    static void UnwrapAll() {
        foreach (Canvas cv in _wrapped) {
            if (cv == null) {
                continue;
            }
            UnityEngine.Transform w = cv.transform.Find(Wrapper);
            if (w == null) {
                continue;
            }
            List<UnityEngine.Transform> kids = new List<UnityEngine.Transform>();
            foreach (UnityEngine.Transform k in w) {
                kids.Add(k);
            }
            foreach (UnityEngine.Transform k in kids) {
                k.SetParent(cv.transform, false);
                if (_shifted.TryGetValue(k, out Vector2 half)) {
                    k.localPosition -= (Vector3)half;
                }
            }
            UnityEngine.Object.Destroy(w.gameObject);
        }
        _wrapped.Clear();
        _shifted.Clear();
    }
}
