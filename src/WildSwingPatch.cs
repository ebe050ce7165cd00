using HarmonyLib;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    // A swing just fired: let whichever swing gimmick is on at the moment pound
    // it.
    [HarmonyPatch(typeof(PlayerGolfer), "ReleaseSwingChargeInternal")]
    internal static class WildSwingPatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerGolfer __instance)
        {
            // Only the local player's swing counts. Each gimmick has its own try, so one failing
            // neither skips the other nor throws into the game's swing.
            if (__instance == null || !__instance.isLocalPlayer) return;

            try { SeeingDouble.OnSwing(__instance); } catch { }
            try { RemoteControl.OnSwing(__instance); } catch { }
            try { HotPotato.TryThrow(__instance); } catch { }
        }
    }
}
