/*
 * Registers the match-setup rows for four chaos features (Chaos Wind with Changing Winds, Spawn
 * Advantage, Item Gifting, Wandering Hole) and the Chaos Preset picker, each class adding its rows
 * through the builder's AddOnOff, AddChoice and AddSlider calls. Every row pairs a getter and
 * setter on the player's own config entry with a second getter on the matching LobbySync effective
 * value; ChaosRulesBinder rows show the local value when you can edit and the shared one
 * otherwise. The extra test given to each slider reads LobbySync effective values, so whether a
 * slider counts as active follows the lobby's state.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SuperBattleGolfChaosMod.UI.MatchSetup
{
    /// <summary>Moving winds rider: Chaos Wind's shared On/Off plus Changing Winds' Off/On/Random dropdown and the change-time slider.</summary>
    public class ChangingWindsRows : IMatchSetupRows
    {
        /// <summary>
        /// The dropdown index is cast straight to and from ChangingWinds.WindMode, so the option
        /// order Off, On, Random must match that enum's order. The change-time slider is active
        /// only for On, not Random, since Random picks its own 1 to 5 second gaps and the slider
        /// would do nothing.
        /// </summary>
        public void AddRows(MatchSetupRulesBuilder rows)
        {
            // On/Off row for Chaos Wind — works for every player.
            rows.AddOnOff("Chaos Wind <size=70%>(50-150 km/h)</size>",
                "Overrules the Wind setting above: every hole gets a wind speed from 50 to " +
                    "150 km/h. Works for every player, even without the mod.",
                () => ChangingWinds.ChaosWind.Value,
                v => ChangingWinds.ChaosWind.Value = v,
                () => LobbySync.EffectiveChaosWind);

            // Changing Winds: the Off/On/Random dropdown.
            rows.AddChoice("Changing Winds <size=70%>(speed: Wind)</size>",
                "Keeps changing the wind's direction and speed. (The speed stays inside the range of " +
                    "the Wind setting above, or Chaos Wind when that's on.) On: changes every few seconds (set below). Random: changes after " +
                    "a random 1 to 5" +
                    " seconds each time. Works for every player, even without the mod.",
                new[] { "Off", "On", "Random" },
                () => (int)ChangingWinds.Mode.Value,
                v => ChangingWinds.Mode.Value = (ChangingWinds.WindMode)v,
                () => (int)LobbySync.EffectiveWindMode,
                true);     // Off is "no effect", so it fades

            // Its time-between-changes slider, faded until Changing Winds is On
            rows.AddSlider("Wind Change Time",
                "How many seconds between wind changes when Changing Winds is On.",
                ChangingWinds.MinInterval, ChangingWinds.MaxInterval, 1f,
                v => Mathf.RoundToInt(v) + "s",
                () => ChangingWinds.Interval.Value,
                v => ChangingWinds.Interval.Value = Mathf.RoundToInt(v),
                () => LobbySync.EffectiveWindInterval,
                () => LobbySync.EffectiveWindMode == ChangingWinds.WindMode.On);
        }
    }

    /// <summary>
    /// Spawn Advantage toggle plus how many items each player starts with; the count slider counts
    /// as active only while the lobby's effective Spawn Advantage is on.
    /// </summary>
    public class SpawnAdvantageRows : IMatchSetupRows
    {
        public void AddRows(MatchSetupRulesBuilder rows)
        {
            rows.AddOnOff("Spawn Advantage",
                "Every player starts each map with random items (into empty slots). Works for every player, even without the mod.",
                () => SpawnAdvantage.Enabled.Value,
                v => SpawnAdvantage.Enabled.Value = v,
                () => LobbySync.EffectiveSpawnAdvantage);

            // The slider moves in whole steps between MinItems and MaxItems, and the setter rounds
            // as well, so a float of 2.6 coming from the slider is stored as 3 and shown as "3".
            rows.AddSlider("Spawn Items", "How many items each player starts a map with.",
                SpawnAdvantage.MinItems, SpawnAdvantage.MaxItems, 1f,
                v => Mathf.RoundToInt(v).ToString(),
                () => SpawnAdvantage.ItemCount.Value,
                v => SpawnAdvantage.ItemCount.Value = Mathf.RoundToInt(v),
                () => LobbySync.EffectiveSpawnItems,
                () => LobbySync.EffectiveSpawnAdvantage);
        }
    }

    /// <summary>
    /// Item Gifting toggle and its gift interval, with the same local and shared split as the other
    /// rows.
    /// </summary>
    public class ItemGiftingRows : IMatchSetupRows
    {
        public void AddRows(MatchSetupRulesBuilder rows)
        {
            rows.AddOnOff("Item Gifting",
                "Every few seconds, every player with a free slot gets a random item. Works for every player, even without the mod.",
                () => ItemGifting.Enabled.Value,
                v => ItemGifting.Enabled.Value = v,
                () => LobbySync.EffectiveItemGifting);

            // Stored as whole seconds; Mathf.RoundToInt sends halves to the even number, so 4.5
            // would become 4 and 5.5 would become 6.
            rows.AddSlider("Gift Every", "How many seconds between gifts.",
                ItemGifting.MinInterval, ItemGifting.MaxInterval, 1f,
                v => Mathf.RoundToInt(v) + "s",
                () => ItemGifting.Interval.Value,
                v => ItemGifting.Interval.Value = Mathf.RoundToInt(v),
                () => LobbySync.EffectiveGiftInterval,
                () => LobbySync.EffectiveItemGifting);
        }
    }

    /// <summary>
    /// Wandering Hole toggle with two sliders, radius and hop interval, both tied to the same
    /// effective toggle, so they fade together.
    /// </summary>
    public class WanderingHoleRows : IMatchSetupRows
    {
        public void AddRows(MatchSetupRulesBuilder rows)
        {
            rows.AddOnOff("Wandering Hole",
                "Every few seconds the hole hops to a new spot on the green (the flag shakes just before). Every player needs Chaos Mod for this one.",
                () => WanderingHole.Enabled.Value,
                v => WanderingHole.Enabled.Value = v,
                () => LobbySync.EffectiveWandering);
            // Shown and stored in whole metres; a slider value of 7.6 reads "8m" and saves 8.
            rows.AddSlider("Wander Radius", "How far from its starting spot the hole can wander.",
                WanderingHole.MinRadius, WanderingHole.MaxRadius, 1f,
                v => Mathf.RoundToInt(v) + "m",
                () => WanderingHole.Radius.Value,
                v => WanderingHole.Radius.Value = Mathf.RoundToInt(v),
                () => LobbySync.EffectiveWanderRadius,
                () => LobbySync.EffectiveWandering);
            rows.AddSlider("Hop Every", "How many seconds between hops.",
                WanderingHole.MinInterval, WanderingHole.MaxInterval, 1f,
                v => Mathf.RoundToInt(v) + "s",
                () => WanderingHole.Interval.Value,
                v => WanderingHole.Interval.Value = Mathf.RoundToInt(v),
                () => LobbySync.EffectiveWanderInterval,
                () => LobbySync.EffectiveWandering);
        }
    }

    /// <summary>Chaos preset: Mild/Spicy/Pure Chaos/Custom, set in one pick.</summary>
    public class ChaosPresetRows : IMatchSetupRows
    {
        /// <summary>
        /// Picking an index hands it to ChaosPresets.Apply, which sets the other settings; the
        /// local getter maps your current settings back to an index, so editing any single row
        /// afterwards can make this row read Custom. The final false, unlike the wind dropdown's
        /// true, keeps the first preset from being shown faded as a no-effect choice.
        /// </summary>
        public void AddRows(MatchSetupRulesBuilder rows)
        {
            // One choice instead of four switches: each preset is a fixed recipe
            // (see ChaosPresets.cs). It sets all the other rows below when you pick one.
            rows.AddChoice("Chaos Preset",
                "Set everything at once. Mild: 2x holes and a starting item. Spicy: random holes that wander a little, changing winds and some items. Pure Chaos: everything turned up. Custom: your own mix (change any setting below and it shows Custom).",
                ChaosPresets.Names,
                () => ChaosPresets.Match(ChaosPresets.Local()),
                v => ChaosPresets.Apply(v),
                // Guests never see a preset they aren't actually using.
                () => ChaosPresets.Match(ChaosPresets.Shared()),
                false);
        }
    }
}
