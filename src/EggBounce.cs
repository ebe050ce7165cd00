using HarmonyLib;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    /// <summary>
    /// Egged, rolling half: an egg does not roll in a straight line, it
    /// wobbles. Every fixed step a grounded ball's velocity is bent a little
    /// sideways along a sinusoid whose phase advances with the distance
    /// rolled. Each half cycle picks a new amplitude and lean, and may give
    /// the ball a small hop, so the path wanders instead of repeating.
    ///
    /// A little extra drag is applied along the ground. The wobble fades out
    /// as the ball slows, and very slow balls are left alone.
    /// </summary>
    [HarmonyPatch(typeof(GolfBall), "OnFixedBUpdate")]
    static class EggRollPatch
    {
        class Roll
        {
            public float Phase;
            public float Bias;
            public float Amp = 1f;
            public int Half;
        }

        /// <summary>
        /// Phase radians per metre rolled: one full wobble every 2π / 1.3, about 4.8 m.
        /// </summary>
        const float RadPerMetre = 1.3f;
        const float Weave = 9f;
        const float ExtraDrag = 0.55f;
        const float HopChance = 0.3f;
        const float HopMinSpeed = 2f;
        static readonly System.Collections.Generic.Dictionary<GolfBall, Roll> rolls =
            new System.Collections.Generic.Dictionary<GolfBall, Roll>();

        public static void Clear() { rolls.Clear(); }

        [HarmonyPostfix]
        static void Postfix(GolfBall __instance)
        {
            // Only grounded balls wobble; flight is left to the game's physics.
            if (!EggedEvent.On || __instance == null || !__instance.IsGrounded) return;
            // A stuck ball is left alone; kicking it sideways every step would
            // keep it pacing back and forth.
            if (StickyBallsPatch.IsStuck(__instance)) return;
            Rigidbody body = __instance.GetComponent<Rigidbody>();
            if (body == null || body.isKinematic) return;

            // On a slope the wobble follows the incline.
            Vector3 normal = __instance.GroundData.normal;
            // A missing or zero ground normal falls back to flat ground.
            if (normal.sqrMagnitude < 0.5f) normal = Vector3.up;

            Vector3 velocity = body.linearVelocity;
            Vector3 along = Vector3.ProjectOnPlane(velocity, normal);
            float speed = along.magnitude;
            // Too slow to be a thing. Below this the game settles the ball
            // itself.
            if (speed < 0.4f) return;

            if (!rolls.TryGetValue(__instance, out Roll roll))
            {
                // Random phase and lean per ball, so two balls in the same
                // flight do not weave together.
                roll = new Roll
                {
                    Phase = Random.value * Mathf.PI * 2f,
                    Bias = Random.Range(-0.35f, 0.35f),
                };
                rolls[__instance] = roll;
            }

            float dt = Time.fixedDeltaTime;
            roll.Phase += speed * dt * RadPerMetre;

            // Index of the half cycle; it changes each time the phase passes a multiple of π.
            int half = Mathf.FloorToInt(roll.Phase / Mathf.PI);
            if (half != roll.Half)
            {
                roll.Half = half;
                // New size and lean every half cycle, so no wobble feels like
                // the one before it.
                roll.Amp = Random.Range(0.5f, 1.3f);
                // Lean drifts by at most 0.2 each half cycle and is held within ±0.5 so the ball
                // does not curl off to one side.
                roll.Bias = Mathf.Clamp(roll.Bias + Random.Range(-0.2f, 0.2f), -0.5f, 0.5f);
                // A hop only at 2 m/s or more, with 30% odds per half cycle, pushing 1.2 to 2.2
                // m/s off the surface.
                if (speed >= HopMinSpeed && Random.value < HopChance)
                    velocity += normal * Random.Range(1.2f, 2.2f);
            }

            // Sideways direction within the ground plane, at right angles to the roll.
            Vector3 side = Vector3.Cross(normal, along / speed).normalized;

            // The sideways push fades in over the first 3 m/s and is scaled by
            // the time step, so it stays the same at any physics rate.
            float weave = (Mathf.Sin(roll.Phase) * roll.Amp + roll.Bias) * Weave * Mathf.Clamp01(speed / 3f);
            velocity += side * weave * dt;

            // A little extra drag along the ground, so the egg still comes to
            // rest.
            Vector3 drag = along * Mathf.Clamp01(ExtraDrag * dt);
            velocity -= drag;

            body.linearVelocity = velocity;
        }
    }

    /// <summary>
    /// Egged: a ball hitting something harder than a tap is deflected at a
    /// random angle, so it bounces about unpredictably. Acting only on real
    /// impacts keeps a ball resting on the floor from being knocked around.
    /// </summary>
    [HarmonyPatch(typeof(GolfBall), "OnCollisionEnter")]
    static class EggBouncePatch
    {
        const float MinImpact = 2f;
        const float MaxTurn = 55f;
        [HarmonyPostfix]
        static void Postfix(GolfBall __instance, Collision collision)
        {
            if (!EggedEvent.On || __instance == null || collision == null) return;
            // A collision with no contacts has no normal to work from.
            if (collision.contactCount == 0) return;
            // A stuck ball does not bounce either.
            if (StickyBallsPatch.IsStuck(__instance)) return;

            Rigidbody body = __instance.GetComponent<Rigidbody>();
            if (body == null || body.isKinematic) return;

            ContactPoint c = collision.GetContact(0);
            Vector3 n = c.normal;
            // Orient the normal to point from the contact toward the ball.
            if (Vector3.Dot(n, body.position - c.point) < 0f) n = -n;

            // How hard the ball hit is its relative speed through the surface,
            // so a ball resting on it reports roughly zero.
            float impact = Mathf.Abs(Vector3.Dot(collision.relativeVelocity, n));
            // Below 2 m/s through the surface, rolling and resting contacts are left to the game.
            if (impact < MinImpact) return;

            // Turn the velocity around the normal by a random angle.
            Vector3 v = body.linearVelocity;
            // Turned up to 55 degrees either way about the normal, so the part leaving the surface
            // is kept and only the sideways part changes direction.
            v = Quaternion.AngleAxis(Random.Range(-MaxTurn, MaxTurn), n) * v;

            // Randomly strengthen or weaken the part leaving the surface.
            float along = Vector3.Dot(v, n);
            // Only an outgoing part is scaled, from half as strong to 60% stronger; velocity into
            // the surface is left alone.
            v += n * (Mathf.Max(0f, along) * Random.Range(-0.5f, 0.6f));

            // Overall speed ends between 75% and 110% of its value after the turn.
            body.linearVelocity = v * Random.Range(0.75f, 1.1f);
        }
    }

    public class HotPotatoEvent : RandomEvent
    {
        public override string Id { get { return "HotPotato"; } }
        public override string Name { get { return "Hot Potato"; } }
        public override string Banner { get { return "HOT POTATO!"; } }
        public override string Subtitle { get { return "Overcharge a swing to launch it. Don't be holding it at the end"; } }

        public override void Begin() { HotPotato.Begin(); }
        /// <summary>
        /// The hand-over result applies only when the event runs to its end, not when it is stopped
        /// early.
        /// </summary>
        public override void End() { HotPotato.End(!RandomEvents.StoppingEarly); }
    }
}
