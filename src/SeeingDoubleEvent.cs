/*
 * Surrounds each resting golf ball with four static mesh copies while SeeingDoubleEvent.On is set,
 * and removes them when the ball moves or a golfer swings near them. SeeingDouble.Update scans
 * every ball each frame. It adds each ball's worldspace icon to GhostBalls.HiddenUi, and once the
 * ball comes to rest it records the ball in done and builds its decoys. The shared static decoys
 * list is also read by FakeInSwingBox and OnSwing. SeeingDoubleBarPatch uses FakeInSwingBox so the
 * local player's distance estimate and trajectory preview follow a decoy inside the swing box.
 * Clear undoes every piece of state on each frame the event is off.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    public class SeeingDoubleEvent : RandomEvent
    {
        public static bool On;
        public override string Id { get { return "SeeingDouble"; } }
        public override string Name { get { return "Seeing Double"; } }
        public override string Banner { get { return "SEEING DOUBLE!"; } }
        public override string Subtitle { get { return "Decoys surround every ball. A swing pops them"; } }
        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }

    // Every ball gets four decoys scattered nearby. Decoys go away when anyone swings at the ball
    public class SeeingDouble : MonoBehaviour
    {
        private const int PerBall = 4;
        private const float MinRadius = 2.5f;
        private const float MaxRadius = 8f;
        /// <summary>
        /// The horizontal distance from the golfer within which OnSwing pops decoys.
        /// </summary>
        private const float SwingReach = 2.8f;

        /// <summary>
        /// Ball links each decoy to its source, so RemoveFor and FakeInSwingBox can filter by ball.
        /// Go is set to null when a decoy is destroyed, and the entry is pruned at the end of
        /// Update.
        /// </summary>
        private class Decoy { public GameObject Go; public GolfBall Ball; }
        private static readonly List<Decoy> decoys = new List<Decoy>();
        /// <summary>
        /// Balls that already have decoys for their current rest; a ball leaves this set once its
        /// speed goes above 1.5.
        /// </summary>
        private static readonly HashSet<GolfBall> done = new HashSet<GolfBall>();
        /// <summary>
        /// Records which icons this class added to GhostBalls.HiddenUi, so Clear removes only
        /// those. HashSet.Add returning false stops an icon from being added twice.
        /// </summary>
        private static readonly HashSet<Component> hiddenIcons = new HashSet<Component>();
        private static readonly AccessTools.FieldRef<GolfBall, WorldspaceIconUi> iconRef =
            AccessTools.FieldRefAccess<GolfBall, WorldspaceIconUi>("worldspaceIcon");

        private void Update()
        {
            // Runs every frame while the event is off; after the first of those frames the
            // collections are empty, so Clear does little.
            if (!SeeingDoubleEvent.On || RandomEvents.OutOfGame()) { Clear(); return; }

            foreach (GolfBall b in UnityEngine.Object.FindObjectsByType<GolfBall>(FindObjectsSortMode.None))
            {
                if (b == null || b.IsHidden) continue;

                WorldspaceIconUi ui = null;
                try { ui = iconRef(b); } catch { }
                if (ui != null && hiddenIcons.Add(ui)) GhostBalls.HiddenUi.Add(ui);

                Rigidbody rb = b.AsEntity != null ? b.AsEntity.Rigidbody : null;
                // A ball with no rigidbody counts as speed 0, so only IsGrounded or IsStationary
                // decide whether it is at rest.
                float speed = rb != null ? rb.linearVelocity.magnitude : 0f;

                // Re-arming needs a speed above 1.5, while resting needs 0.5 or less, so small
                // jitter between the two does not rebuild the decoys.
                if (done.Contains(b))
                {
                    // the ball moved again, clear its decoys so the next landing makes new ones
                    if (speed > 1.5f) { RemoveFor(b); done.Remove(b); }
                    continue;
                }

                // wait until the ball has come to rest, not just the start of the drop
                if (!b.IsStationary && (speed > 0.5f || !b.IsGrounded)) continue;

                // A ball passes when IsStationary is set, or when it is grounded with a speed of
                // 0.5 or less; for example, a grounded ball rolling at 0.4 passes.
                done.Add(b);
                // MakeDecoy can give up, so a ball may get fewer than four decoys. It stays in
                // done anyway and is not retried until it moves.
                for (int i = 0; i < PerBall; i++) MakeDecoy(b);
            }
            // Drops the entries that OnSwing or RemoveFor destroyed.
            decoys.RemoveAll(d => d.Go == null);
        }

        // copies the ball's meshes onto a fresh object placed on nearby ground
        private static void MakeDecoy(GolfBall b)
        {
            Vector3 c = b.transform.position;

            // Tries up to 10 random points in a ring 2.5–8 from the ball, each cast down from 2
            // above the ball's height. For example, a = 0 and r = 5 aim from c + (5, 2, 0). A spot
            // is rejected if the ground is more than 4 higher or lower than the ball, or if it is
            // not above water. If all 10 tries fail, no decoy is made.
            for (int tries = 0; tries < 10; tries++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                float r = UnityEngine.Random.Range(MinRadius, MaxRadius);
                Vector3 aim = c + new Vector3(Mathf.Cos(a) * r, 2f, Mathf.Sin(a) * r);
                if (!Wild.Ground(aim, out RaycastHit h)) continue;
                if (Mathf.Abs(h.point.y - c.y) > 4f || !Wild.AboveWater(h.point)) continue;

                GameObject go = new GameObject("ChaosModFakeBall");

                // put the fake resting on the ground instead of buried in it
                Vector3 under = c - GroundBelow(c);
                // under is the ball centre's height above the ground below it, clamped to 0–0.5. A
                // ball 0.1 above its ground puts the decoy 0.1 above the hit point; with no ground
                // found, GroundBelow returns c and the offset is 0.
                go.transform.position = h.point + Vector3.up * Mathf.Clamp(under.y, 0f, 0.5f);

                // copy each piece on its own so a different logo on the real ball doesn't make it invisible
                foreach (MeshRenderer mr in b.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (mr == null) continue;
                    // Pieces named ChaosModEgg are copied even when forceRenderingOff is set;
                    // other hidden or inactive pieces are skipped.
                    bool isEgg = mr.gameObject.name == "ChaosModEgg";
                    if (!mr.enabled || !mr.gameObject.activeInHierarchy || (mr.forceRenderingOff && !isEgg)) continue;
                    MeshFilter src = mr.GetComponent<MeshFilter>();
                    if (src == null || src.sharedMesh == null) continue;

                    GameObject part = new GameObject("Part");
                    part.transform.SetParent(go.transform, false);
                    // Each piece keeps its world offset from the ball centre, moved onto the decoy
                    // root.
                    part.transform.position = go.transform.position + (mr.transform.position - c);
                    part.transform.rotation = mr.transform.rotation;
                    // The root is unscaled, so using lossyScale as the local scale reproduces the
                    // piece's world size.
                    part.transform.localScale = mr.transform.lossyScale;
                    part.layer = mr.gameObject.layer;

                    part.AddComponent<MeshFilter>().sharedMesh = src.sharedMesh;
                    MeshRenderer nr = part.AddComponent<MeshRenderer>();
                    // Shares the same material assets and does not clone them.
                    nr.sharedMaterials = mr.sharedMaterials;
                    nr.shadowCastingMode = mr.shadowCastingMode;

                    // copy the property blocks too, the whole renderer's and each material slot's
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    if (mr.HasPropertyBlock()) { mr.GetPropertyBlock(block); nr.SetPropertyBlock(block); }
                    for (int m = 0; m < mr.sharedMaterials.Length; m++)
                    {
                        MaterialPropertyBlock mb = new MaterialPropertyBlock();
                        mr.GetPropertyBlock(mb, m);
                        // Per-slot blocks are copied only when they hold values.
                        if (!mb.isEmpty) nr.SetPropertyBlock(mb, m);
                    }
                }

                // Only a decoy that was actually placed gets an entry, and the method returns
                // after the first success.
                decoys.Add(new Decoy { Go = go, Ball = b });
                return;
            }
        }

        private static Vector3 GroundBelow(Vector3 p)
        {
            // Falls back to p itself when the raycast hits nothing.
            return Wild.Ground(p, out RaycastHit h) ? h.point : p;
        }

        // true when the swing hit box covers a decoy of your own ball but not the real ball.
        // Gives the closest such decoy so the power bar can be shown for it.
        public static bool FakeInSwingBox(PlayerGolfer g, out Vector3 fakePos)
        {
            // fakePos stays at zero whenever the method returns false.
            fakePos = Vector3.zero;
            if (!SeeingDoubleEvent.On || g == null || g.NetworkownBall == null) return false;

            // The hit box is centred in world space from the local-player settings, and each half
            // extent is widened by 0.15.
            Vector3 c = g.transform.TransformPoint(GameManager.GolfSettings.GetLocalPlayerEffectiveSwingHitBoxLocalCenter());
            Vector3 half = GameManager.GolfSettings.GetLocalPlayerEffectiveSwingHitBoxSize() * 0.5f + Vector3.one * 0.15f;
            Quaternion inv = Quaternion.Inverse(g.transform.rotation);

            // Returns -1 for points outside the golfer-aligned box, otherwise the squared distance
            // from the box centre. For example, with half.z = 1.15, a local point (0, 0, 1) gives
            // 1.
            Func<Vector3, float> box = p =>
            {
                Vector3 l = inv * (p - c);
                if (Mathf.Abs(l.x) > half.x || Mathf.Abs(l.y) > half.y || Mathf.Abs(l.z) > half.z) return -1f;
                return l.sqrMagnitude;
            };

            // If the real ball is inside the box, the real ball wins and no decoy is reported.
            if (box(g.NetworkownBall.transform.position) >= 0f) return false;

            float best = float.MaxValue;
            bool found = false;
            // Keeps the decoy of the golfer's own ball that lies inside the box closest to its
            // centre.
            foreach (Decoy d in decoys)
            {
                if (d.Go == null || d.Ball != g.NetworkownBall) continue;
                float q = box(d.Go.transform.position);
                if (q < 0f || q >= best) continue;
                best = q;
                fakePos = d.Go.transform.position;
                found = true;
            }
            return found;
        }

        // called from the swing patch. Any decoy near the golfer and not behind them disappears
        public static void OnSwing(PlayerGolfer g)
        {
            if (!SeeingDoubleEvent.On || g == null) return;

            Vector3 hit = g.transform.position;
            Vector3 fwd = g.transform.forward;

            foreach (Decoy d in decoys)
            {
                if (d.Go == null) continue;
                Vector3 diff = d.Go.transform.position - hit;
                diff.y = 0f;
                float dist = diff.magnitude;
                // Distance is measured on the ground plane, because y is zeroed.
                if (dist > SwingReach) continue;

                // decoys should be in front of the golfer, not behind them
                if (Vector3.Dot(fwd, diff.normalized) < -0.2f) continue;

                // A dot product of -0.2 or more allows directions up to about 101° from forward,
                // so decoys to the side also pop. A decoy exactly at the golfer's position gives a
                // zero vector and passes.
                Puff.At(d.Go.transform.position);
                UnityEngine.Object.Destroy(d.Go);
                // The entry stays in the list with a null Go until the next Update prunes it.
                d.Go = null;
            }
        }

        /// <summary>
        /// Pops every live decoy of one ball; it is used when that ball starts moving again.
        /// </summary>
        private static void RemoveFor(GolfBall b)
        {
            foreach (Decoy d in decoys)
            {
                if (d.Ball != b || d.Go == null) continue;
                Puff.At(d.Go.transform.position);
                UnityEngine.Object.Destroy(d.Go);
                d.Go = null;
            }
        }

        private static void Clear()
        {
            // Destroys the remaining decoys and empties every collection, and takes this class's
            // icons back out of GhostBalls.HiddenUi.
            foreach (Decoy d in decoys) if (d.Go != null) UnityEngine.Object.Destroy(d.Go);
            decoys.Clear();
            done.Clear();
            foreach (Component c in hiddenIcons) GhostBalls.HiddenUi.Remove(c);
            hiddenIcons.Clear();
        }
    }

    // power bar guide follows whichever copy you are aiming at, same test as the swing patch
    [HarmonyPatch]
    internal static class SeeingDoubleBarPatch
    {
        /// <summary>
        /// Set in Prepare and called in Postfix.
        /// </summary>
        private static MethodInfo estimate;
        /// <summary>
        /// Public and static, so the success message is logged only once.
        /// </summary>
        public static bool Logged;

        /// <summary>
        /// Returns the first declared PlayerGolfer method whose name contains the substring, or
        /// null if none matches.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(PlayerGolfer)))
                if (m.Name.Contains("g__UpdateSwingTrajectoryPreview")) return m;
            return null;
        }

        /// <summary>
        /// When this returns false, Harmony skips the patch. It needs a zero-parameter estimation
        /// method, taking the last match, as well as the target method.
        /// </summary>
        private static bool Prepare()
        {
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(PlayerGolfer)))
                if (m.Name.Contains("g__UpdateHoleDistanceEstimationForOwnBall") && m.GetParameters().Length == 0) estimate = m;
            if (estimate == null || TargetMethod() == null)
            {
                UnityEngine.Debug.LogWarning("[ChaosMod] Seeing Double power bar hook not found");
                return false;
            }
            return true;
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerGolfer __instance)
        {
            // Acts only for the local player, and not while WhoKnowsEvent is on.
            if (!SeeingDoubleEvent.On || WhoKnowsEvent.On || __instance == null || !__instance.isLocalPlayer) return;
            if (!SeeingDouble.FakeInSwingBox(__instance, out Vector3 fake)) return;

            Transform t = __instance.NetworkownBall.transform;
            Vector3 real = t.position;
            try
            {
                // The own ball is moved onto the decoy so the estimation measures from there. The
                // finally block puts it back even if the invoke throws. The preview direction is
                // forward tilted by SwingPitch around the golfer's right axis.
                t.position = fake;
                estimate.Invoke(__instance, null);
                if (!Logged) { Logged = true; UnityEngine.Debug.Log("[ChaosMod] Seeing Double: power bar guide shown for a fake ball"); }
                SwingTrajectoryPreview.SetData(fake, Quaternion.AngleAxis(-__instance.SwingPitch, __instance.transform.right) * __instance.transform.forward);
            }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[ChaosMod] Seeing Double power bar failed: " + ex.Message); }
            finally { t.position = real; }
        }
    }
}
