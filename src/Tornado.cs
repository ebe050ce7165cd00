using System;
using System.Collections.Generic;
using System.Globalization;
using Mirror;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    /// <summary>
    /// A roaming tornado event. The host rolls it (a fixed travel path, via LobbySync), but every machine
    /// builds its own copy of the twister: wispy streaking layers, dust, a cloud cap and debris whirled
    /// round the funnel, with a base that follows the terrain. It roams much of the course and reaches far:
    /// balls and the local player are pulled in, whirled, lifted and thrown clear.
    /// </summary>
    public class Tornado : MonoBehaviour
    {
        const float PullRadius = 120f;      // it can reach anything out this far
        const float CoreRadius = 6f;        // inside this the player gets caught
        const float TopHeight = 26f;        // a ball carried above this is flung free
        const float FunnelHeight = 36f;     // how tall the visible funnel is drawn

        int seed;
        double t0;
        Vector3 center;               // centre of its flight figure, on the ground
        float p1, p2, p3, p4;       // phases of the sine/cosine weaving
        GameObject visual;
        string built = "";
        float groundY, nextGround;    // base follows the terrain, re-sampled a few times a second
        Vector3 pos;                  // where the swirl's base is this frame, used for the pulling forces
        readonly Dictionary<GolfBall, float> flung = new Dictionary<GolfBall, float>();
        float playerCooldown;
        float playerLiftUntil = -1f;

        // The funnel is a ribbon of cross-sections: wide at the top, narrow at the bottom, swaying as it
        // climbs. Three copies of it, each spinning and rising at its own pace down different scrolling
        // streak-bands, give the wispy look.
        const int Rows = 24, Cols = 32;
        class Layer { public Mesh Mesh; public Material Mat; public float Scale; public float Spin; public float Rise; public Vector3[] Verts; }
        readonly List<Layer> layers = new List<Layer>();
        readonly List<Transform> dust = new List<Transform>();
        readonly List<Transform> clouds = new List<Transform>();
        readonly List<Transform> debris = new List<Transform>();
        readonly List<Material> blobMats = new List<Material>();   // the dust, cloud and debris materials, freed by Clear
        static Texture2D streaks;

        void Update()
        {
            // Only the host reads its own rolled value; clients read the copy shared through the
            // lobby, so every machine builds from the same string. Leaving the event or the game
            // makes the target empty, which tears the twister down.
            var desired = TornadoEvent.On && !RandomEvents.OutOfGame() ? (NetworkServer.active ? TornadoEvent.HostValue : LobbySync.ReadShared(TornadoEvent.Key)) : "";
            if (desired == null) desired = "";
            // Rebuilt only when the shared string changes, so a steady value costs nothing per
            // frame; a new value fully clears the old twister first, including flung timers and
            // any lift in progress.
            if (desired != built)
            {
                Clear();
                // A string that fails to parse leaves no visual, and since built still takes the
                // value, it is not retried until the string changes.
                if (desired.Length > 0) Parse(desired);
                built = desired;
            }
            if (visual == null) return;

            // The position comes from network time rather than local time, so all machines place
            // the tornado at the same point on the shared path.
            pos = PathAt(NetworkTime.time);

            // Track the terrain under it, sampled a few times a second.
            if (Time.unscaledTime >= nextGround)
            {
                // Ground is re-sampled every 0.2 s of unscaled time, so pausing or slowing time
                // does not stop the base tracking the terrain.
                nextGround = Time.unscaledTime + 0.2f;
                RaycastHit hit;
                // If the ray misses, the last ground height is kept.
                if (Wild.Ground(new Vector3(pos.x, 0f, pos.z), out hit)) groundY = hit.point.y;
            }
            // Below -9000 means the visual was just built at its parking height, so it snaps
            // straight to the ground instead of gliding up from far below; after that it eases 20%
            // of the way each frame to smooth out steps in the terrain.
            pos.y = visual.transform.position.y < -9000f ? groundY : Mathf.Lerp(visual.transform.position.y, groundY, 0.2f);
            visual.transform.position = pos;
            Animate(Time.time);
        }

        /// <summary>
        /// The funnel radius runs from 2.2 at the base (k=0) to 15.2 at the top (k=1); the 1.7
        /// power keeps it narrow low down and flares it near the top, e.g. k=0.5 gives about 6.2.
        /// </summary>
        static float RadiusAt(float k) { return 2.2f + Mathf.Pow(k, 1.7f) * 13f; }

        // The centre line of the funnel at height fraction k: a slow weave plus small uneven wobbles, so the
        // whole thing leans and sways rather than standing straight.
        static Vector3 LeanAt(float k, float t)
        {
            // Every term is scaled by k, so the base never leans and the sway grows with height,
            // up to about 4.4 units at the top.
            return new Vector3(Mathf.Sin(t * 0.7f + k * 2.2f) * k * 3.5f + Mathf.Sin(t * 1.9f + k * 5f) * k * 0.9f, 0f,
                               Mathf.Cos(t * 0.6f + k * 2f) * k * 3.5f + Mathf.Cos(t * 1.7f + k * 4f) * k * 0.9f);
        }

        void Animate(float t)
        {
            foreach (var L in layers)
            {
                for (int r = 0; r < Rows; r++)
                {
                    // k runs 0 to 1 over the rows, so the bottom row sits on the ground and the
                    // top row at FunnelHeight.
                    float k = r / (float)(Rows - 1);
                    float radius = RadiusAt(k) * L.Scale * (1f + 0.06f * Mathf.Sin(t * 3f + k * 9f));
                    Vector3 lean = LeanAt(k, t) + Vector3.up * (k * FunnelHeight);
                    // Cols+1 vertices per row: the last one repeats the first at angle 2π with
                    // U=1, so the texture wraps without a seam.
                    for (int c = 0; c <= Cols; c++)
                    {
                        float ang = c / (float)Cols * Mathf.PI * 2f;
                        L.Verts[r * (Cols + 1) + c] = lean + new Vector3(Mathf.Cos(ang) * radius, 0f, Mathf.Sin(ang) * radius);
                    }
                }
                L.Mesh.vertices = L.Verts;
                // Bounds must follow the moved vertices or Unity may cull the funnel while it is
                // still on screen.
                L.Mesh.RecalculateBounds();
                // Scroll the streak texture up the funnel (the wind) at this layer's own pace.
                if (L.Mat != null) L.Mat.SetTextureOffset("_BaseMap", new Vector2(t * L.Spin, -t * L.Rise));
            }

            // Dust, clouds and debris ride the centre line, so the whole thing leans together.
            for (int i = 0; i < dust.Count; i++)
            {
                float a = t * (1.6f + (i % 3) * 0.3f) + i * 0.9f;
                float r = 3.5f + (i % 4) * 1.3f + Mathf.Sin(t * 1.3f + i) * 0.8f;
                dust[i].localPosition = new Vector3(Mathf.Cos(a) * r, 0.6f + (i % 3) * 0.9f, Mathf.Sin(a) * r);
                float s = 3.2f + (i % 3) * 1.2f + Mathf.Sin(t * 2.1f + i * 1.7f) * 0.7f;
                dust[i].localScale = new Vector3(s, s * 0.7f, s);
            }
            for (int i = 0; i < clouds.Count; i++)
            {
                // Clouds are spread evenly round the cap and all turn together slowly.
                float a = t * 0.25f + i * (Mathf.PI * 2f / clouds.Count);
                float rad = 9f + (i % 3) * 3f;
                // Clouds ride the centre line at the top (k=1), so the cap leans with the funnel
                // tip.
                clouds[i].localPosition = LeanAt(1f, t) + new Vector3(Mathf.Cos(a) * rad, 37.5f + (i % 2) * 1.5f, Mathf.Sin(a) * rad);
            }
            // Debris is whirled round the funnel as it climbs, each piece held near the wall of the cone at
            // its own height, spinning slower as it rises.
            for (int i = 0; i < debris.Count; i++)
            {
                // Each piece climbs at 0.09 of the height per second and wraps back to the base
                // once past the top; the i*0.137 offset spreads the pieces over different heights.
                float k = ((i * 0.137f + t * 0.09f) % 1f);
                float radius = RadiusAt(k) * 0.9f + 0.8f;
                float ang = t * (3.4f - k * 2f) + i * 1.7f;
                debris[i].localPosition = LeanAt(k, t) + new Vector3(Mathf.Cos(ang) * radius, k * FunnelHeight, Mathf.Sin(ang) * radius);
                debris[i].localRotation = Quaternion.Euler(t * 300f + i * 40f, t * 210f + i * 13f, 0f);
            }
        }

        void Parse(string data)
        {
            var parts = data.Split('|');
            // The expected layout is at least five '|' fields: field 0 unused here, then seed,
            // start time (invariant culture, so every locale reads the same), centre x and centre
            // z.
            if (parts.Length < 5 || !int.TryParse(parts[1], out seed)
                || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var t0v)
                || !Wild.TryParseFloat(parts[3], out var centerX) || !Wild.TryParseFloat(parts[4], out var centerZ)) return;
            t0 = t0v;
            center = new Vector3(centerX, 0f, centerZ);

            // The same seed gives the same four phases on every machine, so the path matches
            // everywhere.
            var rnd = new System.Random(seed);
            p1 = (float)rnd.NextDouble() * 6.28f; p2 = (float)rnd.NextDouble() * 6.28f;
            p3 = (float)rnd.NextDouble() * 6.28f; p4 = (float)rnd.NextDouble() * 6.28f;
            // The figure shifts so it starts at the centre.
            var start = Raw(0f);
            // Raw(0) is generally not zero, so the centre is shifted to make the tornado start
            // exactly on the rolled centre point.
            center -= new Vector3(start.x, 0f, start.z);

            BuildVisual();
        }

        // Three sines and a cosine weaving (Lissajous) make a wandering path, scaled so it roams much of the
        // course, and every machine draws the exact same one from the shared seed.
        Vector3 Raw(float u)
        {
            // The reach is at most 86 units from the centre on each axis (62 + 24).
            return new Vector3(62f * Mathf.Sin(0.13f * u + p1) + 24f * Mathf.Sin(0.33f * u + p2), 0f,
                               62f * Mathf.Sin(0.11f * u + p3) + 24f * Mathf.Cos(0.29f * u + p4));
        }
        Vector3 PathAt(double now)
        {
            // Before the start time the tornado waits at the start point instead of running the
            // path backwards.
            float u = Mathf.Max(0f, (float)(now - t0));
            return center + Raw(u);
        }

        // Translucent streaked sheets. When textured, they read _BaseMap (the soft streak texture, repeated
        // a few times along the funnel) and tint it by the alpha and colour given here.
        static Material Wispy(Color c, bool textured, int queue)
        {
            var shader = Shader.Find("Universal Render Pipeline/Unlit");
            // Without the URP unlit shader, a plain glass material is used and the streak settings
            // are skipped.
            if (shader == null) return Arcade.Glass(c);
            var m = new Material(shader);
            // Surface 1 means transparent and blend 0 means alpha blending; cull 0 draws both
            // faces, so the inside of the funnel shows through.
            m.SetFloat("_Surface", 1f);
            m.SetFloat("_Blend", 0f);
            m.SetFloat("_Cull", 0f);
            m.SetOverrideTag("RenderType", "Transparent");
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // With no depth writes the layers do not hide each other; the separate render queues
            // (3000 to 3004) fix the order they are drawn in.
            m.SetInt("_ZWrite", 0);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = queue;
            m.SetColor("_BaseColor", c);
            if (textured)
            {
                m.SetTexture("_BaseMap", Streaks());
                m.SetTextureScale("_BaseMap", new Vector2(2f, 1.5f)); // wrap round the funnel, stack the bands up it
            }
            return m;
        }

        // A soft, procedurally wispy streak texture: six slanted sine bands summed and smoothed into
        // pale streaks with see-through gaps. Built once.
        static Texture2D Streaks()
        {
            // One texture is shared by every material and tornado and is kept for the process
            // lifetime; Clear does not destroy it.
            if (streaks != null) return streaks;
            streaks = new Texture2D(256, 128, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Repeat
            };
            // Each band: frequency across, frequency up, phase, weight.
            var bands = new float[,] { { 3f, 1f, 0f, 1f }, { 5f, 2f, 1.3f, 0.7f }, { 8f, 1f, 2.1f, 0.5f }, { 13f, 3f, 0.4f, 0.35f }, { 2f, 0f, 4f, 0.6f }, { 21f, 2f, 5.1f, 0.2f } };
            var px = new Color32[256 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float u = x / 256f, v = y / 128f;
                    float sine = 0f, amp = 0f;                     // a quick summed sine wave
                    for (int i = 0; i < bands.GetLength(0); i++)
                    {
                        // Whole-number frequencies across U keep the pattern tiling seamlessly
                        // round the funnel.
                        sine += Mathf.Sin(2f * Mathf.PI * (bands[i, 0] * u + bands[i, 1] * v) + bands[i, 2]) * bands[i, 3];
                        amp += bands[i, 3];
                    }
                    // Dividing by the total weight (3.35) keeps the sum in -1 to 1 before mapping
                    // to 0 to 1.
                    sine = sine / amp * 0.5f + 0.5f;               // sum -> [0,1]

                    float a = Mathf.SmoothStep(0.25f, 0.85f, sine);    // wisps through the gaps
                    // Brightness stays in 205 to 255 so the streaks are always pale; blue gets a
                    // small boost, capped at 255.
                    byte b = (byte)(205 + 50 * sine);
                    px[y * 256 + x] = new Color32(b, b, (byte)Mathf.Min(255, b + 8), (byte)(a * 255f));
                }
            }
            streaks.SetPixels32(px);
            // True rebuilds the mipmaps the texture was created with.
            streaks.Apply(true);
            return streaks;
        }

        Layer MakeLayer(float scale, Color tint, float spin, float rise, int queue)
        {
            // Verts is reused by Animate every frame, so no new array is allocated per frame.
            var L = new Layer { Scale = scale, Spin = spin, Rise = rise, Mesh = new Mesh(), Verts = new Vector3[Rows * (Cols + 1)] };
            // The UVs never change, so build them once: U wraps round the funnel, V climbs it.
            var uvs = new Vector2[L.Verts.Length];
            for (int r = 0; r < Rows; r++)
                for (int c = 0; c <= Cols; c++) uvs[r * (Cols + 1) + c] = new Vector2(c / (float)Cols, r / (float)(Rows - 1));
            var tris = new List<int>();
            for (int r = 0; r < Rows - 1; r++)
                for (int c = 0; c < Cols; c++)
                {
                    // a is this row's vertex and b the one above it; each quad becomes two
                    // triangles.
                    int a = r * (Cols + 1) + c, b = (r + 1) * (Cols + 1) + c;
                    tris.Add(a); tris.Add(b); tris.Add(a + 1);
                    tris.Add(a + 1); tris.Add(b); tris.Add(b + 1);
                }
            // Marks the mesh as rewritten every frame.
            L.Mesh.MarkDynamic();
            L.Mesh.vertices = L.Verts;
            L.Mesh.uv = uvs;
            L.Mesh.SetTriangles(tris, 0);
            L.Mat = Wispy(tint, true, queue);
            var go = new GameObject("Funnel");
            // Must run after visual is created; Clear relies on destroying visual to take these
            // children with it.
            go.transform.SetParent(visual.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = L.Mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = L.Mat;
            return L;
        }

        void BuildVisual()
        {
            // Stored below the map and slid up to the terrain each frame.
            visual = new GameObject("ChaosModTornado");
            // Parked far below the map until Update places it; FixedUpdate uses the -9000 test to
            // skip physics until it has landed.
            visual.transform.position = new Vector3(0f, -10000f, 0f);

            // The funnel: three streak-banded layers, each spinning and rising at its own pace.
            layers.Add(MakeLayer(0.45f, new Color(0.55f, 0.56f, 0.62f, 0.85f), 0.9f, 0.55f, 3000));  // inner, darker, fast
            layers.Add(MakeLayer(0.75f, new Color(0.7f, 0.72f, 0.78f, 0.7f), 0.55f, 0.4f, 3001));   // middle
            layers.Add(MakeLayer(1f, new Color(0.86f, 0.88f, 0.92f, 0.55f), 0.32f, 0.25f, 3002));   // outer, pale, slow

            var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var smallMesh = sphere.GetComponent<MeshFilter>().sharedMesh;
            // Only the sphere's shared mesh is kept for the blobs; the temporary object is
            // removed.
            Destroy(sphere);
            var soft = Wispy(new Color(0.62f, 0.55f, 0.45f, 0.38f), false, 3003);
            for (int i = 0; i < 16; i++) dust.Add(Blob(smallMesh, soft, "Dust"));

            var cloudMat = Wispy(new Color(0.42f, 0.43f, 0.48f, 0.78f), false, 3004);
            for (int i = 0; i < 10; i++)
            {
                var t = Blob(smallMesh, cloudMat, "Cloud");
                t.localScale = new Vector3(10f + (i % 3) * 3f, 3.5f + (i % 2), 9f + (i % 4) * 2f);
                clouds.Add(t);
            }

            var dirt = Wild.Mat(new Color(0.33f, 0.26f, 0.18f), Color.black);
            var grass = Wild.Mat(new Color(0.3f, 0.6f, 0.25f), Color.black);
            var wood = Wild.Mat(new Color(0.55f, 0.38f, 0.22f), Color.black);
            blobMats.AddRange(new[] { soft, cloudMat, dirt, grass, wood });
            for (int i = 0; i < 30; i++)
            {
                var mat = i % 3 == 0 ? grass : i % 3 == 1 ? wood : dirt;
                var t = Arcade.Shape(i % 5 == 0 ? PrimitiveType.Sphere : PrimitiveType.Cube, visual.transform, mat).transform;
                t.localScale = i % 3 == 1 ? new Vector3(0.18f, 0.18f, 1.2f + (i % 4) * 0.3f) : Vector3.one * (0.3f + (i % 4) * 0.15f);
                debris.Add(t);
            }
            // Runs once so the first frame shows a shaped funnel instead of all vertices at the
            // origin.
            Animate(Time.time);
            Debug.Log("[ChaosMod] Tornado touched down");
        }

        Transform Blob(Mesh mesh, Material mat, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(visual.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }

        void FixedUpdate()
        {
            // No pull before the visual has been placed on the ground.
            if (visual == null || visual.transform.position.y < -9000f) return;
            // Not just the funnel: it reaches anything within PullRadius, pulling it in and spinning it round.
            Vector3 c = visual.transform.position;
            float dt = Time.fixedDeltaTime;

            // Balls are moved only on the server; every machine pulls only its own local player.
            if (NetworkServer.active)
            {
                foreach (var ball in Arcade.Balls())
                {
                    if (ball == null || ball.IsHidden || ball.AsEntity == null) continue;
                    var rb = ball.AsEntity.Rigidbody;
                    if (rb == null || rb.isKinematic) continue;
                    // A ball that has just been thrown out is ignored for 3 s so it is not caught
                    // again at once.
                    if (flung.TryGetValue(ball, out var until) && Time.time < until) continue;   // still sailing
                    Vector3 d = rb.position - c;
                    float height = d.y;
                    d.y = 0f;
                    float dist = d.magnitude;
                    // Anything within PullRadius and not far above the top of the swirl is caught.
                    if (dist > PullRadius || height > TopHeight + 6f) continue;
                    Vector3 outward = dist > 0.01f ? d / dist : Vector3.forward;
                    Vector3 tangent = Vector3.Cross(Vector3.up, outward);

                    Vector3 v = rb.linearVelocity;
                    // The capture radius widens with height: 6 at the base, 13.8 at TopHeight
                    // (26).
                    float funnel = 6f + height * 0.30f;                 // the funnel's radius at this height
                    if (dist < funnel)                                  // within the swirl
                    {
                        if (height > TopHeight)                         // carried to the top: flung free
                        {
                            rb.linearVelocity = outward * 24f + tangent * 8f + Vector3.up * 6f;
                            flung[ball] = Time.time + 3f;
                            continue;
                        }
                        v += tangent * 18f * dt - outward * 6f * dt;    // whirled around, sucked a little inward
                        // Raises vertical speed to at least 11 without cutting a faster climb.
                        v.y = Mathf.Max(v.y, 11f);                      // carried upward on the same wind
                    }
                    else
                    {
                        // Pull strength falls from 1 at the funnel towards 0 at PullRadius, e.g.
                        // halfway out it is about 0.71.
                        float k = Mathf.Sqrt(1f - dist / PullRadius);
                        v += (-outward * 9f + tangent * 7f) * k * dt;   // spiralling in toward the funnel
                    }
                    rb.linearVelocity = v;
                }
            }

            // The local player too: caught at the base, they're lifted and swirled for a moment, then thrown
            // clear, with a breather before it can catch them again; further out they're pulled in.
            var me = Wild.Me();
            // A player who cannot be moved is released from any lift in progress.
            if (!Arcade.CanBeMoved(me)) { playerLiftUntil = -1f; return; }
            Vector3 pd = me.transform.position - c;
            pd.y = 0f;
            float pdist = pd.magnitude;
            // When standing at the exact centre, the player's facing sets the direction.
            Vector3 outwardP = pdist > 0.01f ? pd / pdist : -me.transform.forward;
            Vector3 tangentP = Vector3.Cross(Vector3.up, outwardP);

            if (playerLiftUntil > 0f)                                   // the tornado has them
            {
                if (Time.time < playerLiftUntil)
                    Arcade.Kick(me, Vector3.up * 16f + tangentP * 7f - outwardP * 2f);   // up off the ground and round
                else
                {
                    Arcade.Kick(me, outwardP * 20f + tangentP * 6f + Vector3.up * 7f);   // out and away
                    playerLiftUntil = -1f;
                    playerCooldown = Time.time + 4f;                    // a breather before it can have them again
                }
            }
            else if (Time.time >= playerCooldown)
            {
                // Caught within 6 units and lifted for 1.1 s, then thrown out with a 4 s cooldown.
                if (pdist < CoreRadius) playerLiftUntil = Time.time + 1.1f;                       // caught at the base
                else if (pdist < PullRadius)
                {
                    // Falls back to looking up a Rigidbody component when the player exposes none.
                    var rb = me.Rigidbody != null ? me.Rigidbody : me.GetComponent<Rigidbody>();
                    if (rb != null && !rb.isKinematic)
                        rb.linearVelocity += (-outwardP * 16f + tangentP * 9f) * Mathf.Sqrt(1f - pdist / PullRadius) * dt;   // pulled in
                }
            }
        }

        void Clear()
        {
            // Destroying the root also removes every child funnel, blob and debris piece.
            if (visual != null) Destroy(visual);
            visual = null;
            foreach (var L in layers)
            {
                // Meshes and materials made at runtime are not freed with their objects, so they
                // are destroyed here.
                if (L.Mesh != null) Destroy(L.Mesh);
                if (L.Mat != null) Destroy(L.Mat);
            }
            foreach (var m in blobMats) if (m != null) Destroy(m);
            blobMats.Clear();
            layers.Clear();
            dust.Clear();
            clouds.Clear();
            debris.Clear();
            flung.Clear();
            playerLiftUntil = -1f;
        }

        void OnDestroy() { Clear(); }
    }
}
