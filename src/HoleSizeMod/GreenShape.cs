using UnityEngine;

namespace HoleSizeMod
{
    /// <summary>
    /// Measures how far the green reaches from the hole, the green being the layer that dominates
    /// the hole's alphamap texel. Direction i points i * 360 / Directions degrees from +X toward
    /// +Z.
    /// </summary>
    public static class GreenShape
    {
        private const int Directions = 32;
        private const float MaxReach = 30f;

        /// <summary>
        /// The distance from the hole to the green's edge along each direction: the last step, one
        /// texel at a time and at most MaxReach, still on the green. Null, with layer -1, off every
        /// terrain.
        /// </summary>
        public static float[] Measure(Vector3 holePos, out int greenLayer)
        {
            greenLayer = -1;
            Terrain terrain = TerrainCollarRepainter.FindTerrainAt(holePos);
            if (terrain == null)
                return null;

            TerrainData data = terrain.terrainData;
            Vector3 localPos = holePos - terrain.transform.position;

            // Unity puts the first and last alphamap texels on the terrain's edges, so texel i
            // sits i * size / (width - 1) in.
            float texelX = data.size.x / (data.alphamapWidth - 1);
            float texelZ = data.size.z / (data.alphamapHeight - 1);

            // The square the scan can reach is read once, clamped to the map.
            int minX = Mathf.Clamp(Mathf.FloorToInt((localPos.x - MaxReach) / texelX), 0, data.alphamapWidth - 1);
            int minZ = Mathf.Clamp(Mathf.FloorToInt((localPos.z - MaxReach) / texelZ), 0, data.alphamapHeight - 1);
            int maxX = Mathf.Clamp(Mathf.CeilToInt((localPos.x + MaxReach) / texelX), 0, data.alphamapWidth - 1);
            int maxZ = Mathf.Clamp(Mathf.CeilToInt((localPos.z + MaxReach) / texelZ), 0, data.alphamapHeight - 1);
            float[,,] maps = data.GetAlphamaps(minX, minZ, maxX - minX + 1, maxZ - minZ + 1);

            greenLayer = LayerAt(maps, Mathf.RoundToInt(localPos.x / texelX) - minX, Mathf.RoundToInt(localPos.z / texelZ) - minZ);

            float step = Mathf.Min(texelX, texelZ);
            float[] dist = new float[Directions];

            for (int i = 0; i < Directions; i++)
            {
                float angle = i * Mathf.PI * 2f / Directions;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                float d = 0f;

                while (d + step <= MaxReach)
                {
                    float next = d + step;
                    int x = Mathf.RoundToInt((localPos.x + cos * next) / texelX) - minX;
                    int z = Mathf.RoundToInt((localPos.z + sin * next) / texelZ) - minZ;
                    if (LayerAt(maps, x, z) != greenLayer)
                        break;
                    d = next;
                }

                dist[i] = d;
            }

            return dist;
        }

        /// <summary>
        /// The largest scale whose lip stays inside the green's nearest edge. The lip reaches 1.7
        /// hole pixels past the opening, as Apply builds it. Example: a nearest edge of 4 m, a
        /// 0.5 m pixel and a 0.3 m opening give (4 - 0.85) / 0.3 = 10.5. It never goes below 1x,
        /// the game's own hole, and without a green profile nothing caps the size.
        /// </summary>
        public static float MaxScaleFor(float[] dist, float openingAt1x, float holePixelWorld)
        {
            if (dist == null)
                return float.MaxValue;

            float nearest = float.MaxValue;
            foreach (float d in dist)
                nearest = Mathf.Min(nearest, d);

            return Mathf.Max(1f, (nearest - holePixelWorld * 1.7f) / Mathf.Max(0.01f, openingAt1x));
        }

        /// <summary>
        /// The green's edge distance from origin in the direction of p, interpolated between the
        /// two measured directions either side of it.
        /// </summary>
        public static float EdgeToward(float[] dist, Vector3 origin, Vector3 p)
        {
            // Turns the angle into a fractional direction index, 0 to dist.Length.
            float at = Mathf.Atan2(p.z - origin.z, p.x - origin.x) / (Mathf.PI * 2f) * dist.Length;
            if (at < 0f)
                at += dist.Length;

            int i = Mathf.FloorToInt(at) % dist.Length;
            return Mathf.Lerp(dist[i], dist[(i + 1) % dist.Length], at - Mathf.Floor(at));
        }

        /// <summary>
        /// The heaviest layer at a texel of the read square, ties to the lowest index. A texel off
        /// the square, past the terrain's edge, gives -1 and so counts as off the green.
        /// </summary>
        private static int LayerAt(float[,,] maps, int x, int z)
        {
            if (x < 0 || z < 0 || x >= maps.GetLength(1) || z >= maps.GetLength(0))
                return -1;

            return TerrainCollarRepainter.DominantLayer(maps, z, x, maps.GetLength(2));
        }
    }
}
