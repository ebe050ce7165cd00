/*
 * While Super Strike is on, a postfix on Hittable.GetSwingHitSpeed multiplies the speed it returns
 * by Power, for golf balls only.
 */
using HarmonyLib;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    public class SuperStrikeEvent : RandomEvent
    {
        /// <summary>
        /// For example, a swing the game rates at 20 m/s leaves at 32 m/s.
        /// </summary>
        public const float Power = 1.6f;

        public static bool On;

        public override string Id => "SuperStrike";
        public override string Name => "Super Strike";
        public override string Banner => "SUPER STRIKE!";
        public override string Subtitle => "Every shot hits way harder";

        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }

    // Scale the speed a shot leaves at.
    [HarmonyPatch(typeof(Hittable), "GetSwingHitSpeed")]
    internal static class SuperStrikePowerPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Hittable __instance, ref float __result)
        {
            if (!SuperStrikeEvent.On || __instance == null || __instance.AsEntity == null) return;
            if (!__instance.AsEntity.IsGolfBall) return;

            // Writing to the ref __result replaces the value the caller receives.
            __result = __result * SuperStrikeEvent.Power;
        }
    }
}
