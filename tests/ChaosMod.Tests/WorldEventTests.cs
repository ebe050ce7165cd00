/*
 * Tests each world event on a hosted match with the scheduler's own picks disabled. A test starts
 * an event with World.StartEvent, steps frames, checks its physics, lighting or spawned objects,
 * then runs past the 30 s duration and checks that everything is restored or removed. Events that
 * place things (meteor rocks, bumpers, the tornado path) share their layout through a LobbySync
 * key. ReplayAsClient opens a new hosted match holding that value, joins as a modded client and
 * starts the event, so the client's rebuilt layout can be compared with the host's. Objects are
 * found by game object name, so renaming one breaks these lookups.
 */
using System;
using System.Globalization;
using System.Linq;
using Mirror;
using SuperBattleGolfChaosMod;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

namespace ChaosMod.Tests
{
    public class WorldEventTests
    {
        /// <summary>One frame past the event's 30 s, when the scheduler ends it.</summary>
        static void RunOut() => Engine.Step(RandomEvents.Duration);

        /// <summary>A hosted match where the scheduler picks no event of its own.</summary>
        static void Host()
        {
            World.Host();
            // Disabling every event keeps a scheduled roll from starting another event during a
            // long run.
            foreach (var e in RandomEvents.All) e.Enabled.Value = false;
        }

        /// <summary>
        /// Returns every object whose name matches exactly, so a repeated name yields all of them.
        /// </summary>
        static GameObject[] Named(string name) => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .Where(t => t.name == name).Select(t => t.gameObject).ToArray();

        /// <summary>
        /// Horizontal distance in the x-z plane, ignoring height.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
        static bool NearGolfer(Vector3 p, float r) => Flat(p, Match.Local.transform.position) < r || Flat(p, Match.Other.transform.position) < r;

        static Rigidbody Body(Component c) => c.GetComponent<Rigidbody>();
        static GolfBall Ball(PlayerInfo p) => p.AsGolfer.NetworkownBall;

        /// <summary>Runs the action as the guest's modded client of this host's lobby.</summary>
        static void AsClient(Action act)
        {
            // Polls first as host so the lobby holds the host's data, then as the guest, where the
            // host must read as modded.
            LobbySync.RefreshNow();
            World.AsGuest(() =>
            {
                LobbySync.RefreshNow();
                Assert.Equal(LobbySync.Role.ClientHostModded, LobbySync.CurrentRole);
                act();
            });
        }

        /// <summary>A new match whose lobby holds the value the last host shared, joined as a client
        /// who is told the event started.</summary>
        static void ReplayAsClient(string key, string value, string id, Action act)
        {
            Host();
            // The value is in the lobby before the guest joins, so the client builds from the
            // host's layout.
            LobbySync.HostShare(key, value);
            AsClient(() => { World.StartEvent(id); Engine.Step(); act(); });
        }

        [Fact]
        public void LowGravityScalesGravityAndRestoresIt()
        {
            Host();
            var normal = Physics.gravity;
            World.StartEvent("LowGravity");
            Assert.Equal(normal * 0.35f, Physics.gravity);
            RunOut();
            Assert.Equal(normal, Physics.gravity);
        }

        [Fact]
        public void LightningStormStrikesDarkensAndClouds()
        {
            Host();
            ThunderstormManager.Strikes.Clear();
            World.StartEvent("LightningStorm");
            Engine.Run(2f, 10);
            Assert.InRange(ThunderstormManager.Strikes.Count, 2, 4);
            // Every strike has its own item-use id.
            Assert.Equal(ThunderstormManager.Strikes.Count, ThunderstormManager.Strikes.Select(s => s.itemUseId).Distinct().Count());
            var sky = Named("ChaosModStormSkyVolume").Single().GetComponent<Volume>();
            Assert.True(sky.enabled);
            Assert.Equal(1f, sky.weight);
            var clouds = Object.FindObjectsByType<ThunderstormCloudVfx>(FindObjectsSortMode.None);
            Assert.NotEmpty(clouds);
            // Each cloud is spawned and sits more than 5 m above the ground beneath it.
            Assert.All(clouds, c => Assert.True(c.Spawned && c.transform.position.y > Match.Ground(c.transform.position.x, c.transform.position.z) + 5f));

            RunOut();
            int strikes = ThunderstormManager.Strikes.Count;
            Engine.Run(3f, 10);
            // No new strikes come after the end, the storm sky is off and the clouds are gone.
            Assert.Equal(strikes, ThunderstormManager.Strikes.Count);
            Assert.False(sky.enabled);
            Assert.Empty(Object.FindObjectsByType<ThunderstormCloudVfx>(FindObjectsSortMode.None));
        }

