using HarmonyLib;
using Mirror;
using System.Collections.Generic;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    /// <summary>
    /// Bounty: knocking out whoever is in the lead scores Points. The leader is read at each knockout,
    /// so the bounty follows the lead around the course.
    /// </summary>
    public class BountyEvent : RandomEvent
    {
        public const int Points = 40;
        public static bool On;

        public override string Id { get { return "Bounty"; } }
        public override string Name { get { return "Bounty"; } }
        public override string Banner { get { return "BOUNTY!"; } }
        public override string Subtitle { get { return "Knock out the leader for " + Points + " points"; } }
        public override string SubtitleFor()
        {
            var me = Wild.Me();
            // Works with several tied leaders: any of them counts as the leader.
            if (me != null && me.PlayerId != null && Arcade.Leaders().Contains(me.PlayerId.Guid))
                return "You're the leader. Everyone's after you";
            return Subtitle;
        }

        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }

    /// <summary>
    /// Dodge Ball: knocking a player out with your ball scores Points.
    /// Scoring lives in ArcadeKnockoutPatch.
    /// </summary>
    public class DodgeBallEvent : RandomEvent
    {
        public const int Points = 30;
        public static bool On;

        public override string Id { get { return "DodgeBall"; } }
        public override string Name { get { return "Dodge Ball"; } }
        public override string Banner { get { return "DODGE BALL!"; } }
        public override string Subtitle { get { return "Hit a player with your ball for " + Points + " points"; } }

        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }

    /// <summary>
    /// Awards the knockout points of Bounty, Dodge Ball and Hide and Seek on the server, to the player
    /// responsible for the knockout, at most once per victim per second.
    /// </summary>
    [HarmonyPatch(typeof(PlayerMovement), "InformKnockedOutInternal")]
    static class ArcadeKnockoutPatch
    {
        /// <summary>
        /// Keyed by victim guid and never pruned, so it holds one entry per player knocked out.
        /// </summary>
        static readonly Dictionary<ulong, float> last = new Dictionary<ulong, float>();              // one knockout, one award

        [HarmonyPostfix]
        static void Postfix(PlayerMovement __instance, PlayerInfo responsiblePlayer, KnockoutType knockoutType)
        {
            try
            {
                // Scores only on the server, and only while one of the three scoring events is
                // running.
                if (!NetworkServer.active || !BountyEvent.On && !DodgeBallEvent.On && !HideAndSeekEvent.On) return;

                PlayerInfo victim = __instance != null ? __instance.PlayerInfo : null;
                // Knocking yourself out scores nothing.
                if (victim == null || victim.PlayerId == null || responsiblePlayer == null || responsiblePlayer == victim) return;

                float previous;
                // Knockouts of the same victim less than 1 s apart award only once.
                if (last.TryGetValue(victim.PlayerId.Guid, out previous) && Time.time - previous < 1f) return;  // one knockout, one award
                last[victim.PlayerId.Guid] = Time.time;

                // The leader is read at knockout time; several events can award for the same
                // knockout.
                if (BountyEvent.On && Arcade.Leaders().Contains(victim.PlayerId.Guid))
                    Arcade.Award(responsiblePlayer, BountyEvent.Points, "Bounty");
                bool byBall = DodgeBallEvent.On
                    && (knockoutType == KnockoutType.GolfBall || knockoutType == KnockoutType.GolfBallBounce || knockoutType == KnockoutType.GolfBallImpact);
                if (byBall)
                    Arcade.Award(responsiblePlayer, DodgeBallEvent.Points, "Dodge Ball");
                if (HideAndSeekEvent.On)
                    Arcade.Award(responsiblePlayer, HideAndSeekEvent.Points, "Hide and Seek");
            }
            catch (System.Exception e) { Debug.LogWarning("[ChaosMod] Knockout points failed: " + e.Message); }
        }
    }
}
