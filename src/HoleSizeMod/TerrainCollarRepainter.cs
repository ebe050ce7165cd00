/*
 * Repaints the terrain's splat map around a hole so that the ground layer under the cup forms a
 * circle scaled to a new size, then rebuilds that terrain's grass. Repaint finds the terrain under
 * the hole and converts the position to alphamap texels. It takes the dominant layer at the centre
 * as the collar layer and measures that layer's radius by walking in +X. It then scales and caps
 * that radius and blends texels toward the collar layer, with a soft rim at the edge. When the
 * layout of the game's TerrainManager layer-weight cache passes the checks, the same weights are
 * written into that cache. RegenerateGrassForTerrain then resets the grass renderer's private
 * state by reflection and reruns its setup.
 */
using UnityEngine;

namespace HoleSizeMod
{
    public static class TerrainCollarRepainter
    {
        /// <summary>
        /// scale multiplies the measured radius; maxWorldRadius caps the result in metres, but the
        /// cap never shrinks the collar below the radius it already had.
        /// </summary>
        public static void Repaint(Vector3 holeWorldPos, float scale, float maxWorldRadius)
        {
            Terrain terrain = FindTerrainAt(holeWorldPos);
            if (terrain == null)
            {
                Debug.LogWarning("[HoleSizeMod] Could not find a terrain under the hole at " + holeWorldPos);
                return;
            }

            TerrainData data = terrain.terrainData;
            Vector3 localPos = holeWorldPos - terrain.transform.position;

            // The offset is normalised to 0-1 and then scaled to texels: on a 200 m terrain with a
            // 512-wide alphamap, a local x of 100 gives 0.5 and texel 256.
            float normX = localPos.x / data.size.x;
            float normZ = localPos.z / data.size.z;

            int centerX = Mathf.RoundToInt(normX * data.alphamapWidth);
            int centerZ = Mathf.RoundToInt(normZ * data.alphamapHeight);

            // A hole exactly on the far edge rounds to the map width, which is out of range, so it
            // is rejected here.
            if (centerX < 0 || centerX >= data.alphamapWidth ||
                centerZ < 0 || centerZ >= data.alphamapHeight)
            {
                Debug.LogWarning("[HoleSizeMod] Hole position falls outside this terrain's alphamap bounds");
                return;
            }

            int layerCount = data.alphamapLayers;
            int layerWeightStartIndex;
            int pointCountX;
            // The cache is written only if the layout checks pass and the native array has been
            // created; otherwise only the alphamap changes.
            bool hasCacheInfo = TryGetLayerWeightCacheInfo(holeWorldPos, layerCount, out layerWeightStartIndex, out pointCountX);

            Unity.Collections.NativeArray<float> layerWeights = default(Unity.Collections.NativeArray<float>);
            bool cacheSynced = false;
            if (hasCacheInfo)
            {
                try
                {
                    layerWeights = TerrainManager.AllTerrainLayerWeights;
                    cacheSynced = layerWeights.IsCreated;
                }
                catch (System.Exception ex)
                {
                    Debug.LogWarning("[HoleSizeMod] Could not access TerrainManager.AllTerrainLayerWeights: " + ex.Message);
                }
            }

            float[,,] centerSample = data.GetAlphamaps(centerX, centerZ, 1, 1);
            // The layer with the largest weight at the centre texel becomes the collar layer.
            int trampledLayer = DominantLayer(centerSample, 0, 0, layerCount);

            // Texels per metre are taken from X alone and also used for distances along Z.
            float texelsPerMeter = data.alphamapWidth / data.size.x;
            // The scan follows only the centre row toward +X, for at most 5 m: at 2.56 texels per
            // metre that is 13 texels. The radius is the last step still in the collar layer, and
            // is at least 1.
            int maxScanTexels = Mathf.CeilToInt(texelsPerMeter * 5f);
            int originalRadiusTexels = 1;
            for (int step = 1; step <= maxScanTexels; step++)
            {
                int sampleX = centerX + step;
                if (sampleX >= data.alphamapWidth)
                {
                    break;
                }
                float[,,] sample = data.GetAlphamaps(sampleX, centerZ, 1, 1);
                if (DominantLayer(sample, 0, 0, layerCount) != trampledLayer)
                {
                    break;
                }
                originalRadiusTexels = step;
            }

            // With an original radius of 4 and scale 3, the new radius is 12; a 3 m cap at 2.56
            // texels per metre gives 8, so 8 is used, while a cap of 2 would keep the original 4.
            int newRadiusTexels = Mathf.RoundToInt(originalRadiusTexels * scale);

            int maxRadiusTexels = Mathf.CeilToInt(maxWorldRadius * texelsPerMeter);
            if (newRadiusTexels > maxRadiusTexels)
            {
                newRadiusTexels = Mathf.Max(originalRadiusTexels, maxRadiusTexels);
            }

            // The square around the new radius is clamped to the alphamap, so holes near a terrain
            // edge get a partial region.
            int regionMinX = Mathf.Clamp(centerX - newRadiusTexels, 0, data.alphamapWidth - 1);
            int regionMinZ = Mathf.Clamp(centerZ - newRadiusTexels, 0, data.alphamapHeight - 1);
            int regionMaxX = Mathf.Clamp(centerX + newRadiusTexels, 0, data.alphamapWidth - 1);
            int regionMaxZ = Mathf.Clamp(centerZ + newRadiusTexels, 0, data.alphamapHeight - 1);

            int regionWidth = regionMaxX - regionMinX + 1;
            int regionHeight = regionMaxZ - regionMinZ + 1;

            if (regionWidth <= 0 || regionHeight <= 0)
            {
                return;
            }

            float[,,] maps = data.GetAlphamaps(regionMinX, regionMinZ, regionWidth, regionHeight);

            // The soft rim is 15% of the radius and at least one texel wide: a radius of 8 gives
            // 1.2.
            float rimTexels = Mathf.Max(1f, newRadiusTexels * 0.15f);

            for (int z = 0; z < regionHeight; z++)
            {
                for (int x = 0; x < regionWidth; x++)
                {
                    int globalX = regionMinX + x;
                    int globalZ = regionMinZ + z;

                    float dx = globalX - centerX;
                    float dz = globalZ - centerZ;
                    float dist = Mathf.Sqrt(dx * dx + dz * dz);

                    if (dist > newRadiusTexels + rimTexels)
                    {
                        continue;
                    }

                    // Full strength inside the radius, falling linearly to 0 at the outer edge of
                    // the rim.
                    float trampledStrength = dist <= newRadiusTexels
                        ? 1f
                        : 1f - Mathf.InverseLerp(newRadiusTexels, newRadiusTexels + rimTexels, dist);

                    // Each layer is lerped toward a one-hot target, so at full strength the texel
                    // becomes entirely the collar layer.
                    for (int l = 0; l < layerCount; l++)
                    {
                        float original = maps[z, x, l];
                        float target = l == trampledLayer ? 1f : 0f;
                        float weight = Mathf.Lerp(original, target, trampledStrength);
                        maps[z, x, l] = weight;

                        if (cacheSynced)
                        {
                            // Uses the same point layout as the probe in
                            // TryGetLayerWeightCacheInfo, with alphamap coordinates as cache point
                            // coordinates; out-of-range indices are skipped.
                            int cacheIndex = layerWeightStartIndex + (globalZ * pointCountX + globalX) * layerCount + l;
                            if (cacheIndex >= 0 && cacheIndex < layerWeights.Length)
                            {
                                layerWeights[cacheIndex] = weight;
                            }
                        }
                    }
                }
            }

            data.SetAlphamaps(regionMinX, regionMinZ, maps);
            Debug.Log("[HoleSizeMod] Repainted circular collar. layer=" + trampledLayer + " originalHalfWidthTexels=" + originalRadiusTexels + " newRadiusTexels=" + newRadiusTexels + " cacheSynced=" + cacheSynced);

            // The grass is regenerated only after the new weights have been written.
            RegenerateGrassForTerrain(terrain);
        }

