/*
 * Four random events. Where Am I? moves the local player to random ground well away from where
 * they stood. Billiards forces the local golfer's swing pitch to zero and multiplies golf-ball
 * putt speeds. Error starts and stops whatever event is placed in Hidden, so its effect is not
 * named. Remote Control only raises the flag that RemoteControl reads. Billiards works through
 * Harmony patches on PlayerGolfer.SetPitchInternal and Hittable.GetSwingHitSpeed.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mirror;
using PowerSlap.Audio;
using PowerSlap.Networking;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace SuperBattleGolfChaosMod
{
    // ======================================================================
    //  Where Am I?
    // ======================================================================

    public class WhereAmIEvent : RandomEvent
    {
        public override string Id { get { return "WhereAmI"; } }
        public override string Name { get { return "Where Am I?"; } }
        public override string Banner { get { return "WHERE AM I?"; } }
        public override string Subtitle { get { return "Everyone got teleported somewhere random"; } }
        public override bool Timed { get { return false; } }

        public override void Begin()
        {
            try
            {
                PlayerInfo me = Wild.Me();
                // No teleport while the player is respawning.
                if (me == null || me.Movement == null || me.Movement.IsRespawning) return;

                // Leaves any golf cart first. A failure here is ignored so the teleport still goes
                // ahead.
                try { if (me.ActiveGolfCartSeat.IsValid()) me.ExitGolfCart(); } catch { }

                Vector3 start = me.transform.position;
                Vector3 at;
                // The new spot must be more than 20 units from the start horizontally. If none is
                // found, the player stays put.
                if (!Wild.RandomGround(15f, out at, out _, x => Wild.HorizontalDistance(x, start) > 20f)) return;

                Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                // Placed 0.3 units above the ground.
                Vector3 pos = at + Vector3.up * 0.3f;
                me.Movement.Teleport(pos, rot, true);
                // Tells the bounds tracker about the teleport. A failure is ignored because the
                // move has already happened.
                try { me.LevelBoundsTracker.CmdInformTeleportedIntoBounds(pos, rot); } catch { }
                Puff.At(pos + Vector3.up);
                Debug.Log("[ChaosMod] Where Am I?: teleported to " + pos);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ChaosMod] Where Am I? teleport failed: " + e.Message);
            }
        }

        public override void End()
        {
        }
    }

    // ======================================================================
    //  Billiards: putt from everywhere, and every putt is WAY stronger.
    // ======================================================================

    public class BilliardsEvent : RandomEvent
    {
        public static bool On;
        private const float Boost = 1.6f;

        /// <summary>
        /// -1 means nothing is saved. End restores only a saved pitch above zero, then clears it.
        /// </summary>
        private static float savedPitch = -1f;
        private static MethodInfo setPitch;

        public override string Id { get { return "Billiards"; } }
        public override string Name { get { return "Billiards"; } }
        public override string Banner { get { return "BILLIARDS!"; } }
        public override string Subtitle { get { return "Every shot is a flat putt, but way stronger"; } }

        public override void Begin()
        {
            On = true;
            PlayerInfo me = Wild.Me();
            if (me != null && me.AsGolfer != null)
            {
                savedPitch = me.AsGolfer.SwingPitch;
                // Sets pitch 0 at once. The pitch patch keeps it at 0 for any later change while
                // On.
                SetPitch(me.AsGolfer, 0f);
            }
        }

        public override void End()
        {
            On = false;
            PlayerInfo me = Wild.Me();
            if (me != null && me.AsGolfer != null && savedPitch > 0f) SetPitch(me.AsGolfer, savedPitch);
            savedPitch = -1f;
        }

        private static void SetPitch(PlayerGolfer g, float pitch)
        {
            try
            {
                if (setPitch == null) setPitch = AccessTools.Method(typeof(PlayerGolfer), "SetPitchInternal");
                // Invokes the private setter with the pitch and false. The pitch patch applies to
                // this call too.
                setPitch.Invoke(g, new object[] { pitch, false });
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ChaosMod] Billiards couldn't set the angle: " + e.Message);
            }
        }

        // How much to turn a putt up: the ball's full-swing speed over its full putt speed,
        // boosted, and never less than 1.
        public static float PuttFactor(Hittable h)
        {
            try
            {
                SwingHittableSettings s = h.SwingSettings;
                // For example, a max swing speed of 60 against a max putt speed of 20 gives 3 ×
                // 1.6 = 4.8. Putt speed is floored at 0.1 to avoid dividing by zero, and a failure
                // falls back to 3.
                return Mathf.Max(1f, (s.MaxPowerSwingHitSpeed / Mathf.Max(0.1f, s.MaxPowerPuttHitSpeed)) * Boost);
            }
            catch
            {
                return 3f;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerGolfer), "SetPitchInternal")]
    internal static class BilliardsPitchPatch
    {
        [HarmonyPrefix]
        private static void Prefix(PlayerGolfer __instance, ref float pitch)
        {
            // Only the local player's pitch is overridden.
            if (BilliardsEvent.On && __instance != null && __instance.isLocalPlayer) pitch = 0f;
        }
    }

    [HarmonyPatch(typeof(Hittable), "GetSwingHitSpeed")]
    internal static class BilliardsPowerPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Hittable __instance, bool isPutt, ref float __result)
        {
            if (!BilliardsEvent.On || !isPutt || __instance == null || __instance.AsEntity == null) return;
            if (!__instance.AsEntity.IsGolfBall) return;
            // Scales only putts, and only for golf balls, leaving other hittables as they are.
            __result = __result * BilliardsEvent.PuttFactor(__instance);
        }
    }

    // ======================================================================
    //  Error: looks like a crash notice, secretly runs another event.
    // ======================================================================

    public class ErrorEvent : RandomEvent
    {
        /// <summary>
        /// The event to run under the Error banner. It must be set before Begin, or Begin does
        /// nothing.
        /// </summary>
        public RandomEvent Hidden;

        public override string Id { get { return "Error"; } }
        public override string Name { get { return "ERROR"; } }
        public override string Banner { get { return "ERROR!"; } }
        public override string Subtitle { get { return "Something is wrong. Figure out what"; } }

        public override void Begin()
        {
            if (Hidden == null) return;
            try { Hidden.Begin(); }
            catch (Exception e) { Debug.LogWarning("[ChaosMod] Error's hidden effect failed to start: " + e.Message); }
            Debug.Log("[ChaosMod] Error is secretly: " + Hidden.Name);
        }

        public override void End()
        {
            RandomEvent h = Hidden;
            // Hidden is cleared before ending, so a second End call cannot stop the same event
            // twice.
            Hidden = null;
            if (h == null) return;
            try { h.End(); }
            catch (Exception e) { Debug.LogWarning("[ChaosMod] Error's hidden effect failed to stop: " + e.Message); }
        }
    }

    // ======================================================================
    //  Remote Control: after each swing, the ball is yours to steer.
    //  Left and right only.
    // ======================================================================

    public class RemoteControlEvent : RandomEvent
    {
        public static bool On;

        public override string Id { get { return "RemoteControl"; } }
        public override string Name { get { return "Remote Control"; } }
        public override string Banner { get { return "REMOTE CONTROL!"; } }
        public override string Subtitle { get { return "After your shot, steer your ball left and right"; } }

        /// <summary>
        /// Only raises the flag that RemoteControl polls each frame.
        /// </summary>
        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }
}
