// Stand-in for Unity terrains as data: a heightmap, alphamaps (splat layers) and the hole mask.
// Terrain.SampleHeight and TerrainCollider raycasts read the heights; holes let rays through.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class TerrainData : Object
    {
        float[,] heights = new float[33, 33];
        float[,,] alphamaps = new float[16, 16, 1];
        bool[,] holes = new bool[32, 32];

        public TerrainData() { for (int z = 0; z < 32; z++) for (int x = 0; x < 32; x++) holes[z, x] = true; for (int z = 0; z < 16; z++) for (int x = 0; x < 16; x++) alphamaps[z, x, 0] = 1f; }

        public Vector3 size { get; set; } = new Vector3(100f, 50f, 100f);
        public int heightmapResolution
        {
            get => heights.GetLength(0);
            // Any size is accepted here, while Unity rounds the heightmap resolution to a power of
            // two plus one within its supported range.
            set
            {
                heights = new float[value, value];
                holes = new bool[value - 1, value - 1];
                for (int z = 0; z < value - 1; z++) for (int x = 0; x < value - 1; x++) holes[z, x] = true;
            }
        }
        public int holesResolution => holes.GetLength(0);
        public int alphamapWidth => alphamaps.GetLength(1);
        public int alphamapHeight => alphamaps.GetLength(0);
        public int alphamapLayers => alphamaps.GetLength(2);
        public int alphamapResolution
        {
            get => alphamapWidth;
            set => alphamaps = new float[value, value, Math.Max(1, alphamapLayers)];
        }
        public TerrainLayer[] terrainLayers { get; set; } = { new TerrainLayer() };

        /// <summary>Sets the number of splat layers (the stand-in's way to shape a course).</summary>
        public void SetAlphamapLayers(int layers) => alphamaps = new float[alphamapHeight, alphamapWidth, layers];

        public void SetHeights(int xBase, int yBase, float[,] h)
        {
            for (int y = 0; y < h.GetLength(0); y++) for (int x = 0; x < h.GetLength(1); x++) heights[yBase + y, xBase + x] = h[y, x];
        }
        public float GetInterpolatedHeight(float nx, float nz)
        {
            int r = heightmapResolution - 1;
            float fx = Mathf.Clamp01(nx) * r, fz = Mathf.Clamp01(nz) * r;
            int x0 = Mathf.Min(Mathf.FloorToInt(fx), r - 1), z0 = Mathf.Min(Mathf.FloorToInt(fz), r - 1);
            float tx = fx - x0, tz = fz - z0;
            float a = Mathf.LerpUnclamped(heights[z0, x0], heights[z0, x0 + 1], tx);
            float b = Mathf.LerpUnclamped(heights[z0 + 1, x0], heights[z0 + 1, x0 + 1], tx);
            return Mathf.LerpUnclamped(a, b, tz) * size.y;
        }
        public Vector3 GetInterpolatedNormal(float nx, float nz)
        {
            float e = 1f / (heightmapResolution - 1);
            float dx = (GetInterpolatedHeight(nx + e, nz) - GetInterpolatedHeight(nx - e, nz)) / (2f * e * size.x);
            float dz = (GetInterpolatedHeight(nx, nz + e) - GetInterpolatedHeight(nx, nz - e)) / (2f * e * size.z);
            return new Vector3(-dx, 1f, -dz).normalized;
        }

        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            var r = new float[height, width, alphamapLayers];
            for (int j = 0; j < height; j++) for (int i = 0; i < width; i++) for (int l = 0; l < alphamapLayers; l++) r[j, i, l] = alphamaps[y + j, x + i, l];
            return r;
        }
        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            for (int j = 0; j < map.GetLength(0); j++) for (int i = 0; i < map.GetLength(1); i++) for (int l = 0; l < map.GetLength(2); l++) alphamaps[y + j, x + i, l] = map[j, i, l];
        }

        public bool[,] GetHoles(int xBase, int yBase, int width, int height)
        {
            var r = new bool[height, width];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) r[y, x] = holes[yBase + y, xBase + x];
            return r;
        }
        public void SetHoles(int xBase, int yBase, bool[,] h)
        {
            for (int y = 0; y < h.GetLength(0); y++) for (int x = 0; x < h.GetLength(1); x++) holes[yBase + y, xBase + x] = h[y, x];
        }
        internal bool SolidAt(float nx, float nz)
        {
            int r = holesResolution;
            int x = Mathf.Clamp(Mathf.FloorToInt(nx * r), 0, r - 1), z = Mathf.Clamp(Mathf.FloorToInt(nz * r), 0, r - 1);
            return holes[z, x];
        }
    }

    public class TerrainLayer : Object
    {
    }

    public class Terrain : Behaviour
    {
        public static Terrain[] activeTerrains => Object.FindObjectsByType<Terrain>(FindObjectsSortMode.None);
        public TerrainData terrainData { get; set; }
        public Vector3 GetPosition() => transform.position;
        public float SampleHeight(Vector3 worldPosition)
        {
            var p = worldPosition - GetPosition();
            return terrainData.GetInterpolatedHeight(p.x / terrainData.size.x, p.z / terrainData.size.z);
        }
    }

    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }
        TerrainData Data => terrainData ?? GetComponent<Terrain>()?.terrainData;
        public override Bounds bounds
        {
            get
            {
                var d = Data; var p = transform.position;
                var b = new Bounds(); b.SetMinMax(p, p + (d != null ? d.size : Vector3.zero));
                return b;
            }
        }

        /// <summary>
        /// Unity intersects the exact surface. Here the ray is marched in steps of a quarter
        /// heightmap cell, at least 0.05, for at most 5000 units. Only a crossing from above the
        /// surface into a solid cell counts, and it is refined by 20 halvings. Peaks thinner than
        /// one step, and anything beyond 5000 units, can therefore be missed.
        /// </summary>
        public override bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            var d = Data;
            if (d == null) return false;
            var origin = transform.position;
            float step = Mathf.Max(0.05f, Mathf.Min(d.size.x, d.size.z) / (d.heightmapResolution - 1) / 4f);
            float limit = Mathf.Min(maxDistance, 5000f);
            float prevT = 0f; bool prevAbove = true; bool started = false;
            for (float t = 0f; t <= limit + step; t += step)
            {
                float tt = Mathf.Min(t, limit);
                var p = ray.GetPoint(tt);
                float nx = (p.x - origin.x) / d.size.x, nz = (p.z - origin.z) / d.size.z;
                bool inside = nx >= 0f && nx <= 1f && nz >= 0f && nz <= 1f;
                bool above = !inside || p.y >= origin.y + d.GetInterpolatedHeight(nx, nz);
                if (started && prevAbove && !above && d.SolidAt(nx, nz))
                {
                    float lo = prevT, hi = tt;
                    for (int i = 0; i < 20; i++)
                    {
                        float mid = (lo + hi) * 0.5f; var q = ray.GetPoint(mid);
                        float qx = (q.x - origin.x) / d.size.x, qz = (q.z - origin.z) / d.size.z;
                        if (q.y >= origin.y + d.GetInterpolatedHeight(qx, qz)) lo = mid; else hi = mid;
                    }
                    var hp = ray.GetPoint(hi);
                    hit = new RaycastHit
                    {
                        point = hp, distance = hi, collider = this,
                        normal = d.GetInterpolatedNormal((hp.x - origin.x) / d.size.x, (hp.z - origin.z) / d.size.z),
                    };
                    return true;
                }
                started = true; prevAbove = above; prevT = tt;
                if (tt >= limit) break;
            }
            return false;
        }

        internal override bool OverlapsSphere(Vector3 c, float r)
        {
            var d = Data;
            if (d == null || !bounds.Intersects(new Bounds(c, Vector3.one * r * 2f))) return false;
            var o = transform.position;
            return c.y - r <= o.y + d.GetInterpolatedHeight((c.x - o.x) / d.size.x, (c.z - o.z) / d.size.z);
        }
        internal override bool Overlaps(Bounds area) => OverlapsSphere(area.center, area.extents.magnitude);
    }
}
