/*
 * Adds a mouse layer on top of the split-screen setup screen, which it reaches by reflection.
 * Patch hooks the screen's Show and the runner's BeginSetup, Continue and Close. On every Show,
 * the postfix builds the extra buttons and name boxes once per new root object. Refresh then
 * repaints them from the step, joined list and layout flag passed in, and KeepFocus drops any
 * selection held outside the screen. Clicks go back into the runner by reflection (Continue,
 * Launch, Close, or writing its vertical field), so the original keeps owning the state.
 * BeginSetup and Close save and restore the EventSystem navigation flag.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SplitScreenPlus
{
    // The split-screen join & layout screen (PeakSplitScreen.SetupScreen), made mouse-friendly.
    // Start, Back and the layout ribbons become clickable buttons, and the screen gets a keyboard &
    // mouse join button, a two-monitors toggle and name boxes. Whenever the original re-lays itself
    // out it calls Show again and we re-apply.
    internal static class JoinScreen
    {
        /// <summary>
        /// Set once in Patch. Every Static lookup reads static fields of this type, so ribbons,
        /// root, font and captions all depend on it being found.
        /// </summary>
        private static Type _setup;
        private static AccessTools.FieldRef<object> _root;  // the built screen
        private static AccessTools.FieldRef<object> _font;  // the original's name-box font
        private static MonoBehaviour _runner;
        /// <summary>
        /// Compared by reference in Show_Postfix. A different root object from the original
        /// triggers a fresh Build, which also re-seeds TwoMonitorsChosen from the config.
        /// </summary>
        private static GameObject _built;                   // SetupScreen root we built our layer into
        private static RectTransform _sideRt;
        private static RectTransform _stackedRt;
        private static RectTransform _startRt;
        private static RectTransform _backRt;
        /// <summary>
        /// A destroyed Unity object compares equal to null, so Open turns false once the root is
        /// destroyed as well as when it is inactive.
        /// </summary>
        internal static bool Open => _built != null && _built.activeInHierarchy;

        // Whether two monitors are chosen on the setup screen. Session state, seeded from the config
        // whenever the screen is built.
        internal static bool TwoMonitorsChosen;

        internal static void Patch(Harmony h)
        {
            _setup = AccessTools.TypeByName("PeakSplitScreen.SetupScreen");
            // Without the screen type none of the four hooks is installed, including the three on
            // the runner.
            if (_setup == null)
            {
                return;
            }

            // A postfix, so our layer is applied after each vanilla layout pass and its caption
            // texts overwrite the vanilla ones.
            h.Patch(AccessTools.Method(_setup, "Show"), postfix: new HarmonyMethod(typeof(JoinScreen), nameof(Show_Postfix)));
            // A prefix, so Continue_Prefix can skip the original Continue by returning false.
            h.Patch(AccessTools.Method(SplitAccess.Runner, "Continue"), prefix: new HarmonyMethod(typeof(JoinScreen), nameof(Continue_Prefix)));
            h.Patch(AccessTools.Method(SplitAccess.Runner, "BeginSetup"), postfix: new HarmonyMethod(typeof(JoinScreen), nameof(BeginSetup_Postfix)));
            h.Patch(AccessTools.Method(SplitAccess.Runner, "Close"), postfix: new HarmonyMethod(typeof(JoinScreen), nameof(Close_Postfix)));
        }

        // -------- runtime nav --------
        private static object Static(string f) => AccessTools.Field(_setup, f)?.GetValue(null);
        /// <summary>
        /// Each ribbon is an object in a static field of the screen type, with instance fields rt
        /// and text read by name. Both helpers return null when the static field is missing or
        /// null.
        /// </summary>
        private static RectTransform RibbonRt(string f) => Static(f) is { } r ? Traverse.Create(r).Field("rt").GetValue<RectTransform>() : null;
        private static TextMeshProUGUI RibbonText(string f) => Static(f) is { } r ? Traverse.Create(r).Field("text").GetValue<TextMeshProUGUI>() : null;

        /// <summary>
        /// Caches the first runner found by type. A destroyed cached runner compares equal to null,
        /// so a new one is searched for on the next call.
        /// </summary>
        private static Traverse Runner()
        {
            if (_runner == null)
            {
                _runner = UnityEngine.Object.FindAnyObjectByType(SplitAccess.Runner) as MonoBehaviour;
            }

            return _runner != null ? Traverse.Create(_runner) : null;
        }

        /// <summary>
        /// Reads the runner's own List object rather than a new list, so JoinKeyboard's Insert
        /// changes the runner's roster directly. Null when no runner exists.
        /// </summary>
        private static List<Gamepad> Joined() => Runner()?.Field("joined").GetValue<List<Gamepad>>();
        // The original's own screen state, so our footnotes follow which of the two screens
        // (players / layout) is showing.
        internal static int Step() => Runner() is { } r ? Convert.ToInt32(r.Field("step").GetValue()) : 0;

        /// Re-applied whenever the original (re-)lays itself out; builds our layer once per screen object.
        private static void Show_Postfix(int step, IList<Gamepad> joined, bool vertical)
        {
            // Any exception is logged instead of thrown, so a failure here never breaks the
            // original Show.
            try
            {
                var root = Static("root") as GameObject;
                if (root == null)
                {
                    return;
                }

                // Build runs only for a root we have not seen. Later Show calls only Refresh, so
                // buttons and name boxes are never duplicated on the same screen.
                if (_built != root)
                {
                    Build(root);
                }

                Refresh(step, joined, vertical);
                KeepFocus(root);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Join screen: " + e.Message);
            }
        }

        /// While the screen is up the menu input module is enabled and EventSystem navigation
        /// events are switched off, so they don't move the selection; the flag is restored on close.
        private static bool? _navWas;

        /// <summary>
        /// __instance is the runner. Its menuInput module is switched on, and navigation is
        /// switched off.
        /// </summary>
        private static void BeginSetup_Postfix(object __instance)
        {
            try
            {
                if (Traverse.Create(__instance).Field("menuInput").GetValue<BaseInputModule>() is { } m)
                {
                    m.enabled = true;
                }

                if (EventSystem.current is { } es)
                {
                    // ??= saves the flag only on the first BeginSetup since the last Close. A
                    // repeated BeginSetup therefore can't store the already-false value and lose
                    // the original setting.
                    _navWas ??= es.sendNavigationEvents;
                    es.sendNavigationEvents = false;
                    // Clears any selection left over from the previous menu, so no control starts
                    // out highlighted.
                    es.SetSelectedGameObject(null);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Join screen input: " + e.Message);
            }
        }

        private static void Close_Postfix()
        {
            // Restores only when a value was saved. Clearing it afterwards lets the next
            // BeginSetup save afresh.
            if (EventSystem.current is { } es && _navWas.HasValue)
            {
                es.sendNavigationEvents = _navWas.Value;
            }

            _navWas = null;
        }

        /// <summary>
        /// Created in Build as clones under the ribbons' parent. Refresh dereferences them without
        /// null checks, so it relies on Build having run first.
        /// </summary>
        private static GameObject _kbButton, _twoButton; // ours (we own their lifetime)
        private static TextMeshProUGUI _kbText, _twoText;

        /// <summary>
        /// The clones are made after the back and side ribbons already got their Button from
        /// Clickable. That is why CloneRibbon strips the copied Button and Clickable then adds a
        /// fresh one.
        /// </summary>
        private static void Build(GameObject root)
        {
            _built = root;
            TwoMonitorsChosen = Plugin.TwoMonitors.Value; // fresh session state

            // Our buttons need a raycaster on the screen's canvas to receive clicks.
            if (root.GetComponent<GraphicRaycaster>() == null)
            {
                root.AddComponent<GraphicRaycaster>();
            }

            // The dim catches clicks on empty screen so they don't fall through.
            if (root.transform.Find("Dim")?.GetComponent<Image>() is { } dim)
            {
                dim.raycastTarget = true;
            }

            _sideRt = RibbonRt("side");
            _stackedRt = RibbonRt("stacked");
            _startRt = RibbonRt("start");
            _backRt = RibbonRt("back");

            Clickable(_startRt, OnStart);
            // Back calls the runner's Close, which in turn triggers Close_Postfix and restores
            // navigation.
            Clickable(_backRt, () => Runner()?.Method("Close").GetValue());

            // The layout ribbons choose the layout while on the setup screen.
            Clickable(_sideRt, () => Choose(vertical: true));
            Clickable(_stackedRt, () => Choose(vertical: false));

            // Keyboard & mouse join button and the two-monitors toggle, cloned from the ribbons.
            _kbButton = CloneRibbon(_backRt, "JoinKeyboard", new Vector2(0, -255), new Vector2(640, 72), out _kbText);
            Clickable(_kbButton.GetComponent<RectTransform>(), JoinKeyboard);

            _twoButton = CloneRibbon(_sideRt, "TwoMonitors", new Vector2(610, -255), new Vector2(380, 76), out _twoText);
            // Flips only on the setup screen (step 2). Refresh turns the flag into the button's
            // look and label.
            Clickable(_twoButton.GetComponent<RectTransform>(), () => { if (Step() == 2) TwoMonitorsChosen = !TwoMonitorsChosen; });

            // Name boxes for players 2..4, stacked on the right.
            var font = Static("font") as TMP_FontAsset;
            // Seats 2 to 4 only; seat 1 gets no box. The y position is 185 - (i - 1) * 102, so
            // seat 2 sits at 83, seat 3 at -19 and seat 4 at -121.
            for (var i = 2; i <= 4; i++)
            {
                _names[i] = NameBox(root.transform, i, new Vector2(590, 185 - (i - 1) * 102), font);
            }
        }

        /// Makes a rect clickable: raycast on, a plain Button that runs onClick.
        private static void Clickable(RectTransform rt, Action onClick)
        {
            if (rt == null)
            {
                return;
            }

            // Vanilla ribbon images may not receive raycasts, so the Button would never see a
            // click without this.
            if (rt.GetComponent<Image>() is { } img)
            {
                img.raycastTarget = true;
            }

            // Reuses an existing Button. RemoveAllListeners drops runtime listeners from earlier
            // Builds, so each click runs only the newest onClick. Navigation None stops keyboard
            // or pad navigation from selecting it.
            var button = rt.GetComponent<Button>() ?? rt.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                // A throwing handler is logged, so one failed click doesn't propagate out of the
                // button's onClick handler.
                try { onClick(); } catch (Exception e) { Plugin.Log.LogWarning("Join screen click: " + e.Message); }
            });
        }

        /// Clones a vanilla ribbon (same sprite/font) to a new position and size, without its Button.
        private static GameObject CloneRibbon(RectTransform src, string name, Vector2 pos, Vector2 size, out TextMeshProUGUI text)
        {
            // Created under the source's parent, so the clone shares its canvas and anchors, and
            // pos is measured in the same space.
            var go = UnityEngine.Object.Instantiate(src.gameObject, src.parent);
            go.name = name;
            var rt = go.GetComponent<RectTransform>();
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            // The clone copies the source's current scale. Resetting it matters because Refresh
            // later scales the two-monitor button to 1.06.
            rt.localScale = Vector3.one;
            var button = go.GetComponent<Button>();
            if (button)
            {
                // DestroyImmediate, not Destroy: a deferred destroy would leave the old Button in
                // place, and Clickable's GetComponent in the same frame would reuse it.
                UnityEngine.Object.DestroyImmediate(button);
            }

            // true also searches inactive children, so the label is found even if it is currently
            // hidden.
            text = go.GetComponentInChildren<TextMeshProUGUI>(true);
            return go;
        }

        /// A name box for one player: light background, the screen's font, a placeholder.
        private static TMP_InputField NameBox(Transform parent, int seat, Vector2 pos, TMP_FontAsset font)
        {
            var box = new GameObject("Name" + seat, typeof(RectTransform), typeof(Image));
            // The box stays inactive while its parts are assembled. The input field is added and
            // wired before the object is enabled at the end.
            box.SetActive(false);
            box.transform.SetParent(parent, false);
            var boxRt = box.GetComponent<RectTransform>();
            boxRt.anchoredPosition = pos;
            boxRt.sizeDelta = new Vector2(300, 64);
            box.GetComponent<Image>().color = new Color(0.99f, 0.97f, 0.95f, 0.92f);

            // RectMask2D clips the text to this area. The offsets inset it 14 px left and right
            // and 6 px top and bottom, so a 300x64 box gives a 272x52 text area.
            var area = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
            area.transform.SetParent(box.transform, false);
            var areaRt = area.GetComponent<RectTransform>();
            areaRt.anchorMin = Vector2.zero;
            areaRt.anchorMax = Vector2.one;
            areaRt.offsetMin = new Vector2(14, 6);
            areaRt.offsetMax = new Vector2(-14, -6);

            // Builds a text child that stretches to fill the text area. It is used for both the
            // typed text and the placeholder, which differ only in alpha.
            TextMeshProUGUI Child(string n, Color c)
            {
                var t = new GameObject(n, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                t.transform.SetParent(area.transform, false);
                var crt = (RectTransform)t.transform;
                crt.anchorMin = Vector2.zero;
                crt.anchorMax = Vector2.one;
                crt.sizeDelta = Vector2.zero;
                if (font)
                {
                    t.font = font;
                }

                t.fontSize = 30;
                t.color = c;
                t.alignment = TextAlignmentOptions.MidlineLeft;
                t.enableWordWrapping = false;
                return t;
            }

            var txt = Child("Text", new Color(0.17f, 0.12f, 0.1f));
            var ph = Child("Placeholder", new Color(0.17f, 0.12f, 0.1f, 0.45f));
            ph.text = $"Player {seat}'s name";

            var input = box.AddComponent<TMP_InputField>();
            input.textViewport = areaRt;
            input.textComponent = txt;
            input.placeholder = ph;
            input.characterLimit = 20;
            // Starts from the saved name. onEndEdit writes back only when editing ends, not on
            // every keystroke.
            input.text = Plugin.NameFor(seat);
            input.onEndEdit.AddListener(v => Plugin.SetName(seat, v));
            input.navigation = new Navigation { mode = Navigation.Mode.None };
            input.onSelect.AddListener(_ => Plugin.Log.LogInfo($"Editing player {seat}'s name"));

            input.fontAsset = font;
            input.pointSize = 30;
            input.caretColor = new Color(0.17f, 0.12f, 0.1f);
            input.customCaretColor = true;
            input.selectionColor = new Color(0.46f, 0.27f, 0.66f, 0.35f);

            box.SetActive(true);
            return input;
        }

        /// <summary>
        /// Indexed by seat number, so slots 0 and 1 stay null and seat 4 fits at index 4.
        /// </summary>
        private static readonly TMP_InputField[] _names = new TMP_InputField[5]; // by seat, 2..4

        /// Updates our buttons, the ribbons, the name boxes and the caption texts for the current
        /// step and players.
        private static void Refresh(int step, IList<Gamepad> joined, bool vertical)
        {
            // Step 2 is the layout screen; any other step is treated as the players screen.
            var setup = step == 2;
            var kbJoined = KeyboardMouse.Pad != null && joined.Contains(KeyboardMouse.Pad);
            // Example: layout screen, 3 joined, 1 monitor gives false, and the stored choice is
            // then cleared. With 2 monitors and 2+ players it is true.
            var twoInSetup = setup && joined.Count >= 2 && TwoScreens.MonitorCount() >= 2;
            if (!twoInSetup && setup)
            {
                // Two monitors don't apply here, so the choice is cleared.
                TwoMonitorsChosen = false;
            }
            var twoMonitors = twoInSetup && TwoMonitorsChosen;

            // Keyboard & mouse button: on the players screen only.
            _kbButton.SetActive(!setup && Plugin.KeyboardPlayer1.Value);
            if (_kbText)
            {
                _kbText.text = kbJoined ? "KEYBOARD & MOUSE JOINED (PLAYER 1)" : "CLICK HERE / PRESS SPACE: KEYBOARD & MOUSE";
            }

            // The layout ribbons show on the setup screen for the player counts that have a card.
            var side = setup && (twoMonitors ? joined.Count >= 3 : joined.Count <= 3);
            if (_sideRt)
            {
                _sideRt.gameObject.SetActive(side);
            }

            if (_stackedRt)
            {
                _stackedRt.gameObject.SetActive(side);
            }

            if (side)
            {
                // Only with two monitors is the stacked ribbon repainted. When vertical is chosen
                // it dims to alpha 0.4 with a plain label; otherwise it is fully opaque and framed
                // by arrow marks.
                if (twoMonitors)
                {
                    var label = "TOP AND BOTTOM";
                    Paint(_stackedRt, vertical ? 0.4f : 1, vertical ? label : $"‹  {label}  ›");
                }
            }

            // The two-monitors toggle: on the setup screen with two monitors and at least two players.
            _twoButton.SetActive(twoInSetup);
            if (twoInSetup)
            {
                if (_twoButton.GetComponent<Image>() is { } bg)
                {
                    var c = bg.color;
                    c.a = twoMonitors ? 1 : 0.45f;
                    bg.color = c;
                }

                // The chosen state is marked by full opacity and a 6% enlargement; off is 0.45
                // alpha at normal size.
                _twoButton.transform.localScale = Vector3.one * (twoMonitors ? 1.06f : 1);
                if (_twoText)
                {
                    _twoText.text = twoMonitors ? "TWO MONITORS: ON" : "TWO MONITORS: OFF";
                }
            }

            // Hide the pad tab of the keyboard & mouse seat.
            if (kbJoined && Static("pads") is Image[] pads)
            {
                // The keyboard seat's index in joined selects the matching pad image. After
                // JoinKeyboard inserted at 0 this is normally 0, and the bounds check guards a
                // short array.
                var p1 = joined.IndexOf(KeyboardMouse.Pad);
                if (p1 >= 0 && p1 < pads.Length && pads[p1])
                {
                    pads[p1].enabled = false;
                }
            }

            for (var i = 2; i <= 4; i++)
            {
                if (_names[i])
                {
                    // Box i shows only when at least i players have joined. For example, 3 joined
                    // shows boxes 2 and 3 and hides box 4.
                    _names[i].gameObject.SetActive(i <= joined.Count);
                }
            }

            var sub = Static("sub") as TextMeshProUGUI;
            var hint = Static("hint") as TextMeshProUGUI;
            // These captions replace the vanilla texts on every Show, picking the wording by
            // screen and by whether an online room is active.
            if (setup)
            {
                if (sub)
                {
                    sub.text = "PLAYER 1: CHOOSE HOW TO SPLIT THE SCREEN";
                }

                if (hint)
                {
                    hint.text = "CLICK YOUR CHOICES, THEN START     ·     ← / →  CHOOSE   SPACE / A  PLAY   ESC / B  BACK";
                }
            }
            else if (Online.InOnlineRoom)
            {
                if (sub)
                {
                    sub.text = "ADDING PLAYERS TO THIS ONLINE GAME     ·     PLAYER 1 = YOU     ·     CONTROLLER PLAYERS: PRESS A TO JOIN";
                }

                if (hint)
                {
                    hint.text = joined.Count >= 2
                        ? "CLICK START WHEN EVERYONE IS IN - THEY JOIN THE GAME AS NEW PLAYERS     ·     ESC / B  BACK"
                        : "PLAYER 1: JOIN FIRST (SPACE FOR KEYBOARD, A FOR CONTROLLER)     ·     TYPE NAMES IN THE BOXES     ·     ESC / B  BACK";
                }
            }
            else
            {
                if (sub)
                {
                    sub.text = "CONTROLLER PLAYERS: PRESS A TO JOIN     ·     KEYBOARD & MOUSE IS ALWAYS PLAYER 1";
                }

                if (hint)
                {
                    hint.text = joined.Count >= 2
                        ? "CLICK START (OR ENTER / START BUTTON) WHEN EVERYONE IS IN     ·     ESC / B  BACK"
                        : "2 TO 4 PLAYERS     ·     TYPE NAMES IN THE BOXES     ·     ESC / B  BACK";
                }
            }
        }

        /// Sets a ribbon's background alpha and its label.
        private static void Paint(RectTransform rt, float alpha, string text)
        {
            if (rt == null)
            {
                return;
            }

            if (rt.GetComponent<Image>() is { } img)
            {
                var c = img.color;
                c.a = alpha;
                img.color = c;
            }

            if (rt.GetComponentInChildren<TextMeshProUGUI>(true) is { } t)
            {
                t.text = text;
            }
        }

        /// While ours is up, no UI outside the screen may hold the EventSystem selection.
        private static void KeepFocus(GameObject root)
        {
            var es = EventSystem.current;
            if (es == null)
            {
                return;
            }

            var cur = es.currentSelectedGameObject;
            // Selections inside our root, such as a focused name box, are kept. Anything outside
            // the screen is deselected.
            if (cur != null && !cur.transform.IsChildOf(root.transform))
            {
                es.SetSelectedGameObject(null);
            }
        }

        /// True while one of the name boxes has keyboard focus.
        internal static bool TypingName()
        {
            // Before Build all slots are null, so this returns false.
            for (var i = 2; i <= 4; i++)
            {
                if (_names[i] && _names[i].isFocused)
                {
                    return true;
                }
            }

            return false;
        }

        /// Start click: players screen → Continue; setup screen → Launch.
        private static void OnStart()
        {
            // Does nothing when no runner or joined list is found.
            if (Joined() is not { } j)
            {
                return;
            }

            if (Step() == 2)
            {
                Launch();
                return;
            }

            // On the players screen fewer than two players does nothing. With four players and two
            // monitors, Continue_Prefix turns this into a jump to the layout screen.
            if (j.Count >= 2)
            {
                Runner()?.Method("Continue").GetValue();
            }
        }

        internal static void Launch()
        {
            Runner()?.Method("Launch").GetValue();
        }

        /// Ribbon clicks while on the setup screen choose the layout.
        private static void Choose(bool vertical)
        {
            if (Step() != 2)
            {
                return;
            }

            // Writes the runner's field directly instead of calling a runner method.
            Runner()?.Field("vertical").SetValue(vertical);
        }

        /// With four players and two monitors, Continue goes straight to the setup screen.
        internal static bool Continue_Prefix(object __instance)
        {
            // Returning true lets the original Continue run. That happens unless exactly four have
            // joined and at least two monitors are present.
            var trav = Traverse.Create(__instance);
            var joined = trav.Field("joined").GetValue<List<Gamepad>>();
            if (joined == null || joined.Count != 4 || TwoScreens.MonitorCount() < 2)
            {
                return true;
            }

            var step = trav.Field("step");
            // step is read as an enum field, so the int 2 is converted to that field's enum type.
            // Step() converts it back with Convert.ToInt32. beganFrame is then set to the current
            // frame, and returning false skips the original Continue.
            step.SetValue(Enum.ToObject(step.GetValueType(), 2));
            trav.Field("beganFrame").SetValue(Time.frameCount);
            return false;
        }

        /// Joins the keyboard & mouse as player 1 while players are still joining.
        internal static void JoinKeyboard()
        {
            var joined = Joined();
            if (joined == null || !Plugin.KeyboardPlayer1.Value || Step() == 2)
            {
                return;
            }

            // EnsurePad may give null. A pad already in the list, or a full roster of four, is
            // refused, so the keyboard can never take a fifth seat or appear twice.
            var pad = KeyboardMouse.EnsurePad();
            if (pad == null || joined.Contains(pad) || joined.Count >= 4)
            {
                return;
            }

            // Inserting at index 0 makes it player 1 and shifts the controller players already
            // joined down one seat.
            joined.Insert(0, pad);
            Plugin.Log.LogInfo("Keyboard & Mouse joined as player 1.");
        }
    }
}
