/*
 * Adds a chaos shortcut to every pause menu through a Harmony postfix on PauseMenu.Awake, and
 * supplies the pause summary with label/value pairs, one IPauseSummaryLines class per feature.
 * Each provider is a lazy iterator, so the LobbySync effective settings and live round state are
 * read only when the summary enumerates it. A provider whose feature is off yields no lines.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

#pragma warning disable 1591

namespace SuperBattleGolfChaosMod.UI.PauseMenuSummary
{
    // Read-only summary lines per feature. Each one consults the shared
    // effective values (LobbySync.Effective*) plus the live in-round state.
    [HarmonyLib.HarmonyPatch(typeof(PauseMenu), "Awake")]
    internal static class PauseMenuAwakeShortcutPatch
    {
        /// <summary>
        /// Runs after each PauseMenu finishes Awake, so the shortcut is added once per menu
        /// instance.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(PauseMenu __instance) => PauseChaosShortcut.Add(__instance);
    }
    public class HoleSizePauseLines : IPauseSummaryLines
    {
        public IEnumerable<KeyValuePair<string, string>> GetLines()
        {
            if (!LobbySync.EffectiveHolesEnabled) yield break;
            // In random mode the value shows this hole's live scale, prefixed "Limited (" instead
            // of "Random (" when limited mode is on.
            if (LobbySync.EffectiveHolesRandom)
            {
                yield return new KeyValuePair<string, string>("Variable Holes",
                    (LobbySync.EffectiveHolesLimited ? "Limited (" : "Random (") +
                    HoleSizeMod.Plugin.Describe(HoleSizeMod.Plugin.CurrentHoleScale, "0.##") +
                    " this hole)");
            }
            else
            {
                float scale = LobbySync.EffectiveHoleScale;
                // A fixed scale within 0.001 of 1 counts as the default and gets no line. For
                // example, 1.0005 shows nothing while 1.5 shows a line.
                if (Mathf.Abs(scale - 1f) > 0.001f)
                {
                    yield return new KeyValuePair<string, string>("Variable Holes",
                        HoleSizeMod.Plugin.Describe(scale, "0.##"));
                }
            }
        }
    }

    // Chaos wind line first, then the Changing Winds line.
    public class ChangingWindsPauseLines : IPauseSummaryLines
    {
        public IEnumerable<KeyValuePair<string, string>> GetLines()
        {
            // The chaos wind line depends only on its own flag, so it can appear even when the
            // wind mode is Off.
            if (LobbySync.EffectiveChaosWind)
                yield return new KeyValuePair<string, string>("Chaos Wind", "50-150 km/h");
            var mode = LobbySync.EffectiveWindMode;
            if (mode == ChangingWinds.WindMode.Off) yield break;
            yield return new KeyValuePair<string, string>("Changing Winds",
                ChangingWinds.Describe(mode, LobbySync.EffectiveWindInterval));
        }
    }

    public class SpawnAdvantagePauseLines : IPauseSummaryLines
    {
        public IEnumerable<KeyValuePair<string, string>> GetLines()
        {
            if (!LobbySync.EffectiveSpawnAdvantage) yield break;
            yield return new KeyValuePair<string, string>("Spawn Advantage",
                SpawnAdvantage.Describe(LobbySync.EffectiveSpawnItems));
        }
    }

    public class ItemGiftingPauseLines : IPauseSummaryLines
    {
        public IEnumerable<KeyValuePair<string, string>> GetLines()
        {
            if (!LobbySync.EffectiveItemGifting) yield break;
            yield return new KeyValuePair<string, string>("Item Gifting",
                ItemGifting.Describe(LobbySync.EffectiveGiftInterval));
        }
    }

    public class WanderingHolePauseLines : IPauseSummaryLines
    {
        public IEnumerable<KeyValuePair<string, string>> GetLines()
        {
            if (!LobbySync.EffectiveWandering) yield break;
            yield return new KeyValuePair<string, string>("Wandering Hole",
                WanderingHole.Describe(LobbySync.EffectiveWanderRadius, LobbySync.EffectiveWanderInterval));
        }
    }

    public class RandomEventsPauseLines : IPauseSummaryLines
    {
        public IEnumerable<KeyValuePair<string, string>> GetLines()
        {
            // If DescribeEnabled returns an empty result, the provider yields nothing at all, not
            // even the interval line.
            if (RandomEvents.DescribeEnabled().Length == 0) yield break;
            yield return new KeyValuePair<string, string>("Event Every",
                LobbySync.EffectiveEventInterval.ToString() + "s");
            // Lines follow CategoryOrder and then each category's own event order. Events disabled
            // in the effective settings are skipped.
            foreach (EffectCategory category in RandomEvents.CategoryOrder)
            {
                foreach (RandomEvent evt in RandomEvents.InCategory(category))
                {
                    if (!LobbySync.EffectiveEventEnabled(evt.Id)) continue;
                    // An event that is running right now is marked "HAPPENING NOW" instead of
                    // "ON".
                    yield return new KeyValuePair<string, string>(evt.Name,
                        RandomEvents.IsRunning(evt) ? "HAPPENING NOW" : "ON");
                }
            }
        }
    }
}
