/*
 * Copies the local first player's custom properties onto the extra split-screen players and gives
 * them their configured nicknames. A Harmony postfix on Split's Begin renames the players and runs
 * one logged sync. Tick then repeats the sync at most once a second while split-screen is active,
 * so values the first player gains later also reach the others.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using Photon.Realtime;
using Photon.Pun;
using BepInEx.Logging;

namespace SplitScreenPlus;

// TFA pays for each division a player has cleared, and the chef on the
// right tab tells which one. It reads the other players' divisions from
// player properties, and player 1 sets all of them from the account.
// SplitScreen makes the other players stand-ins that player 1 picks, so
// those properties belong to Split's player objects and stay empty.
//
// So this copies whatever player 1 has onto the split players whenever
// they gain new values.
internal static class TfaPlayers
{
	private static readonly string[] GameKeys =
	{ "UserID", "PlatformFamily", "ProductUserID" };
	private static readonly string[] AlwaysSync = { "FAver", "FAmb" };
	private const string ChainLevelKey = "FAbk";
	private static float _next;

	internal static void Patch(Harmony h)
	{
		h.Patch(AccessTools.Method(SplitAccess.Split, "Begin"),
			postfix: new HarmonyMethod(typeof(TfaPlayers), nameof(Begin_Postfix)));
	}

	private static void Begin_Postfix()
	{
		Names();
		Sync(log: true);
	}

	private static void Names()
	{
		var ps = SplitAccess.Players;
		if (ps == null || Online.Active) return;   // online guests were named by Online.Begin_Prefix
		// Seat 1 is skipped, and only seats 2 through Count are renamed, bounded by the array
		// length.
		for (int i = 2; i < ps.Length && i <= SplitAccess.Count; i++)
		{
			var p = ps[i];
			if (p == null) continue;
			var n = Plugin.NameFor(i);
			if (!string.IsNullOrWhiteSpace(n)) p.NickName = n.Trim();
		}
	}

	internal static void Tick()
	{
		if (!SplitAccess.Active || UnityEngine.Time.unscaledTime < _next) return;
		_next = UnityEngine.Time.unscaledTime + 1f;
		Sync(log: false);
	}

	private static void Sync(bool log)
	{
		var ps  = SplitAccess.Players;
		var me  = PhotonNetwork.NetworkingClient?.LocalPlayer;
		// Only the client whose local player is seat 1's actor copies anything.
		if (ps == null || me == null || me.ActorNumber != SplitAccess.ActorOf(1)) return;
		var src = me.CustomProperties;
		if (src == null) return;
		int changed = 0;
		for (int i = 2; i < ps.Length && i <= SplitAccess.Count; i++)
		{
			var p   = ps[i];
			var dst = p?.CustomProperties;
			if (p == null || dst == null) continue;
			foreach (System.Collections.DictionaryEntry e in src)
			{
				var key = e.Key as string;
				if (key == null) continue;
				if (GameKeys.Contains(key) || key == ChainLevelKey) continue;
				// A key the target already has is kept unless it is listed in AlwaysSync. For
				// example, if FAver is present on both it is overwritten, while any other existing
				// key stays as the split player already had it.
				if (!(AlwaysSync.Contains(key) || !dst.ContainsKey(key))) continue;
				if (dst.ContainsKey(key) && Equals(dst[key], e.Value)) continue;
				dst[key] = e.Value;
				changed++;
			}
			// The chain-level key is forced to the int 63 on every split player, and a value
			// stored as any other type is rewritten.
			if (dst.ContainsKey(ChainLevelKey) && dst[ChainLevelKey] is int v && v == 63) continue;
			dst[ChainLevelKey] = 63;
			changed++;
		}
		if (log || changed > 0)
			Plugin.Log.LogInfo($"TFA: split-screen players now carry player 1's True Final Ascent info ({changed} values updated).");
	}
}
