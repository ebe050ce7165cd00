using System;
using System.Linq;
using HarmonyLib;
using HoleSizeMod;
using Mirror;
using SuperBattleGolfChaosMod;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace ChaosMod.Tests
{
    public class HoleTests
    {
        static Vector3 At(float x, float z) => new Vector3(x, Match.Ground(x, z), z);

        /// <summary>A new hole loads (the old one goes) and runs its Start.</summary>
        static GolfHole LoadHole(Vector3 at)
        {
            UnityEngine.Object.DestroyImmediate(GolfHoleManager.MainHole.gameObject);
            var hole = Match.BuildHole(at);
            Engine.Step();
            return hole;
        }

        static bool Solid(Vector3 p) => Match.Terrain.GetComponent<TerrainCollider>().Raycast(new Ray(p + Vector3.up * 60f, Vector3.down), out _, 120f);

        static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        /// <summary>Grass blades within r of c and not within away of not.</summary>
        static int GrassWithin(Vector3 c, float r, Vector3 not = default, float away = 0f)
        {
            var blades = Traverse.Create(Match.Terrain.GetComponent<TerrainGrassRenderer>()).Field("nativePositions").GetValue<NativeList<float3>>();
            int n = 0;
            for (int i = 0; i < blades.Length; i++)
            {
                var p = new Vector3(blades[i].x, 0f, blades[i].z);
                if (Flat(p, c) < r && Flat(p, not) >= away) n++;
            }
            return n;
        }

        /// <summary>The farthest cut hole-mask texel from c, and how many there are.</summary>
        static (float far, int count) Cut(Vector3 c)
        {
            var d = Match.Terrain.terrainData;
            int r = d.holesResolution, n = 0;
            var holes = d.GetHoles(0, 0, r, r);
            float far = 0f;
            for (int z = 0; z < r; z++)
                for (int x = 0; x < r; x++)
                    if (!holes[z, x]) { n++; far = Mathf.Max(far, Flat(new Vector3((x + 0.5f) * 200f / r - 100f, 0f, (z + 0.5f) * 200f / r - 100f), c)); }
            return (far, n);
        }

        static string Shared(string key) => LobbySync.ReadShared(key);

        /// <summary>Paints the whole course fairway with a green of radius r around c.</summary>
        static void Green(Vector3 c, float r)
        {
            var data = Match.Terrain.terrainData;
            var maps = new float[256, 256, 2];
            for (int z = 0; z < 256; z++)
                for (int x = 0; x < 256; x++)
                    maps[z, x, new Vector2(x * 200f / 255f - 100f - c.x, z * 200f / 255f - 100f - c.z).magnitude < r ? 1 : 0] = 1f;
            data.SetAlphamaps(0, 0, maps);
        }

        static int GreenTexels()
        {
            var m = Match.Terrain.terrainData.GetAlphamaps(0, 0, 256, 256);
            int n = 0;
            foreach (int z in Enumerable.Range(0, 256)) foreach (int x in Enumerable.Range(0, 256)) if (m[z, x, 1] > 0.5f) n++;
            return n;
        }

        [Fact]
        public void FixedSizeWidensTheCupCollidersTerrainHoleAndGrassAndIsShared()
        {
            World.Host();
            var holeT = Match.Hole.transform;
            var c = holeT.position;
            Assert.Equal(4f, holeT.localScale.x);
            Assert.Equal("GeneratedCircularHoleCollider", holeT.GetComponent<MeshCollider>().sharedMesh.name);
            var ball = (BoxCollider)Match.Hole.GetComponentInChildren<GolfHoleTrigger>().ballTrigger;
            Assert.Equal(4f, ball.bounds.size.x, 2);
            Assert.False(Solid(c));
            Assert.True(Solid(c + new Vector3(6f, 0f, 0f)));
            float rim = GolfHole_Resize_Patch.GetState(Match.Hole).RimRadius;
            Assert.True(World.RunUntil(() => GrassWithin(c, rim) == 0, 1f));
            Assert.True(GrassWithin(c, rim + 2f) > 0);
            Assert.Contains("|4.00|", Shared("chaosmod_hole"));
            // The host shares it again every 2 s when the lobby lost it.
            Match.Lobby.Attributes.Remove("chaosmod_hole");
            Engine.Run(2.1f);
            Assert.Contains("|4.00|", Shared("chaosmod_hole"));
        }

        [Fact]
        public void WanderingHoleHopsOnTheHostWithItsCupMaskAndGrass()
        {
            World.Host();
            WanderingHole.Enabled.Value = true;
            WanderingHole.Interval.Value = WanderingHole.MinInterval;
            Plugin.HoleScale.Value = 10f;
            var hole = LoadHole(At(0f, 20f));
            Assert.Equal(WanderingHole.MaxHoleScale, Plugin.CurrentHoleScale);
            var state = GolfHole_Resize_Patch.GetState(hole);
            var from = hole.transform.position;
            var trigger = hole.GetComponentInChildren<GolfHoleTrigger>().ballTrigger;
            Assert.True(World.RunUntil(() => hole.transform.position != from, 8f));
            var to = hole.transform.position;
            Assert.InRange(Flat(to, from), 1f, 8f);
            Assert.Contains("|" + to.x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "|", Shared("chaosmod_wander"));
            Assert.Equal(to.x, trigger.bounds.center.x, 3);
            // The mask cut moved: every cut texel is within the opening (and lip allowance) of the new spot.
            Assert.True(Cut(to).count > 0 && Cut(to).far <= state.OpeningWorld + state.HolePixelWorld * 0.8f);
            // The grass is back at the old spot and gone at the new one.
            Assert.True(GrassWithin(from, state.RimRadius, to, state.RimRadius + 0.5f) > 0);
            Assert.Equal(0, GrassWithin(to, state.RimRadius));
            // Random rolls within the wandering hole's cap and keeps its spacing.
            RandomHoles(WanderingHole.MaxHoleScale);
        }

        [Fact]
        public void ClientsFollowTheHostsHop()
        {
            World.Host();
            WanderingHole.Enabled.Value = true;
            LobbySync.RefreshNow();
            var to = At(3f, 23f);
            LobbySync.PublishWander(Match.Scene, to);
            var hole = Match.Hole.transform;
            World.AsGuest(() => Assert.True(World.RunUntil(() => Flat(hole.position, to) < 0.01f, 3f)));
            Assert.False(Solid(to));
        }

        [Fact]
        public void RandomAndLimitedRollWithinTheirCapsAndSpacing()
        {
            World.Host();
            Plugin.Limited.Value = true;
            RandomHoles(Plugin.LimitedMax);
        }

        /// <summary>With Random on, six holes in a row each get a shared size within max and more
        /// than RandomMinJump from the one before.</summary>
        static void RandomHoles(float max)
        {
            Plugin.Random.Value = true;
            float last = 0f;
            for (int i = 0; i < 6; i++)
            {
                LoadHole(At(0f, 20f));
                float s = Plugin.CurrentHoleScale;
                Assert.InRange(s, 0.25f, max);
                if (i > 0) Assert.True(Mathf.Abs(s - last) > Plugin.RandomMinJump, last + " then " + s);
                Assert.Contains("|" + s.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "|", Shared("chaosmod_hole"));
                last = s;
            }
        }

        [Fact]
        public void NextRandomScaleKeepsItsSpacingAndCaps()
        {
            float last = Plugin.NextRandomScale();
            foreach (float cap in new[] { 15f, 5f })
                for (int i = 0; i < 200; i++)
                {
                    float s = Plugin.NextRandomScale(cap);
                    Assert.Contains(s, Plugin.RandomSizes);
                    Assert.True(s <= cap && Mathf.Abs(s - last) > Plugin.RandomMinJump, last + " then " + s);
                    last = s;
                }
            // Nothing under 1x is more than 2 apart: any other size; with only 0.25 left, 0.25.
            for (int i = 0; i < 50; i++)
            {
                float s = Plugin.NextRandomScale(1f);
                Assert.True(s <= 1f && s != last, last + " then " + s);
                last = s;
            }
            Assert.Equal(0.25f, Plugin.NextRandomScale(0.25f));
            Assert.Equal(0.25f, Plugin.NextRandomScale(0.25f));
        }

        [Fact]
        public void BallSizedHoleFitsTheBall()
        {
            World.Host();
            Plugin.HoleScale.Value = Plugin.BallSized;
            foreach (var ball in UnityEngine.Object.FindObjectsByType<GolfBall>(FindObjectsSortMode.None)) ball.GetComponent<SphereCollider>().radius = 0.08f;
            var hole = LoadHole(At(0f, 20f));
            // The narrowest ring of the new pit, in world size.
            float pit = hole.GetComponent<MeshCollider>().sharedMesh.vertices.Select(v => new Vector2(v.x, v.z).magnitude).Where(r => r > 0.01f).Min() * hole.transform.lossyScale.x;
            Assert.Equal(0.08f * 1.12f, pit, 3);
            Assert.Equal(Plugin.BallSized, Plugin.CurrentHoleScale);
        }

        [Fact]
        public void BigHolesAreCappedToTheGreenAndTheCollarRepainted()
        {
            World.Host();
            Plugin.HoleScale.Value = 10f;
            var c = At(50f, 60f);
            Green(c, 4f);
            int green = GreenTexels();
            var hole = LoadHole(c);
            float s = Plugin.CurrentHoleScale;
            // The lip ends at the green's nearest measured edge, inside its 4 m.
            Assert.InRange(s, 1.5f, 9.9f);
            Assert.Equal(s, hole.transform.localScale.x, 3);
            Assert.InRange(GolfHole_Resize_Patch.GetState(hole).RimRadius, 3f, 4f);
            Assert.Contains("|" + s.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "|", Shared("chaosmod_hole"));
            // The collar repaint widened the green around the new rim.
            Assert.True(GreenTexels() > green);
            // A green smaller than the game's own hole leaves it 1x; a ball-sized hole is never capped.
            Green(c, 1f);
            LoadHole(c);
            Assert.Equal(1f, Plugin.CurrentHoleScale);
            Plugin.HoleScale.Value = Plugin.BallSized;
            LoadHole(c);
            Assert.Equal(Plugin.BallSized, Plugin.CurrentHoleScale);
        }

        [Fact]
        public void ClientTakesTheHostsSizeAndFallsBackToItsOwnAfterTheWait()
        {
            World.Host();
            // The host's setting changes to 6 after this hole settled at 4.
            Plugin.HoleScale.Value = 6f;
            LobbySync.RefreshNow();
            World.AsGuest(() =>
            {
                var hole = LoadHole(At(0f, 20f));
                Assert.Equal(LobbySync.Role.ClientHostModded, LobbySync.CurrentRole);
                Assert.Equal(4f, hole.transform.localScale.x);
                // No size from the host: 1x while it waits 8 s, then its own (the host's setting).
                Match.Lobby.Attributes.Remove("chaosmod_hole");
                hole = LoadHole(At(0f, 20f));
                Engine.Run(7f, 4);
                Assert.Equal(1f, hole.transform.localScale.x);
                Assert.Equal(1f, Plugin.CurrentHoleScale);
                Engine.Run(1.5f, 4);
                Assert.Equal(6f, hole.transform.localScale.x);
                Assert.True(World.Logged("No size from the host; using our own: 6.00x"));
            });
        }
    }
}
