/*
 * Hides the green guide and the flag on the swing power bar while WhoKnowsEvent.On is set. Begin
 * hides both at once. Two prefixes replace SetTerrainLayers and SetFlagIcon with the matching hide
 * call and return false, so the originals do not run. End only clears On, so later calls to those
 * methods run normally again.
 */
using HarmonyLib;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    // no green or flag on your own power bar
    public class WhoKnowsEvent : RandomEvent
    {
        public static bool On;
        public override string Id { get { return "WhoKnows"; } }
        public override string Name { get { return "Who Knows?"; } }
        public override string Banner { get { return "WHO KNOWS?"; } }
        public override string Subtitle { get { return "No green guide or flag on your power bar"; } }
        public override void Begin()
        {
            On = true;
            // Errors from either hide call are swallowed, so On stays set even if hiding fails.
            try { SwingPowerBarUi.HideTerrainLayers(); SwingPowerBarUi.HideFlagIcon(); } catch { }
        }
        public override void End() { On = false; }
    }

    [HarmonyPatch(typeof(SwingPowerBarUi), "SetTerrainLayers")]
    internal static class WhoKnowsBarPatch
    {
        [HarmonyPrefix]
        private static bool Prefix() { if (!WhoKnowsEvent.On) return true; try { SwingPowerBarUi.HideTerrainLayers(); } catch { } return false; }
    }

    [HarmonyPatch(typeof(SwingPowerBarUi), "SetFlagIcon")]
    internal static class WhoKnowsFlagPatch
    {
        [HarmonyPrefix]
        private static bool Prefix() { if (!WhoKnowsEvent.On) return true; try { SwingPowerBarUi.HideFlagIcon(); } catch { } return false; }
    }
}
