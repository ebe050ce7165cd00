/*
 * Checks the events that act on the local player, covering movement, the camera, body size, screen
 * and sound effects, ball hits and items. Each event is started through World.StartEvent in a
 * hosted match, and frames are stepped to let it act. Field reads the game's non-public state
 * through Harmony's Traverse, and Until polls a condition in quarter-second steps. Effects that
 * must be undone are ended with NewHole, because raising the hole index stops every running event.
 * The checks after it confirm the size, pitch, time scale, volume or audio was restored.
 */
using System;
using System.Linq;
using HarmonyLib;
using SuperBattleGolfChaosMod;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace ChaosMod.Tests
{
    public class PlayerEventTests
    {
        static PlayerMovement Me => Match.Local.Movement;
        static Hittable Ball => Match.Local.AsGolfer.NetworkownBall.GetComponent<Hittable>();
        /// <summary>
        /// Reads a non-public field by name through Harmony's Traverse.
        /// </summary>
        static T Field<T>(object o, string name) => Traverse.Create(o).Field<T>(name).Value;

        static bool Until(Func<bool> condition, float seconds)
        {
            // Steps a quarter second at a time until the condition holds or the time runs out,
            // then returns the condition's final value. With 2.5 seconds, that is at most ten
            // steps.
            for (float t = 0f; t < seconds && !condition(); t += 0.25f) Engine.Step(0.25f);
            return condition();
        }

        // A new hole stops every running event.
        static void NewHole(float seconds)
        {
            // The index is left raised, and Engine.Run gives the stopped events time to undo their
            // effects.
            CourseManager.CurrentHoleGlobalIndex++;
            Engine.Run(seconds, 4);
        }

        [Fact]
        public void TipsySwaysOnlyTheLocalPlayersMovement()
        {
            World.Host();
            World.StartEvent("Tipsy");
            Engine.Step();
            // The sway appears only in the private moveDirection: the input vector stays zero, and
            // the guest's direction stays zero.
            Assert.NotEqual(Vector3.zero, Field<Vector3>(Me, "moveDirection"));
            Assert.Equal(Vector2.zero, Me.moveVector2d);
            Assert.Equal(Vector3.zero, Field<Vector3>(Match.Other.Movement, "moveDirection"));
        }

        [Fact]
        public void HuhReversesTheLocalPlayersMovement()
        {
            World.Host();
            World.StartEvent("Huh");
            Me.moveVector2d = new Vector2(1f, 0.5f);
            Engine.Step();
            // Input (1, 0.5) becomes direction (-1, 0, -0.5): x maps to x and y maps to z, both
            // negated, and the input vector is left as it was.
            Assert.Equal(new Vector3(-1f, 0f, -0.5f), Field<Vector3>(Me, "moveDirection"));
            Assert.Equal(new Vector2(1f, 0.5f), Me.moveVector2d);
        }

        [Fact]
        public void LookOverThereReversesTheCamera()
        {
            World.Host();
            World.StartEvent("LookOverThere");
            CameraModuleController.TryGetOrbitModule(out var orbit);
            orbit.Rotate(new Vector2(3f, 1f));
            // From zero, a turn of (3, 1) ends at yaw -3 and pitch -1. The first-person camera is
            // checked the same way.
            Assert.Equal(-3f, orbit.Yaw);
            Assert.Equal(-1f, orbit.Pitch);
            var firstPerson = GameManager.Camera.GetComponent<FirstPersonCameraModule>();
            firstPerson.Rotate(new Vector2(3f, 1f));
            Assert.Equal(-3f, firstPerson.Yaw);
            Assert.Equal(-1f, firstPerson.Pitch);
        }

        [Fact]
        public void GlassesFadeInADepthOfFieldVolumeAndOutAgain()
        {
            World.Host();
            World.StartEvent("Glasses");
            // After one second the volume has fully faded in, with weight 1 and a depth-of-field
            // gaussianEnd of 4. The new hole then turns it off.
            Engine.Run(1f, 4);
            var volume = Field<Volume>(World.Plugins.GetComponent<GlassesBlur>(), "volume");
            Assert.True(volume.enabled);
            Assert.Equal(1f, volume.weight);
            Assert.True(volume.sharedProfile.TryGet(out DepthOfField dof) && dof.gaussianEnd.value == 4f);
            NewHole(1f);
            Assert.False(volume.enabled);
        }

        [Fact]
        public void ShrinkRayHalvesTheLocalPlayerAndTheirShieldAndLetsGiantsLaunchThem()
        {
            World.Host();
            try
            {
                var shield = new GameObject("Shield").AddComponent<SphereCollider>();
                shield.transform.SetParent(Match.Terrain.transform, false);
                // A SphereCollider is set as the shield, so its radius can be read after
                // shrinking.
                Match.Local.ElectromagnetShieldCollider = shield;
                Match.Local.LocalPlayerActivateElectromagnetShield(default);
                World.StartEvent("ShrinkRay");
                Engine.Run(0.5f, 4);
                Assert.Equal(0.5f, Me.CharacterScale, 3);
                Assert.Equal(1f, Match.Other.Movement.CharacterScale);
                // The player's scale is halved, and the shield radius goes from the SphereCollider
                // default of 0.5 to 0.25. The guest keeps scale 1.
                Assert.Equal(0.25f, shield.radius, 3);
                Me.NetworkcharacterScale = 1f; // a respawn resets the size
                // Even after the networked scale is written back to 1, CharacterScale still reads
                // 0.5.
                Assert.Equal(0.5f, Me.CharacterScale, 3);

                // The guest, now a giant, is placed one metre to the right and moving left at 5
                // m/s, so it runs into the shrunken host on the next step.
                Match.Other.IsInJumboBurgerGiantForm = true;
                Match.Other.transform.position = Match.Local.transform.position + Vector3.right;
                Match.Other.Rigidbody.linearVelocity = Vector3.left * 5f;
                Engine.Step();
                Assert.True(Me.IsKnockedOutOrRecovering);
                Assert.True(World.Logged("Giant Guest sent us flying"));
            }
            finally { NewHole(1f); }
            // The new hole in the finally block returns the player to full size.
            Assert.Equal(1f, Me.CharacterScale, 3);
        }

        [Fact]
        public void GiantGolfersGrowTheLocalPlayerAndPushTheCameraOut()
        {
            World.Host();
            try
            {
                World.StartEvent("GiantGolfers");
                Engine.Run(1f, 4);
                Assert.Equal(2.5f, Me.CharacterScale, 3);
                CameraModuleController.TryGetOrbitModule(out var orbit);
                // The game's giant camera addition (4 at scale 3) spread over the growth.
                Assert.Equal(3f, orbit.DistanceAddition, 3);
                Assert.Equal(5f, orbit.SubjectLocalBounds.size.y, 3);
                Match.Local.Inventory.IsAimingItem = true;
                Engine.Step();
                Assert.Equal(1.125f, orbit.CameraSpaceTrackingOffset.x, 3);
            }
            finally { NewHole(1f); }
        }

        [Fact]
        public void BumperCarsBounceTheLocalPlayerOffSomeoneTheyRunInto()
        {
            World.Host();
            World.StartEvent("BumperCars");
            Match.Other.transform.position = Match.Local.transform.position + Vector3.right;
            Match.Local.Rigidbody.linearVelocity = Vector3.right * 5f;
            Engine.Step();
            var v = Match.Local.Rigidbody.linearVelocity;
            // Running into the guest at 5 m/s sends the host back at -23 on x and up at 6 on y,
            // and the log records the impact speed.
            Assert.Equal(-23f, v.x, 3);
            Assert.Equal(6f, v.y, 3);
            Assert.True(World.Logged("Bumper Cars: bounced off Guest at 5.0 m/s"));
        }

        [Fact]
        public void WhereAmITeleportsTheLocalPlayerOntoGroundFarAway()
        {
            World.Host();
            var from = Match.Local.transform.position;
            World.StartEvent("WhereAmI");
            var to = Match.Local.transform.position;
            // The new spot is more than 20 m away on the flat and 0.3 m above the ground there.
            Assert.True(new Vector2(to.x - from.x, to.z - from.z).magnitude > 20f);
            Assert.Equal(Match.Ground(to.x, to.z) + 0.3f, to.y, 2);
            // Exactly one teleport into bounds was requested, and it was to that spot.
            Assert.Equal(to, Match.Local.LevelBoundsTracker.TeleportsIntoBounds.Single().position);
        }

        [Fact]
        public void UnlimitedSprintKeepsTheSpeedBoostUp()
        {
            World.Host();
            World.StartEvent("UnlimitedSprint");
            Engine.Run(8f, 4);
            Assert.True(Me.SpeedBoostRemainingTime > 1f);
        }

        [Fact]
        public void TeleportStrikeMovesThePlayerBehindTheirBallWhenItStops()
        {
            World.Host();
            World.StartEvent("TeleportStrike");
            var ball = Match.Local.AsGolfer.NetworkownBall;
            // The ball is given speed first so the event sees it moving, then it is stopped at the
            // origin so the event can see it come to rest.
            ball.AsEntity.Rigidbody.linearVelocity = Vector3.forward * 10f;
            Engine.Step();
            ball.transform.position = new Vector3(0f, Match.Ground(0f, 0f), 0f);
            ball.AsEntity.Rigidbody.linearVelocity = Vector3.zero;
            ball.IsStationary = true;
            Engine.Run(1f, 8);
            // 1.3 m short of the ball on the line to the hole at (0, 20), facing the hole.
            var at = Match.Local.transform.position;
            // With the ball at z 0 and the hole at z 20, a point 1.3 m short of the ball on that
            // line is (0, -1.3). The player faces +z, and only one teleport was made.
            Assert.Equal(0f, at.x, 2);
            Assert.Equal(-1.3f, at.z, 2);
            Assert.True(Match.Local.transform.forward.z > 0.99f);
            Assert.Single(Match.Local.LevelBoundsTracker.TeleportsIntoBounds);
        }

        [Fact]
        public void PerfectAimTakesSpinAndWindOffBallShots()
        {
            World.Host();
            World.StartEvent("PerfectAim");
            var body = Ball.GetComponent<Rigidbody>();
            // A hit with this event running leaves the ball with no spin.
            Ball.HitWithGolfSwing(Match.Local.AsGolfer, Vector3.forward, 1f, 5f, false, SwingType.None);
            Assert.Equal(Vector3.zero, body.angularVelocity);
            // In flight across a side wind, the ball keeps its line.
            Ball.GetComponent<GolfBall>().IsGrounded = false;
            // A wind angle of 90 blows across the ball's forward line, yet the sideways velocity
            // stays exactly 0 after a step.
            WindManager.Instance.NetworkcurrentWindAngle = 90;
            Engine.Step();
            Assert.Equal(0f, body.linearVelocity.x);
        }

        [Fact]
        public void SuperStrikeHitsBallsHarder()
        {
            World.Host();
            World.StartEvent("SuperStrike");
            // A full-charge swing, non-putt, gives a hit speed of 64.
            Assert.Equal(64f, Ball.GetSwingHitSpeed(1f, false), 3);
        }

        [Fact]
        public void BilliardsFlattensThePitchBoostsPuttsAndRestoresThePitch()
        {
            World.Host();
            var golfer = Match.Local.AsGolfer;
            var setPitch = AccessTools.Method(typeof(PlayerGolfer), "SetPitchInternal");
            // The pitch is set to 30 before the event. Billiards forces it to 0 and keeps it at 0
            // when 20 is set. The new hole then restores 30, the value from before the event, not
            // the 20 set later.
            setPitch.Invoke(golfer, new object[] { 30f, false });
            World.StartEvent("Billiards");
            Assert.Equal(0f, golfer.SwingPitch);
            setPitch.Invoke(golfer, new object[] { 20f, false });
            Assert.Equal(0f, golfer.SwingPitch);
            // A full-charge putt also gives a hit speed of 64.
            Assert.Equal(64f, Ball.GetSwingHitSpeed(1f, true), 3);
            NewHole(0.25f);
            Assert.Equal(30f, golfer.SwingPitch);
        }

        [Fact]
        public void WhoKnowsHidesTheGreenGuideAndFlagOnThePowerBar()
        {
            World.Host();
            SwingPowerBarUi.SetTerrainLayers();
            SwingPowerBarUi.SetFlagIcon();
            World.StartEvent("WhoKnows");
            // The setters run again after the event starts, and both items stay hidden.
            Assert.False(SwingPowerBarUi.terrainLayersShown || SwingPowerBarUi.flagIconShown);
            SwingPowerBarUi.SetTerrainLayers();
            SwingPowerBarUi.SetFlagIcon();
            Assert.False(SwingPowerBarUi.terrainLayersShown || SwingPowerBarUi.flagIconShown);
        }

        [Fact]
        public void HowHardHidesThePowerBarFillAndStopsTheOverchargeShake()
        {
            World.Host();
            var bar = UnityEngine.Object.FindFirstObjectByType<SwingPowerBarUi>();
            World.StartEvent("HowHard");
            bar.SetNormalizedPowerInternal(0.5f);
            Assert.Equal(0f, bar.fillGroup.alpha);
            Assert.Equal(0f, bar.powerLevelGroup.alpha);
            // A non-null value is put in shakeTween and the bar is tilted 10°. An overcharge of
            // 1.2 must then clear the field and level the bar.
            Traverse.Create(bar).Field("shakeTween").SetValue(new object());
            bar.transform.localRotation = Quaternion.Euler(0f, 0f, 10f);
            bar.SetNormalizedPowerInternal(1.2f);
            Assert.Null(Field<object>(bar, "shakeTween"));
            Assert.True(bar.transform.localRotation == Quaternion.identity);
        }

        [Fact]
        public void ButterfingersDropsTheItemOnMostUses()
        {
            World.Host();
            World.StartEvent("Butterfingers");
            var inv = Match.Local.Inventory;
            inv.EquippedItemIndex = 0;
            int drops = 0, uses = 0;
            for (int i = 0; i < 40; i++)
            {
                // The slot is refilled with two rockets on every pass so each try starts the same
                // way. A failed use with eaten set counts as a drop, and it must empty the slot.
                inv.slots[0] = new InventorySlot(ItemType.Rocket, 2);
                if (inv.TryUseItem(false, out bool eaten)) { uses++; continue; }
                Assert.True(eaten);
                Assert.Equal(ItemType.None, inv.slots[0].itemType);
                drops++;
            }
            // Across 40 tries both outcomes must occur, so the drop is decided by chance.
            Assert.True(drops > 0 && uses > 0);
            Assert.True(World.Logged("Butterfingers: dropped the Rocket"));
        }

        [Fact]
        public void ForceFieldFlicksTheShieldOnAndOff()
        {
            World.Host();
            World.StartEvent("ForceField");
            // The shield comes on within 2.5 seconds, then goes off again within the next 4.5
            // seconds.
            Assert.True(Until(() => Match.Local.IsElectromagnetShieldActive, 2.5f));
            Assert.True(Until(() => !Match.Local.IsElectromagnetShieldActive, 4.5f));
        }

        [Fact]
        public void GetDownDivesTheLocalPlayerAFlatRandomWay()
        {
            World.Host();
            World.StartEvent("GetDown");
            // Within 5.5 seconds exactly one Normal dive is made, along a flat unit direction.
            Assert.True(Until(() => Me.Dives.Count > 0, 5.5f));
            var dive = Me.Dives.Single();
            Assert.Equal(DiveType.Normal, dive.type);
            Assert.Equal(0f, dive.direction.y);
            Assert.Equal(1f, dive.direction.magnitude, 3);
        }

        [Fact]
        public void SpeedsterSlowsTheWorldAndSpeedsUpTheLocalPlayer()
        {
            World.Host();
            try
            {
                World.StartEvent("Speedster");
                // The time scale halves as soon as the event starts.
                Assert.Equal(0.5f, Time.timeScale);
                foreach (var p in new[] { Me, Match.Other.Movement }) { p.IsGrounded = true; p.moveVector2d = Vector2.right; }
                Engine.Step();
                Engine.Step();
                // Both players are grounded with the same rightward input, yet after two steps the
                // host moves at 14.4, which is 2.4 times the guest's 6.
                Assert.Equal(14.4f, Match.Local.Rigidbody.linearVelocity.x, 3);
                Assert.Equal(6f, Match.Other.Rigidbody.linearVelocity.x, 3);
                NewHole(0.25f);
                Assert.Equal(1f, Time.timeScale);
            }
            finally { Time.timeScale = 1f; }
        }

        [Fact]
        public void TrippyVisionWarpsTheViewTheCameraAndTheSoundThenStops()
        {
            World.Host();
            World.StartEvent("TrippyVision");
            Engine.Run(2f, 4);
            var volume = Field<Volume>(World.Plugins.GetComponent<AmIHigh>(), "volume");
            Assert.True(volume.enabled && volume.weight == 1f);
            var master = FMODUnity.RuntimeManager.CoreSystem.Master;
            Assert.NotEqual(1f, master.Pitch);
            var flange = master.Dsps.Single(d => d.Type == FMOD.DSP_TYPE.FLANGE);

            // Each frame's render sways the camera and puts it back; the big turn is about its up axis.
            var cam = GameManager.Camera;
            var before = cam.transform.rotation;
            var biggest = Quaternion.identity;
            // Compares each rendered rotation with the rotation from before the sway and keeps the
            // one with the smallest |w|, since a smaller |w| means a larger turn.
            Action<ScriptableRenderContext, Camera> look = (c, k) =>
            {
                var sway = Quaternion.Inverse(before) * k.transform.rotation;
                if (Mathf.Abs(sway.w) < Mathf.Abs(biggest.w)) biggest = sway;
            };
            RenderPipelineManager.beginCameraRendering += look;
            Engine.Run(5f, 4);
            RenderPipelineManager.beginCameraRendering -= look;
            // The largest sway is more than 5°, and its axis is mostly the up axis: y makes up
            // over 90% of the axis length.
            Assert.True(Quaternion.Angle(Quaternion.identity, biggest) > 5f);
            Assert.True(Mathf.Abs(biggest.y) > 0.9f * new Vector3(biggest.x, biggest.y, biggest.z).magnitude);
            // Between frames the camera is back at its starting rotation.
            Assert.True(cam.transform.rotation == before);

            NewHole(2f);
            Assert.False(volume.enabled);
            Assert.Equal(1f, master.Pitch);
            // After the new hole, the volume is off, the master pitch is back at 1, and the flange
            // DSP has been released and removed from the master's list.
            Assert.True(flange.Released && !master.Dsps.Contains(flange));
        }
    }
}
