/*
 * Adds three server-side gameplay tweaks, each driven by BepInEx config entries: timed wind
 * changes, Chaos Wind speeds per hole, and starting items for each player. ChangingWinds.Update
 * runs every frame on the server. It first applies or reverts Chaos Wind whenever that setting
 * flips, then rerolls wind speed and angle each time its timer runs out. A Harmony postfix on
 * WindManager.RandomizeWind pushes that timer back and reapplies the Chaos speed. SpawnAdvantage
 * is started by a postfix on PlayerInventory.OnStartServer and runs a coroutine on the plugin
 * instance that waits for the map, then adds items. Bind must run first, because the static config
 * entries stay null until then.
 */
using BepInEx.Configuration;
using Mirror;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    /// <summary>
    /// Keeps <see cref="WindManager"/>'s wind speed/direction changing during play.
    /// Also owns "Chaos Wind": an override for the game's own Wind match setting
    /// that gives every hole a random wind of [ChaosMinSpeed]-[ChaosMaxSpeed] km/h.
    ///
    /// Both features only run on the server and write the WindManager's network
    /// variables, so the game itself syncs the result out to every client.
    /// </summary>
    public class ChangingWinds : MonoBehaviour
    {
        /// <summary>
        /// Off only stops the timed changes; Update handles Chaos Wind before it checks the mode,
        /// so Chaos Wind still works with Mode Off.
        /// </summary>
        public enum WindMode { Off, On, Random }

        /// <summary>
        /// These bounds set both the config range for Interval and the draw for Random mode, which
        /// adds 1 to the exclusive integer upper bound, giving 1 to 5 seconds inclusive.
        /// </summary>
        public const int MinInterval = 1;
        public const int MaxInterval = 5;
        /// <summary>
        /// Null until Bind runs; Update and OnGameRandomizedWind test for null before reading it.
        /// </summary>
        public static ConfigEntry<WindMode> Mode;
        public static ConfigEntry<int> Interval;

        public static ConfigEntry<bool> ChaosWind;
        /// <summary>
        /// Both ends are inclusive: Random.Range(50, 151) yields 50 to 150.
        /// </summary>
        public const int ChaosMinSpeed = 50;
        public const int ChaosMaxSpeed = 150;

        /// <summary>
        /// Time.time at which the next change is due, shared by Update and OnGameRandomizedWind; it
        /// starts at 0, so the first Update with a mode on changes the wind at once.
        /// </summary>
        private static float nextChange;
        /// <summary>
        /// When true, the next Update that gets past the mode check changes the wind regardless of
        /// the timer and clears the flag.
        /// </summary>
        private static bool forceNow;
        /// <summary>
        /// The Chaos Wind state Update last acted on, so it applies or reverts only on a change
        /// rather than every frame.
        /// </summary>
        private static bool chaosApplied;

        /// <summary>
        /// Registers the config entries; Interval is limited to 1-5 here, and NextInterval clamps
        /// it again in case the file holds an out-of-range value.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Mode = config.Bind("Changing Winds", "Mode", WindMode.Off,
                "Off, On (wind changes every Interval seconds) or Random (every " +
                MinInterval + "-" + MaxInterval + " seconds, picked fresh each time).");
            Interval = config.Bind("Changing Winds", "Interval", 3,
                new ConfigDescription("Seconds between wind changes when Mode is On.",
                    new AcceptableValueRange<int>(MinInterval, MaxInterval)));

            ChaosWind = config.Bind("Chaos Wind", "Enabled", false,
                "Overrule the game's Wind setting: every hole gets a wind speed from " +
                ChaosMinSpeed + " to " + ChaosMaxSpeed + " km/h.");
        }

        /// <summary>
        /// Seconds left until the next change, floored at 0 so an overdue timer reads 0 instead of
        /// a negative number.
        /// </summary>
        public static float NextChangeIn => Mathf.Max(0f, nextChange - Time.time);

        private void Update()
        {
            if (Mode == null || !NetworkServer.active)
            {
                return;
            }

            if (!SingletonNetworkBehaviour<WindManager>.HasInstance)
            {
                // Clearing this while no WindManager exists means that, when one appears and Chaos
                // Wind is on, the mismatch below applies a Chaos speed to it once.
                chaosApplied = false;
                return;
            }

            bool chaos = ChaosWind.Value;
            // Acts only on a transition: turning Chaos on writes a Chaos speed, turning it off
            // asks the game to reroll its own wind.
            if (chaos != chaosApplied)
            {
                chaosApplied = chaos;
                if (chaos) SetChaosSpeed(); else RestoreGameWind();
            }

            if (Mode.Value == WindMode.Off) return;

            // When due, the wind changes and the next change is scheduled from now; with Interval
            // 3 at Time.time 10, the next change is at 13.
            if (forceNow || Time.time >= nextChange)
            {
                forceNow = false;
                ChangeWind();
                nextChange = Time.time + NextInterval();
            }
        }

        /// Reset the timer whenever the game itself picks a new wind
        /// and, with Chaos Wind on, overrule whatever speed it just picked.
        public static void OnGameRandomizedWind()
        {
            // Only on the server and with Chaos on; setting chaosApplied keeps Update from
            // applying a second Chaos speed for the same state.
            if (ChaosWind != null && ChaosWind.Value && NetworkServer.active)
            {
                SetChaosSpeed();
                chaosApplied = true;
            }
            // Falls back to MaxInterval when Bind has not run, because NextInterval reads
            // Mode.Value.
            nextChange = Time.time + (Mode != null ? NextInterval() : MaxInterval);
        }

        /// The min/max speed range for the current Wind setting (or the Chaos Wind range).
        private static bool TryGetSpeedRange(WindManager wind, out int min, out int max)
        {
            min = max = 0;

            if (ChaosWind != null && ChaosWind.Value)
            {
                min = ChaosMinSpeed;
                max = ChaosMaxSpeed;
                return true;
            }

            WindSettings settings =
                HarmonyLib.Traverse.Create(wind).Field("windSettings").GetValue<WindSettings>();
            if (settings == null) return false;

            // The match rule's integer is cast straight to WindType, so the code relies on the two
            // enums sharing values.
            int rule = (int)MatchSetupRules.GetValue(MatchSetupRules.Rule.Wind);
            var type = (WindManager.WindType)rule;

            // The DrivingRange type defaults to Low and uses the hole thirds only outside a
            // driving range scene and when the course has holes.
            if (type == WindManager.WindType.DrivingRange)
            {
                type = WindManager.WindType.Low;
                // Picks Low/Moderate/High by which third of the course the current hole is in.
                int holeCount = GameManager.CurrentCourse != null
                    ? GameManager.CurrentCourse.Holes.Length
                    : 0;
                if (!SingletonBehaviour<DrivingRangeManager>.HasInstance && holeCount > 0)
                {
                    // A negative hole index is treated as the first hole, which gives Low.
                    int holeIndex = Mathf.Max(0, CourseManager.CurrentHoleCourseIndex);
                    // Leftover holes go first to Low, then to Moderate: with 8 holes, third is 2
                    // and remainder is 2, so lowEnd is 3 and moderateEnd is 6; holes 0-2 are Low,
                    // 3-5 Moderate and 6-7 High.
                    int third = holeCount / 3;
                    int remainder = holeCount % 3;
                    int lowEnd = third + (remainder > 0 ? 1 : 0);
                    int moderateEnd = lowEnd + third + (remainder > 1 ? 1 : 0);
                    type = holeIndex < lowEnd ? WindManager.WindType.Low
                        : holeIndex >= moderateEnd ? WindManager.WindType.High
                        : WindManager.WindType.Moderate;
                }
            }

            switch (type)
            {
                case WindManager.WindType.Low:
                    min = settings.minLowWindSpeed;
                    max = settings.maxLowWindSpeed;
                    return true;
                case WindManager.WindType.Moderate:
                    min = settings.minModerateWindSpeed;
                    max = settings.maxModerateWindSpeed;
                    return true;
                case WindManager.WindType.High:
                    min = settings.minHighWindSpeed;
                    max = settings.maxHighWindSpeed;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Writes through the Network-prefixed property so the new value is sent to clients.
        /// Failures, such as a missing WindManager when called from the postfix, are logged and not
        /// thrown.
        /// </summary>
        private static void SetChaosSpeed()
        {
            try
            {
                WindManager wind = SingletonNetworkBehaviour<WindManager>.Instance;
                wind.NetworkcurrentWindSpeed = Random.Range(ChaosMinSpeed, ChaosMaxSpeed + 1);
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning("[ChaosMod] Chaos Wind failed: " + e.Message);
            }
        }

        /// Let the game's own RandomizeWind decide a speed again (used when switching Chaos
        /// Wind off mid-session).
        private static void RestoreGameWind()
        {
            // Harmony patches the method itself, so this reflective call also runs the postfix,
            // which then only resets the timer because Chaos is already off.
            try
            {
                WindManager wind = SingletonNetworkBehaviour<WindManager>.Instance;
                HarmonyLib.Traverse.Create(wind).Method("RandomizeWind").GetValue();
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning("[ChaosMod] Couldn't restore the game's wind: " + e.Message);
            }
        }

        /// <summary>
        /// Random mode draws a whole number of seconds from 1 to 5; On clamps the configured value
        /// into the same range.
        /// </summary>
        private static float NextInterval()
        {
            if (Mode.Value == WindMode.Random)
            {
                return Random.Range(MinInterval, MaxInterval + 1);
            }
            return Mathf.Clamp(Interval.Value, MinInterval, MaxInterval);
        }

        private static void ChangeWind()
        {
            try
            {
                WindManager wind = SingletonNetworkBehaviour<WindManager>.Instance;

                // The old angle is read before anything is written, so the turn is measured from
                // the wind the players last saw.
                int angle = wind.NetworkcurrentWindAngle;

                if (TryGetSpeedRange(wind, out int min, out int max))
                {
                    // max is inclusive here, so Low settings of 5 and 10 give a speed from 5 to
                    // 10.
                    wind.NetworkcurrentWindSpeed = Random.Range(min, max + 1);
                }

                // Keep it random but turned at least 60 degrees from the previous angle.
                wind.NetworkcurrentWindAngle = (angle + Random.Range(60, 301)) % 360;
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning("[ChaosMod] Changing Winds failed: " + e.Message);
            }
        }

        /// <summary>
        /// Text for display; in Random mode the interval argument is ignored.
        /// </summary>
        public static string Describe(WindMode mode, int interval)
        {
            if (mode == WindMode.Random)
                return "Random (" + MinInterval + "-" + MaxInterval + "s)";
            return "Every " + interval + "s";
        }
    }

    /// Reset Changing Winds' timer whenever the game itself rolls a new wind,
    /// so it doesn't wait on a stale countdown.
    [HarmonyLib.HarmonyPatch(typeof(WindManager), "RandomizeWind")]
    internal static class WindManagerRandomizePatch
    {
        /// <summary>
        /// Runs after every RandomizeWind call, including the one RestoreGameWind makes.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix()
        {
            ChangingWinds.OnGameRandomizedWind();
        }
    }

    /// Give every player a few random items at the start of a match.
    /// Uses the current level's own ItemSpawner settings to pick an item,
    /// falling back to any real item if that isn't available.
    public static class SpawnAdvantage
    {
        /// <summary>
        /// Limits for the ItemCount config entry; GiveItemsSoon clamps to them again.
        /// </summary>
        public const int MinItems = 1;
        public const int MaxItems = 3;

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<int> ItemCount;

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Spawn Advantage", "Enabled", false,
                "Every player starts each map with some random items.");
            ItemCount = config.Bind("Spawn Advantage", "ItemCount", 2,
                new ConfigDescription("How many items each player starts a map with.",
                    new AcceptableValueRange<int>(MinItems, MaxItems)));
        }

        /// <summary>
        /// Nothing is given off the server or while Plugin.Instance is null, because this static
        /// class has no MonoBehaviour of its own to run the coroutine on.
        /// </summary>
        internal static void OnInventoryStarted(PlayerInventory inventory)
        {
            if (Enabled == null || !Enabled.Value || !Mirror.NetworkServer.active)
            {
                return;
            }

            if (HoleSizeMod.Plugin.Instance != null)
            {
                HoleSizeMod.Plugin.Instance.StartCoroutine(GiveItemsSoon(inventory));
            }
        }

        /// <summary>
        /// Polls every 0.25 real seconds until the player has info and slots and a hole or driving
        /// range exists; after 10 seconds it goes ahead anyway. Realtime waits are unaffected by
        /// timeScale.
        /// </summary>
        private static System.Collections.IEnumerator GiveItemsSoon(PlayerInventory inventory)
        {
            // Wait until this player has the map loaded in, for at most 10 seconds.
            float giveUpAt = Time.realtimeSinceStartup + 10f;
            while (Time.realtimeSinceStartup < giveUpAt)
            {
                // A destroyed inventory compares equal to null in Unity, so a player who leaves
                // during the wait ends the coroutine.
                if (inventory == null) yield break;
                if (inventory.PlayerInfo != null && inventory.slots.Count > 0 &&
                    (GolfHoleManager.MainHole != null || SingletonBehaviour<DrivingRangeManager>.HasInstance))
                {
                    break;
                }
                yield return new WaitForSecondsRealtime(0.25f);
            }
            // Give the rest of the spawn a moment to settle
            yield return new WaitForSecondsRealtime(0.5f);

            // Checked again after waiting, because the server may have stopped in the meantime.
            if (inventory == null || !Mirror.NetworkServer.active) yield break;

            int count = Mathf.Clamp(ItemCount.Value, MinItems, MaxItems);
            int gave = 0;
            for (int i = 0; i < count; i++)
            {
                // A full inventory or no pickable item ends the loop; an item without data skips
                // that attempt, and that attempt still counts toward count.
                if (!inventory.HasSpaceForItem(out _)) break;
                ItemType itemType = PickItem(inventory);
                if (itemType == ItemType.None) break;
                if (!GameManager.AllItems.TryGetItemData(itemType, out ItemData data)) continue;

                // Added with the item's MaxUses, so each item starts with every use available.
                if (inventory.ServerTryAddItem(itemType, data.MaxUses))
                {
                    gave++;
                }
            }

            if (gave > 0)
            {
                UnityEngine.Debug.Log("[ChaosMod] Spawn Advantage gave " + gave +
                    " item(s) to " + inventory.name);
            }
        }

        /// Prefer the level's own ItemSpawner settings, falling back to any real item at all.
        internal static ItemType PickItem(PlayerInventory inventory)
        {
            try
            {
                var spawner = UnityEngine.Object.FindAnyObjectByType<ItemSpawner>();
                if (spawner != null)
                {
                    var settings = HarmonyLib.Traverse.Create(spawner)
                        .Field("settings")
                        .GetValue<ItemSpawnerSettings>();
                    if (settings != null)
                    {
                        var pooled = settings.GetRandomItemFor(inventory.PlayerInfo);
                        if (pooled != ItemType.None) return pooled;
                    }
                }
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.Log("[ChaosMod] Spawn Advantage using any item (" + e.Message + ")");
            }

            var all = new System.Collections.Generic.List<ItemType>();
            foreach (ItemType itemType in System.Enum.GetValues(typeof(ItemType)))
            {
                if (itemType == ItemType.None) continue;
                if (GameManager.AllItems.TryGetItemData(itemType, out _)) all.Add(itemType);
            }
            return all.Count > 0 ? all[UnityEngine.Random.Range(0, all.Count)] : ItemType.None;
        }

        /// <summary>
        /// Adds a plural "s" for every count except 1, including 0.
        /// </summary>
        public static string Describe(int count) =>
            count + (count == 1 ? " item" : " items");
    }

    /// Hook into PlayerInventory.OnStartServer so SpawnAdvantage.OnInventoryStarted runs
    /// whenever a player's inventory starts on the server.
    [HarmonyLib.HarmonyPatch(typeof(PlayerInventory), "OnStartServer")]
    internal static class PlayerInventoryStartServerPatch
    {
        /// <summary>
        /// Runs for each inventory that starts on the server, which is where Spawn Advantage begins
        /// for each player.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(PlayerInventory __instance)
        {
            SpawnAdvantage.OnInventoryStarted(__instance);
        }
    }
}
