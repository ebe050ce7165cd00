using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SuperBattleGolfChaosMod.UI.PauseMenuSummary
{
	/// <summary>
	/// Writes the live settings into the Rules section of the pause menu, on cards copied from
	/// the game's own rules card template and placed after the game's cards.
	///
	/// What a setting contributes is decided by the IPauseSummaryLines providers registered
	/// here. A provider that returns nothing adds no line.
	/// </summary>
	public static class PauseRulesSummary
    {
        /// <summary>
        /// The most rows one card is filled with before the rest goes onto another card.
        /// </summary>
        private const int MaxLines = 6;

        /// <summary>
        /// Lines longer than this many characters are counted as taking two rows.
        /// </summary>
        private const int WrapChars = 41;

        private class Group
        {
            public string Title;
            public List<IPauseSummaryLines> Providers;
        }

        /// <summary>
        /// Which section each provider is reported under. A group is just a title like
        /// "CHAOS MOD" with the providers it sums up.
        /// </summary>
        static readonly List<Group> Groups = new List<Group>()
        {
            new Group { Title = "CHAOS MOD", Providers = new List<IPauseSummaryLines>()
            {
                new HoleSizePauseLines(),
                new WanderingHolePauseLines(),
                new ChangingWindsPauseLines(),
                new SpawnAdvantagePauseLines(),
                new ItemGiftingPauseLines(),
            } },
            new Group { Title = "RANDOM EVENTS", Providers = new List<IPauseSummaryLines>()
            {
                new RandomEventsPauseLines(),
            } },
        };

        // Cards made here from the game's template, kept between openings of the same menu.
        private static readonly List<GameObject> cards = new List<GameObject>();
        private static PauseMenu cardOwner;

        /// <summary>
        /// Asks the open pause menu to rebuild its rules, which runs the update below as well.
        /// </summary>
        public static void Refresh()
        {
            try
            {
                if (SingletonBehaviour<PauseMenu>.HasInstance)
                    SingletonBehaviour<PauseMenu>.Instance.UpdateRules();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs right after the game's own UpdateRules, so the mod's cards are written every
        /// time the game refreshes its rules.
        ///
        /// To add a summary: a class with IPauseSummaryLines registered in Groups.
        /// </summary>
        internal static void AfterGameUpdate(PauseMenu menu)
        {
            try
            {
                // One entry per card: a title and the lines that go on it.
                List<KeyValuePair<string, string>> entries = new List<KeyValuePair<string, string>>();

                foreach (Group group in Groups)
                {
                    // The group's lines and how many rows each is expected to take.
                    List<string> loose = new List<string>();
                    List<int> weights = new List<int>();

                    foreach (IPauseSummaryLines provider in group.Providers)
                    {
                        IEnumerable<KeyValuePair<string, string>> items = null;

                        try
                        {
                            items = provider.GetLines();
                        }
                        catch
                        {
                            continue;
                        }

                        if (items == null)
                            continue;

                        try
                        {
                            foreach (KeyValuePair<string, string> item in items)
                            {
                                loose.Add(item.Key + " " + GameManager.UiSettings.ApplyColorTag(item.Value, TextHighlight.Secondary));
                                // Length is measured before the color tag is added, so the markup
                                // doesn't count. A 20-character key, a space and a 25-character
                                // value make 46 characters, which is over 41 and weighs 2.
                                weights.Add(item.Key.Length + 1 + item.Value.Length > WrapChars ? 2 : 1);
                            }
                        }
                        catch
                        {
                            // A provider that fails partway keeps the lines it already gave.
                        }
                    }

                    for (int from = 0; from < loose.Count;)
                    {
                        int cells = 0;
                        int to = from;

                        // The to == from test puts at least one line on each card, so the loop
                        // always moves on. Weights 2,2,1,2 give one card of 5 rows, and the last
                        // line starts a second card.
                        while (to < loose.Count && (to == from || cells + weights[to] <= MaxLines))
                        {
                            cells += weights[to];
                            to++;
                        }

                        string body = string.Join("\n", loose.GetRange(from, to - from).ToArray());
                        entries.Add(new KeyValuePair<string, string>(group.Title, body));

                        from = to;
                    }
                }

                // Cards are kept between openings. The menu object goes when the level does.
                if (cardOwner != menu)
                {
                    cards.Clear();
                    cardOwner = menu;
                }

                // Destroyed cards compare equal to null in Unity and are dropped here.
                cards.RemoveAll(card => card == null);

                while (cards.Count < entries.Count)
                {
                    GameObject card = UnityEngine.Object.Instantiate(menu.rulesTemplate, menu.rulesTemplate.transform.parent);
                    card.name = "Chaos Mod Rules Card " + (cards.Count + 1);

                    foreach (Component component in card.GetComponentsInChildren<Component>(true))
                    {
                        // The copied localization component would write the template's text back
                        // over these cards.
                        if (component != null && component.GetType().Name == "LocalizeStringEvent")
                            UnityEngine.Object.DestroyImmediate(component);
                    }

                    cards.Add(card);
                }

                for (int i = 0; i < cards.Count; i++)
                {
                    GameObject card = cards[i];
                    bool used = i < entries.Count;

                    // Cards beyond the current entries are hidden rather than destroyed and are
                    // reused on the next update.
                    card.SetActive(used);

                    if (!used)
                        continue;

                    // Moving each card to the end in order keeps the entries after the game's
                    // cards and in their listed order.
                    card.transform.SetAsLastSibling();
                    // Child 0 of the template is the title and child 1 is the body.
                    card.transform.GetChild(0).GetComponent<TMP_Text>().text = entries[i].Key;
                    card.transform.GetChild(1).GetComponent<TMP_Text>().text = entries[i].Value;
                }

                RecountCards(menu, entries.Count);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ChaosMod] Pause summary update failed: {e.Message}");
            }
        }

        /// <summary>
        /// Counts the game's active cards (allRules) plus the mod's, the way the game does at
        /// the end of UpdateRules, and sets the card widths, scroll steps, padding card and
        /// arrows to match the total.
        /// </summary>
        private static void RecountCards(PauseMenu menu, int ours)
        {
            // allRules is a private field of the game, read by reflection.
            GameObject[] theirs = Traverse.Create(menu).Field("allRules").GetValue<GameObject[]>();

            int total = ours;

            if (theirs != null)
            {
                foreach (GameObject card in theirs)
                    if (card != null && card.activeSelf)
                        total++;
            }

            // Two cards share a view. A width of 1000, padding of 20 and 20, and spacing of 40
            // give (1000 - 40 - 40) / 2 = 460.
            float width = (menu.rulesContainer.rect.width
                - menu.rulesLayoutGroup.padding.left
                - menu.rulesLayoutGroup.padding.right
                - menu.rulesLayoutGroup.spacing) * 0.5f;

            for (int i = 0; i < cards.Count && i < ours; i++)
            {
                if (cards[i] != null)
                    cards[i].GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            }

            // Five cards take ceil(5 / 2) = 3 steps. The odd count then shows the padding card to
            // fill the empty slot.
            menu.scrollViewSnap.SetSteps(Mathf.CeilToInt(total / 2f));
            menu.rulesDummy.SetActive(total % 2 != 0);
            // The padding card is kept after the mod's cards.
            menu.rulesDummy.transform.SetAsLastSibling();
            menu.rulesDummy.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);

            menu.rulesContainer.gameObject.SetActive(total > 0);
            menu.rulesLeftButton.SetActive(total > 2);
            menu.rulesRightButton.SetActive(total > 2);
            menu.rulesCycleLeftButtonPrompt.SetActive(total > 2);
            menu.rulesCycleRightButtonPrompt.SetActive(total > 2);
        }
    }

    [HarmonyPatch(typeof(PauseMenu), nameof(PauseMenu.UpdateRules))]
    internal static class PauseMenuUpdateRulesPatch
    {
        /// <summary>
        /// Runs after every game call to UpdateRules, including the ones made by Refresh.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(PauseMenu __instance)
        {
            PauseRulesSummary.AfterGameUpdate(__instance);
        }
    }
}
