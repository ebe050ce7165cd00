using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace HoleSizeMod
{
    /// <summary>
    /// Takes the grass blades within the hole's rim out of the terrain grass renderer's position
    /// list and keeps them, so a moved hole can hand them back. Blade positions are in world
    /// space.
    /// </summary>
    public static class GrassClearer
    {
        /// <summary>The blades taken out, and the renderer they were taken from.</summary>
        public class Removed
        {
            public TerrainGrassRenderer Renderer;
            public readonly List<float3> Positions = new List<float3>();
        }

        /// <summary>
        /// Clears the grass within radius of c into rec. The collar repaint has just rebuilt the
        /// grass, so this waits for the renderer to have blades again, up to 5 s of real time.
        /// </summary>
        public static IEnumerator ClearAroundHole(Vector3 c, float radius, Removed rec)
        {
            float giveUpAt = Time.realtimeSinceStartup + 5f;

            while (!Clear(c, radius, rec))
            {
                if (Time.realtimeSinceStartup > giveUpAt)
                {
                    Debug.Log("[HoleSizeMod] No grass appeared around the hole; nothing cleared.");
                    yield break;
                }

                yield return null;
            }
        }

        /// <summary>
        /// Puts the blades in rec back, if their renderer still has its list, and clears the
        /// grass within radius of newC into rec.
        /// </summary>
        public static void Move(Removed rec, Vector3 newC, float radius)
        {
            try
            {
                if (rec.Renderer != null)
                {
                    NativeList<float3> positions = PositionsOf(rec.Renderer);
                    if (positions.IsCreated)
                    {
                        foreach (float3 p in rec.Positions)
                            positions.Add(p);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[HoleSizeMod] Putting grass back failed: " + ex.Message);
            }

            rec.Renderer = null;
            rec.Positions.Clear();

            Clear(newC, radius, rec);
        }

        /// <summary>
        /// Moves the blades within radius of c from the renderer of the terrain under c into rec.
        /// Returns false only while that renderer has no blades yet; without a terrain or a
        /// renderer there is nothing to clear.
        /// </summary>
        private static bool Clear(Vector3 c, float radius, Removed rec)
        {
            Terrain terrain = TerrainCollarRepainter.FindTerrainAt(c);
            TerrainGrassRenderer grassRenderer = terrain != null ? terrain.GetComponent<TerrainGrassRenderer>() : null;
            if (grassRenderer == null)
                return true;

            try
            {
                NativeList<float3> positions = PositionsOf(grassRenderer);
                if (!positions.IsCreated || positions.Length == 0)
                    return false;

                int taken = 0;
                // Walks backwards, so the last blade swapped into a removed slot has already
                // been checked.
                for (int i = positions.Length - 1; i >= 0; i--)
                {
                    float3 p = positions[i];
                    float dx = p.x - c.x;
                    float dz = p.z - c.z;
                    if (dx * dx + dz * dz > radius * radius)
                        continue;

                    rec.Positions.Add(p);
                    positions.RemoveAtSwapBack(i);
                    taken++;
                }

                rec.Renderer = grassRenderer;
                Debug.Log("[HoleSizeMod] Cleared " + taken + " grass blades within " + radius.ToString("0.00") + " m of " + c);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[HoleSizeMod] Clearing grass failed: " + ex.Message);
            }

            return true;
        }

        /// <summary>The renderer's blade positions. The list is a handle, so changes made
        /// through this copy reach the renderer's own list.</summary>
        private static NativeList<float3> PositionsOf(TerrainGrassRenderer grassRenderer)
        {
            return HarmonyLib.Traverse.Create(grassRenderer).Field("nativePositions").GetValue<NativeList<float3>>();
        }
    }
}
