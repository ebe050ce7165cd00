/*
 * Checks ChaosPresets, which writes a numbered set of values into this mod's config entries and
 * those of the hole size mod, then maps the current values back to a preset number. Local reads
 * the current values, Match compares them with each preset and returns 0 for Custom, and Describe
 * returns text naming the preset. Current chains Local into Match, so it follows any config entry
 * changed in a test.
 */
using HarmonyLib;
using SuperBattleGolfChaosMod;
using Xunit;
using Holes = HoleSizeMod.Plugin;

namespace ChaosMod.Tests
{
    public class PresetTests
    {
        static int Current => ChaosPresets.Match(ChaosPresets.Local());

        [Fact]
        public void ApplyWritesThePresetWhichMatchRecognisesAndDescribeTells()
        {
            World.Host();
            for (int i = 1; i <= 4; i++)
            {
                // Limited is set on every pass so each Apply is shown to clear it.
                Holes.Limited.Value = true;
                ChaosPresets.Apply(i);
                // The non-public Preset(i) is called by reflection, and its result must equal what
                // Local reads after Apply.
                Assert.Equal(AccessTools.Method(typeof(ChaosPresets), "Preset").Invoke(null, new object[] { i }), ChaosPresets.Local());
                Assert.False(Holes.Limited.Value);
                Assert.Equal(i, Current);
                Assert.Contains(ChaosPresets.Names[i].ToLowerInvariant(), ChaosPresets.Describe(i).ToLowerInvariant());
            }
            // Pure Chaos, written to the cfg.
            Assert.Equal((true, true, 8f, 12, 8, true, ChangingWinds.WindMode.Random, 3, 5),
                (Holes.Enabled.Value, Holes.Random.Value, Holes.HoleScale.Value, WanderingHole.Radius.Value, WanderingHole.Interval.Value,
                 ChangingWinds.ChaosWind.Value, ChangingWinds.Mode.Value, SpawnAdvantage.ItemCount.Value, ItemGifting.Interval.Value));
            // Changing one value the preset uses, from 5 to 6, turns Match to 0, Custom.
            ItemGifting.Interval.Value = 6;
            Assert.Equal(0, Current);
            Assert.StartsWith("Custom", ChaosPresets.Describe(Current));
        }

        [Fact]
        public void MatchIgnoresWhatTheSwitchedOffOrRandomPartsDoNotUse()
        {
            World.Host();
            ChaosPresets.Apply(2);
            WanderingHole.Radius.Value = 3;
            ItemGifting.Interval.Value = 1;
            ChangingWinds.Interval.Value = 5;
            // Preset 2 still matches after the radius, the gifting interval and the wind interval
            // change, so it uses none of them. Preset 4 likewise ignores the hole scale and the
            // wind interval.
            Assert.Equal(2, Current);
            ChaosPresets.Apply(4);
            Holes.HoleScale.Value = 1f;
            ChangingWinds.Interval.Value = 5;
            Assert.Equal(4, Current);
            // Spicy's wind is On, so its interval counts.
            ChaosPresets.Apply(3);
            ChangingWinds.Interval.Value = 5;
            Assert.Equal(0, Current);
        }

        [Fact]
        public void CustomAndOutOfRangeApplyWriteNothing()
        {
            World.Host();
            ChaosPresets.Apply(3);
            // 0 and 5 are outside 1 to 4, so neither writes anything and Current stays at 3.
            ChaosPresets.Apply(0);
            ChaosPresets.Apply(5);
            Assert.Equal(3, Current);
        }
    }
}
