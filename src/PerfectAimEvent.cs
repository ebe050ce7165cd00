/*
 * While Perfect Aim is on, two Harmony prefixes change the arguments Hittable methods receive, and
 * only for golf balls. HitWithGolfSwing gets zero side spin, and ApplyAirDamping is told not to
 * apply wind. Other hittable entities are unaffected.
 */
using HarmonyLib;

namespace SuperBattleGolfChaosMod
{
    public class PerfectAimEvent : RandomEvent
    {
        public static bool On;

        public override string Id => "PerfectAim";
        public override string Name => "Perfect Aim";
        public override string Banner => "PERFECT AIM!";
        public override string Subtitle => "No wind, no spin: shots go exactly where you aim";

        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }

    [HarmonyPatch(typeof(Hittable), "HitWithGolfSwing")]
    internal static class PerfectAimSpinPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Hittable __instance, ref float sideSpin)
        {
            if (!PerfectAimEvent.On || __instance == null || __instance.AsEntity == null) return;
            if (!__instance.AsEntity.IsGolfBall) return;

            // Because the argument is passed by ref, the original method runs with the zeroed
            // spin.
            sideSpin = 0f;
        }
    }

    [HarmonyPatch(typeof(Hittable), "ApplyAirDamping")]
    internal static class PerfectAimWindPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Hittable __instance, ref bool shouldApplyWind)
        {
            if (!PerfectAimEvent.On || __instance == null || __instance.AsEntity == null) return;
            if (!__instance.AsEntity.IsGolfBall) return;

            shouldApplyWind = false;
        }
    }
}
