using HarmonyLib;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    public class MagnetHoleEvent : RandomEvent
    {
        public static bool On;

        public override string Id => "MagnetHole";
        public override string Name => "Magnet Hole";
        public override string Banner => "MAGNET HOLE!";
        public override string Subtitle => "The hole pulls in nearby balls";
        public override void Begin() => On = true;
        public override void End() => On = false;
    }

    [HarmonyPatch(typeof(GolfBall), "OnFixedBUpdate")]
    internal static class MagnetHolePatch
    {
        private const float Radius = 8.0f;
        private const float MaxPull = 7.0f;
        private const float MinPull = 2.5f;

        // Each step trims a little of the sideways speed, so a ball spirals
        // in instead of circling the hole.
        private const float Settle = 0.04f;

        [HarmonyPostfix]
        private static void Postfix(GolfBall __instance)
        {
            if (!MagnetHoleEvent.On || __instance == null)
            {
                return;
            }

            GolfHole hole = GolfHoleManager.MainHole;
            if (hole == null)
            {
                return;
            }

            Rigidbody body = __instance.GetComponent<Rigidbody>();
            if (body == null || body.isKinematic)
            {
                return;
            }

            // Flat only: a ball flying past shouldn't be dragged down into the
            // course, and one falling into the collection box mustn't pop back.
            Vector3 to = hole.transform.position - body.position;
            to.y = 0.0f;

            float distance = to.magnitude;
            // Nothing pulls beyond Radius. Inside 0.15 there's no pull either, which avoids
            // dividing by a tiny distance and jitter over the cup.
            if (distance > Radius || distance < 0.15f)
            {
                return;
            }

            Vector3 direction = to / distance;

            // Strongest right by the hole and gentler toward the edge of its
            // range.
            float strength = Mathf.Lerp(MaxPull, MinPull, distance / Radius);

            Vector3 velocity = body.linearVelocity;
            Vector3 flat = new Vector3(velocity.x, 0.0f, velocity.z);
            // The flat velocity with the part toward the hole removed.
            Vector3 sideways = flat - Vector3.Dot(flat, direction) * direction;

            // Settle is applied per physics step, so how fast the circling fades depends on the
            // fixed step rate.
            body.linearVelocity = velocity + direction * strength * Time.fixedDeltaTime - sideways * Settle;
        }
    }
}
