/*
 * Drives the mod menu's sections and reads the GUI's list of shown lines. Menu hosts a match and
 * toggles the menu open around the test body. Draw steps one frame and cuts out the lines between
 * a section header and the next known header or Press hint. Click presses a button found after
 * some text and can move a slider in the same frame. Each test changes settings as host and checks
 * the config values. GuestSees then joins as a guest with different local values and expects the
 * host's values shown read-only, followed by the warning a guest sees when the host looks vanilla.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using SuperBattleGolfChaosMod;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;
using Role = SuperBattleGolfChaosMod.LobbySync.Role;

namespace ChaosMod.Tests
{
    public class SectionTests
    {
        const string NoMod = "The host doesn't have Chaos Mod.";
        /// <summary>
        /// Draw stops at any of these headers, so a section missing from this list leaks its lines
        /// into the section above it.
        /// </summary>
        static readonly string[] Headers = { "DISPLAY", "CHAOS PRESET", "VARIABLE HOLES", "WANDERING HOLE", "CHANGING WINDS", "SPAWN ADVANTAGE", "ITEM GIFTING", "RANDOM EVENTS", "PLAYERS IN LOBBY" };

        /// <summary>Hosts a match and runs the body with the menu open.</summary>
        static void Menu(Action body)
        {
            World.Host();
            // Pressing the toggle key and stepping once opens the menu. The finally presses it
            // again, so the menu is closed for the next test even if an assertion fails.
            Keyboard.current.Press(ModMenu.ToggleKey.Value);
            Engine.Step();
            try { body(); }
            finally { Keyboard.current.Press(ModMenu.ToggleKey.Value); Engine.Step(); }
        }

        /// <summary>Runs a frame and returns what the section under this header showed.</summary>
        static List<string> Draw(string header)
        {
            Engine.Step();
            // Skips to the header label, drops the header itself, then keeps lines until another
            // header or a line starting with Label: Press. A header that is never shown yields an
            // empty list.
            return GUI.Shown.SkipWhile(l => l != "Label: " + header).Skip(1)
                .TakeWhile(l => !Headers.Any(h => l == "Label: " + h) && !l.StartsWith("Label: Press ")).ToList();
        }

        static void Click(string label, string after, float? slide = null, string slider = null)
        {
            // The slider moves before the frame is stepped, so it lands in the same frame as the
            // click.
            GUI.Click(label, after);
            if (slide.HasValue) GUI.Slide(slider, slide.Value);
            Engine.Step();
        }

        /// <summary>Becomes the host's guest once the host has shared its values, and back after.</summary>
        static void Guest(Action body)
        {
            // Waits 1.1 s before becoming the guest and marks this side as an active network
            // client too.
            Engine.Run(1.1f);
            NetworkClient.active = true;
            World.AsGuest(body);
        }

        /// <summary>Lets LobbySync poll as the guest and draws the section; a vanilla host has no
        /// Chaos Mod keys in the lobby and no member tag.</summary>
        static List<string> AsGuest(string header, bool vanilla)
        {
            // Clearing both the lobby attributes and the host member's attributes removes every
            // sign of the mod, so LobbySync classifies the host as vanilla.
            if (vanilla)
            {
                Match.Lobby.Attributes.Clear();
                Match.Lobby.Members[Match.HostUser].Attributes.Clear();
            }
            var role = vanilla ? Role.ClientHostVanilla : Role.ClientHostModded;
            // The role changes only when LobbySync polls, so this waits up to 2 s rather than a
            // single frame.
            Assert.True(World.RunUntil(() => LobbySync.CurrentRole == role, 2f));
            return Draw(header);
        }

        /// <summary>As the guest with other local values: the host's values, read-only; then the
        /// vanilla host's warning.</summary>
        static void GuestSees(string header, Action local, string warning, params string[] values)
        {
            Guest(() =>
            {
                local();
                var lines = AsGuest(header, false);
                // Every host value must appear as a label, and the section must draw no button or
                // slider, i.e. it is read-only.
                foreach (var v in values) Assert.Contains("Label: " + v, lines);
                Assert.DoesNotContain(lines, l => l.StartsWith("Button") || l.StartsWith("Slider"));
                // The vanilla check has to come second, because it deletes the lobby data the
                // modded check reads.
                Assert.Contains("Label: " + warning, AsGuest(header, true));
            });
        }

        [Fact]
        public void TitleTextSwitchHidesTheTitleAtOnce()
        {
            Menu(() =>
            {
                // The title canvas exists in the scene named Menu. The match scene is restored in
                // finally so the menu teardown runs in the match.
                SceneManager.SetActiveSceneName("Menu");
                try
                {
                    Engine.Step();
                    Assert.NotNull(GameObject.Find("TellaVoChaosCanvas"));
                    // The switch shows its current state, so pressing ON turns the setting off,
                    // and the canvas is gone in that same frame.
                    Click("ON", "title text");
                    Assert.False(StartUpName.ShowTitleText.Value);
                    Assert.Null(GameObject.Find("TellaVoChaosCanvas"));
                }
                finally { SceneManager.SetActiveSceneName(Match.Scene); }
            });
        }

        [Fact]
        public void ChaosPresetSection()
        {
            Menu(() =>
            {
                Click("CHAOS", "CHAOS PRESET");
                // Picking CHAOS leaves the local settings matching preset 4.
                Assert.Equal(4, ChaosPresets.Match(ChaosPresets.Local()));
                Assert.Contains("Label: " + ChaosPresets.Describe(4), Draw("CHAOS PRESET"));
                // The guest applies preset 2 locally, yet sees the host's Pure Chaos label and its
                // description. Under a vanilla host it sees Off.
                GuestSees("CHAOS PRESET", () => ChaosPresets.Apply(2), "Off", "Pure Chaos", ChaosPresets.Describe(4));
            });
        }

        [Fact]
        public void HoleSizeSection()
        {
            Menu(() =>
            {
                // LIMITED sets both Random and Limited.
                Click("LIMITED", "VARIABLE HOLES");
                Assert.True(HoleSizeMod.Plugin.Random.Value && HoleSizeMod.Plugin.Limited.Value);
                // The size slider works only for ON, in the frame ON is picked.
                Click("ON", "VARIABLE HOLES", 3f, "Hole size");
                Assert.False(HoleSizeMod.Plugin.Random.Value || HoleSizeMod.Plugin.Limited.Value);
                Assert.Equal(3f, HoleSizeMod.Plugin.HoleScale.Value);
                // The guest's own scale of 5 is ignored and the host's ON and 3.00x are shown.
                GuestSees("VARIABLE HOLES", () => HoleSizeMod.Plugin.HoleScale.Value = 5f,
                    "The host doesn't have Chaos Mod, so Variable Holes is off for this game.", "ON", "3.00x");
            });
        }

        [Fact]
        public void WanderingHoleSection()
        {
            Menu(() =>
            {
                // Pressing OFF turns the feature on, and the radius slider moves in that frame.
                // The hop interval is moved on a later frame.
                Click("OFF", "Wandering hole", 12f, "Radius");
                GUI.Slide("Hop every", 20f);
                Engine.Step();
                Assert.True(WanderingHole.Enabled.Value);
                Assert.Equal((12, 20), (WanderingHole.Radius.Value, WanderingHole.Interval.Value));
                GuestSees("WANDERING HOLE", () => WanderingHole.Enabled.Value = false, NoMod, "12m, every 20s");
            });
        }

        [Fact]
        public void ChangingWindsSection()
        {
            Menu(() =>
            {
                // Chaos wind's OFF button turns it on. The label is matched only up to its opening
                // bracket.
                Click("OFF", "Chaos wind (");
                // The interval slider works in the frame ON is picked.
                Click("ON", "Changing winds", 4f, "Change every");
                // The ON mode button sets Mode to On, and the 4 s interval moves in the same
                // frame.
                Assert.True(ChangingWinds.ChaosWind.Value);
                Assert.Equal(ChangingWinds.WindMode.On, ChangingWinds.Mode.Value);
                Assert.Equal(4, ChangingWinds.Interval.Value);
                GuestSees("CHANGING WINDS", () => ChangingWinds.ChaosWind.Value = false, NoMod, "ON", "Every 4s");
            });
        }

        [Fact]
        public void SpawnAdvantageSection()
        {
            Menu(() =>
            {
                Click("OFF", "Spawn advantage", 3f, "Items");
                Assert.True(SpawnAdvantage.Enabled.Value);
                Assert.Equal(3, SpawnAdvantage.ItemCount.Value);
                // A guest with 1 item set locally still sees the host's 3.
                GuestSees("SPAWN ADVANTAGE", () => SpawnAdvantage.ItemCount.Value = 1, NoMod, "3 items");
            });
        }

        [Fact]
        public void ItemGiftingSection()
        {
            Menu(() =>
            {
                Click("OFF", "Item gifting", 7f, "Gift every");
                Assert.True(ItemGifting.Enabled.Value);
                Assert.Equal(7, ItemGifting.Interval.Value);
                GuestSees("ITEM GIFTING", () => ItemGifting.Interval.Value = 2, NoMod, "Every 7s");
            });
        }

        [Fact]
        public void RandomEventsSection()
        {
            Menu(() =>
            {
                // Pressing ON after All Effects turns every event off while the interval moves to
                // 30 s, which shows the button holds the current state.
                Click("ON", "All Effects", 30f, "Event every");
                Assert.Equal(30, RandomEvents.Interval.Value);
                Assert.DoesNotContain(RandomEvents.All, e => e.Enabled.Value);
                // Pressing OFF enables Tipsy alone.
                Click("OFF", "Tipsy");
                Assert.Equal("Tipsy", RandomEvents.DescribeEnabled());
                World.StartEvent("Tipsy");
                // A running event adds the Happening now line.
                Assert.Contains("Label: Happening now", Draw("RANDOM EVENTS"));
                GuestSees("RANDOM EVENTS", () => RandomEvents.Find("Tipsy").Enabled.Value = false, NoMod, "Every 30s", "Tipsy");
            });
        }

        [Fact]
        public void PlayersSection()
        {
            Menu(() =>
            {
                // Waits long enough for LobbySync to have polled the members' tags.
                Engine.Run(1.1f);
                var lines = Draw("PLAYERS IN LOBBY");
                // Each member's name label is followed by its version or NO MOD. The host's own
                // line carries both the (host) and (you) marks.
                Assert.Equal("Label: v" + LobbySync.ModVersion, lines[lines.IndexOf("Label: Host  (host)  (you)") + 1]);
                Assert.Equal("Label: NO MOD", lines[lines.IndexOf("Label: Guest") + 1]);
                Assert.Contains(lines, l => l.StartsWith("Label: 1 player doesn't have Chaos Mod."));
                Guest(() =>
                {
                    // Under a modded host the guest sees the version and no missing-mod warning.
                    lines = AsGuest("PLAYERS IN LOBBY", false);
                    Assert.Contains("Label: v" + LobbySync.ModVersion, lines);
                    Assert.DoesNotContain(lines, l => l.Contains("doesn't have"));
                    // With the host's tags cleared neither member shows a version, so both lines
                    // read NO MOD.
                    lines = AsGuest("PLAYERS IN LOBBY", true);
                    Assert.DoesNotContain("Label: v" + LobbySync.ModVersion, lines);
                    Assert.Equal(2, lines.Count(l => l == "Label: NO MOD"));
                });
            });
        }
    }
}
