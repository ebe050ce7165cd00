/*
 * Hides how full the swing power bar is while HowHardEvent.On is set, by hooking
 * SwingPowerBarUi.SetNormalizedPowerInternal. The prefix records whether the bar was already
 * showing overcharge before the original runs. The postfix then sets the fill and power-level
 * canvas groups to zero alpha. During overcharge it also stops the shake tween and resets the
 * rotation. On the first overcharge call it also stops the pop tween and resets the scale. Tweens
 * are stopped by calling DOTween's TweenExtensions.Kill through reflection, and the method is
 * looked up once and cached.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    // Power bar fill and power level are hidden, so you have to guess how hard you swing.
    public class HowHardEvent : RandomEvent
    {
        public static bool On;
        public override string Id { get { return "HowHard"; } }
        public override string Name { get { return "How Hard?"; } }
        public override string Banner { get { return "HOW HARD?"; } }
        public override string Subtitle { get { return "Your power bar doesn't fill. Guess your power"; } }
        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }

    [HarmonyPatch(typeof(SwingPowerBarUi), "SetNormalizedPowerInternal")]
    internal static class HowHardPatch
    {
        private static readonly AccessTools.FieldRef<SwingPowerBarUi, CanvasGroup> fill =
            AccessTools.FieldRefAccess<SwingPowerBarUi, CanvasGroup>("fillGroup");
        private static readonly AccessTools.FieldRef<SwingPowerBarUi, CanvasGroup> level =
            AccessTools.FieldRefAccess<SwingPowerBarUi, CanvasGroup>("powerLevelGroup");
        private static readonly AccessTools.FieldRef<SwingPowerBarUi, bool> over =
            AccessTools.FieldRefAccess<SwingPowerBarUi, bool>("isDisplayingOvercharge");

        // DOTween types aren't linked, so find Kill and the two tween fields through reflection
        private static MethodInfo kill;
        private static readonly System.Reflection.FieldInfo shake = AccessTools.Field(typeof(SwingPowerBarUi), "shakeTween");
        private static readonly System.Reflection.FieldInfo pop = AccessTools.Field(typeof(SwingPowerBarUi), "popTween");

        /// <summary>
        /// Reads the tween stored in the field and does nothing when the field or the tween is
        /// null. It finds the first two-parameter Kill and calls it with complete set to false.
        /// </summary>
        private static void Kill(SwingPowerBarUi bar, System.Reflection.FieldInfo f)
        {
            object t = f != null ? f.GetValue(bar) : null;
            if (t == null) return;
            if (kill == null)
            {
                Type tx = AccessTools.TypeByName("DG.Tweening.TweenExtensions");
                if (tx != null) foreach (MethodInfo m in tx.GetMethods())
                    if (m.Name == "Kill" && m.GetParameters().Length == 2) { kill = m; break; }
            }
            if (kill != null) kill.Invoke(null, new object[] { t, false });
            // The field is cleared even when Kill could not be found.
            f.SetValue(bar, null);
        }

        [HarmonyPrefix]
        private static void Prefix(SwingPowerBarUi __instance, out bool __state)
        {
            // True only when the event is on and overcharge was already showing; Harmony hands
            // this value to Postfix.
            __state = HowHardEvent.On && over(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix(SwingPowerBarUi __instance, bool __state)
        {
            if (!HowHardEvent.On) return;
            try
            {
                // Runs after every power update, so the fill and level are hidden again each time
                // the power is set.
                fill(__instance).alpha = 0f;
                level(__instance).alpha = 0f;

                // If overcharge just began (false before, true now), both tweens are killed and
                // the rotation and scale are reset. If it was already on, only the shake is
                // stopped and the rotation reset.
                if (over(__instance))
                {
                    Kill(__instance, shake);
                    __instance.transform.localRotation = Quaternion.identity;
                    // only when the overcharge just started: stop the pop animation and reset the scale
                    if (!__state) { Kill(__instance, pop); __instance.transform.localScale = Vector3.one; }
                }
            }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[ChaosMod] How Hard? failed: " + ex.Message); }
        }
    }
}
