using HarmonyLib;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    public class IceRinkEvent : RandomEvent
    {
        public static bool On;

        public override string Id => "IceRink";
        public override string Name => "Ice Rink";
        public override string Banner => "ICE RINK!";
        public override string Subtitle => "Everything slides";
        public override void Begin() => On = true;
        public override void End() => On = false;
    }

    // Ground balls: keep most of the speed they had going into each damping
    // step, instead of letting the ground's friction wash it out.
    [HarmonyPatch(typeof(GolfBall), "ApplyLinearDamping")]
    internal static class IceRinkBallPatch
    {
        /// <summary>
        /// Only 12% of each damping step's velocity change is kept. Example: 10 damped to 8 becomes
        /// 10 + (-2) * 0.12 = 9.76.
        /// </summary>
        private const float FrictionKept = 0.12f;

        [HarmonyPrefix]
        private static void Prefix(GolfBall __instance, out Vector3 __state)
        {
            // A zero state means skip. A grounded ball already at rest has nothing to keep.
            __state = Vector3.zero;
            if (!IceRinkEvent.On || __instance == null || !__instance.IsGrounded)
            {
                return;
            }

            Rigidbody body = __instance.GetComponent<Rigidbody>();
            if (body != null)
            {
                __state = body.linearVelocity;
            }
        }

        [HarmonyPostfix]
        private static void Postfix(GolfBall __instance, Vector3 __state)
        {
            if (!IceRinkEvent.On || __instance == null || __state == Vector3.zero)
            {
                return;
            }

            Rigidbody body = __instance.GetComponent<Rigidbody>();
            if (body == null || body.isKinematic)
            {
                return;
            }

            // Kinematic bodies are left alone.
            body.linearVelocity = __state + (body.linearVelocity - __state) * FrictionKept;
        }
    }

    // Grounded local player: every step slows down much less than usual, and
    // stick inputs only blend the direction around instead of changing it
    // outright.
    [HarmonyPatch(typeof(PlayerMovement), "FixedUpdate")]
    internal static class IceRinkPlayerPatch
    {
        private const float SlowDown = 0.05f;
        private const float Steer = 0.25f;
        private const float Impulse = 3.0f;

        [HarmonyPrefix]
        private static void Prefix(PlayerMovement __instance, out Vector3 __state)
        {
            // NaN in x marks "not captured", since zero is a valid player velocity.
            __state = new Vector3(float.NaN, 0.0f, 0.0f);
            // Only the local player's own body is adjusted, and never while knocked out or
            // recovering.
            if (!IceRinkEvent.On || __instance == null || !__instance.isLocalPlayer || __instance.IsKnockedOutOrRecovering)
            {
                return;
            }

            Rigidbody body = __instance.GetComponent<Rigidbody>();
            if (body != null)
            {
                __state = body.linearVelocity;
            }
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerMovement __instance, Vector3 __state)
        {
            if (float.IsNaN(__state.x) || !IceRinkEvent.On || __instance == null || !__instance.IsGrounded)
            {
                return;
            }

            Rigidbody body = __instance.GetComponent<Rigidbody>();
            if (body == null || body.isKinematic)
            {
                return;
            }

            Vector3 after = body.linearVelocity;
            Vector2 before = new Vector2(__state.x, __state.z);
            Vector2 now = new Vector2(after.x, after.z);

            // A large tap of speed — a jump, an item, a knockback — is allowed
            // through so abilities still do something.
            if (now.magnitude > before.magnitude + Impulse)
            {
                return;
            }

            // Letting go of the stick coasts; holding it only turns.
            Vector2 chosen = Vector2.Lerp(before, now, now.magnitude < before.magnitude ? SlowDown : Steer);
            // Vertical speed is left as the game set it, so gravity and jumps are unchanged.
            body.linearVelocity = new Vector3(chosen.x, after.y, chosen.y);
        }
    }
}
