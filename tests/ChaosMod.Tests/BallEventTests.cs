/*
 * Exercises each Ball event the same way: World.Host sets up a hosted match and World.StartEvent
 * starts an event by name. Each test then feeds the local or other golfer's ball made-up
 * collisions, velocities and swings, and advances time with Engine.Step or Engine.Run. Results are
 * read back from the ball's Rigidbody, MeshRenderer and icon CanvasGroup. The static helpers hold
 * the shared steps: Contact builds a Collision as the physics engine would hand it, R rounds
 * speeds so fading series compare exactly, and Swing and SwingAt start a swing from the golfer's
 * side or land one on a ball. Tests that keep the handle from StartEvent end it to check that the
 * event puts everything back.
 */
using System;
using System.Linq;
using Epic.OnlineServices.Lobby;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ChaosMod.Tests
{
    /// <summary>The Ball events, each started through the scheduler and read on the hosted match's balls.</summary>
    public class BallEventTests
    {
        static GolfBall Ball(PlayerInfo p) => p.AsGolfer.NetworkownBall;
        static Rigidbody Body(GolfBall b) => b.GetComponent<Rigidbody>();
        /// <summary>
        /// Rounds to two decimals so that a series like 0.972 compares as 0.97 in the exact array
        /// assertions.
        /// </summary>
        static float R(float v) => (float)Math.Round(v, 2);
        /// <summary>
        /// Compares by distance with a 1e-3 tolerance and puts both vectors in the failure message,
        /// since Assert.Equal on floats would fail on rounding.
        /// </summary>
        static void Near(Vector3 want, Vector3 got) => Assert.True((want - got).magnitude < 1e-3f, want + " != " + got);
        static float Alpha(GolfBall b) => b.worldspaceIcon.GetComponent<CanvasGroup>().alpha;
        /// <summary>
        /// The release is private on PlayerGolfer, so it is reached by reflection; it swings the
        /// golfer's own club, unlike SwingAt, which hits a given ball directly.
        /// </summary>
        static void Swing(PlayerInfo p) => AccessTools.Method(typeof(PlayerGolfer), "ReleaseSwingChargeInternal").Invoke(p.AsGolfer, null);
        static void SwingAt(GolfBall b) => b.GetComponent<Hittable>().HitWithGolfSwing(Match.Local.AsGolfer, Vector3.forward, 1f, 0f, false, SwingType.None);

        /// <summary>The ball meets a surface facing normal (the ground unless with is given) at speed.</summary>
        static Collision Contact(GolfBall b, Vector3 normal, float speed, Collider with = null) => new Collision
        {
            collider = with ?? Match.Terrain.GetComponent<TerrainCollider>(),
            relativeVelocity = -normal * speed,
            contacts = new[] { new ContactPoint { point = b.transform.position - normal * 0.05f, normal = normal } },
        };

        [Fact]
        public void BouncyBallsBoostsFiveFadingBouncesUntilTheBallIsKnocked()
        {
            // A 10 impact gives no bounce before the event, showing that any lift afterwards comes
            // from BouncyBalls.
            World.Host();
            var b = Ball(Match.Local);
            float Bounce(float impact) { Body(b).linearVelocity = Vector3.zero; b.OnCollisionEnter(Contact(b, Vector3.up, impact)); return R(Body(b).linearVelocity.y); }
            Assert.Equal(0f, Bounce(10f));
            World.StartEvent("BouncyBalls");
            // A soft landing (2) gets no boost even with the event running.
            Assert.Equal(0f, Bounce(2f));
            // Each bounce from a 10 impact keeps 0.6 of the last: 7.5, 4.5, 2.7, 1.62, then 0.972,
            // shown as 0.97. The sixth gives nothing.
            Assert.Equal(new[] { 7.5f, 4.5f, 2.7f, 1.62f, 0.97f, 0f }, Enumerable.Range(0, 6).Select(_ => Bounce(10f)));
            b.OnWasHitByGolfSwing();
            // A golf hit on the ball starts the series over at the first bounce.
            Assert.Equal(7.5f, Bounce(10f));
        }

        [Fact]
        public void StickyBallsHoldsABallUntilAKnockAndLetsItRideWhatCaughtIt()
        {
            World.Host();
            var e = World.StartEvent("StickyBalls");
            var b = Ball(Match.Local);
            var rb = Body(b);
            var at = b.transform.position;
            rb.linearVelocity = new Vector3(5f, -3f, 0f);
            // The ball lands moving at (5, -3, 0); the velocity and position forced after it must
            // be undone by the next step.
            b.OnCollisionEnter(Contact(b, Vector3.up, 3f));
            rb.linearVelocity = Vector3.right * 4f;
            b.transform.position += Vector3.right;
            Engine.Step();
            Near(at, b.transform.position);
            Near(Vector3.zero, rb.linearVelocity);

            // A swing knocks it loose; just after, nothing catches it, and never its own golfer.
            SwingAt(b);
            b.OnCollisionEnter(Contact(b, Vector3.up, 3f));
            Engine.Step();
            // SwingAt here leaves the ball at 40 along forward, and the landing right after the
            // knock doesn't stop it.
            Near(Vector3.forward * 40f, rb.linearVelocity);
            Engine.Run(0.5f);
            // Half a second later, a touch on its own golfer's collider still doesn't catch it.
            b.OnCollisionEnter(Contact(b, Vector3.up, 3f, Match.Local.GetComponent<Collider>()));
            Near(Vector3.forward * 40f, rb.linearVelocity);

            // Something that catches it and is then destroyed lets it go where it is.
            var crate = new GameObject("Crate", typeof(Rigidbody), typeof(BoxCollider));
            crate.transform.position = b.transform.position + Vector3.right * 5f;
            b.OnCollisionEnter(Contact(b, Vector3.up, 3f, crate.GetComponent<BoxCollider>()));
            var caught = b.transform.position;
            Object.Destroy(crate);
            Engine.Run(0.5f);
            // The catch was on a crate placed 5 to the right; after the crate is destroyed the
            // ball stays within 1 unit of where it was caught, rather than jumping or tracking the
            // gone crate.
            Assert.True(Vector3.Distance(caught, b.transform.position) < 1f);

            // The other golfer catches it: it rides along, not colliding with them, until the event ends.
            var carrier = Match.Other.GetComponent<Collider>();
            b.OnCollisionEnter(Contact(b, Vector3.up, 3f, carrier));
            Assert.True(Physics.GetIgnoreCollision(b.GetComponent<Collider>(), carrier));
            var offset = b.transform.position - Match.Other.transform.position;
            Match.Other.transform.position += Vector3.right;
            Engine.Step();
            // The ball keeps the offset it had to the carrier when caught, here after the carrier
            // moves 1 to the right.
            Near(Match.Other.transform.position + offset, b.transform.position);
            e.End();
            // Ending the event must undo the ignored collision between the ball and the carrier.
            Assert.False(Physics.GetIgnoreCollision(b.GetComponent<Collider>(), carrier));
        }

        [Fact]
        public void FeatherweightDoublesTheWindOnAFlyingBall()
        {
            World.Host();
            // Wind angle 0 with speed 10 pushes along +z, which is the axis Drift reads after one
            // step from rest.
            WindManager.Instance.NetworkcurrentWindAngle = 0;
            WindManager.Instance.NetworkcurrentWindSpeed = 10;
            var b = Ball(Match.Local);
            var h = b.GetComponent<Hittable>();
            b.IsGrounded = false;
            float Drift(SwingType swing)
            {
                h.currentlySwungSwingType = swing;
                Body(b).linearVelocity = Vector3.zero;
                Engine.Step();
                return Body(b).linearVelocity.z;
            }
            float plain = Drift(SwingType.None), rocket = Drift(SwingType.RocketDriver);
            // The rocket driver swing type must change the wind drift, so Featherweight is checked
            // on two different bases.
            Assert.True(plain > 0f && rocket != plain);
            // Twice the wind against a drag that grows with the square of the speed: four times the drift.
            World.StartEvent("Featherweight");
            // Four digits of precision, as the drift is a float result of one physics step.
            Assert.Equal(4f * plain, Drift(SwingType.None), 4);
            Assert.Equal(4f * rocket, Drift(SwingType.RocketDriver), 4);
            // Perfect Aim takes the wind away first, and Featherweight leaves a windless step alone.
            World.StartEvent("PerfectAim");
            // With both events running, no drift is left to boost.
            Assert.Equal(0f, Drift(SwingType.None));
        }

        [Fact]
        public void GhostBallsHidesAFlyingBallAndItsIconUntilItLands()
        {
            World.Host();
            World.StartEvent("GhostBalls");
            var b = Ball(Match.Other);
            var r = b.GetComponent<MeshRenderer>();
            // Without wind, the only change in speed during the flight comes from drag, so no
            // sudden speed gain can look like a new hit.
            WindManager.Instance.NetworkcurrentWindSpeed = 0; // still air, so only the drag slows the flight
            Body(b).linearVelocity = new Vector3(0f, 4f, 12f);
            b.IsGrounded = false;
            Engine.Step();
            // Hiding isn't immediate: the first airborne step still draws the ball, and within 0.5
            // s it is hidden.
            Assert.False(r.forceRenderingOff);
            Assert.True(World.RunUntil(() => r.forceRenderingOff, 0.5f));
            Engine.Step();
            // The icon fades a step after the mesh is hidden.
            Assert.Equal(0f, Alpha(b));

            b.IsGrounded = true;
            Engine.Step();
            Assert.False(r.forceRenderingOff);
            Assert.Equal(1f, Alpha(b));

            // Rolling off a bump stays visible; a fresh hit (a sharp speed gain) hides it again.
            b.IsGrounded = false;
            // Left airborne without a speed gain for half a second, as a roll off a bump would be,
            // the ball stays drawn.
            Engine.Run(0.5f);
            Assert.False(r.forceRenderingOff);
            // Doubling the speed counts as a fresh hit.
            Body(b).linearVelocity *= 2f;
            Assert.True(World.RunUntil(() => r.forceRenderingOff, 0.5f));
        }

        [Fact]
        public void EggedDrawsEggsThatWobbleWhenRollingAndBounceOddly()
        {
            World.Host();
            var e = World.StartEvent("Egged");
            var b = Ball(Match.Local);
            var rb = Body(b);
            var r = b.GetComponent<MeshRenderer>();
            Engine.Step();
            var egg = b.GetComponentsInChildren<MeshRenderer>(true).Single(m => m.name == "ChaosModEgg");
            Assert.True(r.forceRenderingOff);
            Assert.False(egg.forceRenderingOff);
            // The egg is a child renderer named ChaosModEgg, scaled (0.78, 1.45, 0.78), and it
            // replaces the hidden ball mesh.
            Near(new Vector3(0.78f, 1.45f, 0.78f), egg.transform.localScale);

            b.IsGrounded = true;
            rb.linearVelocity = Vector3.forward * 5f;
            Engine.Step();
            Assert.NotEqual(0f, rb.linearVelocity.x);
            // Rolling forward at 5, the egg gains some sideways x speed and loses some forward
            // speed in one step.
            Assert.True(rb.linearVelocity.z < 5f);

            b.IsGrounded = false;
            var v = new Vector3(0f, -1f, 3f);
            rb.linearVelocity = v;
            b.OnCollisionEnter(Contact(b, Vector3.up, 1f));
            // An impact of 1 leaves the velocity untouched; an impact of 6 changes it by more than
            // 0.01.
            Near(v, rb.linearVelocity);
            b.OnCollisionEnter(Contact(b, Vector3.up, 6f));
            Assert.True((rb.linearVelocity - v).magnitude > 0.01f);

            e.End();
            Engine.Step();
            // After the event ends and a step runs, the egg object is destroyed and the real mesh
            // is drawn again.
            Assert.True(egg == null);
            Assert.False(r.forceRenderingOff);
        }

        [Fact]
        public void SeeingDoublePutsDecoysAroundARestingBallAndASwingPopsThoseInFront()
        {
            World.Host();
            World.StartEvent("SeeingDouble");
            var b = Ball(Match.Local);
            var mesh = b.GetComponent<MeshFilter>().sharedMesh;
            Engine.Step();
            // Decoys are found by sharing the ball's mesh on a child of an object named
            // ChaosModFakeBall.
            var decoys = Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None)
                .Where(f => f.sharedMesh == mesh && f.transform.parent != null && f.transform.parent.name == "ChaosModFakeBall")
                .Select(f => f.transform.parent.gameObject).ToList();
            float Flat(GameObject d, Vector3 from) { var o = d.transform.position - from; o.y = 0f; return o.magnitude; }
            Assert.Equal(4, decoys.Count);
            // The distance is measured flat (y dropped): every decoy lies 2.5 to 8 from the ball,
            // and the real ball's icon is hidden.
            Assert.All(decoys, d => Assert.InRange(Flat(d, b.transform.position), 2.5f, 8f));
            Assert.Equal(0f, Alpha(b));

            // Facing away, a swing spares the decoy behind; facing it, the power bar guide aims from it and a swing pops it.
            var decoy = decoys[0];
            var golfer = Match.Local.transform;
            // The golfer stands 1 unit on the -z side of the decoy and is turned 180° to face -z,
            // away from it.
            golfer.position = decoy.transform.position + Vector3.back;
            golfer.rotation = Quaternion.Euler(0f, 180f, 0f);
            Swing(Match.Local);
            Engine.Step();
            Assert.True(decoy != null);
            golfer.rotation = Quaternion.identity;
            Engine.Step();
            // Turned back to face +z, the golfer faces the decoy, and the swing preview aims from
            // the decoy's position.
            Assert.Equal(decoy.transform.position, SwingTrajectoryPreview.Position);
            var far = decoys.Where(d => Flat(d, golfer.position) > 3f).ToList();
            Swing(Match.Local);
            Engine.Step();
            Assert.True(decoy == null);
            // Only decoys more than 3 from the golfer, flat, must survive; nearer ones other than
            // the target are not checked.
            Assert.All(far, d => Assert.True(d != null));
        }

        [Fact]
        public void HomingShotBendsAMovingBallTowardTheHole()
        {
            World.Host();
            World.StartEvent("HomingShot");
            var b = Ball(Match.Local);
            var rb = Body(b);
            WindManager.Instance.NetworkcurrentWindSpeed = 0; // still air: the drag slows a flight evenly
            float Turn(float speed, bool grounded)
            {
                // The ball flies along +x with 3 upward; the check after the step requires the
                // horizontal-to-vertical ratio to stay speed/3 and z never to go negative.
                var v = new Vector3(speed, 3f, 0f);
                b.IsGrounded = grounded;
                rb.linearVelocity = v;
                Engine.Step();
                var now = rb.linearVelocity;
                Assert.Equal(speed / 3f, new Vector3(now.x, 0f, now.z).magnitude / now.y, 3);
                Assert.True(now.z >= 0f);
                return R(Vector3.Angle(new Vector3(v.x, 0f, v.z), new Vector3(now.x, 0f, now.z)));
            }
            // At speed 10 the turn is 1.1° in the air and 1.6° on the ground; at 1.5 it is 0, as a
            // slow ball isn't bent.
            Assert.Equal(1.1f, Turn(10f, false));
            Assert.Equal(1.6f, Turn(10f, true));
            Assert.Equal(0f, Turn(1.5f, false));
        }

        [Fact]
        public void LuckyBounceGivesFadingHopsOnLandingsAndStartsOverForANewShot()
        {
            World.Host();
            World.StartEvent("LuckyBounce");
            var b = Ball(Match.Local);
            var rb = Body(b);
            float Land(Vector3 normal, float impact)
            {
                rb.linearVelocity = new Vector3(1f, -impact, 0f);
                b.OnCollisionEnter(Contact(b, normal, impact));
                return R(rb.linearVelocity.y);
            }
            // A soft landing (2) and a hit on a wall (normal along x) both leave the downward
            // speed as it was.
            Assert.Equal(-2f, Land(Vector3.up, 2f));
            Assert.Equal(-5f, Land(Vector3.right, 5f));
            // On flat ground at 5, each hop keeps 0.72 of the last: 12, 8.64, 6.2208, 4.479,
            // 3.225, shown rounded. The sixth landing is left alone.
            Assert.Equal(new[] { 12f, 8.64f, 6.22f, 4.48f, 3.22f, -5f }, Enumerable.Range(0, 6).Select(_ => Land(Vector3.up, 5f)));
            // The hops change only the vertical speed; the x speed of 1 stays.
            Assert.Equal(1f, rb.linearVelocity.x);
            Engine.Run(3.2f);
            // After 3.2 s with no landing, the next one starts the series at 12 again.
            Assert.Equal(12f, Land(Vector3.up, 5f));
        }

        [Fact]
        public void RemoteControlSteersTheOwnBallAfterASwingAndTheHostPushesEachSharedSteer()
        {
            World.Host();
            World.StartEvent("RemoteControl");
            var mine = Body(Ball(Match.Local));
            var theirs = Body(Ball(Match.Other));
            var orbit = Object.FindFirstObjectByType<OrbitCameraModule>();
            var move = Match.Local.Movement;
            Match.Lobby.Members[Match.GuestUser].Attributes["chaosmod_steer"] =
                new BEosAttribute("chaosmod_steer", Match.GuestGuid + "~-1", LobbyAttributeVisibility.Public);
            Swing(Match.Local);
            mine.linearVelocity = theirs.linearVelocity = Vector3.forward * 10f;
            move.moveVector2d = move.rawMoveVector2d = Vector2.right;
            Engine.Run(0.2f);
            Assert.True(mine.linearVelocity.x > 0f);
            // Right on the local stick pushes the own ball to +x, while the guest's shared steer
            // pushes theirs to -x.
            Assert.True(theirs.linearVelocity.x < 0f);
            Assert.Same(Ball(Match.Local).transform, orbit.Subject);
            Near(Vector3.zero, Match.Local.Rigidbody.linearVelocity);
            // While steering, the camera follows the ball, the golfer stands still, and the raw
            // stick input is kept.
            Assert.Equal(Vector2.right, move.rawMoveVector2d);

            // The ball comes to rest: the ride ends, the camera and the stick go back to the golfer.
            mine.linearVelocity = Vector3.zero;
            Engine.Run(1f);
            Assert.Same(Match.Local.transform, orbit.Subject);
            Assert.True(Match.Local.Rigidbody.linearVelocity.x > 0f);
        }

        [Fact]
        public void WhosBallDrawsPlainBallsAndCountsSomeoneElsesBallAsYourStroke()
        {
            World.Host();
            var e = World.StartEvent("WhosBall");
            // The wait of 0.6 s lets the plain ball appear before it is read.
            Engine.Run(0.6f);
            var theirs = Ball(Match.Other);
            var r = theirs.GetComponent<MeshRenderer>();
            var plain = theirs.transform.Find("ChaosModPlainBall");
            Assert.True(plain.gameObject.activeSelf);
            Assert.True(r.forceRenderingOff);
            Assert.Equal(0f, Alpha(theirs));
            var h = theirs.GetComponent<Hittable>();
            h.enabled = false;
            // With Hittable disabled, the ball must still report itself hittable by a swing.
            Assert.True(h.IsHittableBySwing());

            // A hit on their ball is your stroke, once even if the game reports it too; your own ball counts as usual.
            int Strokes() => CourseManager.PlayerStates.Single(s => s.playerGuid == Match.HostGuid).matchStrokes;
            SwingAt(theirs);
            Engine.Run(0.2f);
            // Strokes are read on the host's player state; each hit is read 0.2 s later, after the
            // count has time to land.
            Assert.Equal(1, Strokes());
            SwingAt(theirs);
            // A second hit reported by both the swing and the game's own-ball callback adds one
            // stroke, not two.
            AccessTools.Method(typeof(PlayerGolfer), "OnPlayerHitOwnBall").Invoke(Match.Local.AsGolfer, null);
            Engine.Run(0.2f);
            Assert.Equal(2, Strokes());
            SwingAt(Ball(Match.Local));
            Engine.Run(0.2f);
            // A hit on the local golfer's own ball leaves the count at 2 here.
            Assert.Equal(2, Strokes());

            e.End();
            Engine.Step();
            // Ending the event destroys the plain ball and shows the real one and its icon again.
            Assert.True(plain == null);
            Assert.False(r.forceRenderingOff);
            Assert.Equal(1f, Alpha(theirs));
        }
    }
}
