// Another author's plug-in, for the other-mods tests: its behaviour, on an overlay canvas of its own, records the
// local character at each Update. With its setting Test/Drive on (example host runs) it starts offline split
// screen for two pads and logs what each Update saw.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using PeakSplitScreen;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace OtherMod
{
    [BepInPlugin("tests.othermod", "Other Mod", "1.0.0")]
    public class OtherPlugin : BaseUnityPlugin
    {
        bool _drive;

        void Awake()
        {
            var hud = new GameObject("Other Mod HUD");
            DontDestroyOnLoad(hud);
            hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            hud.AddComponent<Recorder>();
            _drive = Config.Bind("Test", "Drive", false).Value;
            if (_drive) Recorder.Log = Logger;
        }

        void Start()
        {
            if (!_drive) return;
            RoomServer.Join(false);
            var me = new GameObject("Me");
            me.SetActive(false);
            me.AddComponent<Character>().characterName = "Me";
            PhotonNetwork.Spawn(me, 1);
            Split.Request(new List<Gamepad> { InputSystem.AddDevice<Gamepad>(), InputSystem.AddDevice<Gamepad>() }, true);
        }
    }

    public class Recorder : MonoBehaviour
    {
        // The local characters seen by the Updates of the last frame.
        public static readonly List<Character> Seen = new List<Character>();
        public static bool Throw;
        internal static ManualLogSource Log;
        int _frame;

        void Update()
        {
            if (_frame != Time.frameCount) { _frame = Time.frameCount; Seen.Clear(); }
            Seen.Add(Character.localCharacter);
            Log?.LogInfo($"frame {_frame}: {Character.localCharacter?.characterName}");
            if (Throw) throw new System.InvalidOperationException("other mod broke");
        }
    }
}
