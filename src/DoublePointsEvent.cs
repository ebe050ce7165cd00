/*
 * Double Points catch-up event. Begin clears Multiplier, and on the server it gives every player
 * who is not tied at the top a multiplier of 1 + Favor. CatchUpScorePatch reads On and Multiplier
 * when a player scores to add the bonus. End clears both.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    public class DoublePointsEvent : RandomEvent
    {
        // Each trailing player's score multiplier, taken at the start.
        public static readonly Dictionary<ulong, float> Multiplier = new Dictionary<ulong, float>();

        public static bool On;

        /// <summary>
        /// Favor is clamped to 0..1, so the multiplier runs from 1 to 2; a favor of 0.5 gives 1.5x.
        /// </summary>
        public static float MultFor(float favor)
        {
            return 1f + Mathf.Clamp01(favor);
        }

        public override string Id => "DoublePoints";
        public override string Name => "Double Points";
        public override string Banner => "DOUBLE POINTS!";
        public override string Subtitle => "Score now for bonus points";

        public override string SubtitleFor()
        {
            float favor = Standing.Favor(Standing.LocalGuid(), out bool first);
            if (first) return Standing.NotYou;

            float m = MultFor(favor);
            // A multiplier of 2 reads as DOUBLE. Other values are shown with at most one decimal,
            // so 1.5 prints as "1.5x" and 1.333 as "1.3x".
            return Mathf.Approximately(m, 2f) ? "Sink your ball now for DOUBLE points!"
                                              : "Sink your ball now for " + m.ToString("0.#") + "x points!";
        }

        public override void Begin()
        {
            On = true;
            // The table is cleared before the server check, so clients only set On and keep no
            // entries.
            Multiplier.Clear();

            if (!Mirror.NetworkServer.active) return;

            foreach (var s in CourseManager.PlayerStates)
            {
                float favor = Standing.Favor(s.playerGuid, out bool first);
                // Leaders get no entry, so they receive no bonus.
                if (!first) Multiplier[s.playerGuid] = MultFor(favor);
            }
        }

        public override void End()
        {
            On = false;
            Multiplier.Clear();
        }
    }
}
