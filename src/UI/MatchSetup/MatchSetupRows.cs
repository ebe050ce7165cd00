/*
 * Hooks the game's MatchSetupRules.Initialize with a Harmony postfix so the chaos rows are
 * injected into the page, and defines the hole-size rows: a four-way Variable Holes dropdown
 * stored in three HoleSizeMod booleans, and a Hole Size slider. The dropdown maps Enabled, Random
 * and Limited onto indices 0 to 3 in both directions, reading local config when editable and
 * LobbySync effective values otherwise.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SuperBattleGolfChaosMod.UI.MatchSetup
{
    // Adds the chaos rows to the MATCH SETUP page.
    [HarmonyPatch(typeof(MatchSetupRules), "Initialize")]
    internal static class MatchSetupRulesInjectPatch
    {
        /// <summary>
        /// Runs after the original Initialize, so the page has finished its own setup when Inject
        /// runs.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(MatchSetupRules __instance)
        {
            MatchSetupRulesBuilder.Inject(__instance);
        }
    }

    /// <summary>Hole size rows; everyone with Chaos Mod uses the host's setting.</summary>
    public class HoleSizeRows : IMatchSetupRows
    {
        /// <summary>
        /// Off is 0 when Enabled is false, On is 1 when Random is false, and only then does Limited
        /// choose 3 over 2. The setter writes all three flags, so picking 3 sets all of them true
        /// and picking 1 clears Random and Limited. The slider counts as active only in On mode,
        /// where a fixed scale applies.
        /// </summary>
        public void AddRows(MatchSetupRulesBuilder rows)
        {
            // Random/Limited are 2/3 (Limited stores Random true + Limited true).
            rows.AddChoice("Variable Holes",
                "Changes the size of every hole. On: every hole uses the Hole Size below. Random: " +
                "every hole gets a surprise size from Ball sized up to 15x, never within 2x of the " +
                "size before (after 4x, no 2x to 6x). Limited: the same, but only up to 5x. " +
                "Everyone with Chaos Mod uses the host's setting. Applies from the next hole.",
                new[] { "Off", "On", "Random", "Limited" },
                () => !HoleSizeMod.Plugin.Enabled.Value ? 0
                    : !HoleSizeMod.Plugin.Random.Value ? 1
                    : HoleSizeMod.Plugin.Limited.Value ? 3 : 2,
                v => { HoleSizeMod.Plugin.Enabled.Value = v != 0; HoleSizeMod.Plugin.Random.Value = v >= 2; HoleSizeMod.Plugin.Limited.Value = v == 3; },
                () => !LobbySync.EffectiveHolesEnabled ? 0
                    : !LobbySync.EffectiveHolesRandom ? 1
                    : LobbySync.EffectiveHolesLimited ? 3 : 2,
                true);

            // 0.25 steps, and all the way left is Ball sized (barely bigger than the ball).
            rows.AddSlider("Hole Size", "How big the holes are. 1x is normal size, 0.5x is half size, " +
                                        "up to 15x. All the way left is Ball sized: barely wider than the ball. " +
                                        "Applies from the next hole.",
                HoleSizeMod.Plugin.MinScale, HoleSizeMod.Plugin.MaxScale, 0.25f,
                v => HoleSizeMod.Plugin.Describe(v, "0.##"),
                () => HoleSizeMod.Plugin.HoleScale.Value,
                v => HoleSizeMod.Plugin.HoleScale.Value = v,
                () => LobbySync.EffectiveHoleScale,
                () => LobbySync.EffectiveHolesEnabled && !LobbySync.EffectiveHolesRandom);
        }
    }
}
