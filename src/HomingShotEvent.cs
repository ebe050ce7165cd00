/*
 * While Homing Shot is on, a postfix on GolfBall.OnFixedBUpdate turns each ball's horizontal
 * velocity toward the main hole by a capped angle every physics step. Vertical speed is left
 * alone. Balls that are hidden, stuck, kinematic, slower than MinSpeed horizontally or within 0.6
 * m of the hole are not touched.
 */
using HarmonyLib;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    public class HomingShotEvent : RandomEvent
    {
        public static bool On;
        public override string Id => "HomingShot";
        public override string Name => "Homing Shot";
        public override string Banner => "HOMING SHOT!";
        public override string Subtitle => "Your ball curves toward the hole";
        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }

    // Everyone's ball bends its flight toward the hole, in the air and on green.
    [HarmonyPatch(typeof(GolfBall), "OnFixedBUpdate")]
    internal static class HomingShotPatch
    {
        private const float AirTurn = 55f;    // degrees per second while flying
        private const float GroundTurn = 80f; // and while it's rolling
        /// <summary>
        /// This is horizontal speed in m/s, below which a ball is not steered.
        /// </summary>
        private const float MinSpeed = 2f;

        [HarmonyPostfix]
        private static void Postfix(GolfBall __instance)
        {
            if (!HomingShotEvent.On || __instance == null || GolfHoleManager.MainHole == null) return;
            if (__instance.IsHidden || StickyBallsPatch.IsStuck(__instance)) return;

            Rigidbody rb = __instance.GetComponent<Rigidbody>();
            if (rb == null || rb.isKinematic) return;

            Vector3 v = rb.linearVelocity;
            // Only the flat part of the velocity is steered; v.y is put back unchanged at the end.
            Vector3 flat = new Vector3(v.x, 0f, v.z);
            float speed = flat.magnitude;
            if (speed < MinSpeed) return;

            Vector3 toHole = GolfHoleManager.MainHole.transform.position - rb.position;
            toHole.y = 0f;
            if (toHole.magnitude < 0.6f) return; // sunk it, or close enough

            // The cap in radians per step. For example, a ball in the air with a fixedDeltaTime of
            // 0.02 turns at most 55 * 0.01745 * 0.02 ≈ 0.019 rad, about 1.1 degrees.
            float maxStep = (__instance.IsGrounded ? GroundTurn : AirTurn) * Mathf.Deg2Rad * Time.fixedDeltaTime;
            // The target has the same length as flat and the magnitude delta is 0, so only the
            // direction changes and the horizontal speed is kept.
            Vector3 turned = Vector3.RotateTowards(flat, toHole.normalized * speed, maxStep, 0f);

            rb.linearVelocity = new Vector3(turned.x, v.y, turned.z);
        }
    }
}
