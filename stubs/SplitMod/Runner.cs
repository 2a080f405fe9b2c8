// Stand-in for the split-screen mod (namespace PeakSplitScreen): the join screen's
// runner (pads joining, layout choice, launch) and the screen itself.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PeakSplitScreen
{
    public class Runner : MonoBehaviour
    {
        public enum Step { Players = 1, Layout = 2 }

        public static Runner I;
        public List<Gamepad> joined = new List<Gamepad>();
        // true: side by side (the "side" ribbon, d-pad left), false: top and bottom ("stacked", d-pad right)
        public bool vertical = true;
        public Step step = Step.Players;
        public int beganFrame;
        public BaseInputModule menuInput;
        bool _open;

        void Awake()
        {
            I = this;
            menuInput = gameObject.AddComponent<StandaloneInputModule>();
            menuInput.enabled = false;
        }

        void Update()
        {
            if (_open) Pairing();
        }

        // Opens the screen on the players step with nobody joined and side by side picked.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginSetup(object from)
        {
            joined.Clear();
            step = Step.Players;
            vertical = true;
            beganFrame = Time.frameCount;
            _open = true;
            Show();
            Split.Info("Join screen opened" + (from != null ? " from " + from : "") + ".");
        }

        // Each frame while the screen is open: pads join (South), continue or launch (Start), pick the layout
        // (d-pad), launch (South on the layout step) and go back (East).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Pairing()
        {
            if (!_open) return;
            foreach (var d in InputSystem.devices.ToArray())
            {
                if (!_open || Time.frameCount == beganFrame) break;
                if (d is not Gamepad g) continue;
                bool isIn = joined.Contains(g);
                if (step == Step.Players)
                {
                    if (g.buttonSouth.wasPressedThisFrame && !isIn && joined.Count < 4)
                    {
                        joined.Add(g);
                        Split.Info($"{g.name} joined as player {joined.Count}.");
                    }
                    else if (g.startButton.wasPressedThisFrame && isIn && joined.Count >= 2) Continue();
                    else if (g.buttonEast.wasPressedThisFrame) Close();
                }
                else if (isIn)
                {
                    if (g.dpad.left.wasPressedThisFrame) vertical = true;
                    else if (g.dpad.right.wasPressedThisFrame) vertical = false;
                    else if (g.buttonSouth.wasPressedThisFrame || g.startButton.wasPressedThisFrame) Launch();
                    else if (g.buttonEast.wasPressedThisFrame)
                    {
                        step = Step.Players;
                        beganFrame = Time.frameCount;
                    }
                }
            }
            // Lays the screen out again every frame, so changes made outside this method show too.
            if (_open) Show();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Continue()
        {
            // Four players only have the quarters, so there is no layout to pick: launch straight away.
            if (joined.Count >= 4) { Launch(); return; }
            step = Step.Layout;
            beganFrame = Time.frameCount;
            Show();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Launch()
        {
            Split.Request(new List<Gamepad>(joined), vertical);
            Close();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            _open = false;
            if (SetupScreen.root != null) SetupScreen.root.SetActive(false);
            if (menuInput != null) menuInput.enabled = false;
        }

        void Show() => SetupScreen.Show((int)step, joined, vertical);
    }

    public class Ribbon
    {
        public RectTransform rt;
        public TextMeshProUGUI text;
    }

    public static class SetupScreen
    {
        public static GameObject root;
        public static TMP_FontAsset font;
        public static Ribbon side, stacked, start, back;
        public static Image[] pads = new Image[0];
        public static TextMeshProUGUI sub, hint;

        // Builds the screen once and lays it out: step 1 the joined pads, step 2 the two layouts.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Show(int step, IList<Gamepad> joined, bool vertical)
        {
            if (root == null) Build();
            root.SetActive(true);
            foreach (var p in pads) if (p != null) Object.Destroy(p.gameObject);
            pads = new Image[joined.Count];
            for (int i = 0; i < joined.Count; i++)
            {
                var img = Box(root.transform, "Pad" + (i + 1), new Vector2(-360 + i * 240, 120), new Vector2(200, 120),
                    new Color(.3f, .6f, .9f, 1), $"P{i + 1}\n{joined[i].name}", out _);
                img.gameObject.SetActive(step == 1);
                pads[i] = img;
            }
            bool layout = step == 2;
            side.rt.gameObject.SetActive(layout);
            stacked.rt.gameObject.SetActive(layout);
            Highlight(side, layout && vertical, "SIDE BY SIDE");
            Highlight(stacked, layout && !vertical, "TOP AND BOTTOM");
            start.text.text = layout ? "PLAY" : joined.Count >= 2 ? "START" : "WAITING FOR PLAYERS";
            sub.text = layout ? "PLAYER 1: CHOOSE A LAYOUT" : $"PRESS A TO JOIN ({joined.Count}/4)";
            hint.text = layout ? "LEFT / RIGHT: LAYOUT     A / START: PLAY     B: BACK" : "START: CONTINUE (2+ PLAYERS)     B: BACK";
        }

        static void Build()
        {
            font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = "PeakSplitScreen Font";
            root = new GameObject("PeakSplitScreen Setup", typeof(RectTransform));
            Object.DontDestroyOnLoad(root);
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 500;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            var dim = new GameObject("Dim", typeof(RectTransform));
            dim.transform.SetParent(root.transform, false);
            var drt = (RectTransform)dim.transform;
            drt.anchorMin = Vector2.zero;
            drt.anchorMax = Vector2.one;
            drt.sizeDelta = Vector2.zero;
            dim.AddComponent<Image>().color = new Color(0, 0, 0, .75f);
            side = MakeRibbon("Side", new Vector2(-260, -60), new Vector2(440, 260), "SIDE BY SIDE");
            stacked = MakeRibbon("Stacked", new Vector2(260, -60), new Vector2(440, 260), "TOP AND BOTTOM");
            start = MakeRibbon("Start", new Vector2(300, -400), new Vector2(420, 90), "START");
            back = MakeRibbon("Back", new Vector2(-300, -400), new Vector2(420, 90), "BACK");
            sub = Text(root.transform, "Sub", new Vector2(0, 380), new Vector2(1600, 80), 44);
            hint = Text(root.transform, "Hint", new Vector2(0, -490), new Vector2(1800, 60), 28);
        }

        static Ribbon MakeRibbon(string name, Vector2 pos, Vector2 size, string label)
        {
            var img = Box(root.transform, name, pos, size, new Color(.85f, .55f, .2f, 1), label, out var t);
            return new Ribbon { rt = (RectTransform)img.transform, text = t };
        }

        static GameObject Child(Transform parent, string name, Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return go;
        }

        static Image Box(Transform parent, string name, Vector2 pos, Vector2 size, Color c, string label, out TextMeshProUGUI t)
        {
            var img = Child(parent, name, pos, size).AddComponent<Image>();
            img.color = c;
            img.raycastTarget = false;
            t = Text(img.transform, "Label", Vector2.zero, size, 36);
            t.text = label;
            return img;
        }

        static TextMeshProUGUI Text(Transform parent, string name, Vector2 pos, Vector2 size, float fs)
        {
            var t = Child(parent, name, pos, size).AddComponent<TextMeshProUGUI>();
            t.font = font;
            t.fontSize = fs;
            t.alignment = TextAlignmentOptions.Center;
            return t;
        }

        // The chosen ribbon: opaque, enlarged and its label framed by arrow marks.
        static void Highlight(Ribbon r, bool on, string label)
        {
            r.text.text = on ? $"‹  {label}  ›" : label;
            var img = r.rt.GetComponent<Image>();
            var c = img.color;
            c.a = on ? 1f : .4f;
            img.color = c;
            r.rt.localScale = Vector3.one * (on ? 1.06f : 1f);
        }
    }
}
