/*
 * These xUnit tests check two things in a match hosted with World.Host: the chaos rows added to
 * the match setup rules tab, and the chaos cards in the pause menu's rules summary. OpenRules
 * opens setup with the menu's own button, picks tab 1 and climbs from the swing power control to
 * the content that holds the rows. Row and Pair find rows and their buttons by the "Chaos " name
 * prefix, and Cards reads every active summary card as a "title: body" string. The client test
 * changes network and lobby state inside try and puts the host back in finally, so that later
 * tests still run as host.
 */
using System.IO;
using System.Linq;
using Mirror;
using SuperBattleGolfChaosMod;
using SuperBattleGolfChaosMod.UI.MatchSetup;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Holes = HoleSizeMod.Plugin;

namespace ChaosMod.Tests
{
    public class GameMenuTests
    {
        /// <summary>Opens match setup with the pause menu's own button, on its rules tab; returns the card content.</summary>
        static Transform OpenRules()
        {
            // Invoking the button's onClick sends the test through the same path a player's click
            // takes, not a direct call that opens the menu.
            Match.Menu.menuButtonContainer.transform.Find("Match Setup Button").GetComponent<Button>().onClick.Invoke();
            Match.Menu.matchSetupMenu.GetComponentInChildren<MenuTabs>().SelectTab(1);
            // The three parent hops lead from the swing power control up to the content that holds
            // the game's rule boxes and the chaos rows; the box test below treats the second
            // parent as a box.
            return Match.Menu.matchSetupMenu.rulesTab.swingPower.transform.parent.parent.parent;
        }

        /// <summary>
        /// Single throws when no row or more than one row has the name, so a row added twice also
        /// fails. The true argument includes inactive rows.
        /// </summary>
        static T Row<T>(Transform content, string label) where T : Component =>
            content.GetComponentsInChildren<T>(true).Single(c => c.name == "Chaos " + label);

        /// <summary>
        /// No includeInactive argument is passed here, so only active buttons inside the row are
        /// searched.
        /// </summary>
        static Button Pair(Transform content, string label, string choice) =>
            Row<DropdownOption>(content, label).GetComponentsInChildren<Button>().Single(b => b.name == "Chaos " + choice);

        /// <summary>
        /// Only active cards whose name starts with the prefix count, so a card hidden when there
        /// is nothing to show drops out. Child 0 holds the title and child 1 the body.
        /// </summary>
        static string[] Cards() => Match.Menu.rulesContainer.Cast<Transform>()
            .Where(t => t.gameObject.activeSelf && t.name.StartsWith("Chaos Mod Rules Card"))
            .Select(t => t.GetChild(0).GetComponent<TMP_Text>().text + ": " + t.GetChild(1).GetComponent<TMP_Text>().text).ToArray();

        [Fact]
        public void MatchSetupRulesGetChaosRowsThatWriteTheCfg()
        {
            World.Host();
            var content = OpenRules();
            Assert.Equal("<u>Chaos Mod</u>", content.Find("Chaos Mod Header").GetComponent<TMP_Text>().text);
            // There are 15 fixed rows plus one for each random event, and the setup log must
            // report 12 boxes together with that same row count.
            int rows = 15 + RandomEvents.All.Count;
            Assert.Equal(rows, content.GetComponentInChildren<ChaosRulesBinder>().Rows.Count);
            Assert.True(World.Logged("(12 boxes, " + rows + " rows)"));
            var rules = Match.Menu.matchSetupMenu.rulesTab;
            // Every row has to add exactly one tooltip entry. Its Off button has to join grid
            // navigation so that a controller can reach it.
            Assert.Equal(rows, rules.tooltip.tooltips.Count);
            Assert.Contains(rules.GetComponent<GridNavigationGroup>().selectables, s => s.name == "Chaos Off");

            var size = Row<SliderOption>(content, "Hole Size");
            Assert.Equal("4x", size.label.text);
            // The slider is stepped: 2.6 shows as 2.5x and reaches the config as 2.5.
            size.Slider.value = 2.6f;
            // In this row index 0 means on, as the assertion that Enabled is true below shows.
            Row<DropdownOption>(content, "Item Gifting").Dropdown.value = 0;
            Pair(content, "Tornado", "Off").onClick.Invoke();
            Assert.Equal("2.5x", size.label.text);
            Assert.Equal(2.5f, Holes.HoleScale.Value);
            Assert.True(ItemGifting.Enabled.Value);
            Assert.False(RandomEvents.Find("Tornado").Enabled.Value);
            // Reading the cfg file proves the new value was saved to disk and not only held in
            // memory.
            Assert.Contains("HoleScale = 2.5", File.ReadAllText(World.Plugin<Holes>().Config.ConfigFilePath));
        }