        [Fact]
        public void IceRinkKeepsGroundedBallsAndTheLocalPlayerSliding()
        {
            Host();
            var ball = Ball(Match.Local);
            var me = Match.Local.Movement;
            ball.IsGrounded = me.IsGrounded = true;
            // Heavy damping makes the loss without ice clear: on ice the ball keeps 9.76 of 10 in
            // a frame, without ice it drops to 8.
            Body(ball).linearDamping = 10f;
            void Slide() { Body(ball).linearVelocity = new Vector3(10f, 0f, 0f); Body(me).linearVelocity = new Vector3(4f, 0f, 0f); Engine.Step(); }

            World.StartEvent("IceRink");
            Slide();
            Assert.Equal(9.76f, Body(ball).linearVelocity.x, 3);
            // On ice the player keeps 3.8 of 4; without ice it stops dead.
            Assert.Equal(3.8f, Body(me).linearVelocity.x, 3);
            RunOut();
            Slide();
            Assert.Equal(8f, Body(ball).linearVelocity.x, 3);
            Assert.Equal(0f, Body(me).linearVelocity.x);
        }

        [Fact]
        public void MagnetHolePullsBallsNearTheHole()
        {
            Host();
            var near = Body(Ball(Match.Local));
            near.position = Match.Hole.transform.position + new Vector3(5f, 0.5f, 0f);
            World.StartEvent("MagnetHole");
            Engine.Step();
            // At 5 m the pull speed is Lerp(7, 2.5, 5/8) = 4.1875 toward the hole, applied over
            // one fixed step, so velocity x is minus that times fixedDeltaTime.
            Assert.Equal(-Mathf.Lerp(7f, 2.5f, 5f / 8f) * Time.fixedDeltaTime, near.linearVelocity.x, 4);
            Assert.Equal(Vector3.zero, Body(Ball(Match.Other)).linearVelocity);
        }

        [Fact]
        public void DoubleTimeDoublesTheGameSpeedKeepsItAndLeavesAPauseAlone()
        {
            Host();
            try
            {
                World.StartEvent("DoubleTime");
                Assert.Equal(2f, Time.timeScale);
                Time.timeScale = 1f;
                // The event puts the scale back to 2 each frame after something resets it to 1.
                Engine.Step();
                Assert.Equal(2f, Time.timeScale);
                Time.timeScale = 0f;
                // A scale of 0 is left alone, and ending the event does not change it; once 1 is
                // set afterwards it stays 1.
                Engine.Step();
                Assert.Equal(0f, Time.timeScale);
                RunOut();
                Assert.Equal(0f, Time.timeScale);
                Time.timeScale = 1f;
                Engine.Step();
                Assert.Equal(1f, Time.timeScale);
            }
            finally { Time.timeScale = 1f; }
        }

        [Fact]
        public void NightGolfDarkensLightsTheGolfersAndRestores()
        {
            Host();
            var sun = Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Single(l => l.type == LightType.Directional);
            float day = sun.intensity, ambient = RenderSettings.ambientIntensity;
            World.StartEvent("NightGolf");
            Engine.Run(2f, 10);
            // After 2 s the sun is at 8% and ambient light at 25% of their starting values.
            Assert.Equal(day * 0.08f, sun.intensity, 4);
            Assert.Equal(ambient * 0.25f, RenderSettings.ambientIntensity, 4);
            var night = Named("ChaosModNightVolume").Single().GetComponent<Volume>();
            Assert.True(night.enabled && night.weight == 1f);
            Assert.Equal(4, Named("ChaosModGlow").Length);
            Assert.Equal(10f, Named("ChaosModHoleGlow").Single().GetComponent<Light>().intensity);

            RunOut();
            // One more frame after the end, when the lights and ambient are back and the glow
            // objects are gone.
            Engine.Step();
            Assert.Equal(day, sun.intensity);
            Assert.Equal(ambient, RenderSettings.ambientIntensity);
            Assert.False(night.enabled);
            Assert.Empty(Named("ChaosModGlow").Concat(Named("ChaosModHoleGlow")));
        }

