using System;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    public class TeleportStrikeEvent : RandomEvent
    {
        public static bool On;

        public override string Id => "TeleportStrike";
        public override string Name => "Teleport Strike";
        public override string Banner => "TELEPORT STRIKE!";
        public override string Subtitle => "You teleport to your ball when it stops";

        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }

    // Every swing moves your character to wherever your ball is the moment it
    // stops, facing the hole.
    public class TeleportStrike : MonoBehaviour
    {
        /// <summary>
        /// moving is set once the ball has gone above 3 m/s. stillSince is when it was first seen
        /// stopped, or -1.
        /// </summary>
        private bool moving;
        private float stillSince = -1f;

        private void Update()
        {
            // Clearing moving while off means a ball already rolling when the event comes back
            // isn't caught.
            if (!TeleportStrikeEvent.On || RandomEvents.OutOfGame()) { moving = false; return; }

            try
            {
                PlayerInfo me = Wild.Me();
                if (me == null || me.AsGolfer == null || me.Movement == null) return;

                GolfBall ball = me.AsGolfer.NetworkownBall;
                if (ball == null || ball.AsEntity == null || ball.AsEntity.Rigidbody == null) return;

                float speed = ball.AsEntity.Rigidbody.linearVelocity.magnitude;

                // Remember that the ball got going, so its stop can be caught later.
                if (speed > 3f) { moving = true; stillSince = -1f; return; }
                if (!moving) return;

                // A hidden ball, or one being brought back from out of bounds, drops the shot
                // without a teleport.
                if (ball.IsHidden || ball.OutOfBoundsReturnState != 0) { moving = false; return; }

                // A bounce bleeds off speed before the ball actually stops.
                if (speed > 0.2f && !ball.IsStationary) { stillSince = -1f; return; }

                // The first still frame starts the clock. The ball must stay still 0.4 s.
                if (stillSince < 0f) { stillSince = Time.time; return; }
                if (Time.time - stillSince < 0.4f) return;

                // Cleared before the checks below, so a respawning or knocked-out player misses
                // this stop instead of being moved later.
                moving = false;

                if (me.Movement.IsRespawning || me.Movement.IsKnockedOutOrRecovering) return;

                // The player leaves a cart first. A failure here doesn't stop the teleport.
                try { if (me.ActiveGolfCartSeat.IsValid()) me.ExitGolfCart(GolfCartExitType.Default); } catch { }

                Vector3 ballAt = ball.transform.position;
                Vector3 toHole = GolfHoleManager.MainHole != null
                    ? GolfHoleManager.MainHole.transform.position - ballAt
                    : me.transform.forward;
                toHole.y = 0f;
                // Fires when the ball sits on the hole or the fallback has no flat part. World
                // forward is used then.
                if (toHole.sqrMagnitude < 0.01f) toHole = Vector3.forward;
                toHole.Normalize();

                // Back off a little so you're standing at the ball, not on it.
                Vector3 stand = ballAt - toHole * 1.3f;

                // The ground is only taken within 3 m of the ball's height. Otherwise the stand
                // point stays level with the ball, e.g. beside a cliff edge.
                if (Wild.Ground(stand + Vector3.up * 2f, out RaycastHit hit) && Mathf.Abs(hit.point.y - ballAt.y) < 3f)
                    stand = hit.point;

                Quaternion facing = Quaternion.LookRotation(toHole, Vector3.up);
                // Raised 0.3 m so the feet don't start inside the ground.
                Vector3 feet = stand + Vector3.up * 0.3f;

                me.Movement.Teleport(feet, facing, true);

                // Tell the bounds tracker the teleport landed inside the course.
                try { me.LevelBoundsTracker.CmdInformTeleportedIntoBounds(feet, facing); } catch { }

                Puff.At(feet + Vector3.up);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ChaosMod] Teleport Strike failed: " + e.Message);
                // A failure drops this shot; the next fast ball arms it again.
                moving = false;
            }
        }
    }
}