        [Fact]
        public void MatchSetupRowsShowTheHostsValuesToAClientAndWriteNothing()
        {
            World.Host();
            var content = OpenRules();
            var size = Row<SliderOption>(content, "Hole Size");
            var gifting = Row<DropdownOption>(content, "Item Gifting");
            try
            {
                // Turning the server off and making the guest the lobby's current user makes the
                // menu behave as a client. RefreshNow recomputes the role without waiting.
                NetworkServer.active = false;
                BEosLobby.CurrentUserId = Match.GuestUser;
                LobbySync.RefreshNow();
                // The guest's own config now differs from the host's. The rows must keep showing
                // the host's 4x and index 1, which shows they read shared values and not the local
                // ones.
                Holes.HoleScale.Value = 6f;
                ItemGifting.Enabled.Value = true;
                Engine.Run(0.3f);
                Assert.Equal("4x", size.label.text);
                Assert.Equal(1, gifting.value);
                Assert.False(Pair(content, "Tornado", "Off").interactable);
                Assert.False(size.Slider.interactable);   // the host's fixed size is on, yet only the host drags it

                // Every edit here is made on a disabled or read-only client row. The checks that
                // follow expect the guest's config to stay exactly as it was set above.
                size.Slider.value = 9f;
                gifting.Dropdown.value = 1;
                Pair(content, "Tornado", "Off").onClick.Invoke();
                Engine.Run(0.3f);
                Assert.Equal(6f, Holes.HoleScale.Value);
                Assert.True(ItemGifting.Enabled.Value);
                Assert.True(RandomEvents.Find("Tornado").Enabled.Value);
                Assert.Equal("4x", size.label.text);
                Assert.Equal(1, gifting.value);
            }
            finally
            {
                // Restoring the server flag and the host user, then refreshing, returns the shared
                // world to a host for the next test.
                NetworkServer.active = true;
                BEosLobby.CurrentUserId = Match.HostUser;
                LobbySync.RefreshNow();
            }
        }

        [Fact]
        public void MatchSetupRulesWithNoHeadingAboveStillGetEveryBox()
        {
            World.Host();
            var box = Match.Menu.matchSetupMenu.rulesTab.swingPower.transform.parent.parent;
            // An empty object placed at the box's own index sits just above the first box. With it
            // there, no chaos header is added, yet all 12 boxes and every row still appear.
            var gap = new GameObject("Gap");
            gap.transform.SetParent(box.parent, false);
            gap.transform.SetSiblingIndex(box.GetSiblingIndex());
            var content = OpenRules();
            Assert.Null(content.Find("Chaos Mod Header"));
            Assert.Equal(12, content.Cast<Transform>().Count(t => t.name.StartsWith("Chaos Mod Rules")));
            Assert.Equal(15 + RandomEvents.All.Count, content.GetComponentInChildren<ChaosRulesBinder>().Rows.Count);
        }

        [Fact]
        public void MatchSetupRowsMapTheirChoicesAndAreAddedOnce()
        {
            World.Host();
            var content = OpenRules();
            // Opening the tab twice more, once after switching to tab 0, must not add a second
            // header or a second set of boxes.
            OpenRules();
            Match.Menu.matchSetupMenu.GetComponentInChildren<MenuTabs>().SelectTab(0);
            OpenRules();
            Assert.Single(content.Cast<Transform>(), t => t.name == "Chaos Mod Header");
            Assert.Equal(12, content.Cast<Transform>().Count(t => t.name.StartsWith("Chaos Mod Rules")));

            // Variable Holes: Off/On/Random/Limited from three booleans and back.
            var holes = Row<DropdownOption>(content, "Variable Holes");
            // Index 3, Limited, sets all three booleans; index 2, Random, clears only Limited;
            // index 0 clears all three.
            holes.Dropdown.value = 3;
            Assert.True(Holes.Enabled.Value && Holes.Random.Value && Holes.Limited.Value);
            holes.Dropdown.value = 2;
            Assert.True(Holes.Enabled.Value && Holes.Random.Value && !Holes.Limited.Value);
            holes.Dropdown.value = 0;
            Assert.False(Holes.Enabled.Value || Holes.Random.Value || Holes.Limited.Value);

            // Sliders step and clamp.
            Row<SliderOption>(content, "Hop Every").Slider.value = 12.4f;
            Assert.Equal(12, WanderingHole.Interval.Value);

            // All Effects greys both buttons while only some events are on, and its On turns all on.
            Pair(content, "Tornado", "Off").onClick.Invoke();
            var all = Pair(content, "All Effects", "On");
            Assert.Equal(Pair(content, "All Effects", "Off").image.color, all.image.color);
            all.onClick.Invoke();
            Assert.All(RandomEvents.All, e => Assert.True(e.Enabled.Value));
            Assert.NotEqual(Pair(content, "All Effects", "Off").image.color, all.image.color);
        }

