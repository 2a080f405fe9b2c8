// Stand-in for the split-screen mod (namespace PeakSplitScreen): the per-seat player
// context, which seat owns a component, and the room step before split screen starts.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Player = Photon.Realtime.Player;

namespace PeakSplitScreen
{
    public static class Ctx
    {
        public static int Cur = 1;
        static int _count;
        static Player[] _players;
        static InputActionAsset[] _actions;

        // The current seat's player.
        public static Player Player => _players != null && Cur < _players.Length ? _players[Cur] : PhotonNetwork.LocalPlayer;

        public static void Begin(int count, Player[] players, InputActionAsset[] actions)
        {
            _count = count;
            _players = players;
            _actions = actions;
            Cur = 1;
        }

        // Runs what follows as that seat: its character is the local one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Enter(int seat)
        {
            Cur = seat;
            if (seat >= 1 && seat < Split.chars.Length && Split.chars[seat] != null)
                Character.localCharacter = Split.chars[seat];
        }
    }

    public static class Owners
    {
        // The seat whose HUD canvas or character holds c, 0 for none.
        public static int Of(Component c)
        {
            if (c == null || !Split.Active) return 0;
            for (var t = c.transform; t != null; t = t.parent)
            {
                foreach (var f in Split.hudFrames)
                    if (f.Item2 != null && f.Item2.transform == t) return f.Item1;
                for (int s = 1; s <= Split.Count && s < Split.chars.Length; s++)
                    if (Split.chars[s] != null && Split.chars[s].transform == t) return s;
            }
            return 0;
        }
    }

    public static class Net
    {
        public static int PreMasterCalls;

        // Split screen starts in a room only when this client is its master client (offline it always is), so
        // the seats' objects are spawned under its authority.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool PreMasterClient()
        {
            PreMasterCalls++;
            bool ok = PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
            Split.Info("Net: master client check " + (ok ? "passed." : "failed."));
            return ok;
        }
    }
}
