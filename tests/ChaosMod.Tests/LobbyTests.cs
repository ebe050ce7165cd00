/*
 * These tests check how the host shares its chaos settings through lobby attributes, in both Epic
 * and Steam lobbies. They cover the member tag, long values split into parts, the effective
 * settings a client adopts, the players list in the mod menu and the toasts the host gets about
 * members without the mod. HostSettings sets values that differ from the defaults and publishes
 * them with RefreshNow. Shared lists the exact strings those values must produce in the lobby.
 * MenuOpen opens the mod menu with its toggle key around a check and always closes it again.
 */
using System;
using System.Linq;
using Epic.OnlineServices;
using Mirror;
using Steamworks;
using SuperBattleGolfChaosMod;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Lobby = Steamworks.Data.Lobby;
using Role = SuperBattleGolfChaosMod.LobbySync.Role;

namespace ChaosMod.Tests
{
    public class LobbyTests
    {
        /// <summary>
        /// Each member's chaosmod attribute must hold the mod version and the session joined by
        /// "|".
        /// </summary>
        static readonly string Tag = LobbySync.ModVersion + "|" + LobbySync.Session;

        /// <summary>Host settings other than the defaults.</summary>
        static void HostSettings()
        {
            HoleSizeMod.Plugin.HoleScale.Value = 6f;
            HoleSizeMod.Plugin.Random.Value = true;
            HoleSizeMod.Plugin.Limited.Value = true;
            ChangingWinds.Mode.Value = ChangingWinds.WindMode.Random;
            ChangingWinds.Interval.Value = 5;
            ChangingWinds.ChaosWind.Value = true;
            SpawnAdvantage.Enabled.Value = true;
            SpawnAdvantage.ItemCount.Value = 3;
            ItemGifting.Enabled.Value = true;
            ItemGifting.Interval.Value = 4;
            WanderingHole.Enabled.Value = true;
            WanderingHole.Radius.Value = 12;
            WanderingHole.Interval.Value = 9;
            RandomEvents.Interval.Value = 30;
            // Only Tipsy and Huh stay enabled, which gives the shared events value "30|Tipsy,Huh".
            foreach (var e in RandomEvents.All) e.Enabled.Value = e.Id == "Tipsy" || e.Id == "Huh";
            LobbySync.RefreshNow();
        }

        /// <summary>
        /// These entries show the encoding. The scale carries two decimals ("6.00"), and booleans
        /// are "1". Random with Limited on gives "2". Grouped settings are joined by "|": spawn as
        /// on|count, gifting as on|interval and wandering as on|radius|interval.
        /// </summary>
        static readonly (string key, string value)[] Shared =
        {
            ("chaosmod_ver", LobbySync.ModVersion), ("chaosmod_holes", "1"), ("chaosmod_scale", "6.00"), ("chaosmod_random", "2"),
            ("chaosmod_wind", "2"), ("chaosmod_windint", "5"), ("chaosmod_chaoswind", "1"), ("chaosmod_spawn", "1|3"),
            ("chaosmod_gift", "1|4"), ("chaosmod_wanderset", "1|12|9"), ("chaosmod_events", "30|Tipsy,Huh"),
        };

        static void MenuOpen(Action body)
        {
            // Each key press is followed by a step so the menu can react. The finally block
            // presses again so the menu is closed even when the body fails.
            Keyboard.current.Press(ModMenu.ToggleKey.Value);
            Engine.Step();
            try { body(); }
            finally { Keyboard.current.Press(ModMenu.ToggleKey.Value); Engine.Step(); }
        }

        [Fact]
        public void HostSharesItsSettingsAndTagInTheEpicLobby()
        {
            World.Host();
            HostSettings();
            foreach (var (key, value) in Shared) Assert.Equal(value, Match.Lobby.Attributes[key].StringValue);
            // The hole entry carries the current hole scale, 4.00 by default, as one of its
            // "|"-separated fields.
            Assert.Contains("|4.00|", Match.Lobby.Attributes["chaosmod_hole"].StringValue);
            Assert.Equal(Tag, Match.Lobby.Members[Match.HostUser].Attributes["chaosmod"].StringValue);
        }

