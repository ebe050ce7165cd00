using HarmonyLib;
using SuperBattleGolfChaosMod.UI.PauseMenuSummary;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace HoleSizeMod
{
    [HarmonyPatch(typeof(GolfHole), "Start")]
    public static class GolfHole_Resize_Patch
    {
        private const float HostWait = 8f;

        [HarmonyPostfix]
        private static void Postfix(GolfHole __instance)
        {
            SuperBattleGolfChaosMod.LobbySync.RefreshNow();

            bool enabled = SuperBattleGolfChaosMod.LobbySync.EffectiveHolesEnabled;
            float scale = SuperBattleGolfChaosMod.LobbySync.EffectiveHoleScale;
            bool random = enabled && SuperBattleGolfChaosMod.LobbySync.EffectiveHolesRandom;
            string scene = __instance.gameObject.scene.name;

            Debug.Log("[HoleSizeMod] Hole loading. role=" + SuperBattleGolfChaosMod.LobbySync.CurrentRole + " enabled=" + enabled + " random=" + random + " scale=" + scale + " scene=" + scene);

            // Hosting friend: take the host's size instead of rolling our own.
            if (enabled && SuperBattleGolfChaosMod.LobbySync.CurrentRole == SuperBattleGolfChaosMod.LobbySync.Role.ClientHostModded)
            {
                // Holds 1x until the host's size arrives, so nothing reads our own size while we
                // wait.
                Plugin.CurrentHoleScale = 1f;
                if (Plugin.Instance != null)
                    Plugin.Instance.StartCoroutine(WaitForHostRandom(__instance, scene));
                return;
            }

            if (random)
            {
                scale = Plugin.NextRandomScale(Plugin.RandomMax);
                Debug.Log("[HoleSizeMod] Random size for this hole: " + Plugin.Describe(scale));
            }

            Apply(__instance, enabled, scale, false);
        }

        private static void ShareFinal(GolfHole hole, float scale)
        {
            if (hole == null) return;

            Plugin.SharedHole = hole;
            Plugin.SharedScale = scale;

            if (SuperBattleGolfChaosMod.LobbySync.CurrentRole != SuperBattleGolfChaosMod.LobbySync.Role.Host)
                return;

            SuperBattleGolfChaosMod.LobbySync.PublishRandomHole(hole.gameObject.scene.name, scale);
            Debug.Log("[HoleSizeMod] Shared final hole size with joining players: " + Plugin.Describe(scale));
        }

        private static IEnumerator WaitForHostRandom(GolfHole hole, string scene)
        {
            // Real time is used so pausing or a time-scale change doesn't stretch the wait. After
            // 8 s the latest shared size is accepted, or else our own.
            float fallbackAt = Time.realtimeSinceStartup + HostWait;

            // Stops if the hole is destroyed or the role changes, for example when the host
            // leaves.
            while (hole != null && SuperBattleGolfChaosMod.LobbySync.CurrentRole == SuperBattleGolfChaosMod.LobbySync.Role.ClientHostModded)
            {
                SuperBattleGolfChaosMod.LobbySync.RefreshNow();

                bool late = Time.realtimeSinceStartup > fallbackAt;
                float hostScale;
                if (SuperBattleGolfChaosMod.LobbySync.TryTakeHostRandomHole(scene, late, out hostScale))
                {
                    Debug.Log("[HoleSizeMod] Host's size for this hole: " + Plugin.Describe(hostScale) + (late ? " (latest shared)" : ""));
                    // Marked as from the host, so the size is neither capped nor shared again.
                    Apply(hole, true, hostScale, true);
                    yield break;
                }

                if (late)
                {
                    float own = SuperBattleGolfChaosMod.LobbySync.EffectiveHolesRandom
                        ? Plugin.NextRandomScale(Plugin.RandomMax)
                        : SuperBattleGolfChaosMod.LobbySync.EffectiveHoleScale;

                    Debug.LogWarning("[HoleSizeMod] No size from the host; using our own: " + Plugin.Describe(own));
                    Apply(hole, true, own, false);
                    yield break;
                }

                yield return new WaitForSecondsRealtime(0.25f);
            }
        }

        private static void Apply(GolfHole hole, bool enabled, float scale, bool fromHost)
        {
            bool wandering = SuperBattleGolfChaosMod.WanderingHole.EffectiveOn;

            // Not enabled -> normal size.
            if (!enabled)
                scale = 1f;

            // The wandering hole keeps the holes it moves at most MaxHoleScale wide.
            if (wandering && !fromHost)
                scale = Mathf.Min(scale, SuperBattleGolfChaosMod.WanderingHole.MaxHoleScale);

            Plugin.CurrentHoleScale = scale;
            PauseRulesSummary.Refresh();

            // A normal-size hole with the wandering hole off needs no new geometry; the size is
            // still shared so joining players get 1x.
            if (!wandering && Mathf.Abs(scale - 1f) < 0.001f)
            {
                if (!fromHost)
                    ShareFinal(hole, scale);

                return;
            }

            Collider pitCollider = hole.Collider;
            if (pitCollider == null) return;

            Transform holeT = pitCollider.transform;

            // A friend arrives with the host's size; reset that or we'd double-scale.
            if (SuperBattleGolfChaosMod.LobbySync.CurrentRole == SuperBattleGolfChaosMod.LobbySync.Role.ClientHostModded)
            {
                Vector3 localScale = holeT.localScale;

                // Only undoes the widening when X and Z agree within 1% and Y isn't zero, so the
                // ratio X/Y can stand for the host's XZ factor.
                if (Mathf.Abs(localScale.y) > 0.0001f
                    && Mathf.Abs(localScale.x - localScale.z) <= Mathf.Abs(localScale.x) * 0.01f)
                {
                    // Example: a local scale of (3, 1, 3) gives widen 3, and X and Z go back to 1
                    // before our own scale is applied.
                    float widen = localScale.x / localScale.y;

                    if (Mathf.Abs(widen - 1f) > 0.01f)
                    {
                        localScale.x /= widen;
                        localScale.z /= widen;
                        holeT.localScale = localScale;
                        Physics.SyncTransforms();
                        Debug.Log("[HoleSizeMod] Hole arrived already widened " + widen.ToString("0.##") + "x by the host; reset it before resizing.");
                    }
                }
            }

            List<TriggerSnapshot> triggers = SnapshotTriggers(hole, holeT);
            LogTriggers("before", triggers);

            // All sizes are measured before the transform changes, because the scale below alters
            // lossyScale.
            float holePixelWorld = TerrainHoleMaskGrower.GetHolePixelWorldSize(holeT.position);
            float origUniform = (Mathf.Abs(holeT.lossyScale.x) + Mathf.Abs(holeT.lossyScale.z)) * 0.5f;
            float unitMeshRadius = GetLocalMeshRadius(holeT);
            MeshFilter mf = holeT.GetComponent<MeshFilter>();
            MeshCollider mc = holeT.GetComponent<MeshCollider>();
            // The cup top is taken in world space now; the triggers are fitted to it after the
            // rebuild.
            float cupTopWorldY = mf != null && mf.sharedMesh != null
                ? holeT.TransformPoint(new Vector3(0f, mf.sharedMesh.bounds.max.y, 0f)).y
                : holeT.position.y;

            CupShape visualCup =
                CupShape.Read(mf != null ? mf.sharedMesh : null, unitMeshRadius, "visual")
                ?? CupShape.Fallback(unitMeshRadius, mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds.min.y : -1f);

            CupShape colliderCup = CupShape.Read(mc != null ? mc.sharedMesh : null, unitMeshRadius, "collider") ?? visualCup;

            // How wide can we go before our rim meets the game's green?
            float[] greenDist = GreenShape.Measure(holeT.position, out int greenLayer);
            float openingAt1x = visualCup.OpeningRadius * origUniform;
            float maxScale = GreenShape.MaxScaleFor(greenDist, openingAt1x, holePixelWorld);

            // Only worried about the big hole
            if (!fromHost && !Plugin.IsBallSized(scale) && scale > maxScale)
            {
                Debug.Log("[HoleSizeMod] Green is small here: hole " + scale.ToString("0.##") + "x capped to " + maxScale.ToString("0.##") + "x");

                scale = maxScale;
                Plugin.CurrentHoleScale = scale;
                PauseRulesSummary.Refresh();
            }

            // Shares the capped size, before the ball-size conversion below, so clients read the
            // same size setting and work out the ball fit themselves.
            if (!fromHost)
                ShareFinal(hole, scale);

            // Ball sized: fit the pit just around the ball.
            if (Plugin.IsBallSized(scale))
            {
                float ballRadius = BallRadiusFinder.Find();
                // The pit ends 12% wider than the ball. Example: a ball radius of 0.05 m and an
                // inner radius of 0.4 m in world units give a scale of 0.056 / 0.4 = 0.14.
                scale = (ballRadius * 1.12f) / Mathf.Max(0.01f, visualCup.InnerRadius * origUniform);
                Debug.Log("[HoleSizeMod] Ball sized hole: ball radius " + ballRadius.ToString("0.000") + " m -> scale " + scale.ToString("0.000"));
            }

            float geometricOpening = visualCup.OpeningRadius * origUniform * scale;
            float pitWorldRadius = visualCup.InnerRadius * origUniform * scale;
            float baseRimRadius = unitMeshRadius * origUniform;
            // The lip reaches 1.7 terrain-hole pixels past the opening. Example: a 0.1 m pixel and
            // a 1 m opening give a multiplier of 1.17.
            float blackHoleMargin = holePixelWorld * 1.7f;
            float lipMultiplier = 1f + blackHoleMargin / Mathf.Max(0.01f, geometricOpening);

            // Uniform XZ
            Vector3 widenedScale = holeT.localScale;
            widenedScale.x *= scale;
            widenedScale.z *= scale;
            holeT.localScale = widenedScale;

            // Children other than the triggers and backup colliders get the XZ scale divided out,
            // so they keep their world size and place under the widened hole.
            foreach (Transform child in holeT)
            {
                string childName = child.name;
                if (childName == "Trigger" || childName == "Backup colliders")
                    continue;

                Vector3 childLocalScale = child.localScale;
                childLocalScale.x /= scale;
                childLocalScale.z /= scale;
                child.localScale = childLocalScale;

                Vector3 childLocalPosition = child.localPosition;
                childLocalPosition.x /= scale;
                childLocalPosition.z /= scale;
                child.localPosition = childLocalPosition;
            }

            // Must run after the scale change: GroundLocalY turns terrain heights back into the
            // new local space.
            ReplaceHoleMesh(holeT, lipMultiplier, visualCup, colliderCup);

            Bounds meshBounds = holeT.GetComponent<MeshFilter>() != null && holeT.GetComponent<MeshFilter>().sharedMesh != null
                ? holeT.GetComponent<MeshFilter>().sharedMesh.bounds
                : new Bounds(Vector3.zero, Vector3.one);

            float floorWorldY = holeT.TransformPoint(new Vector3(0f, meshBounds.min.y, 0f)).y;

            // Triggers are sized from the world sizes taken before the hole was scaled, so the
            // parent's new scale doesn't count twice.
            ApplyTriggerSizes(triggers, scale, pitWorldRadius * 2f, floorWorldY, cupTopWorldY);
            // This passes the opening radius, not the pit radius, so the backup walls sit outside
            // the visible rim.
            FixBackupColliders(holeT, geometricOpening);

            Physics.SyncTransforms();

            LogTriggers("after", triggers);

            // Repaint the collar around the new rim.
            TerrainCollarRepainter.Repaint(holeT.position, scale, geometricOpening + 3f);

            // Cut the terrain mask around the new opening.
            TerrainHoleMaskGrower.Restore(holeT.position, geometricOpening + holePixelWorld * 0.8f, baseRimRadius * 1.45f + holePixelWorld * 3f);
            TerrainHoleMaskGrower.Grow(holeT.position, geometricOpening + holePixelWorld * 0.8f, true);

            HoleState state = new HoleState
            {
                Hole = hole,
                HoleT = holeT,
                VisualCup = visualCup,
                ColliderCup = colliderCup,
                LipMultiplier = lipMultiplier,
                OpeningWorld = geometricOpening,
                HolePixelWorld = holePixelWorld,
                Origin = holeT.position,
                HeightAboveGround = holeT.position.y - GroundHeightAt(holeT.position, holeT.position.y),
                GreenDist = greenDist,
                GreenLayer = greenLayer
            };

            if (Plugin.Instance != null)
            {
                // Grass is cleared out to the lip, not just the opening, and the cleared state is
                // kept in the hole state so Relocate can move it.
                state.GrassRoutine = Plugin.Instance.StartCoroutine(GrassClearer.ClearAroundHole(holeT.position, geometricOpening * lipMultiplier, state.Grass));
            }

            States[hole] = state;

            if (!Mathf.Approximately(scale, 1f))
            {
                Transform fadePlane = holeT.Find("Object fade plane");
                if (fadePlane != null)
                {
                    Renderer fadeRenderer = fadePlane.GetComponent<Renderer>();
                    if (fadeRenderer != null)
                    {
                        fadeRenderer.enabled = false;
                    }
                }
            }

            Bounds finalBounds = pitCollider.bounds;
            Debug.Log("[HoleSizeMod] Pit world bounds: center=" + finalBounds.center + " size=" + finalBounds.size
                + " opening=" + geometricOpening + " inner=" + pitWorldRadius + " holePixel=" + holePixelWorld + " lipMultiplier=" + lipMultiplier);
        }

        public static HoleState GetState(GolfHole hole)
        {
            HoleState state;

            if (hole == null || !States.TryGetValue(hole, out state) || state.HoleT == null)
                return null;

            return state;
        }

        public static float GroundHeightAt(Vector3 p, float fallback)
        {
            Terrain[] active = Terrain.activeTerrains;

            for (int i = 0; i < active.Length; i++)
            {
                Terrain terrain = active[i];
                Vector3 tPos = terrain.transform.position;
                Vector3 tSize = terrain.terrainData.size;

                if (p.x >= tPos.x && p.x <= tPos.x + tSize.x
                    && p.z >= tPos.z && p.z <= tPos.z + tSize.z)
                {
                    return terrain.SampleHeight(p) + tPos.y;
                }
            }

            return fallback;
        }

        public static void Relocate(HoleState state, Vector3 target)
        {
            Transform holeT = state.HoleT;
            Vector3 oldPosition = holeT.position;

            Vector3 newPosition = new Vector3(
                target.x,
                GroundHeightAt(target, oldPosition.y) + state.HeightAboveGround,
                target.z
            );

            // These are the children that stay where they are; their world
            // pose is saved so they can be put back after the parent moves.
            List<KeyValuePair<Transform, Pose>> fixedChildren = new List<KeyValuePair<Transform, Pose>>();
            Transform flag = null;

            try
            {
                flag = Traverse.Create(state.Hole).Field("flag").GetValue<Transform>();
            }
            catch { }

            foreach (Transform child in holeT)
            {
                string name = child.name;

                // Triggers, backup colliders, fade and beam objects and the flag branch stay out
                // of the list and travel with the hole.
                bool travelsWithHole = name == "Trigger" || name == "Backup colliders" || name.Contains("fade") || name.Contains("Beam") || (flag != null && (child == flag || flag.IsChildOf(child)));

                if (!travelsWithHole)
                    fixedChildren.Add(new KeyValuePair<Transform, Pose>(child, new Pose(child.position, child.rotation)));
            }

            // Uses 1.6 pixels to cover the 0.8-pixel growth from Apply with room to spare.
            float oldMaskRadius = state.OpeningWorld + (state.HolePixelWorld * 1.6f);

            // The old cut is filled before the move, so the old spot doesn't stay open.
            TerrainHoleMaskGrower.Restore(oldPosition, -1f, oldMaskRadius);

            holeT.position = newPosition;

            foreach (KeyValuePair<Transform, Pose> fixedChild in fixedChildren)
            {
                if (fixedChild.Key != null)
                    fixedChild.Key.SetPositionAndRotation(fixedChild.Value.position, fixedChild.Value.rotation);
            }

            // The rim follows the terrain, so the mesh must be rebuilt at the new spot; topY of 0
            // here is the local height of the hole's origin.
            ReplaceHoleMeshAgain(holeT, state);

            Physics.SyncTransforms();

            TerrainHoleMaskGrower.Grow(newPosition, state.OpeningWorld + (state.HolePixelWorld * 0.8f), false);

            Physics.SyncTransforms();

            // The move counts as an overlap when the new centre is within the rim radius plus 0.5
            // m of the old one; the old spot is then expected to stay cut.
            bool overlaps = new Vector2(oldPosition.x - newPosition.x, oldPosition.z - newPosition.z).magnitude
                         < state.RimRadius + 0.5f;

            // Refreshes the colliders if the new spot is still solid, or if a spot away from the
            // new hole didn't fill back in.
            if (TerrainHoleMaskGrower.TerrainStillSolidAt(newPosition) || (!overlaps && !TerrainHoleMaskGrower.TerrainStillSolidAt(oldPosition)))
            {
                Debug.Log("[HoleSizeMod] Terrain collision didn't update by itself; refreshing it.");
                TerrainHoleMaskGrower.RefreshCollidersAround(newPosition);
            }

            // The grass pass from Apply is stopped before GrassClearer.Move works on the same
            // removed-grass record.
            if (Plugin.Instance != null && state.GrassRoutine != null)
                Plugin.Instance.StopCoroutine(state.GrassRoutine);

            state.GrassRoutine = null;

            GrassClearer.Move(state.Grass, newPosition, state.RimRadius);

            Debug.Log("[HoleSizeMod] Hole moved from " + oldPosition + " to " + newPosition);
        }

        private static void ReplaceHoleMeshAgain(Transform holeT, HoleState state)
        {
            MeshFilter mf = holeT.GetComponent<MeshFilter>();
            MeshCollider mc = holeT.GetComponent<MeshCollider>();
            float topY = 0f;

            if (mf != null)
            {
                Mesh old = mf.sharedMesh;
                Mesh generated = GenerateCircularPit(holeT, state.VisualCup.OpeningRadius, topY, 96,
                    state.VisualCup.HasFloor, state.LipMultiplier, new float[] { 0.01f, 0.01f, 0.005f }, state.VisualCup.Wall);

                generated.name = "GeneratedCircularHoleVisual";
                mf.mesh = generated;

                if (old != null && old.name.StartsWith("Generated"))
                    UnityEngine.Object.Destroy(old);
            }

            if (mc != null)
            {
                Mesh oldCol = mc.sharedMesh;
                Mesh generatedCol = GenerateCircularPit(holeT, state.VisualCup.OpeningRadius, topY, 96,
                    state.ColliderCup.HasFloor, state.LipMultiplier, new float[] { 0f, 0f, 0f }, state.ColliderCup.Wall);
                generatedCol.name = "GeneratedCircularHoleCollider";
                mc.sharedMesh = generatedCol;
                if (oldCol != null && oldCol.name.StartsWith("Generated"))
                    UnityEngine.Object.Destroy(oldCol);
            }
        }

        private class TriggerSnapshot
        {
            public string name;
            public BoxCollider box;
            public Vector3 worldCenter;
            public Vector3 worldSize;
        }

        private static List<TriggerSnapshot> SnapshotTriggers(GolfHole hole, Transform holeT)
        {
            List<TriggerSnapshot> list = new List<TriggerSnapshot>();

            GolfHoleTrigger trig = holeT.GetComponentInChildren<GolfHoleTrigger>(true);

            if (trig == null)
                trig = hole.GetComponentInChildren<GolfHoleTrigger>(true);
            if (trig == null && hole.transform.parent != null)
                trig = hole.transform.parent.GetComponentInChildren<GolfHoleTrigger>(true);
            if (trig == null)
            {
                Debug.LogWarning("[HoleSizeMod] Could not find GolfHoleTrigger for hole '" + hole.name + "'");
                return list;
            }

            Debug.Log("[HoleSizeMod] Trigger object path: " + GetPath(trig.transform) + "  hole collider path: " + GetPath(holeT));

            var trigTraverse = Traverse.Create(trig);

            string[] names = new string[] { "ballTrigger", "golfCartTrigger", "generalTrigger" };

            foreach (string fieldName in names)
            {
                Collider col = trigTraverse.Field(fieldName).GetValue<Collider>();

                BoxCollider boxCol = col as BoxCollider;
                if (boxCol == null)
                {
                    Debug.LogWarning("[HoleSizeMod] " + fieldName + " is " + (col == null ? "missing" : col.GetType().Name) + ", not a BoxCollider; not resized.");
                    continue;
                }

                Vector3 lossyScale = boxCol.transform.lossyScale;
                list.Add(new TriggerSnapshot
                {
                    name = fieldName,
                    box = boxCol,
                    worldCenter = boxCol.transform.TransformPoint(boxCol.center),
                    worldSize = new Vector3(Mathf.Abs(boxCol.size.x * lossyScale.x), Mathf.Abs(boxCol.size.y * lossyScale.y), Mathf.Abs(boxCol.size.z * lossyScale.z))
                });
            }

            return list;
        }

        private static void ApplyTriggerSizes(List<TriggerSnapshot> triggers, float scale, float pitDiameter, float floorWorldY, float cupTopWorldY)
        {
            foreach (TriggerSnapshot ts in triggers)
            {
                Transform t = ts.box.transform;
                Vector3 lossyScale = t.lossyScale;
                Vector3 worldCenter = ts.worldCenter;
                Vector3 worldSize = ts.worldSize;

                if (ts.name == "golfCartTrigger")
                {
                    // The cart trigger is at least as wide as the pit; the other triggers are at
                    // least 95% of it.
                    float d = Mathf.Max(worldSize.x * scale, pitDiameter);
                    worldSize = new Vector3(d, worldSize.y, d);
                }
                else
                {
                    float d = Mathf.Max(worldSize.x * scale, pitDiameter * 0.95f);
                    worldSize = new Vector3(d, worldSize.y, d);

                    if (ts.name == "ballTrigger")
                    {
                        float bottom = worldCenter.y - worldSize.y * 0.5f;
                        // The ball trigger's top reaches at least 0.3 m under the cup top, so a
                        // ball in a deep pit is still caught.
                        float top = Mathf.Max(worldCenter.y + worldSize.y * 0.5f, cupTopWorldY - 0.3f);
                        worldSize.y = top - bottom;
                        worldCenter.y = (top + bottom) * 0.5f;
                    }

                    if (ts.name == "generalTrigger")
                    {
                        float bottom = worldCenter.y - worldSize.y * 0.5f;
                        // The general trigger reaches at least 0.5 m above the new floor.
                        float top = Mathf.Max(worldCenter.y + worldSize.y * 0.5f, floorWorldY + 0.5f);
                        worldSize.y = top - bottom;
                        worldCenter.y = (top + bottom) * 0.5f;
                    }
                }

                // World sizes are turned back into local units; the 0.00001 floor keeps a zero
                // scale from dividing by zero.
                ts.box.size = new Vector3(worldSize.x / Mathf.Max(0.00001f, Mathf.Abs(lossyScale.x)), worldSize.y / Mathf.Max(0.00001f, Mathf.Abs(lossyScale.y)), worldSize.z / Mathf.Max(0.00001f, Mathf.Abs(lossyScale.z)));

                ts.box.center = t.InverseTransformPoint(worldCenter);
            }
        }

        private static void LogSolidCollidersInHole(Transform holeT, float openingWorld, float cupTopWorldY)
        {
            Vector3 c = holeT.position;

            Vector3 halfExtents = new Vector3(openingWorld * 0.9f, 3f, openingWorld * 0.9f);

            Collider[] overlaps = Physics.OverlapBox(new Vector3(c.x, cupTopWorldY - 2f, c.z), halfExtents, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);

            foreach (Collider col in overlaps)
            {
                if (col is TerrainCollider)
                    continue;
                if (col.transform == holeT)
                    continue;
                if (col.transform.parent != null && col.transform.parent.name == "Backup colliders")
                    continue;
                if (col.transform.name == "Backup colliders")
                    continue;

                Debug.Log("[HoleSizeMod] Solid collider in hole: " + GetPath(col.transform) + " [" + col.GetType().Name + "] layer=" + LayerMask.LayerToName(col.gameObject.layer) + " bounds c=" + col.bounds.center + " s=" + col.bounds.size);
            }
        }

        private static void LogTriggers(string when, List<TriggerSnapshot> triggers)
        {
            foreach (TriggerSnapshot ts in triggers)
            {
                Bounds b = ts.box.bounds;
                Debug.Log("[HoleSizeMod] Trigger " + ts.name + " (" + when + "): world center=" + b.center + " size=" + b.size + " enabled=" + ts.box.enabled + " isTrigger=" + ts.box.isTrigger);
            }
        }

        private static void FixBackupColliders(Transform holeT, float openingRadius)
        {
            Transform bc = holeT.Find("Backup colliders");
            if (bc == null) return;

            BoxCollider[] cols = bc.GetComponents<BoxCollider>();

            foreach (BoxCollider col in cols)
            {
                Transform t = col.transform;
                Vector3 lossyScale = t.lossyScale;
                float w = Mathf.Max(0.00001f, Mathf.Abs(lossyScale.x));
                float l = Mathf.Max(0.00001f, Mathf.Abs(lossyScale.z));

                Vector3 holeLocal = t.InverseTransformPoint(holeT.position);

                Vector3 offset = col.center - holeLocal;
                // Each backup box is treated as a wall on its main axis from the hole centre; the
                // world offset decides which axis.
                bool alongX = Mathf.Abs(offset.x * w) > Mathf.Abs(offset.z * l);
                float sign = alongX ? Mathf.Sign(offset.x) : Mathf.Sign(offset.z);

                // Each wall, 0.5 m thick, has its centre 0.25 m outside the radius, so its inner
                // face is right at the radius; it runs the radius plus 0.5 m to each side.
                float keep = openingRadius + 0.25f;
                float length = (openingRadius + 0.5f) * 2f;

                Vector3 newCenter = new Vector3(holeLocal.x, col.center.y, holeLocal.z);
                Vector3 newSize = col.size;

                if (alongX)
                {
                    newCenter.x += sign * keep / w;
                    newSize.x = 0.5f / w;
                    newSize.z = length / l;
                }
                else
                {
                    newCenter.z += sign * keep / l;
                    newSize.z = 0.5f / l;
                    newSize.x = length / w;
                }

                col.center = newCenter;
                col.size = newSize;
            }

            Physics.SyncTransforms();

            foreach (BoxCollider col in bc.GetComponents<BoxCollider>())
                Debug.Log("[HoleSizeMod] Backup collider moved: c=" + col.bounds.center + " s=" + col.bounds.size);
        }

        private static void LogMaterial(Material m)
        {
            if (m == null) return;
            Shader sh = m.shader;
            string s = "[HoleSizeMod] Material '" + m.name + "' shader='" + (sh != null ? sh.name : "null") + "' renderQueue=" + m.renderQueue + " keywords=" + string.Join(" ", m.shaderKeywords);
            Debug.Log(s);
            if (sh == null) return;
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                string pn = sh.GetPropertyName(i);
                var pt = sh.GetPropertyType(i);
                string val = "";
                try
                {
                    switch (pt)
                    {
                        case UnityEngine.Rendering.ShaderPropertyType.Color: val = m.GetColor(pn).ToString(); break;
                        case UnityEngine.Rendering.ShaderPropertyType.Vector: val = m.GetVector(pn).ToString(); break;
                        case UnityEngine.Rendering.ShaderPropertyType.Float:
                        case UnityEngine.Rendering.ShaderPropertyType.Range: val = m.GetFloat(pn).ToString("F3"); break;
                        case UnityEngine.Rendering.ShaderPropertyType.Texture: var tx = m.GetTexture(pn); val = tx != null ? tx.name : "none"; break;
                        default: val = pt.ToString(); break;
                    }
                }
                catch { }
                Debug.Log("[HoleSizeMod]   " + pn + " (" + pt + ") = " + val);
            }
        }

        private static void LogEverythingNear(GolfHole hole, Transform holeT, float radius)
        {
            Transform root = hole.transform;
            while (root.parent != null && root.parent.GetComponentInParent<GolfHole>() == null && root.parent.childCount < 50)
                root = root.parent;
            Debug.Log("[HoleSizeMod] ---- Hierarchy under '" + GetPath(root) + "' ----");
            LogTree(root, 0);

            Vector3 c = holeT.position;

            MeshRenderer mr = holeT.GetComponent<MeshRenderer>();
            if (mr != null) LogMaterial(mr.sharedMaterial);

            Debug.Log("[HoleSizeMod] ---- Colliders within " + radius.ToString("F1") + "m ----");

            Collider[] cols = Physics.OverlapSphere(c, radius, ~0, QueryTriggerInteraction.Collide);

            foreach (Collider col in cols)
            {
                if (col is TerrainCollider) continue;
                Debug.Log("[HoleSizeMod]   " + GetPath(col.transform) + " [" + col.GetType().Name + "] trigger=" + col.isTrigger + " enabled=" + col.enabled + " layer=" + LayerMask.LayerToName(col.gameObject.layer) + " bounds c=" + col.bounds.center + " s=" + col.bounds.size);
            }

            Debug.Log("[HoleSizeMod] ---- Renderers within " + radius.ToString("F1") + "m ----");

            Renderer[] rends = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None);

            foreach (Renderer r in rends)
            {
                Bounds b = r.bounds;
                Vector3 closest = b.ClosestPoint(c);
                if ((closest - c).sqrMagnitude > radius * radius) continue;
                if (b.size.x > 200f || b.size.z > 200f) continue;

                string mats = "";
                foreach (Material m in r.sharedMaterials) mats += (m != null ? m.name : "null") + ",";

                Debug.Log("[HoleSizeMod]   " + GetPath(r.transform) + " [" + r.GetType().Name + "] enabled=" + r.enabled + " active=" + r.gameObject.activeInHierarchy + " mats=" + mats + " bounds c=" + b.center + " s=" + b.size);
            }
        }

        private static void LogTree(Transform t, int depth)
        {
            string comps = "";
            foreach (Component comp in t.GetComponents<Component>())
            {
                if (comp == null || comp is Transform) continue;
                comps += comp.GetType().Name + ",";
            }
            Debug.Log("[HoleSizeMod] " + new string(' ', depth * 2) + t.name + " localPos=" + t.localPosition + " localScale=" + t.localScale + " active=" + t.gameObject.activeSelf + " {" + comps + "}");
            if (depth < 6)
            {
                foreach (Transform child in t) LogTree(child, depth + 1);
            }
        }

        private static string GetPath(Transform t)
        {
            string path = t.name;
            while (t.parent != null)
            {
                t = t.parent;
                path = t.name + "/" + path;
            }
            return path;
        }

        private static float GetLocalMeshRadius(Transform holeT)
        {
            MeshFilter mf = holeT.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null)
                return 1.25f;

            Bounds b = mf.sharedMesh.bounds;
            return (b.extents.x + b.extents.z) * 0.5f;
        }

        private static void ReplaceHoleMesh(Transform holeT, float lipMultiplier, CupShape visualCup, CupShape colliderCup)
        {
            MeshFilter mf = holeT.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null)
            {
                Debug.LogWarning("[HoleSizeMod] No MeshFilter/sharedMesh found on Hole to replace.");
                return;
            }

            Mesh oldMesh = mf.sharedMesh;
            float topY = oldMesh.bounds.max.y;

            Mesh generated = GenerateCircularPit(holeT, visualCup.OpeningRadius, topY, 96,
                visualCup.HasFloor, lipMultiplier, new float[] { 0.01f, 0.01f, 0.005f }, visualCup.Wall);

            generated.name = "GeneratedCircularHoleVisual";
            mf.mesh = generated;

            MeshCollider mc = holeT.GetComponent<MeshCollider>();
            if (mc != null)
            {
                Mesh generatedCollider = GenerateCircularPit(holeT, visualCup.OpeningRadius, topY, 96,
                    colliderCup.HasFloor, lipMultiplier, new float[] { 0f, 0f, 0f }, colliderCup.Wall);

                generatedCollider.name = "GeneratedCircularHoleCollider";
                mc.sharedMesh = generatedCollider;
            }
            else
            {
                Debug.LogWarning("[HoleSizeMod] No MeshCollider found on Hole — physical shape may not match visual shape.");
            }

            Debug.Log("[HoleSizeMod] Replaced Hole mesh. opening=" + visualCup.OpeningRadius + " inner=" + visualCup.InnerRadius
                + " visualFloor=" + visualCup.HasFloor + " colliderFloor=" + colliderCup.HasFloor + " colliderDepth=" + colliderCup.Wall[colliderCup.Wall.Count - 1].y);
        }

        private static Vector3[] ReadPositions(Mesh mesh, string label)
        {
            if (mesh == null)
                return null;

            // A mesh that can't be read is read back from the GPU buffer; this only works with
            // 32-bit float positions.
            if (mesh.isReadable)
                return mesh.vertices;

            try
            {
                if (mesh.GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute.Position)
                    != UnityEngine.Rendering.VertexAttributeFormat.Float32)
                    return null;

                int stream = mesh.GetVertexAttributeStream(UnityEngine.Rendering.VertexAttribute.Position);
                int offset = mesh.GetVertexAttributeOffset(UnityEngine.Rendering.VertexAttribute.Position);
                int stride = mesh.GetVertexBufferStride(stream);
                int vertexCount = mesh.vertexCount;

                if (stride % 4 != 0 || offset % 4 != 0 || vertexCount <= 0)
                    return null;

                float[] raw = new float[(stride / 4) * vertexCount];

                using (GraphicsBuffer buffer = mesh.GetVertexBuffer(stream))
                {
                    if (buffer == null)
                        return null;

                    buffer.GetData(raw);
                }

                Vector3[] result = new Vector3[vertexCount];
                int floats = stride / 4;
                int first = offset / 4;

                for (int i = 0; i < vertexCount; i++)
                {
                    result[i] = new Vector3(raw[i * floats + first], raw[i * floats + first + 1], raw[i * floats + first + 2]);
                }

                return result;
            }
            catch (Exception e)
            {
                Debug.Log("[HoleSizeMod] Couldn't read " + label + " mesh from the GPU: " + e.Message);
                return null;
            }
        }

        private static bool MeshHasFloor(Mesh mesh)
        {
            // An unreadable mesh is taken to have a floor.
            if (!mesh.isReadable)
                return true;

            Vector3[] verts = mesh.vertices;
            int[] tris = mesh.triangles;
            float bottom = mesh.bounds.min.y;
            float cavity = Mathf.Max(0.001f, mesh.bounds.size.y);

            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 va = verts[tris[i]];
                Vector3 vb = verts[tris[i + 1]];
                Vector3 vc = verts[tris[i + 2]];

                // A triangle counts as floor when all three corners are in the bottom 10% of the
                // mesh height and it has area.
                if (va.y < bottom + cavity * 0.1f && vb.y < bottom + cavity * 0.1f && vc.y < bottom + cavity * 0.1f)
                {
                    if (Vector3.Cross(vb - va, vc - va).sqrMagnitude > 1e-10f)
                        return true;
                }
            }

            return false;
        }

        private static float GroundLocalY(Transform holeT, float localX, float localZ, float topY, float heightOffsetWorld)
        {
            Vector3 world = holeT.TransformPoint(new Vector3(localX, topY, localZ));

            float groundWorldY = world.y;

            Terrain[] active = Terrain.activeTerrains;

            for (int t = 0; t < active.Length; t++)
            {
                Terrain terrain = active[t];
                Vector3 tPos = terrain.transform.position;
                Vector3 tSize = terrain.terrainData.size;

                if (world.x >= tPos.x && world.x <= tPos.x + tSize.x && world.z >= tPos.z && world.z <= tPos.z + tSize.z)
                {
                    // Takes the higher of the rim plane and the terrain, so the rim never sinks
                    // below the ground.
                    groundWorldY = Mathf.Max(groundWorldY, terrain.SampleHeight(world) + tPos.y);
                }
            }

            return holeT.InverseTransformPoint(new Vector3(world.x, groundWorldY + heightOffsetWorld, world.z)).y;
        }

        private static void AddFacing(List<int> tris, Vector3[] v, int a, int b, int c)
        {
            Vector3 n = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
            Vector3 centre = (v[a] + v[b] + v[c]) / 3f;
            // Faces point up and toward the axis, so the cup walls are seen from inside.
            Vector3 outward = new Vector3(-centre.x, 0f, -centre.z).normalized + Vector3.up;
            if (Vector3.Dot(n, outward) < 0f)
            {
                tris.Add(a);
                tris.Add(c);
                tris.Add(b);
            }
            else
            {
                tris.Add(a);
                tris.Add(b);
                tris.Add(c);
            }
        }

        private static Mesh GenerateCircularPit(Transform holeT, float radius, float topY, int segments, bool includeBottom, float lipMultiplier, float[] ringOffsetsWorld, List<Vector2> wallProfile)
        {
            float bottomY = (wallProfile != null && wallProfile.Count > 0) ? wallProfile[wallProfile.Count - 1].y : topY - 1f;

            // Three top rings: the opening, halfway to the lip, and the lip edge.
            float[] radii = new float[] { radius, radius * (1f + (lipMultiplier - 1f) * 0.5f), radius * lipMultiplier };

            int ringCount = radii.Length;

            if (wallProfile == null || wallProfile.Count == 0)
            {
                // With no wall profile, a straight wall drops 1 unit from the top at the opening
                // radius.
                wallProfile = new List<Vector2> { new Vector2(radius, bottomY) };
            }

            int wallRings = 1 + wallProfile.Count;
            int topVertices = ringCount * segments;
            int wallVertices = topVertices + wallRings * segments;
            int bottomIndex = wallVertices;

            Vector3[] vertices = new Vector3[bottomIndex + 1];
            Vector2[] uvs = new Vector2[vertices.Length];

            for (int r = 0; r < segments; r++)
            {
                float angle = (float)r / segments * Mathf.PI * 2f;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);

                for (int i = 0; i < ringCount; i++)
                {
                    float x = cos * radii[i];
                    float z = sin * radii[i];
                    vertices[i * segments + r] = new Vector3(x, GroundLocalY(holeT, x, z, topY, ringOffsetsWorld[i]), z);
                    uvs[i * segments + r] = new Vector2((float)r / segments, 1f);
                }

                // The first wall ring repeats the opening ring, so the wall meets the rim.
                vertices[topVertices + r] = vertices[r];
                uvs[topVertices + r] = uvs[r];

                for (int ring = 0; ring < wallProfile.Count; ring++)
                {
                    Vector2 point = wallProfile[ring];
                    int index = topVertices + (ring + 1) * segments + r;
                    vertices[index] = new Vector3(cos * point.x, point.y, sin * point.x);

                    float vUv = Mathf.InverseLerp(bottomY, topY, point.y);
                    uvs[index] = new Vector2((float)r / segments, vUv);
                }
            }

            float floorY = wallProfile[wallProfile.Count - 1].y;
            vertices[bottomIndex] = new Vector3(0f, floorY, 0f);
            uvs[bottomIndex] = new Vector2(0.5f, 0.5f);

            List<int> tris = new List<int>();

            for (int ring = 0; ring < wallRings - 1; ring++)
            {
                for (int r = 0; r < segments; r++)
                {
                    int next = (r + 1) % segments;
                    int topA = topVertices + ring * segments + r;
                    int topB = topVertices + ring * segments + next;
                    int bottomA = topVertices + (ring + 1) * segments + r;
                    int bottomB = topVertices + (ring + 1) * segments + next;

                    AddFacing(tris, vertices, topA, bottomA, topB);
                    AddFacing(tris, vertices, topB, bottomA, bottomB);
                }
            }

            if (includeBottom)
            {
                int floorRing = topVertices + (wallRings - 1) * segments;

                for (int r = 0; r < segments; r++)
                {
                    int next = (r + 1) % segments;
                    AddFacing(tris, vertices, bottomIndex, floorRing + next, floorRing + r);
                }
            }

            // The rim between the top rings is wound by hand; the other faces go through
            // AddFacing.
            for (int i = 0; i < ringCount - 1; i++)
            {
                for (int r = 0; r < segments; r++)
                {
                    int next = (r + 1) % segments;

                    int a = i * segments + r;
                    int b = i * segments + next;
                    int c = (i + 1) * segments + r;
                    int d = (i + 1) * segments + next;

                    tris.Add(a);
                    tris.Add(b);
                    tris.Add(c);

                    tris.Add(b);
                    tris.Add(d);
                    tris.Add(c);
                }
            }

            Mesh mesh = new Mesh();
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.triangles = tris.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            return mesh;
        }

        public class HoleState
        {
            public GolfHole Hole;
            public Transform HoleT;
            public CupShape VisualCup;
            public CupShape ColliderCup;
            public float LipMultiplier;
            public float OpeningWorld;
            public float HolePixelWorld;
            public float HeightAboveGround;
            public Vector3 Origin;
            public Coroutine GrassRoutine;
            public GrassClearer.Removed Grass = new GrassClearer.Removed();
            public float[] GreenDist;
            public int GreenLayer;

            public float RimRadius { get { return OpeningWorld * LipMultiplier; } }
        }

        public static readonly Dictionary<GolfHole, HoleState> States = new Dictionary<GolfHole, HoleState>();

        public class CupShape
        {
            public List<Vector2> Wall = new List<Vector2>();
            public float OpeningRadius;
            public float InnerRadius;
            public bool HasFloor;

            /// <summary>
            /// Used when the mesh can't be read: the opening is half the plate radius, the inner
            /// wall 41%, with a floor.
            /// </summary>
            public static CupShape Fallback(float plateRadius, float bottomY)
            {
                CupShape cup = new CupShape
                {
                    OpeningRadius = plateRadius * 0.5f,
                    InnerRadius = plateRadius * 0.41f,
                    HasFloor = true
                };

                cup.Wall.Add(new Vector2(cup.InnerRadius, bottomY));
                return cup;
            }

            public static CupShape Read(Mesh mesh, float plateRadius, string label)
            {
                Vector3[] verts = ReadPositions(mesh, label);
                if (verts == null || verts.Length == 0)
                {
                    Debug.Log("[HoleSizeMod] " + label + " mesh not readable; using standard cup proportions.");
                    return null;
                }

                HashSet<long> seen = new HashSet<long>();
                List<Vector2> all = new List<Vector2>();
                float top = float.MinValue;

                foreach (Vector3 v in verts)
                {
                    float r = Mathf.Sqrt(v.x * v.x + v.z * v.z);
                    int rq = Mathf.RoundToInt(r * 100f);
                    int yq = Mathf.RoundToInt(v.y * 100f);
                    // Packs radius and height, both in centimetres, into one key so vertices that
                    // share a ring point count once; the height is cast to uint so a negative y
                    // doesn't spill into the radius bits.
                    long key = ((long)rq << 32) ^ (uint)yq;

                    if (!seen.Add(key))
                        continue;

                    all.Add(new Vector2(rq / 100f, yq / 100f));
                    top = Mathf.Max(top, yq / 100f);
                }

                // Sorts from the top of the cup down, widest first at each height, so the wall
                // walk below meets points rim to floor.
                all.Sort((a, b) => a.y != b.y ? b.y.CompareTo(a.y) : b.x.CompareTo(a.x));

                string dump = "";
                foreach (var v in all)
                {
                    dump += "(" + v.x.ToString("0.00") + "," + v.y.ToString("0.00") + ") ";
                }
                Debug.Log("[HoleSizeMod] " + label + " cup profile (r,y): " + dump);

                CupShape shape = new CupShape();

                shape.OpeningRadius = -1f;
                foreach (Vector2 v in all)
                {
                    // The opening is the widest point at the top height that stays inside 90% of
                    // the plate radius; the outer plate edge is excluded this way.
                    if (Mathf.Abs(v.y - top) < 0.015f && v.x > 0.02f && v.x < plateRadius * 0.9f)
                        shape.OpeningRadius = Mathf.Max(shape.OpeningRadius, v.x);
                }

                // With no opening found, Read returns null and the caller falls back.
                if (shape.OpeningRadius <= 0f)
                    return null;

                float bottomY = float.MaxValue;

                foreach (Vector2 v in all)
                    if (v.y < top - 0.015f && v.x <= shape.OpeningRadius + 0.02f)
                        bottomY = Mathf.Min(bottomY, v.y);

                float wallY = float.MaxValue;

                foreach (Vector2 v in all)
                {
                    // Skips the top ring and anything outside the opening plus 2 cm; the rest is
                    // the inside of the cup.
                    if (v.y >= top - 0.015f || v.x > shape.OpeningRadius + 0.02f)
                        continue;
                    // Points on the axis are the floor centre, not wall; they only mark whether
                    // the cup has a floor.
                    if (v.x < 0.02f)
                    {
                        if (Mathf.Abs(v.y - bottomY) < 0.015f)
                            shape.HasFloor = true;
                        continue;
                    }
                    // Keeps one wall point per height step of 1.5 cm; with the sort order that is
                    // the widest point at each height.
                    if (Mathf.Abs(v.y - wallY) < 0.015f)
                        continue;

                    shape.Wall.Add(v);
                    wallY = v.y;
                }

                // No wall points, or more than 16, means the mesh isn't a simple cup; null makes
                // the caller use the fallback proportions.
                if (shape.Wall.Count == 0 || shape.Wall.Count > 16)
                    return null;

                shape.InnerRadius = shape.OpeningRadius;

                foreach (Vector2 point in shape.Wall)
                    shape.InnerRadius = Mathf.Min(shape.InnerRadius, point.x);

                return shape;
            }
        }
    }
}