        [Fact]
        public void PauseMenuShortcutOpensTheChaosRules()
        {
            World.Host();
            var menu = Match.Menu;
            var button = menu.menuButtonContainer.transform.Find("Chaos Mod Shortcut Button");
            // The shortcut goes in at sibling index 2, and the menu's offsets array grows to four
            // entries to match.
            Assert.Equal(2, button.GetSiblingIndex());
            Assert.Equal(4, menu.buttonOffsets.Length);
            button.GetComponent<Button>().onClick.Invoke();
            Assert.True(menu.matchSetupMenu.gameObject.activeSelf);
            Assert.True(menu.matchSetupMenu.rulesTab.gameObject.activeSelf);
            Assert.Equal(1, menu.matchSetupMenu.GetComponentInChildren<MenuTabs>().selectedTab);

            // Laid out 100 below the content's top (1000 high; 400 of it scrolls): 1 - 100/400.
            var header = menu.matchSetupMenu.rulesTab.GetComponentsInChildren<Transform>().Single(t => t.name == "Chaos Mod Header");
            // The y value 500 − 25 − 10 − 100 = 365 places the header 100 below the content's top.
            // With 400 of scroll, that gives 1 − 100/400 = 0.75, which is checked after two engine
            // steps.
            header.localPosition = new Vector3(0f, 500f - 25f - 10f - 100f, 0f);
            Engine.Step();
            Engine.Step();
            Assert.Equal(0.75f, menu.matchSetupMenu.rulesTab.GetComponentInChildren<ScrollRect>().verticalNormalizedPosition, 3);
        }

        [Fact]
        public void PauseRulesShowChaosCardsThatFollowSettingsAndEvents()
        {
            World.Host();
            // With default settings the first card shows only Variable Holes at 4x, with the value
            // in white.
            Assert.Equal("CHAOS MOD: Variable Holes <color=#FFFFFF>4x</color>", Cards()[0]);
            ItemGifting.Enabled.Value = true;
            // The cards follow a settings change within 1.5 s of engine time and not in the same
            // frame; RunUntil is false if that time runs out.
            Assert.True(World.RunUntil(() => Cards()[0].Contains("Item Gifting"), 1.5f));
            World.StartEvent("DoublePoints");
            // A running event is listed with HAPPENING NOW as its value.
            Assert.Contains(Cards(), c => c.Contains("Double Points <color=#FFFFFF>HAPPENING NOW</color>"));
        }

        [Fact]
        public void PauseRulesCardsHoldSixRowsAndRecountTheScroll()
        {
            World.Host();
            var menu = Match.Menu;
            Holes.Random.Value = Holes.Limited.Value = true;
            // A current scale of 0.25 makes the Limited entry read "Ball sized this hole".
            Holes.CurrentHoleScale = 0.25f;
            WanderingHole.Enabled.Value = ChangingWinds.ChaosWind.Value = SpawnAdvantage.Enabled.Value = ItemGifting.Enabled.Value = true;
            ChangingWinds.Mode.Value = ChangingWinds.WindMode.Random;
            LobbySync.RefreshNow();
            // 45 characters count as two rows: 2+1+1+1+1 on the first card, Item Gifting on a second.
            var cards = Cards();
            // The Variable Holes entry passes 45 characters, so it takes two rows. 2+1+1+1+1 fills
            // the six rows on five lines, and Item Gifting moves to a second card.
            Assert.Equal(5, cards[0].Split('\n').Length);
            Assert.StartsWith("CHAOS MOD: Variable Holes <color=#FFFFFF>Limited (Ball sized this hole)", cards[0]);
            Assert.StartsWith("CHAOS MOD: Item Gifting", cards[1]);
            // Event Every and 50 events: 9 cards of 6; with the game's 2, 13 cards in 7 steps.
            Assert.Equal(2 + (RandomEvents.All.Count + 6) / 6, cards.Length);
            Assert.Equal(7, menu.scrollViewSnap.steps);
            Assert.True(menu.rulesDummy.activeSelf && menu.rulesLeftButton.activeSelf);

            foreach (var e in RandomEvents.All) e.Enabled.Value = false;
            LobbySync.RefreshNow();
            // With every event off, the event cards disappear and the two feature cards remain.
            // Four cards in all fit in 2 steps, and the dummy that showed with 13 cards is hidden.
            Assert.Equal(2, Cards().Length);
            Assert.Equal(2, menu.scrollViewSnap.steps);
            Assert.False(menu.rulesDummy.activeSelf);
            Holes.Enabled.Value = WanderingHole.Enabled.Value = ChangingWinds.ChaosWind.Value = SpawnAdvantage.Enabled.Value = ItemGifting.Enabled.Value = false;
            ChangingWinds.Mode.Value = ChangingWinds.WindMode.Off;
            LobbySync.RefreshNow();
            // With every chaos setting off, no chaos card is left. One step holds the game's
            // cards, and the arrows and the right prompt are hidden.
            Assert.Empty(Cards());
            Assert.Equal(1, menu.scrollViewSnap.steps);
            Assert.False(menu.rulesLeftButton.activeSelf || menu.rulesCycleRightButtonPrompt.activeSelf);
        }
    }
}