        [Fact]
        public void LongEpicValuesAreSplitIntoPartsAndReadWhole()
        {
            World.Host();
            // The value is 2000 characters long. It is stored as a "@@3" header with three parts,
            // and part ~2 holds 900 characters.
            string big = string.Concat(Enumerable.Repeat("0123456789", 200));
            LobbySync.HostShare("chaosmod_big", big);
            Assert.Equal("@@3", Match.Lobby.Attributes["chaosmod_big"].StringValue);
            Assert.Equal(900, Match.Lobby.Attributes["chaosmod_big~2"].StringValue.Length);
            Assert.Equal(big, LobbySync.ReadShared("chaosmod_big"));
            // A missing part reads as no value, never a cut one.
            var part = Match.Lobby.Attributes["chaosmod_big~3"];
            // With part 3 gone, ReadShared returns null instead of a shortened string. The part is
            // put back afterwards for the next steps.
            Match.Lobby.Attributes.Remove("chaosmod_big~3");
            Assert.Null(LobbySync.ReadShared("chaosmod_big"));
            Match.Lobby.Attributes["chaosmod_big~3"] = part;
            // A shorter value drops the old parts; an empty one removes the key.
            LobbySync.HostShare("chaosmod_big", "short");
            Assert.Equal("short", LobbySync.ReadShared("chaosmod_big"));
            Assert.DoesNotContain(Match.Lobby.Attributes.Keys, k => k.StartsWith("chaosmod_big~"));
            LobbySync.HostShare("chaosmod_big", "");
            Assert.False(Match.Lobby.Attributes.ContainsKey("chaosmod_big"));
        }

        [Fact]
        public void HostSharesItsSettingsAndTagInASteamLobby()
        {
            World.Host();
            // With no Epic lobby and a valid Steam client as id 7, sharing has to go through the
            // Steam lobby. Two lobby ids check that a fresh lobby is filled each time.
            BEosLobbyManager.CurrentLobby = null;
            SteamClient.IsValid = true;
            SteamClient.SteamId = 7;
            try
            {
                foreach (ulong id in new ulong[] { 70, 71 })
                {
                    var lobby = Lobby.Create(id, 7, "Host");
                    lobby.Join(8, "Guest");
                    BNetworkManager.SteamLobby = lobby;
                    HostSettings();
                    foreach (var (key, value) in Shared) Assert.Equal(value, lobby.GetData(key));
                    Assert.Equal(Tag, lobby.GetMemberData(new Friend(7), "chaosmod"));
                    // The host comes first, marked as host and as the local user, and is the only
                    // member with a version; the untagged guest gets an empty version.
                    Assert.Equal(new[] { "Host True True " + LobbySync.ModVersion, "Guest False False " },
                        LobbySync.Members.Select(m => m.Name + " " + m.IsHost + " " + m.IsMe + " " + m.ModVersion));
                    // In the Steam lobby the hole entry is checked only after 2.1 s of engine time
                    // has run.
                    Engine.Run(2.1f);
                    Assert.Contains("|4.00|", lobby.GetData("chaosmod_hole"));
                }
            }
            finally { SteamClient.IsValid = false; SteamClient.SteamId = 0; BNetworkManager.SteamLobby = null; BEosLobbyManager.CurrentLobby = Match.Lobby; }
        }

