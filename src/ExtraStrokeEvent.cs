using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    public class ExtraStrokeEvent : RandomEvent
    {
        // Whoever's behind gets one to three free shots, more the further back
        // they are. The count is taken up front so it holds even if everyone's
        // standings shuffle while they're still playing.
        public static readonly Dictionary<ulong, int> FreeShots = new Dictionary<ulong, int>();

        public static bool On;

        /// <summary>
        /// Favor 0.1 gives 1, 0.34 gives 2, and 0.7 up to 1.0 gives 3. It is never less than 1.
        /// </summary>
        public static int ShotsFor(float favor)
        {
            return Mathf.Clamp(Mathf.CeilToInt(favor * 3f), 1, 3);
        }

        public override string Id => "ExtraStroke";
        public override string Name => "Extra Stroke";
        public override string Banner => "EXTRA STROKE!";
        public override string Subtitle => "Free shots for whoever's behind";

        /// <summary>
        /// Worked out on each machine from local standings, so it only shows what the server should
        /// grant.
        /// </summary>
        public override string SubtitleFor()
        {
            float favor = Standing.Favor(Standing.LocalGuid(), out bool first);
            if (first) return Standing.NotYou;

            int n = ShotsFor(favor);
            return n == 1 ? "Your next shot is free (no stroke)"
                          : "Your next " + n + " shots are free (no strokes)";
        }

        public override void Begin()
        {
            On = true;
            FreeShots.Clear();

            // Only the server fills the table. Elsewhere it stays empty, so the patch below does
            // nothing.
            if (!Mirror.NetworkServer.active) return;

            foreach (var s in CourseManager.PlayerStates)
            {
                float favor = Standing.Favor(s.playerGuid, out bool first);
                if (!first) FreeShots[s.playerGuid] = ShotsFor(favor);
            }
        }

        public override void End()
        {
            On = false;
            FreeShots.Clear();
        }
    }

    // One less stroke for your next shot or few: the stroke a hit of your own
    // ball just counted is taken back off the player's standing.
    [HarmonyPatch(typeof(CourseManager), "OnServerPlayerHitOwnBall")]
    internal static class ExtraStrokePatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerGolfer hitter)
        {
            // Players with no entry, or none left, pay strokes as usual.
            if (!ExtraStrokeEvent.On || hitter == null || hitter.PlayerInfo == null || hitter.PlayerInfo.PlayerId == null) return;

            ulong guid = hitter.PlayerInfo.PlayerId.Guid;
            if (!ExtraStrokeEvent.FreeShots.TryGetValue(guid, out int left) || left <= 0) return;

            if (!Standing.TryIndex(guid, out int index)) return;

            var state = CourseManager.PlayerStates[index];

            // Never below zero.
            if (state.matchStrokes <= 0) return;

            state.matchStrokes--;
            // The course total drops too, floored at 0.
            state.courseStrokes = Mathf.Max(0, state.courseStrokes - 1);
            CourseManager.PlayerStates[index] = state;

            // At zero, later hits count normally until End clears the table.
            ExtraStrokeEvent.FreeShots[guid] = left - 1;

            Debug.Log("[ChaosMod] Extra Stroke: free shot for " + hitter.PlayerInfo.name + " (" + (left - 1) + " left)");
        }
    }
}
