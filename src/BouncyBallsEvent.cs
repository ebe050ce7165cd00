using HarmonyLib;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    public class BouncyBallsEvent : RandomEvent
    {
        public static bool On;

        public override string Id => "BouncyBalls";
        public override string Name => "Bouncy Balls";
        public override string Banner => "BOUNCY BALLS!";
        public override string Subtitle => "Every ball bounces like rubber";
        public override void Begin() => On = true;
        public override void End() => On = false;
    }

    [HarmonyPatch(typeof(GolfBall), "OnCollisionEnter")]
    internal static class BouncyBallsPatch
    {
        // How lively each bounce is, and how quickly it settles down.
        private const float FirstBounce = 0.75f;
        private const float Fade = 0.6f;
        private const int MaxBounces = 5;

        // Only impacts with at least this much speed along the surface normal
        // bounce, so a ball at rest on a slope isn't picked up by it.
        private const float MinImpact = 2.5f;

        /// <summary>
        /// Bounces per ball since it was last hit or moved. Entries go only through Reset or the
        /// clear when the event is off.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<GolfBall, int> bounces =
            new System.Collections.Generic.Dictionary<GolfBall, int>();

        // Starts the bounce count over, e.g. when the ball is hit or moved.
        public static void Reset(GolfBall ball) => bounces.Remove(ball);

        [HarmonyPostfix]
        private static void Postfix(GolfBall __instance, Collision collision)
        {
            if (!BouncyBallsEvent.On)
            {
                // Cleared while the event is off so the next Bouncy Balls starts with fresh
                // counts.
                if (bounces.Count > 0)
                {
                    bounces.Clear();
                }

                return;
            }

            if (__instance == null || collision == null || collision.contactCount == 0)
            {
                return;
            }

            // A ball held by Sticky Balls never bounces.
            if (StickyBallsPatch.IsStuck(__instance))
            {
                return;
            }

            Rigidbody body = __instance.GetComponent<Rigidbody>();
            if (body == null || body.isKinematic)
            {
                return;
            }

            ContactPoint contact = collision.GetContact(0);
            Vector3 normal = contact.normal;

            // Check which direction the surface is facing, not the order
            // Unity reports the two sides in.
            if (Vector3.Dot(normal, body.position - contact.point) < 0.0f)
            {
                // Flip the normal so it points from the surface toward the ball.
                normal = -normal;
            }

            float hit = Mathf.Abs(Vector3.Dot(collision.relativeVelocity, normal));
            if (hit < MinImpact)
            {
                return;
            }

            int count;
            bounces.TryGetValue(__instance, out count);
            // At most 5 boosted bounces until Reset.
            if (count >= MaxBounces)
            {
                return;
            }

            bounces[__instance] = count + 1;
            // Example: an impact of 10 adds 7.5, then 4.5, 2.7, 1.62 and 0.97 on the following
            // bounces.
            body.linearVelocity += normal * hit * FirstBounce * Mathf.Pow(Fade, count);
        }
    }
}
