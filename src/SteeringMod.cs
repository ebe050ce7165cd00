/*
 * While Remote Control is on, each machine watches its own golfer's ball, and steering starts once
 * the ball moves faster than 5 units per second within 1.5 seconds of a swing. A Harmony prefix
 * takes the left stick X from movement input into Input, and Update reduces it to -1, 0 or 1 and
 * sends it to the host: the host writes it straight into hostInputs, and a client shares it
 * through lobby member data. In FixedUpdate the host merges both sources and pushes each player's
 * ball sideways. Steering stops after 12 seconds, when the ball stays slow, hides or is lost, or
 * on error, and Stop gives the camera back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mirror;
using PowerSlap.Networking;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    public class RemoteControl : MonoBehaviour
    {
        private const string KeySteer = "chaosmod_steer";

        private const float SteerAccel = 18f;     // how hard a steer input can turn the ball
        private const float MaxRide = 12f;        // longest a ball can still be steerable
        private const float StartSpeed = 5f;

        /// <summary>
        /// Read by the input patch to decide whether to hijack movement input.
        /// </summary>
        public static bool Steering;
        /// <summary>
        /// Written by the input patch from the raw stick X. It is reset only in Stop.
        /// </summary>
        public static float Input;                // current steer this frame

        private static GolfBall ball;
        /// <summary>
        /// -10 means no recent swing, so the 1.5 second window check fails.
        /// </summary>
        private static float swungAt = -10f;
        private static float rideUntil;
        /// <summary>
        /// -1 means the ball is not currently below the slow threshold.
        /// </summary>
        private static float slowSince = -1f;
        /// <summary>
        /// Host only: the latest steer direction of the host's own player, keyed by player guid.
        /// </summary>
        private static readonly Dictionary<ulong, int> hostInputs = new Dictionary<ulong, int>();
        /// <summary>
        /// Last direction a client shared, so the lobby is written only when it changes.
        /// </summary>
        private static int sent;
        private static MethodInfo updateSubject;

        /// <summary>
        /// Records the swing time only while the event is on, so swings made before the event
        /// cannot start steering.
        /// </summary>
        public static void OnSwing(PlayerGolfer g)
        {
            if (RemoteControlEvent.On) swungAt = Time.time;
        }

        private void Update()
        {
            try
            {
                // Stop returns at once when not steering, so calling it every frame is cheap.
                if (!RemoteControlEvent.On || RandomEvents.OutOfGame()) { Stop(); return; }
                PlayerInfo me = Wild.Me();
                if (me == null || me.AsGolfer == null) { Stop(); return; }

                if (!Steering)
                {
                    GolfBall b = me.AsGolfer.NetworkownBall;
                    if (b != null && Time.time - swungAt < 1.5f
                        && b.AsEntity != null && b.AsEntity.Rigidbody != null
                        && b.AsEntity.Rigidbody.linearVelocity.magnitude > StartSpeed)
                    {
                        ball = b;
                        Steering = true;
                        rideUntil = Time.time + MaxRide;
                        slowSince = -1f;
                        // Clearing swungAt means the same swing cannot start steering again after
                        // a stop.
                        swungAt = -10f;
                    }
                    return;
                }

                if (ball == null || ball.IsHidden || Time.time > rideUntil) { Stop(); return; }
                float speed = ball.AsEntity.Rigidbody != null ? ball.AsEntity.Rigidbody.linearVelocity.magnitude : 0f;
                // The ride ends once the ball has stayed under 1 unit per second for more than 0.6
                // seconds. Any faster frame resets the timer.
                if (speed < 1f)
                {
                    if (slowSince < 0f) slowSince = Time.time;
                    else if (Time.time - slowSince > 0.6f) { Stop(); return; }
                }
                else slowSince = -1f;

                // Aim the camera at the ball while we drive it.
                OrbitCameraModule orbit;
                if (CameraModuleController.TryGetOrbitModule(out orbit))
                {
                    orbit.SetSubject(ball.transform);
                    orbit.SetSubjectLocalBounds(new Bounds(Vector3.zero, Vector3.one * 0.6f));
                }

                // Dead zone of 0.3: a stick value of 0.5 gives 1, and -0.2 gives 0.
                int dir = Input > 0.3f ? 1 : (Input < -0.3f ? -1 : 0);
                Send(me, dir);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ChaosMod] Remote Control failed: " + e.Message);
                Stop();
            }
        }

        /// <summary>
        /// On the host the input goes straight into hostInputs. A client shares it only when the
        /// direction changes.
        /// </summary>
        private static void Send(PlayerInfo me, int d)
        {
            if (NetworkServer.active)
            {
                hostInputs[me.PlayerId.Guid] = d;
                return;
            }
            if (d == sent) return;
            sent = d;
            LobbySync.ShareMine(KeySteer, d.ToString());
        }

        private static void Stop()
        {
            if (!Steering) return;
            Steering = false;
            Input = 0f;
            ball = null;
            PlayerInfo me = Wild.Me();
            if (me != null)
            {
                // Clearing or sharing 0 stops the host from pushing the ball after steering ends.
                if (NetworkServer.active) hostInputs.Remove(me.PlayerId.Guid);
                else if (sent != 0) { sent = 0; LobbySync.ShareMine(KeySteer, "0"); }
            }
            try
            {
                if (SingletonBehaviour<GameplayCameraManager>.HasInstance)
                {
                    if (updateSubject == null) updateSubject = AccessTools.Method(typeof(GameplayCameraManager), "UpdateOrbitCameraSubject");
                    // Calls the camera manager's own subject update through reflection to return
                    // the camera from the ball. Failures are ignored.
                    updateSubject.Invoke(SingletonBehaviour<GameplayCameraManager>.Instance, new object[] { true, false });
                }
            }
            catch { }
        }

        // The host pushes every player's ball sideways by that player's steer input.
        private void FixedUpdate()
        {
            // Only the server applies forces. Stored inputs are cleared whenever it is not active.
            if (!(RemoteControlEvent.On && NetworkServer.active) || RandomEvents.OutOfGame())
            {
                hostInputs.Clear();
                return;
            }

            // Starts from the host's own inputs. Lobby values only fill in players missing from
            // that set, so the host's own entry wins.
            var all = new Dictionary<ulong, int>(hostInputs);
            foreach (KeyValuePair<ulong, string> kv in LobbySync.ReadMembers(KeySteer))
            {
                int v;
                if (!all.ContainsKey(kv.Key) && int.TryParse(kv.Value, out v)) all[kv.Key] = v;
            }

            foreach (KeyValuePair<ulong, int> kv in all)
            {
                if (kv.Value == 0) continue;
                PlayerInfo info;
                if (!PlayerInfo.playerInfoPerPlayerGuid.TryGetValue(kv.Key, out info) || info == null) continue;
                if (info.AsGolfer == null) continue;
                GolfBall b = info.AsGolfer.NetworkownBall;
                if (b == null || b.IsHidden || b.AsEntity == null) continue;
                Rigidbody rb = b.AsEntity.Rigidbody;
                // Kinematic bodies are skipped because setting their velocity would have no
                // effect.
                if (rb == null || rb.isKinematic) continue;

                Vector3 v = rb.linearVelocity;
                Vector3 flat = new Vector3(v.x, 0f, v.z);
                // Balls with under 1 unit per second of horizontal speed have no reliable sideways
                // direction and are skipped.
                if (flat.magnitude < 1f) continue;
                // For a ball moving along +z, up × forward is +x, so direction 1 pushes right and
                // -1 pushes left. Each fixed step adds 18 × fixedDeltaTime, which is 18 units per
                // second per second.
                Vector3 side = Vector3.Cross(Vector3.up, flat.normalized);
                rb.linearVelocity = v + side * (kv.Value * SteerAccel * Time.fixedDeltaTime);
            }
        }
    }

    // Left stick X steers the ball instead of walking.
    [HarmonyPatch(typeof(PlayerMovement), "ProcessMovementInput")]
    internal static class RemoteControlInputPatch
    {
        /// <summary>
        /// Carries the player's original move vectors from the prefix to the postfix.
        /// </summary>
        private struct Saved { public bool Applied; public Vector2 Move; public Vector2 Raw; }

        [HarmonyPrefix]
        private static void Prefix(PlayerMovement __instance, out Saved __state)
        {
            __state = default(Saved);
            // Only the local player's movement is hijacked, and only while steering.
            if (!RemoteControl.Steering || __instance == null || !__instance.isLocalPlayer) return;
            __state.Applied = true;
            __state.Move = __instance.moveVector2d;
            __state.Raw = __instance.rawMoveVector2d;
            // The raw stick X becomes the steer input before the vectors are zeroed.
            RemoteControl.Input = __state.Raw.x;
            // Zeroing both vectors while the original method runs keeps the golfer from walking
            // while steering.
            __instance.moveVector2d = Vector2.zero;
            __instance.rawMoveVector2d = Vector2.zero;
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerMovement __instance, Saved __state)
        {
            if (!__state.Applied || __instance == null) return;
            // Puts the saved vectors back afterward, so the zeroing affects only this call.
            __instance.moveVector2d = __state.Move;
            __instance.rawMoveVector2d = __state.Raw;
        }
    }
}
