/*
 * Entry point of the add-on. Awake binds all settings, then patches guest support first. Only when
 * the split mod is found does it install the split-specific patches and a persistent driver
 * object. NameFor and SetName read and write the per-seat name settings, which are used when
 * guests are created and on the join screen.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Photon.Pun;
using Photon.Realtime;

namespace SplitScreenPlus
{
    // Add-on to the "PEAK Local Split Screen" mod: keyboard and mouse player, two monitors,
    // player names, other mods' compatibility and adding split-screen players to online games.
    // Friends' split-screen players show up even without the split mod installed.
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("peak.splitscreen", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.valronia.peak.splitscreenplus";
        public const string Name = "Split Screen Plus";
        public const string Version = "0.7.0";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> KeyboardPlayer1, TwoMonitors, CompatOn;
        internal static ConfigEntry<string> TwoMonitorKey, AddPlayersKey, CompatSkip;
        // Names for split-screen players 2..4 (index 1 unused). Also editable on the join screen.
        static readonly ConfigEntry<string>[] _names = new ConfigEntry<string>[5];
        /// <summary>
        /// The shared Harmony instance, created with Guid as its id and passed to every Patch call.
        /// </summary>
        internal static Harmony H;

        /// <summary>
        /// Returns an empty string for seats outside 2 to 4 or unbound ones, which
        /// Online.Begin_Prefix treats as blank and replaces with the host-based default.
        /// </summary>
        internal static string NameFor(int seat)
        {
            if (seat < 2 || seat > 4 || _names[seat] == null) return "";
            return _names[seat].Value;
        }
        // Stores a player's name, trimmed.
        internal static void SetName(int seat, string v)
        {
            // Out-of-range seats are ignored; null is stored as an empty string.
            if (seat >= 2 && seat <= 4 && _names[seat] != null) _names[seat].Value = (v ?? "").Trim();
        }

        void Awake()
        {
            Log = Logger;
            // Settings are bound before any patching, so hooks can read their values from the
            // start.
            KeyboardPlayer1 = Config.Bind("Keyboard and Mouse", "Enabled", true, "On the split-screen join screen, press Space to join as player 1 with keyboard and mouse (Enter = Start, Left/Right arrows = pick layout). Join with the keyboard first so it is player 1.");
            TwoMonitors = Config.Bind("Two Monitors", "Enabled", false, "Start split screen on two monitors by default (also a switch on the setup screen). 2 players: a monitor each; 3: player 1 on the main monitor, 2 + 3 share the other; 4: two per monitor.");
            TwoMonitorKey = Config.Bind("Two Monitors", "ToggleKey", "Home", "Key that switches two-monitor mode on/off during a game (Unity Input System key name, e.g. Home, End, PageUp).");
            // The default names are Player 2 to Player 4, which the online code also treats as no
            // name given.
            for (int s = 2; s <= 4; s++)
                _names[s] = Config.Bind("Names", "Player" + s, "Player " + s, "Name for split-screen player " + s + " (also editable on the join screen).");
            AddPlayersKey = Config.Bind("Online", "AddPlayersKey", "Insert", "In an online game's airport, this key (or the pause menu's 'Add split-screen players' button) opens the join screen to add players on this PC to the game. Unity Input System key name.");
            CompatOn = Config.Bind("Other Mods", "Enabled", true, "Make other mods' HUD and player code work per player (e.g. PeakStatsEx teammate bars on the right screen).");
            CompatSkip = Config.Bind("Other Mods", "Skip", "TrueFinalAscent,SevenAmulets", "Comma-separated parts of mod file names to leave alone.");

            H = new Harmony(Guid);

            // Before anything split-specific, so friends' split-screen players show up
            // even if the split mod isn't installed.
            try { Guests.Patch(H); }
            catch (Exception e) { Log.LogError("Split-screen guests: " + e); }

            // Init locates the split mod's types; Online.Patch uses the type it stores, so this
            // must come before the split patches.
            if (!SplitAccess.Init())
            {
                Log.LogWarning("PEAK Local Split Screen isn't installed (or is a different version): " +
                               "friends' split-screen players will still show up, but you can't split your own screen.");
                return;
            }
            KeyboardMouse.Patch(H);
            TwoScreens.Patch(H);
            // Other-mod compatibility is set up only when it is enabled in config.
            if (CompatOn.Value) ModCompat.Init(H);
            TfaPlayers.Patch(H);
            JoinScreen.Patch(H);
            InputPrompts.Patch(H);
            Online.Patch(H);            // add players to an online game
            SplitFixes.Patch(H);
            PauseButton.Patch(H);       // "Add split-screen players" in the pause menu

            // A hidden object that survives scene loads carries the two-monitor driver.
            var go = new GameObject("SplitScreenPlus");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<TwoScreens.Driver>();

            Log.LogInfo($"{Name} {Version} loaded. Keyboard player 1: {KeyboardPlayer1.Value}. " +
                             $"Two monitors: {TwoMonitors.Value} ({Display.displays.Length} display(s) found, {TwoMonitorKey.Value} toggles).");
        }
    }
}
