/*
 * Tests the host-side world features (changing winds, chaos wind, spawn advantage and item
 * gifting) by stepping frames and reading the wind manager's networked angle and speed and each
 * player's inventory slots. NextChange is the shared probe. It waits for the angle to move,
 * requires the turn to be 60 to 300 degrees either way round, and returns the new speed. Tests
 * that touch the static wind rule, current course or item table restore them in finally, so
 * nothing leaks into later tests.
 */
using System.Collections.Generic;
using System.Linq;
using Mirror;
using SuperBattleGolfChaosMod;
using UnityEngine;
using Xunit;
using WindMode = SuperBattleGolfChaosMod.ChangingWinds.WindMode;

namespace ChaosMod.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Both players' inventories, local first.
        /// </summary>
        static PlayerInventory[] Inventories => new[] { Match.Local.Inventory, Match.Other.Inventory };
        /// <summary>
        /// Counts occupied slots; a slot holding ItemType.None is empty.
        /// </summary>
        static int Items(PlayerInventory inventory) => inventory.slots.Count(s => s.itemType != ItemType.None);
        static WindManager Wind => WindManager.Instance;

        /// <summary>Runs until the wind turns (the mod's change) and returns the new speed.</summary>
        static int NextChange(float seconds = 6f)
        {
            int angle = Wind.NetworkcurrentWindAngle;
            Assert.True(World.RunUntil(() => Wind.NetworkcurrentWindAngle != angle, seconds));
            // Adding 360 before the modulo keeps the turn positive. For example, 350 to 40 gives
            // (40-350+360)%360 = 50, which fails the 60 minimum.
            Assert.InRange((Wind.NetworkcurrentWindAngle - angle + 360) % 360, 60, 300);
            return Wind.NetworkcurrentWindSpeed;
        }

        [Fact]
        public void ChangingWindsTurnTheWindEveryIntervalWithinTheMatchsWindRule()
        {
            World.Host();
            // Under the High rule every change must give a speed of 30 to 50.
            MatchSetupRules.values[MatchSetupRules.Rule.Wind] = (float)WindManager.WindType.High;
            try
            {
                ChangingWinds.Mode.Value = WindMode.On;
                ChangingWinds.Interval.Value = 2;
                Wind.RandomizeWind(); // the game's own roll restarts the countdown
                for (int i = 0; i < 3; i++)
                {
                    float from = Time.time;
                    Assert.InRange(NextChange(3f), 30, 50);
                    // Each change comes 2 s after the last, within a frame's length.
                    Assert.InRange(Time.time - from, 1.99f, 2.05f);
                }
            }
            finally { MatchSetupRules.values.Remove(MatchSetupRules.Rule.Wind); }
        }

        [Fact]
        public void ChaosWindSetsItsSpeedOnceKeepsItOverTheGamesRollAndHandsItBack()
        {
            World.Host();
            // Caps the game's high speed at 40, so a speed of 50 or more can only come from chaos
            // wind.
            Wind.windSettings.maxHighWindSpeed = 40;
            ChangingWinds.ChaosWind.Value = true;
            Engine.Step();
            int speed = Wind.NetworkcurrentWindSpeed;
            Assert.InRange(speed, 50, 150);
            Engine.Run(3f);
            // The speed holds for 3 s because it is set once, not rolled again.
            Assert.Equal(speed, Wind.NetworkcurrentWindSpeed);
            Match.Host(); // the next map: the server rolls its wind
            // It still overrides the server's own roll on the new map.
            Assert.InRange(Wind.NetworkcurrentWindSpeed, 50, 150);

            Wind.windSettings.maxHighWindSpeed = 40;
            // Turning it off hands the speed back to the game's range, 5 to 40 here.
            ChangingWinds.ChaosWind.Value = false;
            Engine.Step();
            Assert.InRange(Wind.NetworkcurrentWindSpeed, 5, 40);
        }

        [Fact]
        public void SpawnAdvantageGivesEveryPlayerItsItemsOnceTheMapIsReady()
        {
            World.Host();
            SpawnAdvantage.Enabled.Value = true;
            SpawnAdvantage.ItemCount.Value = 3;
            Match.Host(); // the next map: every inventory starts on the server
            // Nothing is given at 0.4 s, because the items wait for the map to be ready.
            Engine.Run(0.4f);
            Assert.All(Inventories, inv => Assert.Equal(0, Items(inv)));
            Engine.Run(1f);
            // Three items fill the first three of four slots, each with 2 uses.
            Assert.All(Inventories, inv => Assert.Equal(new[] { 2, 2, 2, 0 }, inv.slots.Select(s => s.remainingUses)));
            Assert.True(World.Logged("Spawn Advantage gave 3 item(s) to Host"));
        }

        [Fact]
        public void SpawnAdvantageWaitsForTheHoleButAtMostTenSeconds()
        {
            World.Host();
            SpawnAdvantage.Enabled.Value = true;
            Match.Host();
            Object.DestroyImmediate(Match.Hole.gameObject); // a map that never gets ready
            // With no hole the map is never ready, so nothing is given at 9.5 s but items arrive
            // by 11 s, past the 10 s cap.
            Engine.Run(9.5f);
            Assert.All(Inventories, inv => Assert.Equal(0, Items(inv)));
            Engine.Run(1.5f);
            Assert.All(Inventories, inv => Assert.Equal(2, Items(inv)));
        }

        [Fact]
        public void ItemGiftingGivesEachPlayerAnItemEveryIntervalAndAnnouncesIt()
        {
            World.Host();
            ItemGifting.Enabled.Value = true;
            ItemGifting.Interval.Value = 2;
            Engine.Step(); // armed one interval ahead
            // Armed 2 s ahead: nothing by 1.9 s, the first gift by 2.1 s, the second by 4.1 s.
            Engine.Run(1.9f);
            Assert.All(Inventories, inv => Assert.Equal(0, Items(inv)));
            for (int gifts = 1; gifts <= 2; gifts++)
            {
                Engine.Run(gifts == 1 ? 0.2f : 2f);
                Assert.All(Inventories, inv => Assert.Equal(gifts, Items(inv)));
                // Each gift also counts as a pickup from an item spawner.
                Assert.All(Inventories, inv => Assert.Equal(gifts, inv.PlayerInfo.PickedUpItemFromItemSpawnerCount));
            }
            Assert.True(World.Logged("Item Gifting gave 2 item(s)."));
        }

        [Fact]
        public void OnAClientTheyLeaveTheWindAndTheItemsAlone()
        {
            World.Host();
            ChangingWinds.Mode.Value = WindMode.On;
            ChangingWinds.Interval.Value = 1;
            ChangingWinds.ChaosWind.Value = true;
            SpawnAdvantage.Enabled.Value = true;
            ItemGifting.Enabled.Value = true;
            ItemGifting.Interval.Value = 1;
            Match.Host(); // the next map: the inventories start and Spawn Advantage waits for it
            Engine.Step();
            // Once the map has started, dropping server status makes this side a client. Neither
            // wind nor items change over 3 s, though every interval is 1 s.
            NetworkServer.active = false;
            try
            {
                var wind = (Wind.NetworkcurrentWindAngle, Wind.NetworkcurrentWindSpeed);
                Engine.Run(3f);
                Assert.Equal(wind, (Wind.NetworkcurrentWindAngle, Wind.NetworkcurrentWindSpeed));
                // A zero sum of items and pickups rules out both gifts and spawn-advantage items.
                Assert.All(Inventories, inv => Assert.Equal(0, Items(inv) + inv.PlayerInfo.PickedUpItemFromItemSpawnerCount));
            }
            finally { NetworkServer.active = true; }
        }

        [Fact]
        public void OffKeepsTheWindRandomWaitsWholeSecondsFromOneToFive()
        {
            World.Host();
            // With the mode left off the angle does not change for 6 s.
            int angle = Wind.NetworkcurrentWindAngle;
            Engine.Run(6f);
            Assert.Equal(angle, Wind.NetworkcurrentWindAngle);

            ChangingWinds.Mode.Value = WindMode.Random;
            // The first change lines up the timing, so each measured wait runs from one change to
            // the next.
            NextChange();
            var waits = new List<float>();
            for (int i = 0; i < 5; i++)
            {
                float from = Time.time;
                NextChange();
                waits.Add(Time.time - from);
            }
            // Waits fall just after whole seconds, up to 0.05 s late by frame length.
            Assert.All(waits, w => Assert.InRange(w - Mathf.Round(w), -0.01f, 0.05f));
            Assert.All(waits, w => Assert.InRange(Mathf.Round(w), 1f, 5f));
            // At least two different whole-second waits show the delay is random rather than
            // fixed.
            Assert.True(waits.Select(Mathf.Round).Distinct().Count() > 1);
        }

        [Fact]
        public void DrivingRangeWindGoesByThirdsOfTheCourseAndChaosWindOverrulesTheRange()
        {
            World.Host();
            var s = Wind.windSettings;
            // Each tier's minimum equals its maximum, so the speed tells the tier: 1 is Low, 2
            // Moderate, 3 High.
            s.minLowWindSpeed = s.maxLowWindSpeed = 1;
            s.minModerateWindSpeed = s.maxModerateWindSpeed = 2;
            s.minHighWindSpeed = s.maxHighWindSpeed = 3;
            MatchSetupRules.values[MatchSetupRules.Rule.Wind] = (float)WindManager.WindType.DrivingRange;
            try
            {
                ChangingWinds.Mode.Value = WindMode.On;
                ChangingWinds.Interval.Value = 1;
                Assert.Equal(1, NextChange()); // no course: Low
                GameManager.CurrentCourse = new CourseData { Holes = new string[7] };
                // 7 holes: indices 0-2 Low, 3-4 Moderate, 5-6 High.
                foreach (var (index, speed) in new[] { (2, 1), (3, 2), (4, 2), (5, 3) })
                {
                    CourseManager.CurrentHoleCourseIndex = index;
                    // NextChange waits for the next 1 s change, which reads the hole index in
                    // force at that moment.
                    Assert.Equal(speed, NextChange());
                }
                ChangingWinds.ChaosWind.Value = true;
                // Chaos wind ignores the tiers and gives 50 to 150.
                for (int i = 0; i < 3; i++) Assert.InRange(NextChange(), 50, 150);
            }
            finally
            {
                MatchSetupRules.values.Remove(MatchSetupRules.Rule.Wind);
                GameManager.CurrentCourse = null;
                CourseManager.CurrentHoleCourseIndex = 0;
            }
        }

        [Fact]
        public void GiftsComeFromTheLevelsPoolElseAnyItemWithDataAndOnlyIntoFreeSlots()
        {
            World.Host();
            var items = GameManager.AllItems.Items;
            // A copy of the shared item table, restored in finally because the test empties it.
            var all = new Dictionary<ItemType, ItemData>(items);
            try
            {
                // Adds Landmine to the level spawner's pool.
                Object.FindAnyObjectByType<ItemSpawner>().settings.Items.Add(ItemType.Landmine);
                var full = Match.Other.Inventory;
                // Four rockets fill all of the other player's slots, so it has no free slot.
                for (int i = 0; i < 4; i++) full.ServerTryAddItem(ItemType.Rocket, 1);
                var inv = Match.Local.Inventory;
                ItemGifting.Enabled.Value = true;
                ItemGifting.Interval.Value = 1;
                Assert.True(World.RunUntil(() => Items(inv) == 1, 2f));
                // The local player gets a Landmine with 2 uses in its first slot.
                Assert.Equal(new InventorySlot(ItemType.Landmine, 2), inv.slots[0]);
                // The full inventory receives no gift and no counted pickup.
                Assert.Equal(0, full.PlayerInfo.PickedUpItemFromItemSpawnerCount);
                Assert.All(full.slots, slot => Assert.Equal(ItemType.Rocket, slot.itemType));

                // The pool gives nothing: any item that has data.
                Object.FindAnyObjectByType<ItemSpawner>().settings.Items.Clear();
                // Only SmokeBomb keeps its item data, so it is the only fallback.
                items.Clear();
                items[ItemType.SmokeBomb] = all[ItemType.SmokeBomb];
                Assert.True(World.RunUntil(() => Items(inv) == 2, 2f));
                Assert.Equal(ItemType.SmokeBomb, inv.slots[1].itemType);

                // No item has data: nothing is given or announced.
                items.Clear();
                // Three 1 s intervals pass and nothing is given or counted.
                Engine.Run(3f);
                Assert.Equal(2, Items(inv));
                Assert.Equal(2, inv.PlayerInfo.PickedUpItemFromItemSpawnerCount);
            }
            finally
            {
                foreach (var pair in all) items[pair.Key] = pair.Value;
            }
        }
    }
}
