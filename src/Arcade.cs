/*
 * Shared helpers for the chaos events. Random numbers come from one generator that every caller
 * locks before use. Points are awarded on the server by editing the player's entry in
 * CourseManager.PlayerStates and then showing a score popup. The visual helpers build see-through
 * materials and primitives that have no collider. Player helpers test whether a player can be
 * moved and throw them by setting their velocity. The only other state kept between calls is a
 * half-second cache of golf balls; the rest finds the current leaders and matches a
 * post-processing volume's layer to the game's base volume.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace SuperBattleGolfChaosMod
{
    internal static class Arcade
    {
        /// <summary>
        /// System.Random is not safe to call from several threads at once, so Range and Next both
        /// lock on this instance.
        /// </summary>
        private static readonly System.Random rng = new System.Random();

        /// <summary>
        /// Maps NextDouble, which is in [0, 1), onto a to b; for example Range(2, 5) with a draw of
        /// 0.5 gives 2 + 0.5 * 3 = 3.5.
        /// </summary>
        public static float Range(float a, float b) { lock (rng) return a + (float)rng.NextDouble() * (b - a); }
        public static int Next(int max) { lock (rng) return rng.Next(max); }

        public static void Award(PlayerInfo p, int points, string why)
        {
            // Only the server changes scores, and a zero award is dropped so that no empty popup
            // appears.
            if (!Mirror.NetworkServer.active || p == null || p.PlayerId == null || points == 0) return;

            try
            {
                var states = CourseManager.PlayerStates;
                for (int i = 0; i < states.Count; i++)
                {
                    // The entry is read, changed and assigned back to its slot, with the course
                    // and match totals raised by the same amount; the loop stops at the first
                    // matching guid.
                    if (states[i].playerGuid != p.PlayerId.Guid) continue;
                    var s = states[i];
                    s.courseScore += points;
                    s.matchScore += points;
                    states[i] = s;
                    break;
                }
            }
            catch (Exception e) { Debug.LogWarning("[ChaosMod] " + why + " points failed: " + e.Message); }

            // A popup that fails is ignored, so the award is still logged.
            try { p.RpcPopUp(PlayerTextPopupType.ScoreChange, points); } catch { }
            Debug.Log("[ChaosMod] " + why + ": +" + points + " to " + p.name);
        }

        // A see-through version of Wild.Mat's material.
        public static Material Glass(Color c)
        {
            // Starts from Wild.Mat's material with black as its second colour and gives up if that
            // returns null.
            var m = Wild.Mat(c, Color.black);
            if (m == null) return null;
            try
            {
                // Switches the material to alpha-blended transparency: transparent surface type,
                // source-alpha blending, no depth writes and render queue 3000. The colour's alpha
                // then sets how see-through it is. If any call throws, the material is returned as
                // far as it got.
                m.SetFloat("_Surface", 1f);
                m.SetFloat("_Blend", 0f);
                m.SetOverrideTag("RenderType", "Transparent");
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.renderQueue = 3000;
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            }
            catch { }
            return m;
        }

        // A primitive without its collider, so it can only ever be seen.
        public static GameObject Shape(PrimitiveType type, Transform parent, Material mat)
        {
            var g = GameObject.CreatePrimitive(type);
            var col = g.GetComponent<Collider>();
            // Unity's Destroy takes effect at the end of the frame, so the collider still exists
            // until then.
            if (col != null) UnityEngine.Object.Destroy(col);
            // Passing false keeps the primitive's local transform, so it sits at the parent's
            // origin.
            g.transform.SetParent(parent, false);
            var rend = g.GetComponent<Renderer>();
            // The material is assigned as sharedMaterial, so every shape given the same material
            // uses one instance.
            if (rend != null && mat != null) rend.sharedMaterial = mat;
            return g;
        }

        // Throws a player by setting their velocity directly.
        public static void Kick(PlayerInfo me, Vector3 velocity)
        {
            if (me == null || me.Movement == null) return;
            var rb = me.Rigidbody != null ? me.Rigidbody : me.GetComponent<Rigidbody>();
            // A kinematic body does not respond to velocity, so there is nothing to throw.
            if (rb == null || rb.isKinematic) return;
            // Players in a golf cart seat are left alone; if the seat check throws, the kick goes
            // ahead.
            try { if (me.ActiveGolfCartSeat.IsValid()) return; } catch { }
            try { me.Movement.Unground(false); } catch { }
            rb.linearVelocity = velocity;
        }

        // Whether a player is free to be moved right now.
        public static bool CanBeMoved(PlayerInfo me)
        {
            if (me == null || me.Movement == null) return false;
            try
            {
                if (me.Movement.IsRespawning || me.Movement.IsKnockedOutOrRecovering) return false;
                if (me.ActiveGolfCartSeat.IsValid()) return false;
            }
            catch { }
            return true;
        }

        // FindObjectsByType is the expensive one, so its answer is kept for half a second.
        private static readonly System.Collections.Generic.List<GolfBall> balls = new System.Collections.Generic.List<GolfBall>();
        /// <summary>
        /// A negative time means the cache has never been filled.
        /// </summary>
        private static float ballsAt = -1f;
        public static List<GolfBall> Balls()
        {
            // Refreshes once more than half a second of unscaled time has passed. For example, a
            // list filled at 10.0 is reused at 10.3 and rebuilt at 10.6.
            if (Time.unscaledTime - ballsAt > 0.5f || ballsAt < 0f)
            {
                ballsAt = Time.unscaledTime;
                balls.Clear();
                balls.AddRange(UnityEngine.Object.FindObjectsByType<GolfBall>(FindObjectsSortMode.None));
            }
            // Destroyed balls are pruned on every call, even between refreshes. Callers receive
            // the cached list itself.
            balls.RemoveAll(b => b == null);
            return balls;
        }

        /// <summary>
        /// Sorts a copy of the standings with PlayerState.CompareTo and collects every guid that
        /// compares equal to the first entry. With three players and two tied at the top, both of
        /// them are returned. The set is empty with one player or fewer, when all players are tied,
        /// or when anything throws.
        /// </summary>
        public static HashSet<ulong> Leaders()
        {
            var leaders = new HashSet<ulong>();
            try
            {
                var ordered = new List<CourseManager.PlayerState>();
                foreach (var s in CourseManager.PlayerStates) ordered.Add(s);
                if (ordered.Count <= 1) return leaders;
                ordered.Sort((a, b) => a.CompareTo(b));
                foreach (var s in ordered) if (s.CompareTo(ordered[0]) == 0) leaders.Add(s.playerGuid);
                if (leaders.Count == ordered.Count) leaders.Clear(); // Everyone tied is nobody's lead.
            }
            catch { }
            return leaders;
        }

        // Puts a volume on the same layer as the game's base post-processing volume.
        public static void SyncLayer(Volume v)
        {
            // Does nothing if there is no volume or no PostProcessingManager.
            if (v == null || !SingletonBehaviour<PostProcessingManager>.HasInstance) return;
            try
            {
                // baseVolume is read through Harmony's Traverse reflection. If reading it throws,
                // the layer is left unchanged.
                var baseVol = Traverse.Create(SingletonBehaviour<PostProcessingManager>.Instance).Field("baseVolume").GetValue<Volume>();
                if (baseVol != null && v.gameObject.layer != baseVol.gameObject.layer)
                    v.gameObject.layer = baseVol.gameObject.layer;
            }
            catch { }
        }
    }
}
