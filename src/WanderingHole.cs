using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    /// <summary>
    /// The hole hops to a random spot on the green every <see cref="Interval"/>
    /// seconds. The flag wobbles for a moment first as a warning, then the hole
    /// is moved to the new spot.
    /// </summary>
    public class WanderingHole : MonoBehaviour
    {
        /// <summary>
        /// The biggest hole size while the wandering hole is on; GolfHole_Resize_Patch.Apply caps
        /// the size it settles to this.
        /// </summary>
        public const float MaxHoleScale = 5f;
        public const int MinRadius = 3, MaxRadius = 15;
        public const int MinInterval = 5, MaxInterval = 30;
        /// <summary>
        /// Length of the flag wobble before the hole moves, so players get a visible warning.
        /// </summary>
        const float WarningSeconds = 1.5f;

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<int> Radius;    // metres from the hole's spawn point
        public static ConfigEntry<int> Interval;  // seconds between hops

        /// <summary>
        /// Reference to the hole being tracked; a change of reference means a new hole and resets
        /// the hop timer.
        /// </summary>
        HoleSizeMod.GolfHole_Resize_Patch.HoleState current;
        float nextHop;
        bool hopPending;
        float hopAt;
        Vector3 hopTarget;

        /// <summary>Flag restore + wiggle bookkeeping for the hop warning.</summary>
        Quaternion flagRestRotation;
        Transform shakingFlag;

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Wandering Hole", "Enabled", false,
                "The hole hops to a random spot on the green every Interval seconds. Everyone needs the mod.");
            Radius = config.Bind("Wandering Hole", "Radius", 8,
                new ConfigDescription("How far (metres) from its starting spot the hole can wander.",
                    new AcceptableValueRange<int>(MinRadius, MaxRadius)));
            Interval = config.Bind("Wandering Hole", "Interval", 15,
                new ConfigDescription("Seconds between hops.",
                    new AcceptableValueRange<int>(MinInterval, MaxInterval)));
        }

        public static bool EffectiveOn => LobbySync.EffectiveWandering;

        void Update()
        {
            GolfHole hole = GolfHoleManager.MainHole;
            var state = HoleSizeMod.GolfHole_Resize_Patch.GetState(hole);
            // A new or vanished hole drops any pending hop and restores the flag, so a hop picked
            // for the old hole never lands on the new one.
            if (state != current)
            {
                StopShake();
                current = state;
                hopPending = false;
                // The synced interval is clamped again because host values arrive from the lobby
                // and may sit outside the config range.
                nextHop = Time.time + Mathf.Clamp(LobbySync.EffectiveWanderInterval, MinInterval, MaxInterval);
            }
            if (state == null || !EffectiveOn)
            {
                StopShake();
                hopPending = false;
                return;
            }

            // Host picks the spot and everyone's hole jumps to it.
            bool host = NetworkServer.active;
            // Only the server picks spots; a hop already under way blocks a new pick, so the timer
            // keeps the interval between warnings.
            if (host && !hopPending && Time.time >= nextHop)
            {
                // The timer is pushed on even when no spot is found, so a failed search waits a
                // full interval instead of retrying every frame.
                nextHop = Time.time + Mathf.Clamp(LobbySync.EffectiveWanderInterval, MinInterval, MaxInterval);
                Vector3 spot;
                if (TryPickSpot(state, out spot))
                {
                    // Published before the hop starts so clients can pick up the same spot and run
                    // their own warning at about the same time.
                    LobbySync.PublishWander(hole.gameObject.scene.name, spot);
                    BeginHop(state, spot);
                }
            }
            else if (!host && !hopPending)
            {
                Vector3 spot;
                // Clients only take a spot when idle, so a published spot is not taken while a hop
                // is still running.
                if (LobbySync.TryTakeWander(hole.gameObject.scene.name, out spot)) BeginHop(state, spot);
            }

            if (hopPending)
            {
                Shake(state);
                if (Time.time >= hopAt)
                {
                    hopPending = false;
                    StopShake();
                    // A failed move is logged and skipped so one bad relocation does not break
                    // Update on every later frame.
                    try { HoleSizeMod.GolfHole_Resize_Patch.Relocate(state, hopTarget); }
                    catch (Exception ex) { Debug.LogWarning("[ChaosMod] Wandering Hole move failed: " + ex); }
                }
            }
        }

        void BeginHop(HoleSizeMod.GolfHole_Resize_Patch.HoleState state, Vector3 target)
        {
            hopPending = true;
            hopTarget = target;
            hopAt = Time.time + WarningSeconds;
        }

        void Shake(HoleSizeMod.GolfHole_Resize_Patch.HoleState state)
        {
            if (shakingFlag == null)
            {
                // The flag field is read by reflection; if it can't be found the hop still
                // happens, just without the wobble.
                try { shakingFlag = Traverse.Create(state.Hole).Field("flag").GetValue<Transform>(); }
                catch { }
                if (shakingFlag == null) return;
                // The rest rotation is captured once per shake so StopShake returns the flag
                // exactly to where it started.
                flagRestRotation = shakingFlag.localRotation;
            }
            // Wobble in place (no position drift).
            float p = Time.time * 18f;
            Vector3 axis = new Vector3(Mathf.Cos(p), 0f, Mathf.Sin(p));
            // A fixed 6° tilt around an axis spinning 18 rad/s in the horizontal plane: the flag
            // circles about its base without drifting.
            shakingFlag.localRotation = Quaternion.AngleAxis(6f, axis) * flagRestRotation;
        }

        void StopShake()
        {
            // shakingFlag is cleared even when Unity has destroyed it, so the next shake re-reads
            // the field.
            if (shakingFlag != null) shakingFlag.localRotation = flagRestRotation;
            shakingFlag = null;
        }

        /// <summary>A random point within <see cref="Radius"/> of the spawn spot that is on ground
        /// near the spawn's level, on the green all around its rim, clear of the hole opening,
        /// not sitting on a ball at rest, and not next to any collider.</summary>
        static bool TryPickSpot(HoleSizeMod.GolfHole_Resize_Patch.HoleState state, out Vector3 spot)
        {
            // Origin is written into spot first so the out value is defined even when every
            // attempt fails.
            spot = state.Origin;
            // Stay on the green: never rolled out past its rim.
            float radius = Mathf.Clamp(LobbySync.EffectiveWanderRadius, MinRadius, MaxRadius);
            // Rim plus 0.3 m margin is used as the hole's footprint for ring checks and collider
            // tests.
            float rim = state.RimRadius + 0.3f;
            Vector3 sleevePos = state.HoleT.position;
            if (state.GreenDist != null)
            {
                float maxRoll = 0f;
                foreach (float d in state.GreenDist) maxRoll = Mathf.Max(maxRoll, d);
                // Radius is capped at the green's widest reach minus the rim, with a 1 m floor;
                // e.g. widest 6 m and rim 0.8 m gives at most 4.9 m.
                radius = Mathf.Min(radius, Mathf.Max(1f, maxRoll - rim));
            }
            // Minimum distance from the current sleeve, capped at half the radius so small radii
            // still leave room; e.g. radius 3 gives 1.5 m.
            float clear = Mathf.Min(radius * 0.5f, 2f + state.OpeningWorld);
            // Accept spots that stay within ~3m of the spawn ground's level.
            float startY = HoleSizeMod.GolfHole_Resize_Patch.GroundHeightAt(state.Origin, state.Origin.y);
            // Never on a ball at rest (a ball rolling through is fine).
            List<Vector3> balls = new List<Vector3>();
            foreach (GolfBall ball in UnityEngine.Object.FindObjectsByType<GolfBall>(FindObjectsSortMode.None))
            {
                Rigidbody rb = ball.GetComponent<Rigidbody>();
                // Only balls moving at 0.5 m/s or more on a non-kinematic body are skipped;
                // kinematic or bodiless balls count as resting.
                if (rb != null && !rb.isKinematic && rb.linearVelocity.magnitude >= 0.5f) continue;
                balls.Add(ball.transform.position);
            }
            float ballClear = rim + 0.6f;   // a ball's edge stays outside the rim
            // 60 random tries; if none passes every check the hop is skipped for this interval.
            for (int attempt = 0; attempt < 60; attempt++)
            {
                Vector2 r = UnityEngine.Random.insideUnitCircle * radius;
                Vector3 p = new Vector3(state.Origin.x + r.x, 0f, state.Origin.z + r.y);
                if (new Vector2(p.x - sleevePos.x, p.z - sleevePos.z).magnitude < clear) continue;
                // NaN is the fallback so a point with no ground below it can be rejected.
                float groundY = HoleSizeMod.GolfHole_Resize_Patch.GroundHeightAt(p, float.NaN);
                if (float.IsNaN(groundY)) continue;
                p.y = groundY;
                if (Mathf.Abs(groundY - startY) > 3f) continue;
                // The ground all around the rim has to be level with the spot and on the green.
                bool fits = OnGreen(state, p);
                // Twelve samples, every 30°, around the rim must be within 0.45 m of the centre
                // height and on the green, so the cup never sits on a slope edge or overhangs.
                for (int i = 0; fits && i < 12; i++)
                {
                    float a = i * Mathf.PI * 2f / 12f;
                    Vector3 ringP = new Vector3(p.x + Mathf.Cos(a) * rim, 0f, p.z + Mathf.Sin(a) * rim);
                    float ringY = HoleSizeMod.GolfHole_Resize_Patch.GroundHeightAt(ringP, float.NaN);
                    if (float.IsNaN(ringY) || Mathf.Abs(ringY - groundY) > 0.45f) fits = false;
                    else if (!OnGreen(state, ringP)) fits = false;
                }
                foreach (Vector3 b in balls)
                {
                    if (new Vector2(b.x - p.x, b.z - p.z).magnitude < ballClear)
                    {
                        fits = false;
                        break;
                    }
                }
                if (!fits) continue;
                // A capsule the width of the rim, from 0.3 m to 2 m above the spot.
                if (IsBlocked(state, p, rim)) continue;   // don't push into colliders
                spot = p;
                return true;
            }
            Debug.Log("[ChaosMod] Wandering Hole couldn't find a good spot this time.");
            return false;
        }

        /// <summary>Whether a spot sits on the green this hole was built on: inside the green's
        /// edge in that direction, or, without a green profile, on the same dominant terrain
        /// layer as the spawn spot.</summary>
        static bool OnGreen(HoleSizeMod.GolfHole_Resize_Patch.HoleState state, Vector3 p)
        {
            // Without a green profile, a point is on the green when its heaviest terrain layer
            // matches the spawn's; two points off every terrain both give -1 and so count as a
            // match.
            if (state.GreenDist == null) return DominantLayerAt(p) == DominantLayerAt(state.Origin);
            float d = new Vector2(p.x - state.Origin.x, p.z - state.Origin.z).magnitude;
            // The point must be no farther from the origin than the green's edge in that
            // direction.
            return d <= HoleSizeMod.GreenShape.EdgeToward(state.GreenDist, state.Origin, p);
        }

        /// <summary>Whether a spot has any collider sitting close to it, checked with a capsule
        /// above the spot. Terrain, colliders with a rigidbody and the hole itself don't count.</summary>
        static bool IsBlocked(HoleSizeMod.GolfHole_Resize_Patch.HoleState state, Vector3 p, float rim)
        {
            // ~0 tests every layer; triggers are ignored so invisible volumes don't block a spot.
            Collider[] hits = Physics.OverlapCapsule(p + Vector3.up * 0.3f, p + Vector3.up * 2f, rim,
                ~0, QueryTriggerInteraction.Ignore);
            foreach (Collider c in hits)
            {
                if (c is TerrainCollider) continue;                 // that's just the ground
                if (c.attachedRigidbody != null) continue;          // cups, balls, that sort of thing
                if (c.transform.IsChildOf(state.HoleT)) continue;   // it's the sleeve itself
                if (state.Hole != null && c.transform.IsChildOf(state.Hole.transform)) continue;
                return true;                                        // a wall, a fence or a rock - not worth it
            }
            return false;
        }

        /// <summary>Which splat layer is heaviest at the point, for the no-profile fallback,
        /// looked up on whichever active terrain covers the point.</summary>
        static int DominantLayerAt(Vector3 p)
        {
            foreach (Terrain t in Terrain.activeTerrains)
            {
                TerrainData data = t.terrainData;
                Vector3 origin = t.transform.position;
                if (p.x < origin.x || p.x > origin.x + data.size.x
                    || p.z < origin.z || p.z > origin.z + data.size.z) continue;
                // World position is mapped to alphamap cells and clamped, since a point on the far
                // edge would round to one past the last cell.
                int x = Mathf.Clamp(Mathf.RoundToInt((p.x - origin.x) / data.size.x * data.alphamapWidth),
                                    0, data.alphamapWidth - 1);
                int z = Mathf.Clamp(Mathf.RoundToInt((p.z - origin.z) / data.size.z * data.alphamapHeight),
                                    0, data.alphamapHeight - 1);
                float[,,] maps = data.GetAlphamaps(x, z, 1, 1);
                int best = 0;
                // Ties keep the lower layer index.
                for (int i = 1; i < data.alphamapLayers; i++) if (maps[0, 0, i] > maps[0, 0, best]) best = i;
                return best;
            }
            // -1 means no active terrain covers the point.
            return -1;
        }

        public static string Describe(int radius, int interval) => radius + "m, every " + interval + "s";
    }
}
