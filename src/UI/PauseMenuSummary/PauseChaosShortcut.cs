using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SuperBattleGolfChaosMod.UI.PauseMenuSummary
{
    /// <summary>
    /// Adds a "Chaos Mod" button to the pause menu that opens the match setup on the rules
    /// tab and scrolls to the mod's own section.
    /// </summary>
    public static class PauseChaosShortcut
    {
        private const string ButtonName = "Chaos Mod Shortcut Button";
        private static readonly Color Purple = new Color(0.40f, 0.20f, 0.60f, 1f);

        internal static void Add(PauseMenu menu)
        {
            try
            {
                if (menu == null || menu.menuButtonContainer == null)
                    return;

                // This stops a second button from being added if Add runs again on the same menu.
                if (menu.menuButtonContainer.transform.Find(ButtonName) != null)
                    return;

                // The new button is a copy of the Match setup button, found by the method it
                // calls rather than by its label, and placed right after it.
                Button matchSetupButton = null;

                foreach (Button button in menu.menuButtonContainer.GetComponentsInChildren<Button>(true))
                {
                    // Only listeners set in the editor are checked, matched by method name.
                    for (int i = 0; i < button.onClick.GetPersistentEventCount(); i++)
                        if (button.onClick.GetPersistentMethodName(i) == "OpenMatchSetup")
                            matchSetupButton = button;

                    if (matchSetupButton != null)
                        break;
                }

                if (matchSetupButton == null)
                {
                    Debug.LogWarning("[ChaosMod] Couldn't find the Match setup button for the shortcut.");
                    return;
                }

                // Passing false keeps the copy's local layout values under the same parent.
                GameObject clone = UnityEngine.Object.Instantiate(matchSetupButton.gameObject, matchSetupButton.transform.parent, false);
                clone.name = ButtonName;
                clone.transform.SetSiblingIndex(matchSetupButton.transform.GetSiblingIndex() + 1);

                // The copied LocalizeStringEvent would overwrite the text set below.
                foreach (Component c in clone.GetComponentsInChildren<Component>(true))
                    if (c != null && c.GetType().Name == "LocalizeStringEvent")
                        UnityEngine.Object.DestroyImmediate(c);

                TMPro.TMP_Text text = clone.GetComponentInChildren<TMPro.TMP_Text>(true);
                if (text != null)
                    text.text = "<color=#" + ColorUtility.ToHtmlStringRGB(Purple) + ">Chaos Mod</color>";

                Button chaos = clone.GetComponent<Button>();
                // A fresh event drops the copied editor call to OpenMatchSetup. AddListener alone
                // would leave that call in place.
                chaos.onClick = new Button.ButtonClickedEvent();
                chaos.onClick.AddListener(() => Open(menu));

                // Moving through the menu uses the game's own button list.
                Traverse.Create(menu).Field("allButtons").SetValue(menu.menuButtonContainer.GetComponentsInChildren<Button>(true));

                // Let the menu work out its button offsets again with the new one included.
                try
                {
                    Traverse.Create(menu).Method("UpdateButtonOffsets").GetValue();
                }
                catch
                {
                }

                menu.StartCoroutine(FitButtons(menu));
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[ChaosMod] Couldn't add the Chaos Mod shortcut: {e.Message}");
            }
        }

        /// <summary>
        /// More buttons means less space for each. Once the container is shown, if the buttons
        /// run below a small margin at the bottom of the screen, the group is scaled down around
        /// its own top, but no smaller than 0.6 of its size.
        /// </summary>
        private static System.Collections.IEnumerator FitButtons(PauseMenu menu)
        {
            RectTransform box = menu.menuButtonContainer.transform as RectTransform;

            if (box == null)
                yield break;

            // Layout isn't computed while the container is inactive, so this waits for it to be
            // shown and then one frame more.
            while (!box.gameObject.activeInHierarchy)
                yield return null;

            yield return null;
            Canvas.ForceUpdateCanvases();

            Canvas canvas = box.GetComponentInParent<Canvas>();
            // Screen-space overlay canvases need a null camera for screen conversion.
            Camera cam = (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay) ? canvas.worldCamera : null;

            float top = float.MinValue;
            float bottom = float.MaxValue;
            Vector3[] corners = new Vector3[4];

            foreach (Button button in box.GetComponentsInChildren<Button>(false))
            {
                ((RectTransform)button.transform).GetWorldCorners(corners);
                top = Mathf.Max(top, RectTransformUtility.WorldToScreenPoint(cam, corners[1]).y);
                bottom = Mathf.Min(bottom, RectTransformUtility.WorldToScreenPoint(cam, corners[0]).y);
            }

            float margin = Screen.height * 0.02f;

            // Exits when the buttons already end above the margin, or when no button was found and
            // top stays at its minimum.
            if (bottom >= margin || top <= bottom)
                yield break;

            // With top 400, bottom -50 and a margin of 20, the factor is 380 / 450 = 0.84.
            float factor = Mathf.Clamp((top - margin) / (top - bottom), 0.6f, 1f);

            box.GetWorldCorners(corners);
            Vector3 topBefore = corners[1];

            box.localScale = box.localScale * factor;

            box.GetWorldCorners(corners);
            // Shifts the box so its top-left corner stays where it was before scaling.
            box.position += topBefore - corners[1];
        }

        private static void Open(PauseMenu menu)
        {
            try
            {
                menu.OpenMatchSetup();

                MatchSetupMenu setup = menu.matchSetupMenu;
                if (setup == null)
                    return;

                GameObject rulesTab = setup.rulesTab != null ? setup.rulesTab.gameObject : null;

                // The tabs hold plain references to their panels, so the tab whose panel is,
                // contains or sits inside the rules tab is the one selected.
                foreach (MenuTabs tabs in setup.GetComponentsInChildren<MenuTabs>(true))
                {
                    for (int i = 0; i < tabs.tabs.Length; i++)
                    {
                        GameObject tab = tabs.tabs[i];

                        // A tab is matched if its panel is the rules tab, contains it, or sits
                        // inside it.
                        if (tab != null && rulesTab != null && (tab == rulesTab || rulesTab.transform.IsChildOf(tab.transform) || tab.transform.IsChildOf(rulesTab.transform)))
                        {
                            tabs.SelectTab(i);
                            // This ends only the inner loop. Every MenuTabs under the setup is
                            // still checked.
                            break;
                        }
                    }
                }

                // Scroll to the mod's header once the tab has had time to lay itself out.
                if (rulesTab != null)
                    menu.StartCoroutine(ScrollToChaos(rulesTab));
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[ChaosMod] Chaos Mod shortcut failed: {e.Message}");
            }
        }

        private static System.Collections.IEnumerator ScrollToChaos(GameObject rulesTab)
        {
            // Wait two frames so the tab's own scroll position is set before ours.
            yield return null;
            yield return null;

            Transform header = null;

            foreach (Transform t in rulesTab.GetComponentsInChildren<Transform>(true))
            {
                // Depends on a child named exactly "Chaos Mod Header" somewhere under the rules
                // tab.
                if (t.name == "Chaos Mod Header")
                {
                    header = t;
                    break;
                }
            }

            if (header == null)
                yield break;

            ScrollRect sr = header.GetComponentInParent<ScrollRect>();

            if (sr == null || sr.content == null)
                yield break;

            Canvas.ForceUpdateCanvases();

            RectTransform content = sr.content;
            RectTransform viewport = sr.viewport != null ? sr.viewport : sr.transform as RectTransform;

            // How far the header is below the top of the content, in the content's own units.
            Vector3[] corners = new Vector3[4];
            content.GetWorldCorners(corners);
            float contentTop = content.InverseTransformPoint(corners[1]).y;

            ((RectTransform)header).GetWorldCorners(corners);
            float headerTop = content.InverseTransformPoint(corners[1]).y;

            float scrollable = content.rect.height - viewport.rect.height;
            // Content that fits the viewport has nothing to scroll.
            if (scrollable <= 0f)
                yield break;

            // Leave a little room above the header. Normalized position 1 is the top of the
            // content.
            float fromTop = contentTop - headerTop - 10f;
            // With 1000 units scrollable and the header 250 below the top, the position is 1 -
            // 0.25 = 0.75.
            sr.verticalNormalizedPosition = Mathf.Clamp01(1f - fromTop / scrollable);
        }
    }
}
