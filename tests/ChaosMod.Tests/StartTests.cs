/*
 * Tests plugin start-up. The chaos plugin must attach its components, write its config sections
 * and defaults, and log its greeting. The hole-size plugin must apply every Harmony patch class in
 * the assembly and copy the older standalone config only once.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using SuperBattleGolfChaosMod;
using Xunit;

namespace ChaosMod.Tests
{
    public class StartTests
    {
        [Fact]
        public void ChaosModPluginAddsItsComponentsAndBindsItsConfig()
        {
            World.Host();
            var plugin = World.Plugin<StartUpName>();
            foreach (var type in new[] { typeof(ModMenu), typeof(ChangingWinds), typeof(ItemGifting), typeof(WanderingHole), typeof(RandomEvents), typeof(LobbySync) })
                Assert.NotNull(plugin.GetComponent(type));
            // Reads the written config file, so each default must appear as a line.
            var cfg = File.ReadAllText(plugin.Config.ConfigFilePath);
            foreach (var line in new[] { "[Display]", "ShowTitleText = true", "[Menu]", "ToggleKey = F8", "MenuScale = 1.25", "[Random Events]" })
                Assert.Contains(line, cfg);
            Assert.Contains("TellaVo Chaos Mod loaded! Press F8 for the menu.", World.StartLog);
        }

        [Fact]
        public void HoleSizePluginAppliesEveryPatchAndCarriesOverTheOldCfgOnce()
        {
            World.Load();
            // Counts types that carry a HarmonyPatch attribute, so the logged total must match
            // every patch class, including ones added later.
            int patchClasses = AccessTools.GetTypesFromAssembly(typeof(StartUpName).Assembly)
                .Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0);
            Assert.Contains("All " + patchClasses + " Chaos Mod patches applied.", World.StartLog);
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(GolfHole) && m.Name == "Start");

            // The standalone mod's cfg was copied before binding, so its HoleScale was in force.
            Assert.Contains("Copied hole settings from com.yourname.holesizemod.cfg", World.StartLog);
            // Parsed with the invariant culture, matching the dot decimal in the config file.
            Assert.Equal(float.Parse(World.OldHoleScale, CultureInfo.InvariantCulture), World.StartHoleScale);

            // Never again over an existing cfg.
            var plugin = World.Plugin<HoleSizeMod.Plugin>();
            // Writes a different old config after the new one exists, then runs the carry-over
            // again by reflection; it must not copy it.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.yourname.holesizemod.cfg"), "[General]\nHoleScale = 11.125\n");
            AccessTools.Method(typeof(HoleSizeMod.Plugin), "CarryOverOldSettings").Invoke(plugin, null);
            Assert.DoesNotContain("11.125", File.ReadAllText(plugin.Config.ConfigFilePath));
        }
    }
}