        [Fact]
        public void EarthquakeShakesShovesTheLocalPlayerAndJoltsBalls()
        {
            Host();
            CameraModuleController.Shakes.Clear();
            Match.Local.Movement.IsGrounded = Match.Other.Movement.IsGrounded = true;
            Ball(Match.Local).IsGrounded = Match.Local.AsGolfer.IsSwinging = true;
            World.StartEvent("Earthquake");
            Engine.Run(1f, 10);
            // While the local player is swinging, the shake does not shove it.
            Assert.Equal(Vector3.zero, Body(Match.Local).linearVelocity);
            Match.Local.AsGolfer.IsSwinging = false;
            Engine.Run(1.7f, 10);
            Assert.True(CameraModuleController.Shakes.Count >= 5);
            // Once it stops swinging, the shove lifts it at 2 to 3.5 and leaves it airborne, while
            // the other player is not moved.
            Assert.InRange(Body(Match.Local).linearVelocity.y, 2f, 3.5f);
            Assert.False(Match.Local.Movement.IsGrounded);
            Assert.Equal(Vector3.zero, Body(Match.Other).linearVelocity);
            Assert.True(Body(Ball(Match.Local)).linearVelocity.y >= 0.6f);

            RunOut();
            int shakes = CameraModuleController.Shakes.Count;
            // The ball is zeroed to show that no jolt comes after the end.
            Body(Ball(Match.Local)).linearVelocity = Vector3.zero;
            Engine.Run(1f, 10);
            Assert.Equal(shakes, CameraModuleController.Shakes.Count);
            Assert.Equal(Vector3.zero, Body(Ball(Match.Local)).linearVelocity);
        }

        [Fact]
        public void MeteorShowerDropsMeteorsAndClientsBuildTheSameRocks()
        {
            Host();
            World.StartEvent("MeteorShower");
            Rocket[] Meteors() => Object.FindObjectsByType<Rocket>(FindObjectsSortMode.None);
            Assert.True(World.RunUntil(() => Meteors().Length >= 2, 3f));
            var meteor = Meteors()[0];
            // A meteor has no launcher, is network-spawned and has exactly one child named as the
            // meteor visual.
            Assert.Null(meteor.Launcher);
            Assert.Contains(meteor.gameObject, NetworkServer.Spawned);
            Assert.Single(Named("ChaosModMeteor"), m => m.transform.parent == meteor.transform);

            // One lands by the hole and leaves no rock, the other leaves one.
            Meteors()[1].ServerExplode(Match.Hole.transform.position + Vector3.right * 4f);
            // A ground point away from the hole, where the impact leaves a rock.
            var at = new Vector3(30f, Match.Ground(30f, -10f), -10f);
            meteor.ServerExplode(at);
            Engine.Step();
            var rock = Named("ChaosModMeteorRock").Single();
            var (pos, verts) = (rock.transform.position, rock.GetComponent<MeshFilter>().sharedMesh.vertices);
            // The rock sits at the impact in x-z and has a convex collider.
            Assert.Equal((at.x, at.z), (pos.x, pos.z));
            Assert.True(rock.GetComponent<MeshCollider>().convex);
            var shared = LobbySync.ReadShared("chaosmod_rocks");

            ReplayAsClient("chaosmod_rocks", shared, "MeteorShower", () =>
            {
                var copy = Named("ChaosModMeteorRock").Single();
                Assert.Equal(pos, copy.transform.position);
                // The client builds the rock at the same position with the same mesh vertices.
                Assert.Equal(verts, copy.GetComponent<MeshFilter>().sharedMesh.vertices);
                Engine.Run(1.5f, 10);
                // No meteor remains on the client after 1.5 s, and the rock goes once the event
                // ends.
                Assert.Empty(Meteors());
                RunOut();
                Engine.Step();
                Assert.Empty(Named("ChaosModMeteorRock"));
            });
        }

        [Fact]
        public void MinefieldPlantsMinesAwayFromGolfersAndTheHoleAndRemovesThem()
        {
            Host();
            World.StartEvent("Minefield");
            var mines = Object.FindObjectsByType<Landmine>(FindObjectsSortMode.None);
            // 28 mines at the start, 29 after 1.3 s, none after the end.
            Assert.Equal(28, mines.Length);
            foreach (var m in mines)
            {
                var p = m.transform.position;
                Assert.Contains(m.gameObject, NetworkServer.Spawned);
                // Buried up to 0.1 m below the ground.
                Assert.InRange(p.y, Match.Ground(p.x, p.z) - 0.1f, Match.Ground(p.x, p.z));
                // No mine lies within 5 m of the hole or 4 m of a golfer.
                Assert.False(Flat(p, Match.Hole.transform.position) < 5f || NearGolfer(p, 4f));
            }
            Engine.Run(1.3f, 10);
            Assert.Equal(29, Object.FindObjectsByType<Landmine>(FindObjectsSortMode.None).Length);
            RunOut();
            Engine.Step();
            Assert.Empty(Object.FindObjectsByType<Landmine>(FindObjectsSortMode.None));
        }