        /// <summary>
        /// Finds this position's JobsTerrain by spatial hash and reads its private layout fields by
        /// reflection. It rejects a layer count that differs from the terrain's or a non-positive
        /// row width. It then cross-checks its own index formula against the game's. Any exception
        /// counts as failure.
        /// </summary>
        private static bool TryGetLayerWeightCacheInfo(Vector3 worldPos, int expectedLayerCount, out int layerWeightStartIndex, out int pointCountX)
        {
            layerWeightStartIndex = 0;
            pointCountX = 0;
            try
            {
                var position = new Unity.Mathematics.float2(worldPos.x, worldPos.z);
                var terrainSize = new Unity.Mathematics.float2(TerrainManager.TerrainSize.x, TerrainManager.TerrainSize.y);
                Unity.Mathematics.int2 hash = TerrainManager.GetSpatialHash(position, terrainSize);

                Unity.Collections.NativeHashMap<Unity.Mathematics.int2, TerrainManager.JobsTerrain> terrains = TerrainManager.SpatiallyHashedJobsTerrains;
                TerrainManager.JobsTerrain jobsTerrain;
                if (!terrains.IsCreated || !terrains.TryGetValue(hash, out jobsTerrain))
                {
                    Debug.LogWarning("[HoleSizeMod] Could not find JobsTerrain for spatial hash " + hash);
                    return false;
                }

                var traverse = HarmonyLib.Traverse.Create(jobsTerrain);
                layerWeightStartIndex = traverse.Field("layerWeightStartIndex").GetValue<int>();
                pointCountX = traverse.Field("layerDataPointCount").GetValue<Unity.Mathematics.int2>().x;
                int cacheLayerCount = traverse.Field("layerCount").GetValue<int>();

                if (cacheLayerCount != expectedLayerCount || pointCountX <= 0)
                {
                    Debug.LogWarning("[HoleSizeMod] Layer cache layout doesn't match terrain (cache layers=" + cacheLayerCount + ", terrain layers=" + expectedLayerCount + ", pointCountX=" + pointCountX + "). Skipping cache sync.");
                    return false;
                }

                // A probe with different x and y would catch swapped axes: with start 1000, 65
                // points per row and 4 layers, ours is 1000 + (2 * 65 + 1) * 4 = 1524.
                var probe = new Unity.Mathematics.int2(1, 2);
                int gameIndex = traverse.Method("GetLayerWeightPointLinearStartIndex", new object[] { probe }).GetValue<int>();
                int ourIndex = layerWeightStartIndex + (probe.y * pointCountX + probe.x) * cacheLayerCount;
                if (gameIndex != ourIndex)
                {
                    Debug.LogWarning("[HoleSizeMod] Layer cache index mismatch (game=" + gameIndex + ", ours=" + ourIndex + "). Skipping cache sync.");
                    return false;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[HoleSizeMod] TryGetLayerWeightCacheInfo failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Disposes the cached positions and unsubscribes the camera handler before clearing the
        /// flags, so the old list and subscription do not remain when InitializeRuntimeData runs
        /// again.
        /// </summary>
        internal static void RegenerateGrassForTerrain(Terrain terrain)
        {
            try
            {
                TerrainGrassRenderer grassRenderer = terrain.GetComponent<TerrainGrassRenderer>();
                if (grassRenderer == null)
                {
                    Debug.LogWarning("[HoleSizeMod] No TerrainGrassRenderer found on terrain '" + terrain.name + "'");
                    return;
                }
                var traverse = HarmonyLib.Traverse.Create(grassRenderer);

                var positionsField = traverse.Field("nativePositions");
                var nativePositions = positionsField.GetValue<Unity.Collections.NativeList<Unity.Mathematics.float3>>();
                if (nativePositions.IsCreated)
                {
                    nativePositions.Dispose();
                }

                bool registeredCallback = traverse.Field("registeredCallback").GetValue<bool>();
                if (registeredCallback)
                {
                    var beginMethod = HarmonyLib.AccessTools.Method(typeof(TerrainGrassRenderer), "OnBeginCameraRendering");
                    if (beginMethod != null)
                    {
                        // Delegates are equal when they share the same target and method, so this
                        // newly built delegate removes the existing subscription.
                        var delegateInstance = (System.Action<UnityEngine.Rendering.ScriptableRenderContext, Camera>)System.Delegate.CreateDelegate(
                            typeof(System.Action<UnityEngine.Rendering.ScriptableRenderContext, Camera>), grassRenderer, beginMethod);
                        UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering -= delegateInstance;
                    }
                }
                traverse.Field("registeredCallback").SetValue(false);
                traverse.Field("initialized").SetValue(false);

                traverse.Method("InitializeRuntimeData").GetValue();

                Debug.Log("[HoleSizeMod] Re-triggered grass regeneration for terrain '" + terrain.name + "'");
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[HoleSizeMod] RegenerateGrassForTerrain failed: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Strict &gt; means the lowest-indexed layer wins a tie; with zero layers the result is 0.
        /// </summary>
        internal static int DominantLayer(float[,,] sample, int z, int x, int layerCount)
        {
            int best = 0;
            float bestWeight = -1f;
            for (int l = 0; l < layerCount; l++)
            {
                if (sample[z, x, l] > bestWeight)
                {
                    bestWeight = sample[z, x, l];
                    best = l;
                }
            }
            return best;
        }

        /// <summary>
        /// Returns the first active terrain whose XZ footprint contains the point, edges included,
        /// and ignores height; returns null when none does.
        /// </summary>
        internal static Terrain FindTerrainAt(Vector3 worldPos)
        {
            var terrains = Terrain.activeTerrains;
            for (int i = 0; i < terrains.Length; i++)
            {
                Terrain t = terrains[i];
                Vector3 origin = t.transform.position;
                Vector3 size = t.terrainData.size;
                if (worldPos.x >= origin.x && worldPos.x <= origin.x + size.x &&
                    worldPos.z >= origin.z && worldPos.z <= origin.z + size.z)
                {
                    return t;
                }
            }
            return null;
        }
    }
}
