/*
 * Builds fixed bundles of mod settings, reads the current local config and the lobby's effective
 * values into the same struct, and can write a bundle back. Index 0 is Custom and indices 1 to 4
 * are the presets, shared by Names, Preset, Match, Apply and Describe. Match compares a bundle
 * against each preset in turn and skips fields that the preset's switches make irrelevant. Apply
 * writes only to the local config entries and leaves lobby sync to decide what actually applies.
 */
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    /// <summary>
    /// Per-player preset starter packs. Nothing is synced - selecting a preset just
    /// writes values into your own (local, unsynced) settings. "Off" deliberately
    /// leaves every mod switched off; "Custom" leaves everything alone.
    /// </summary>
    public static class ChaosPresets
    {
        /// <summary>
        /// The position of each name is its preset index, and Names.Length bounds the loop in Match
        /// and the range check in Apply.
        /// </summary>
        public static readonly string[] Names =
            { "Custom", "Off", "Mild", "Spicy", "Pure Chaos" };

        /// <summary>
        /// Plain value struct, so each call to Preset, Local or Shared hands back an independent
        /// copy.
        /// </summary>
        public struct Settings
        {
            public bool Holes;
            public bool HolesRandom;
            public float HoleScale;
            public bool Wander;
            public int WanderRadius;
            public int WanderInterval;
            public bool ChaosWind;
            public ChangingWinds.WindMode WindMode;
            public int WindInterval;
            public bool Spawn;
            public int SpawnItems;
            public bool Gifting;
            public int GiftInterval;
        }

        /// <summary>
        /// Every index other than 1, 2 and 3 falls to the Pure Chaos branch, including 0 and
        /// out-of-range values. Match starts at 1 and Apply rejects bad indices so that these never
        /// reach here.
        /// </summary>
        static Settings Preset(int index)
        {
            switch (index)
            {
                // Every switch is left at false. The numeric fields are still filled so Apply
                // writes usable values; the wander radius 8 and interval 15 equal the defaults
                // bound in WanderingHole.Bind.
                case 1: // Off
                    return new Settings
                    {
                        HoleScale = 1f, WanderRadius = 8, WanderInterval = 15,
                        WindMode = ChangingWinds.WindMode.Off, WindInterval = 3,
                        SpawnItems = 1, GiftInterval = 10,
                    };
                // Wander is off, so Match ignores WanderRadius and WanderInterval for this preset.
                // WindMode is Off, so WindInterval is ignored too.
                case 2: // Mild
                    return new Settings
                    {
                        Holes = true, HolesRandom = false, HoleScale = 2f,
                        WanderRadius = 8, WanderInterval = 15,
                        WindMode = ChangingWinds.WindMode.Off, WindInterval = 3,
                        Spawn = true, SpawnItems = 1, GiftInterval = 10,
                    };
                // WindMode On is the only mode whose interval Match compares, so a WindInterval
                // other than 4 keeps a bundle from counting as Spicy.
                case 3: // Spicy
                    return new Settings
                    {
                        Holes = true, HolesRandom = true, HoleScale = 4f,
                        Wander = true, WanderRadius = 6, WanderInterval = 15,
                        WindMode = ChangingWinds.WindMode.On, WindInterval = 4,
                        Spawn = true, SpawnItems = 2, Gifting = true, GiftInterval = 15,
                    };
                // HolesRandom is true, so Match never compares HoleScale 8 here. WindMode Random
                // also means WindInterval is not compared.
                default: // 4 = Pure Chaos
                    return new Settings
                    {
                        Holes = true, HolesRandom = true, HoleScale = 8f,
                        Wander = true, WanderRadius = 12, WanderInterval = 8,
                        ChaosWind = true, WindMode = ChangingWinds.WindMode.Random, WindInterval = 3,
                        Spawn = true, SpawnItems = 3, Gifting = true, GiftInterval = 5,
                    };
            }
        }

        /// <summary>What the current local settings look like as one bundle.</summary>
        public static Settings Local()
        {
            // Reads the config entries directly, so host values pushed through lobby sync do not
            // show up here.
            return new Settings
            {
                Holes = HoleSizeMod.Plugin.Enabled.Value,
                HolesRandom = HoleSizeMod.Plugin.Random.Value,
                HoleScale = HoleSizeMod.Plugin.HoleScale.Value,
                Wander = WanderingHole.Enabled.Value,
                WanderRadius = WanderingHole.Radius.Value,
                WanderInterval = WanderingHole.Interval.Value,
                ChaosWind = ChangingWinds.ChaosWind.Value,
                WindMode = ChangingWinds.Mode.Value,
                WindInterval = ChangingWinds.Interval.Value,
                Spawn = SpawnAdvantage.Enabled.Value,
                SpawnItems = SpawnAdvantage.ItemCount.Value,
                Gifting = ItemGifting.Enabled.Value,
                GiftInterval = ItemGifting.Interval.Value,
            };
        }

        /// <summary>What actually applies (host values win while synced).</summary>
        public static Settings Shared()
        {
            // Same fields as Local, but taken from LobbySync's effective values.
            return new Settings
            {
                Holes = LobbySync.EffectiveHolesEnabled,
                HolesRandom = LobbySync.EffectiveHolesRandom,
                HoleScale = LobbySync.EffectiveHoleScale,
                Wander = LobbySync.EffectiveWandering,
                WanderRadius = LobbySync.EffectiveWanderRadius,
                WanderInterval = LobbySync.EffectiveWanderInterval,
                ChaosWind = LobbySync.EffectiveChaosWind,
                WindMode = LobbySync.EffectiveWindMode,
                WindInterval = LobbySync.EffectiveWindInterval,
                Spawn = LobbySync.EffectiveSpawnAdvantage,
                SpawnItems = LobbySync.EffectiveSpawnItems,
                Gifting = LobbySync.EffectiveItemGifting,
                GiftInterval = LobbySync.EffectiveGiftInterval,
            };
        }

        /// <summary>Which preset (if any) the given settings match; 0 = Custom.</summary>
        public static int Match(Settings s)
        {
            // Presets are tried in index order and the first full match wins. A bundle that
            // matches none falls through and returns 0, which is Custom.
            for (int i = 1; i < Names.Length; i++)
            {
                Settings p = Preset(i);
                // The on/off switch is always compared. Its detail fields only count when the
                // preset turns the feature on.
                if (s.Holes != p.Holes) continue;
                // HoleScale is compared only for fixed-size holes, with a 0.01 tolerance for float
                // noise. Against Mild's 2, a scale of 2.005 matches and 2.02 does not.
                if (p.Holes && (s.HolesRandom != p.HolesRandom ||
                    (!p.HolesRandom && Mathf.Abs(s.HoleScale - p.HoleScale) > 0.01f))) continue;
                if (s.Wander != p.Wander ||
                    (p.Wander && (s.WanderRadius != p.WanderRadius || s.WanderInterval != p.WanderInterval))) continue;
                // ChaosWind and WindMode are always compared, whatever the other wind settings
                // are.
                if (s.ChaosWind != p.ChaosWind || s.WindMode != p.WindMode) continue;
                // With WindMode Off, a bundle whose WindInterval is 10 can still match Off or
                // Mild.
                if (p.WindMode == ChangingWinds.WindMode.On && s.WindInterval != p.WindInterval) continue;
                if (s.Spawn != p.Spawn || (p.Spawn && s.SpawnItems != p.SpawnItems)) continue;
                if (s.Gifting != p.Gifting || (p.Gifting && s.GiftInterval != p.GiftInterval)) continue;
                return i;
            }
            return 0;
        }

        /// <summary>Write preset <paramref name="index"/> into the LOCAL settings.</summary>
        public static void Apply(int index)
        {
            // Rejects 0 (Custom, which means leave everything alone) and anything past the last
            // name.
            if (index <= 0 || index >= Names.Length) return;
            Settings s = Preset(index);
            HoleSizeMod.Plugin.Enabled.Value = s.Holes;
            HoleSizeMod.Plugin.Random.Value = s.HolesRandom;
            // Limited is not part of Settings, so Apply forces it off here and Match never looks
            // at it.
            HoleSizeMod.Plugin.Limited.Value = false;
            HoleSizeMod.Plugin.HoleScale.Value = s.HoleScale;
            WanderingHole.Enabled.Value = s.Wander;
            WanderingHole.Radius.Value = s.WanderRadius;
            WanderingHole.Interval.Value = s.WanderInterval;
            ChangingWinds.ChaosWind.Value = s.ChaosWind;
            ChangingWinds.Mode.Value = s.WindMode;
            ChangingWinds.Interval.Value = s.WindInterval;
            SpawnAdvantage.Enabled.Value = s.Spawn;
            SpawnAdvantage.ItemCount.Value = s.SpawnItems;
            ItemGifting.Enabled.Value = s.Gifting;
            ItemGifting.Interval.Value = s.GiftInterval;
            Debug.Log("[ChaosMod] Applied preset " + Names[index]);
        }

        /// <summary>Short description of a preset index, for tooltips.</summary>
        public static string Describe(int index)
        {
            // These texts are written by hand and are not derived from Preset. Index 0 and unknown
            // indices get the Custom text.
            switch (index)
            {
                case 1: return "Everything off.";
                case 2: return "Mild: 2x holes and 1 starting item.";
                case 3: return "Spicy: random holes that wander a little, changing winds, 2 starting items and a gift every 15s.";
                case 4: return "Pure Chaos: random wandering holes, chaos wind that keeps changing, 3 starting items and a gift every 5s.";
                default: return "Custom: your own mix.";
            }
        }
    }
}
