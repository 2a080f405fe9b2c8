/*
 * Adds a pause-menu button that adds split-screen players to an online game. Each time the main
 * pause page is enabled, the postfix finds or builds the button next to the invite button. It
 * shows the button only in an open online room while split is off. Clicking it resumes the game
 * and calls Online.OpenSetup.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace SplitScreenPlus
{
    // Pause menu button: adds split-screen players to an online game.
    // Clones the invite-friends button, strips the game's localisation components,
    // puts our own label on it and opens the join screen.
    internal static class PauseButton
    {
        /// <summary>
        /// The clone's object name, which is also how later pause openings find it instead of
        /// cloning it again.
        /// </summary>
        const string Name = "SplitScreenPlus_AddPlayers";

        internal static void Patch(Harmony h)
        {
            var m = AccessTools.Method(typeof(PauseMenuMainPage), "OnEnable");
            // Without an OnEnable method the button is simply not added.
            if (m != null)
                h.Patch(m, postfix: new HarmonyMethod(typeof(PauseButton), nameof(OnEnable_Postfix)));
        }

        static void OnEnable_Postfix(PauseMenuMainPage __instance)
        {
            try
            {
                var invite = Traverse.Create(__instance).Field("m_inviteButton").GetValue<Button>();
                if (invite == null) return;
                var existing = invite.transform.parent.Find(Name);
                // Visibility is decided every time the page opens, so it follows the current room
                // and split state.
                GameObject obj = existing ? existing.gameObject : Build(__instance, invite);
                // only in an open online room, and hidden while split is on
                obj.SetActive(Online.InOnlineRoom && !SplitAccess.Active && PhotonNetwork.CurrentRoom != null
                              && PhotonNetwork.CurrentRoom.IsOpen);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Pause menu button: " + e.Message); }
        }

        static GameObject Build(PauseMenuMainPage page, Button invite)
        {
            // Cloned under the same parent, so it takes the invite button's look and layout.
            var go = UnityEngine.Object.Instantiate(invite.gameObject, invite.transform.parent);
            go.name = Name;
            // below "invite friends"
            go.transform.SetSiblingIndex(invite.transform.GetSiblingIndex() + 1);
            // strip the game's localisation components
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null && mb.GetType().Name.StartsWith("Locali")) UnityEngine.Object.DestroyImmediate(mb);
            // Every text child gets the label, after the localisation components have been
            // removed.
            foreach (var txt in go.GetComponentsInChildren<TMPro.TMP_Text>(true))
                txt.text = "ADD SPLIT-SCREEN PLAYERS";
            // if the parent has a layout group, the buttons stack and our sibling position does the offset
            if (invite.transform.parent.GetComponent<LayoutGroup>() == null
                && go.transform is RectTransform buttonRt && invite.transform is RectTransform inviteRt)
                buttonRt.anchoredPosition = inviteRt.anchoredPosition - new Vector2(0, inviteRt.rect.height * 1.15f);
            // A fresh click event drops the listeners copied from the invite button. Closing the
            // menu is tried first and its failure is ignored, so the setup screen still opens.
            var b = go.GetComponent<Button>();
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(() =>
            {
                try { AccessTools.Method(typeof(PauseMenuMainPage), "OnResumeClicked")?.Invoke(page, null); } catch { }
                Online.OpenSetup();
            });
            return go;
        }
    }
}
