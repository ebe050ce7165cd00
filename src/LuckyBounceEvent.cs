using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    public class LuckyBounceEvent : RandomEvent
    {
        public static bool On;

        public override string Id => "LuckyBounce";
        public override string Name => "Lucky Bounce";
        public override string Banner => "LUCKY BOUNCE!";
        public override string Subtitle => "Your ball springs up every time it lands";

        public override void Begin() { On = true; }
        public override void End() { On = false; LuckyBouncePatch.Clear(); }
    }

    // Each landing gives the ball a fresh hop, smaller than the one before so
    // it settles down soon instead of bouncing forever.
    [HarmonyPatch(typeof(GolfBall), "OnCollisionEnter")]
    internal static class LuckyBouncePatch
    {
        /// <summary>
        /// Bounces given to one ball, and when its last counted landing was.
        /// </summary>
        private class Count
        {
            public int N;
            public float Last;
        }

        /// <summary>
        /// Keyed by ball. Entries stay until End clears them.
        /// </summary>
        private static readonly Dictionary<GolfBall, Count> counts = new Dictionary<GolfBall, Count>();

        private const float FirstBounce = 12f;  // m/s, the first hop
        private const float Fade = 0.72f;       // each one's this fraction of the last
        private const int MaxBounces = 5;       // after that it settles normally
        private const float MinImpact = 2.5f;   // a gentle settle doesn't count

        public static void Clear() { counts.Clear(); }

        [HarmonyPostfix]
        private static void Postfix(GolfBall __instance, Collision collision)
        {
            if (!LuckyBounceEvent.On || __instance == null || collision == null || collision.contactCount == 0) return;
            if (StickyBallsPatch.IsStuck(__instance)) return;

            Rigidbody rb = __instance.GetComponent<Rigidbody>();
            if (rb == null || rb.isKinematic) return;

            // Turn the contact normal so it points from the surface toward the
            // ball's centre.
            ContactPoint c = collision.GetContact(0);
            Vector3 up = c.normal;
            // Contact normals can face either way, so the dot product with the ball's offset
            // decides.
            if (Vector3.Dot(up, rb.position - c.point) < 0f) up = -up;

            // A y below 0.6 means the surface is steeper than about 53°.
            if (up.y < 0.6f) return; // a wall or a ball, not the ground

            // Only the speed against the surface counts, not sliding along it.
            if (Mathf.Abs(Vector3.Dot(collision.relativeVelocity, up)) < MinImpact) return;

            if (!counts.TryGetValue(__instance, out Count count)) { count = new Count(); counts[__instance] = count; }
            // More than 3 s since the last landing counts as a new shot, so the hop sizes start
            // over.
            if (Time.time - count.Last > 3f) count.N = 0; // a fresh shot starts over
            count.Last = Time.time;

            if (count.N >= MaxBounces) return;

            // The hops run 12, 8.64, 6.22, 4.48, 3.22 m/s, then stop.
            float lift = FirstBounce * Mathf.Pow(Fade, count.N);
            // Counted before the check below, so a landing where the ball already rises fast still
            // uses up a hop.
            count.N++;

            Vector3 v = rb.linearVelocity;
            // A ball already going up faster is never slowed down.
            if (v.y >= lift) return;

            rb.linearVelocity = new Vector3(v.x, lift, v.z);
        }
    }
}
