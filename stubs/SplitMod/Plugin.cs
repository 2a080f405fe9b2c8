// Stand-in for the split-screen mod (namespace PeakSplitScreen): the BepInEx plug-in,
// which makes the join screen's runner and the mod's per-frame driver.
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PeakSplitScreen
{
    [BepInPlugin("peak.splitscreen", "Local Split Screen (stand-in)", "1.0.0")]
    public class SplitPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            Split.Log = Logger;
            var go = new GameObject("PeakSplitScreen");
            DontDestroyOnLoad(go);
            go.AddComponent<Runner>();
            go.AddComponent<Driver>();
            Logger.LogInfo("Split-screen mod stand-in loaded.");
        }
    }

    // Starts a requested split once a local character exists, keeps player 1 pinned, repairs seats whose pad
    // came back, places the views each frame and stops when asked.
    public class Driver : MonoBehaviour
    {
        int _repair;
        readonly InputDevice[] _lost = new InputDevice[5];

        void OnEnable() => InputSystem.onDeviceChange += OnDevice;
        void OnDisable() => InputSystem.onDeviceChange -= OnDevice;

        void OnDevice(InputDevice d, InputDeviceChange change)
        {
            if (!Split.Active) return;
            for (int s = 1; s <= Split.Count; s++)
            {
                if (change == InputDeviceChange.Removed || change == InputDeviceChange.Disconnected)
                {
                    if (Split.pads[s] == d) _lost[s] = d;
                }
                else if ((change == InputDeviceChange.Added || change == InputDeviceChange.Reconnected) && _lost[s] != null
                         && d is Gamepad g && (_lost[s] == d || _lost[s].name == d.name))
                {
                    Split.pads[s] = g;
                    _lost[s] = null;
                    _repair |= s == 1 ? 2 : 1;
                    return;
                }
            }
        }

        void Update()
        {
            if (Split.requested && !Split.Active && Character.localCharacter != null)
            {
                Split.requested = false;
                if (PhotonNetwork.InRoom && !Net.PreMasterClient())
                {
                    Split.Log?.LogWarning("Split screen: couldn't become the master client; not starting.");
                    return;
                }
                Split.Begin();
            }
            if (!Split.Active) { _repair = 0; System.Array.Clear(_lost, 0, _lost.Length); return; }
            if (Split.stopAsked) { Split.Stop(); return; }
            if (!Split.Player1Pinned()) Split.PinPlayer1();
            if (_repair != 0)
            {
                int who = _repair;
                _repair = 0;
                Split.StartRepair(who);
            }
            Split.ApplyRects();
            if (Split.hudScreen != new Vector2Int(Screen.width, Screen.height)) Split.FitHuds();
        }
    }
}
