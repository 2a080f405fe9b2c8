/*
 * Clears an item's override holder just before it is consumed, so an item eaten by a split-screen
 * player is released rather than left held by the remote puppet.
 */
using HarmonyLib;

namespace SplitScreenPlus;

// PEAK keeps a second "held by" character in each item. Some things empty
// the first one but not the second. SplitScreen makes the second one a
// remote puppet, so the empty never lands and the item stays.
// Seen with the chips, which eat the item instead of dropping it the way
// food does.
// Only for split players.
internal static class SplitFixes
{
	internal static void Patch(Harmony h)
	{
		var m = AccessTools.Method(typeof(Item), nameof(Item.Consume));
		if (m != null)
			h.Patch(m, prefix: new HarmonyMethod(typeof(SplitFixes), nameof(Consume_Prefix)));
	}

	private static void Consume_Prefix(Item __instance)
	{
		if (!SplitAccess.Active) return;
		var over  = __instance.overrideHolderCharacter;
		var held  = __instance.trueHolderCharacter;
		// Acts only when both holders are set and differ, and only for the copy this client owns,
		// so regular players and other clients' items are left alone.
		if (over == null || held == null || over == held) return;
		if (!held.refs.view.IsMine) return;
		__instance.overrideHolderCharacter = null;
		Plugin.Log.LogDebug($"Fed {__instance.name}: emptying {held.characterName}'s slot");
	}
}