        [Fact]
        public void ClientTakesAModdedHostsSettingsAndIgnoresAVanillaHost()
        {
            World.Host();
            HostSettings();
            World.AsGuest(() =>
            {
                // The guest's own settings differ; the host's are in force.
                foreach (var entry in World.Plugin<StartUpName>().Config.Values.Concat(World.Plugin<HoleSizeMod.Plugin>().Config.Values))
                    entry.BoxedValue = entry.DefaultValue;
                LobbySync.RefreshNow();
                Assert.Equal(Role.ClientHostModded, LobbySync.CurrentRole);
                Assert.False(LobbySync.CanEditGameplaySettings);
                Assert.Equal(LobbySync.ModVersion, LobbySync.HostModVersion);
                Assert.Equal(
                    (true, 6f, true, true, ChangingWinds.WindMode.Random, 5, true, true, 3, true, 4, true, 12, 9, 30),
                    (LobbySync.EffectiveHolesEnabled, LobbySync.EffectiveHoleScale, LobbySync.EffectiveHolesRandom, LobbySync.EffectiveHolesLimited,
                     LobbySync.EffectiveWindMode, LobbySync.EffectiveWindInterval, LobbySync.EffectiveChaosWind, LobbySync.EffectiveSpawnAdvantage,
                     LobbySync.EffectiveSpawnItems, LobbySync.EffectiveItemGifting, LobbySync.EffectiveGiftInterval, LobbySync.EffectiveWandering,
                     LobbySync.EffectiveWanderRadius, LobbySync.EffectiveWanderInterval, LobbySync.EffectiveEventInterval));
                Assert.True(LobbySync.EffectiveEventEnabled("Huh") && !LobbySync.EffectiveEventEnabled("Glasses"));
                // The menu and the pause summary show them.
                MenuOpen(() => Assert.Contains("Label: " + WanderingHole.Describe(12, 9), GUI.Shown));
                var cards = Match.Menu.GetComponentsInChildren<TMP_Text>(true).Where(t => t.transform.parent.name.StartsWith("Chaos Mod Rules Card")).Select(t => t.text);
                Assert.Contains(cards, t => t.Contains("Limited") && t.Contains(WanderingHole.Describe(12, 9)));

                // A host without the mod: nothing of the mod's is on, and no event runs.
                Match.Lobby.Attributes.Clear();
                LobbySync.RefreshNow();
                Assert.Equal(Role.ClientHostVanilla, LobbySync.CurrentRole);
                Assert.Null(LobbySync.HostModVersion);
                Assert.False(LobbySync.EffectiveHolesEnabled || LobbySync.EffectiveWandering || LobbySync.EffectiveEventEnabled("Huh"));
                // An event started under a vanilla host must not become active.
                World.StartEvent("Huh");
                Engine.Step();
                Assert.Null(RandomEvents.Active);
            });
        }

        [Fact]
        public void PlayersSectionListsTheMembersWithTheirVersions()
        {
            World.Host();
            var third = Match.Lobby.Join(new ProductUserId("third"), "Third");
            // The third member carries a tag with its own version, so the players list shows that
            // version for it.
            third.Attributes["chaosmod"] = new BEosAttribute("chaosmod", "1.36.0|5", Epic.OnlineServices.Lobby.LobbyAttributeVisibility.Public);
            LobbySync.RefreshNow();
            MenuOpen(() =>
            {
                // The seven lines after the heading are a name and a version line for each of the
                // three members, then one warning line about the guest, the one member without a
                // tag.
                var rows = GUI.Shown.SkipWhile(l => l != "Label: PLAYERS IN LOBBY").Skip(1).Take(7);
                Assert.Equal(new[] { "Label: Host  (host)  (you)", "Label: v" + LobbySync.ModVersion, "Label: Guest", "Label: NO MOD",
                    "Label: Third", "Label: v1.36.0", "Label: 1 player doesn't have Chaos Mod. They'll see normal-size holes while the game scores the big ones." }, rows);
            });
        }

        [Fact]
        public void HostIsToldOnceAboutEachMemberWithoutTheModAfterTheGraceTime()
        {
            World.Host();
            Func<string, int> toasts = name => Debug.Lines.Count(l => l.Contains(name + " doesn't have Chaos Mod"));
            // No toast comes within the first 6 s. After 4 more seconds the guest has been
            // reported once, but Third, who joined later, has not.
            Engine.Run(6f, 4);
            Assert.Equal(0, toasts("Guest"));
            Match.Lobby.Join(new ProductUserId("third"), "Third");
            Engine.Run(4f, 4);
            Assert.Equal(1, toasts("Guest"));
            Assert.Equal(0, toasts("Third"));
            Assert.Contains("Guest doesn't have Chaos Mod", LobbySync.ToastText);
            // Eight more seconds report Third once, and the guest is still not reported a second
            // time.
            Engine.Run(8f, 4);
            Assert.Equal((1, 1), (toasts("Guest"), toasts("Third")));
        }
    }
}
