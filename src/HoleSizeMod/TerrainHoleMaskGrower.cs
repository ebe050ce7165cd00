using UnityEngine;

namespace HoleSizeMod
{
    /// <summary>
    /// Cuts the widened opening into the terrain's hole mask and fills old cuts back in. Hole
    /// texels are the heightmap's quads: texel i covers the strip from i to i + 1 pixels in, so
    /// its centre sits (i + 0.5) pixels in, and a texel counts as inside a circle when its
    /// centre does.
    /// </summary>
    public static class TerrainHoleMaskGrower
    {
        /// <summary>The world width of one hole-mask texel of the terrain under the point, or 0
        /// off every terrain, where there is no mask to allow for.</summary>
        public static float GetHolePixelWorldSize(Vector3 worldPos)
        {
            Terrain terrain = TerrainCollarRepainter.FindTerrainAt(worldPos);
            if (terrain == null)
                return 0f;

            // A 500 m terrain with a 1024-texel mask gives 0.49 m.
            return terrain.terrainData.size.x / terrain.terrainData.holesResolution;
        }

        /// <summary>Cuts every texel within radius of c. With refreshColliders the terrain
        /// collider is rebuilt at once; without it the caller checks the collision itself.</summary>
        public static void Grow(Vector3 c, float radius, bool refreshColliders)
        {
            SetCircle(c, -1f, radius, false);

            if (refreshColliders)
                RefreshCollidersAround(c);
        }

        /// <summary>Makes the mask solid from keepRadius out to outerRadius. A keepRadius of -1
        /// keeps nothing, so the whole disc fills in.</summary>
        public static void Restore(Vector3 c, float keepRadius, float outerRadius)
        {
            SetCircle(c, keepRadius, outerRadius, true);
        }

        /// <summary>Whether the terrain's collider still has ground at the point. Only the
        /// terrain collider is asked, so the cup standing there doesn't count.</summary>
        public static bool TerrainStillSolidAt(Vector3 p)
        {
            Terrain terrain = TerrainCollarRepainter.FindTerrainAt(p);
            if (terrain == null)
                return false;

            TerrainCollider collider = terrain.GetComponent<TerrainCollider>();
            if (collider == null)
                return false;

            // The ray starts 1 m above the terrain's highest possible point and ends 1 m below
            // its base.
            float baseY = terrain.transform.position.y;
            float topY = baseY + terrain.terrainData.size.y + 1f;
            RaycastHit hit;
            return collider.Raycast(new Ray(new Vector3(p.x, topY, p.z), Vector3.down), out hit, topY - baseY + 1f);
        }

        /// <summary>Rebuilds the collider of the terrain under the point from its current hole
        /// mask.</summary>
        public static void RefreshCollidersAround(Vector3 p)
        {
            Terrain terrain = TerrainCollarRepainter.FindTerrainAt(p);
            if (terrain == null)
                return;

            TerrainCollider collider = terrain.GetComponent<TerrainCollider>();
            if (collider == null)
                return;

            // A re-enabled terrain collider builds its shape again from the terrain data.
            collider.enabled = false;
            collider.enabled = true;
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Sets the texels whose centre is farther than fromRadius and no farther than toRadius
        /// from c to solid (true) or cut (false). The read region is clamped to the mask, so near
        /// an edge the circle is cut off.
        /// </summary>
        private static void SetCircle(Vector3 c, float fromRadius, float toRadius, bool solid)
        {
            Terrain terrain = TerrainCollarRepainter.FindTerrainAt(c);
            if (terrain == null)
            {
                Debug.LogWarning("[HoleSizeMod] Could not find a terrain for the hole mask at " + c);
                return;
            }

            TerrainData data = terrain.terrainData;
            Vector3 localPos = c - terrain.transform.position;
            int resolution = data.holesResolution;
            float pixelX = data.size.x / resolution;
            float pixelZ = data.size.z / resolution;

            int minX = Mathf.Clamp(Mathf.FloorToInt((localPos.x - toRadius) / pixelX), 0, resolution - 1);
            int minZ = Mathf.Clamp(Mathf.FloorToInt((localPos.z - toRadius) / pixelZ), 0, resolution - 1);
            int maxX = Mathf.Clamp(Mathf.FloorToInt((localPos.x + toRadius) / pixelX), 0, resolution - 1);
            int maxZ = Mathf.Clamp(Mathf.FloorToInt((localPos.z + toRadius) / pixelZ), 0, resolution - 1);

            // GetHoles is indexed [z, x]; true is ground and false is a hole.
            bool[,] holes = data.GetHoles(minX, minZ, maxX - minX + 1, maxZ - minZ + 1);
            int changed = 0;

            for (int z = 0; z <= maxZ - minZ; z++)
            {
                for (int x = 0; x <= maxX - minX; x++)
                {
                    float dx = (minX + x + 0.5f) * pixelX - localPos.x;
                    float dz = (minZ + z + 0.5f) * pixelZ - localPos.z;
                    float dist = Mathf.Sqrt(dx * dx + dz * dz);

                    if (dist <= fromRadius || dist > toRadius || holes[z, x] == solid)
                        continue;

                    holes[z, x] = solid;
                    changed++;
                }
            }

            data.SetHoles(minX, minZ, holes);
            Debug.Log("[HoleSizeMod] Hole mask " + (solid ? "filled" : "cut") + " at " + c + " from " + fromRadius.ToString("0.00") + " to " + toRadius.ToString("0.00") + " m: " + changed + " texels changed");
        }
    }
}