        [Fact]
        public void PinballBumpersKickBallsAndPlayersAndClientsBuildTheSameRing()
        {
            Host();
            World.StartEvent("PinballBumpers");
            Engine.Run(0.6f, 10);
            var ring = Named("ChaosModBumper").Select(b => b.transform.position).ToArray();
            // 6 to 12 bumpers, 3.5 to 16.5 m from the hole.
            Assert.InRange(ring.Length, 6, 12);
            var hole = Match.Hole.transform.position;
            Assert.All(ring, p => Assert.InRange(Flat(p, hole), 3.5f, 16.5f));
            // Each bumper's only neighbour within 4 m is itself, so bumpers are at least 4 m
            // apart.
            Assert.All(ring, p => Assert.Equal(1, ring.Count(q => Flat(p, q) < 4f)));

            // The ball 0.5 m east of one bumper and the player 0.6 m along z from another are
            // kicked away: the ball to 17 in x, the player to 5 up and 16 along z.
            Body(Ball(Match.Local)).position = ring[0] + new Vector3(0.5f, 0.3f, 0f);
            Match.Local.transform.position = ring[1] + new Vector3(0f, 0f, 0.6f);
            Engine.Step();
            Assert.Equal(17f, Body(Ball(Match.Local)).linearVelocity.x);
            Assert.Equal(new Vector3(0f, 5f, 16f), Body(Match.Local).linearVelocity);

            var shared = LobbySync.ReadShared(PinballBumpersEvent.Key);
            // The shared value equals the event's HostValue.
            Assert.Equal(PinballBumpersEvent.HostValue, shared);
            ReplayAsClient(PinballBumpersEvent.Key, shared, "PinballBumpers",
                () => Assert.Equal(ring, Named("ChaosModBumper").Select(b => b.transform.position)));
            RunOut();
            Engine.Step();
            Assert.Empty(Named("ChaosModBumper"));
        }

        [Fact]
        public void TornadoFollowsTheSharedPathAndFlingsBallsAndTheLocalPlayer()
        {
            Host();
            World.StartEvent("Tornado");
            var shared = LobbySync.ReadShared(TornadoEvent.Key);
            Assert.Equal(TornadoEvent.HostValue, shared);
            // The shared value is split on '|'; fields 3 and 4 hold the start x and z.
            var f = shared.Split('|');
            var start = new Vector3(float.Parse(f[3], CultureInfo.InvariantCulture), 0f, float.Parse(f[4], CultureInfo.InvariantCulture));
            // The start lies at least 36 m from both golfers.
            Assert.False(NearGolfer(start, 36f));
            AsClient(() =>
            {
                Engine.Step();
                var at = Named("ChaosModTornado").Single().transform.position;
                // On the client the tornado appears within 0.5 m of the shared start, at ground
                // height.
                Assert.True(Flat(at, start) < 0.5f);
                Assert.Equal(Match.Ground(at.x, at.z), at.y, 2);
            });

            Engine.Run(0.6f, 10);
            var c = Named("ChaosModTornado").Single().transform.position;
            // The ball goes 27 m up and 1 m out from the tornado's centre, the player 1 m out on
            // the ground.
            Body(Ball(Match.Local)).position = c + new Vector3(1f, 27f, 0f);
            Match.Local.transform.position = c + new Vector3(1f, 0f, 0f);
            Engine.Step();
            Assert.Equal(new Vector3(24f, 6f, -8f), Body(Ball(Match.Local)).linearVelocity);
            Engine.Run(0.1f, 10);
            // The player is lifted at 16 after 0.1 s, then at 7 after 1.2 s more.
            Assert.Equal(16f, Body(Match.Local).linearVelocity.y);
            Engine.Run(1.2f, 10);
            Assert.Equal(7f, Body(Match.Local).linearVelocity.y);
            RunOut();
            Engine.Step();
            Assert.Empty(Named("ChaosModTornado"));
        }
    }
}
