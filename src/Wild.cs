using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    /// <summary>
    /// Small shared helpers for the events: the local player, lobby number text, ground and
    /// course checks, random ground spots, and the materials and rock meshes of the mod's props.
    /// </summary>
    internal static class Wild
    {
        /// <summary>
        /// How far above a point Ground starts its ray; the ray reaches as far below it.
        /// </summary>
        private const float GroundReach = 500f;
        /// <summary>
        /// RandomGround samples the play area widened by this much on each side.
        /// </summary>
        private const float AreaMargin = 30f;

        /// <summary>
        /// The local player, or null when there is none yet.
        /// </summary>
        public static PlayerInfo Me()
        {
            try
            {
                foreach (PlayerInfo p in PlayerInfo.playerInfoPerPlayerGuid.Values)
                    if (p != null && p.isLocalPlayer) return p;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// "R" gives the shortest text that reads back as exactly the same float, so a value
        /// shared through the lobby compares equal on every machine.
        /// </summary>
        public static string FormatFloat(float v)
        {
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        public static bool TryParseFloat(string s, out float v)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// The course ground under p's x and z. The ray starts well above p, so a caller that only
        /// knows x and z still finds the ground; callers that care reject hits far from p.
        /// </summary>
        public static bool Ground(Vector3 p, out RaycastHit hit)
        {
            Vector3 from = new Vector3(p.x, p.y + GroundReach, p.z);
            return Physics.Raycast(from, Vector3.down, out hit, GroundReach * 2f,
                GameManager.LayerSettings.BallGroundableMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// False when a surface on Unity's built-in Water layer lies above the point. The ray ends
        /// a hair below the point, so a point on the water's surface counts as water too.
        /// </summary>
        public static bool AboveWater(Vector3 p)
        {
            return !Physics.Raycast(p + Vector3.up * GroundReach, Vector3.down, out _, GroundReach + 0.1f,
                LayerMask.GetMask("Water"), QueryTriggerInteraction.Collide);
        }

        /// <summary>
        /// Inside the level: within some terrain's box in x and z. A terrain's position is its
        /// corner, so its box runs from position to position plus size.
        /// </summary>
        public static bool InBounds(Vector3 p)
        {
            foreach (Terrain terrain in TerrainManager.Terrains)
            {
                if (terrain == null || terrain.terrainData == null) continue;
                Vector3 corner = terrain.transform.position;
                Vector3 size = terrain.terrainData.size;
                if (p.x >= corner.x && p.x <= corner.x + size.x && p.z >= corner.z && p.z <= corner.z + size.z)
                    return true;
            }
            return false;
        }

        public static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            d.y = 0f;
            return d.magnitude;
        }

        /// <summary>
        /// Within r of the current hole, measured flat. False when there is no hole.
        /// </summary>
        public static bool NearHole(Vector3 p, float r)
        {
            return GolfHoleManager.MainHole != null && HorizontalDistance(GolfHoleManager.MainHole.transform.position, p) < r;
        }

        /// <summary>
        /// Within r of any player, measured flat.
        /// </summary>
        public static bool NearAnyGolfer(Vector3 p, float r)
        {
            foreach (PlayerInfo info in PlayerInfo.playerInfoPerPlayerGuid.Values)
                if (info != null && HorizontalDistance(info.transform.position, p) < r) return true;
            return false;
        }

        /// <summary>
        /// Up to <paramref name="tries"/> random spots over the play area (the players and the
        /// hole, widened by AreaMargin). Each is grounded, must be dry and inside the level, and
        /// the first that <paramref name="accept"/> takes is returned with its ground normal.
        /// </summary>
        public static bool RandomGround(float tries, out Vector3 at, out Vector3 normal, Func<Vector3, bool> accept)
        {
            at = Vector3.zero;
            normal = Vector3.up;
            Bounds area;
            if (!LightningStormEvent.TryGetPlayArea(AreaMargin, out area)) return false;

            for (int i = 0; i < tries; i++)
            {
                Vector3 p = new Vector3(UnityEngine.Random.Range(area.min.x, area.max.x), area.max.y,
                    UnityEngine.Random.Range(area.min.z, area.max.z));
                RaycastHit hit;
                if (!Ground(p, out hit) || !AboveWater(hit.point) || !InBounds(hit.point)) continue;
                if (accept != null && !accept(hit.point)) continue;
                at = hit.point;
                normal = hit.normal;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A new opaque URP Lit material (or the next URP shader found) with the given base and
        /// emission colours; null when no shader is found. Each call makes its own, so a caller
        /// may change it.
        /// </summary>
        public static Material Mat(Color baseColor, Color emission)
        {
            var sh = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Simple Lit") ?? Shader.Find("Universal Render Pipeline/Unlit");
            if (sh == null) return null;
            var mat = new Material(sh);
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", baseColor);
            if (mat.HasProperty("_EmissionColor")) { mat.EnableKeyword("_EMISSION"); mat.SetColor("_EmissionColor", emission); }
            return mat;
        }

        /// <summary>
        /// A lumpy rock about one unit across: a coarse sphere (a top, five rings of eight, a
        /// bottom) whose every vertex sits at its own radius of 0.4 to 0.6. The radii come from
        /// System.Random with the seed, so one seed gives the same rock on every machine. With
        /// 42 vertices and 80 triangles it stays well inside a convex collider's limits.
        /// </summary>
        public static Mesh RockMesh(int seed)
        {
            const int Rings = 5, Sides = 8;
            var rng = new System.Random(seed);
            var verts = new List<Vector3>();
            verts.Add(Vector3.up * (0.4f + (float)rng.NextDouble() * 0.2f));
            for (int r = 1; r <= Rings; r++)
            {
                float lat = Mathf.PI * r / (Rings + 1);
                for (int s = 0; s < Sides; s++)
                {
                    float lon = Mathf.PI * 2f * s / Sides;
                    Vector3 dir = new Vector3(Mathf.Sin(lat) * Mathf.Cos(lon), Mathf.Cos(lat), Mathf.Sin(lat) * Mathf.Sin(lon));
                    verts.Add(dir * (0.4f + (float)rng.NextDouble() * 0.2f));
                }
            }
            verts.Add(Vector3.down * (0.4f + (float)rng.NextDouble() * 0.2f));
            int bottom = verts.Count - 1;

            // Wound clockwise seen from outside, which is the side Unity draws.
            var tris = new List<int>();
            for (int s = 0; s < Sides; s++)
            {
                int n = (s + 1) % Sides;
                tris.Add(0); tris.Add(1 + n); tris.Add(1 + s);
                for (int r = 0; r < Rings - 1; r++)
                {
                    int a = 1 + r * Sides, b = a + Sides;
                    tris.Add(a + s); tris.Add(a + n); tris.Add(b + n);
                    tris.Add(a + s); tris.Add(b + n); tris.Add(b + s);
                }
                int last = 1 + (Rings - 1) * Sides;
                tris.Add(last + s); tris.Add(last + n); tris.Add(bottom);
            }

            var mesh = new Mesh();
            mesh.vertices = verts.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Removes one of the mod's props with a puff of dust where it stood.
        /// </summary>
        public static void Retire(GameObject go)
        {
            if (go == null) return;
            Puff.At(go.transform.position);
            UnityEngine.Object.Destroy(go);
        }
    }
}
