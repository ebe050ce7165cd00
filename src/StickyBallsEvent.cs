using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    public class StickyBallsEvent : RandomEvent
    {
        public static bool On;

        public override string Id => "StickyBalls";
        public override string Name => "Sticky Balls";
        public override string Banner => "STICKY BALLS!";
        public override string Subtitle => "Balls stick to whatever they hit";
        public override void Begin() => On = true;
        /// <summary>
        /// Releasing here restores every ignored collision pair.
        /// </summary>
        public override void End()
        {
            On = false;
            StickyBallsPatch.ReleaseAll();
        }
    }

    [HarmonyPatch(typeof(GolfBall), "OnCollisionEnter")]
    internal static class StickyBallsPatch
    {
        // A ball that's just been freed isn't stuck again for an instant, so
        // it can get clear of what held it.
        private const float Grace = 0.35f;

        /// <summary>
        /// Where a ball is held. With no Carrier, Local is a world position, otherwise a point in
        /// the carrier's space.
        /// </summary>
        private class Stuck
        {
            public Transform Carrier;
            public Rigidbody CarrierBody;
            public Vector3 Local;
            public List<Collider> Ignored = new List<Collider>();
        }

        private static readonly Dictionary<GolfBall, Stuck> stuck = new Dictionary<GolfBall, Stuck>();
        private static readonly Dictionary<GolfBall, float> freedAt = new Dictionary<GolfBall, float>();

        public static bool IsStuck(GolfBall ball)
        {
            return ball != null && stuck.ContainsKey(ball);
        }

        [HarmonyPostfix]
        private static void Postfix(GolfBall __instance, Collision collision)
        {
            if (!StickyBallsEvent.On || __instance == null || collision == null || collision.contactCount == 0)
            {
                return;
            }

            // Already held: further contacts are ignored.
            if (stuck.ContainsKey(__instance))
            {
                return;
            }

            float since;
            // Within Grace seconds of being freed, the ball can't be caught again.
            if (freedAt.TryGetValue(__instance, out since) && Time.time - since < Grace)
            {
                return;
            }

            Rigidbody body = __instance.GetComponent<Rigidbody>();
            if (body == null || body.isKinematic)
            {
                return;
            }

            Stuck state = new Stuck();

            // Whatever this hit is what it rides with from now on.
            Rigidbody other = collision.rigidbody;
            if (other != null)
            {
                // Never stick to the ball's own golfer.
                PlayerInfo owner = other.GetComponentInParent<PlayerInfo>();
                // The ball passes through its own golfer untouched.
                if (owner != null && __instance.Networkowner != null &&
                    __instance.Networkowner.PlayerInfo == owner)
                {
                    return;
                }
            }

            // Hitting something without a rigidbody pins the ball in place in the world.
            if (other != null)
            {
                state.Carrier = other.transform;
                state.CarrierBody = other;
                // Local space makes the ball follow the carrier's rotation as well as its
                // movement.
                state.Local = other.transform.InverseTransformPoint(body.position);

                // Don't fight the surface over where the ball should sit, or
                // the two push each other around.
                Collider col = __instance.GetComponent<Collider>();
                if (col != null)
                {
                    foreach (Collider c in other.GetComponentsInChildren<Collider>())
                    {
                        if (c != null && c.enabled && !c.isTrigger)
                        {
                            Physics.IgnoreCollision(col, c, true);
                            // Kept so Release can turn these collisions back on.
                            state.Ignored.Add(c);
                        }
                    }
                }
            }
            else
            {
                state.Local = body.position;
            }

            stuck[__instance] = state;
            // Match the carrier's speed right away so the ball doesn't lag behind for a step.
            body.linearVelocity = state.CarrierBody != null ? state.CarrierBody.linearVelocity : Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }

        /// <summary>
        /// Runs once per physics step: keeps a stuck ball with whatever it hit
        /// and stops it spinning off if the carrier jolts, so only a real hit
        /// knocks it loose.
        /// </summary>
        /// <param name="ball">The ball.</param>
        public static void Hold(GolfBall ball)
        {
            Stuck state;
            if (!stuck.TryGetValue(ball, out state))
            {
                return;
            }

            if (!StickyBallsEvent.On)
            {
                Release(ball);
                return;
            }

            Rigidbody body = ball.GetComponent<Rigidbody>();
            if (body == null || body.isKinematic)
            {
                Release(ball);
                return;
            }

            // Compared by reference: a destroyed carrier equals null but was still set.
            if ((object)state.CarrierBody != null || (object)state.Carrier != null)
            {
                // The carrier was set but is now destroyed, so there's nothing left to ride.
                if (state.Carrier == null)
                {
                    Release(ball);
                    return;
                }

                body.position = state.Carrier.TransformPoint(state.Local);
                body.linearVelocity = state.CarrierBody != null ? state.CarrierBody.linearVelocity : Vector3.zero;
            }
            else
            {
                body.position = state.Local;
                body.linearVelocity = Vector3.zero;
            }

            body.angularVelocity = Vector3.zero;
        }

        /// <summary>
        /// Lets a ball go, so the next thing it hits picks it up.
        /// </summary>
        /// <param name="ball">The ball.</param>
        public static void Release(GolfBall ball)
        {
            Stuck state;
            if (ball == null || !stuck.TryGetValue(ball, out state))
            {
                return;
            }

            stuck.Remove(ball);
            // Release time, read by the Grace check.
            freedAt[ball] = Time.time;

            Collider col = ball.GetComponent<Collider>();
            if (col != null)
            {
                foreach (Collider other in state.Ignored)
                {
                    if (other != null)
                    {
                        Physics.IgnoreCollision(col, other, false);
                    }
                }
            }
        }

        public static void ReleaseAll()
        {
            // Copy the keys because Release removes entries from stuck.
            foreach (GolfBall ball in new List<GolfBall>(stuck.Keys))
            {
                Release(ball);
            }

            stuck.Clear();
            // Grace timers don't carry over into a later Sticky Balls event.
            freedAt.Clear();
        }
    }

    /// <summary>
    /// Hold runs after the ball's own fixed step, so the pinned position wins over it.
    /// </summary>
    [HarmonyPatch(typeof(GolfBall), "OnFixedBUpdate")]
    internal static class StickyBallsHoldPatch
    {
        [HarmonyPostfix]
        private static void Postfix(GolfBall __instance)
        {
            if (__instance != null)
            {
                StickyBallsPatch.Hold(__instance);
            }
        }
    }

    [HarmonyPatch]
    internal static class BallKnocks
    {
        // Everything the game does that hits, lifts or moves a ball shares one
        // of a few method names; freeing a ball there covers them all without
        // having to track each component that moves one.
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            string[] names = new string[]
            {
                "OnWillApplyGolfSwingHitPhysics",
                "OnWillApplyItemHitPhysics",
                "OnWillApplyRocketLauncherBackBlastHitPhysics",
                "OnWillApplyRocketDriverSwingPostHitSpinHitPhysics",
                "OnWillApplyScoreKnockbackPhysics",
                "OnWillApplyJumpPadPhysics",
                "OnWasHitByGolfSwing",
                "OnRespawned",
                "OnWillTeleport",
            };

            foreach (string name in names)
            {
                // Names not found on GolfBall are skipped.
                System.Reflection.MethodInfo method = AccessTools.Method(typeof(GolfBall), name);
                if (method != null)
                {
                    yield return method;
                }
            }
        }

        [HarmonyPrefix]
        private static void Prefix(GolfBall __instance)
        {
            if (__instance != null)
            {
                StickyBallsPatch.Release(__instance);
                BouncyBallsPatch.Reset(__instance);
            }
        }
    }
}
