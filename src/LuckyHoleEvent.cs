/*
 * Lucky Hole event, plus a scoring patch on CourseManager.InformPlayerScoredInternal that applies
 * both Lucky Hole and Double Points on the server. Begin marks every player not tied at the top.
 * The prefix runs before the game records the score and cuts that player's hole strokes to one,
 * once, because the guid is removed from Lucky. If Double Points gives the player more than 1x,
 * the prefix also snapshots their scores into __state. The postfix compares matchScore after the
 * original method ran and adds the bonus on top.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    public class LuckyHoleEvent : RandomEvent
    {
        // Sink it and it counts as a hole-in-one. Taken at the start, so it holds
        // even if the standings shuffle while everyone's still playing.
        public static readonly HashSet<ulong> Lucky = new HashSet<ulong>();

        public static bool On;

        public override string Id => "LuckyHole";
        public override string Name => "Lucky Hole";
        public override string Banner => "LUCKY HOLE!";
        public override string Subtitle => "Sink it now and it counts as a hole-in-one";

        public override string SubtitleFor()
        {
            // Only the first flag is used here; the favor value is discarded.
            Standing.Favor(Standing.LocalGuid(), out bool first);
            return first ? Standing.NotYou : "Sink your ball now and it counts as a hole-in-one!";
        }

        public override void Begin()
        {
            On = true;
            // The set is cleared before the server check, so clients hold no entries.
            Lucky.Clear();

            if (!Mirror.NetworkServer.active) return;

            foreach (var s in CourseManager.PlayerStates)
            {
                Standing.Favor(s.playerGuid, out bool first);
                if (!first) Lucky.Add(s.playerGuid);
            }
        }

        public override void End()
        {
            On = false;
            Lucky.Clear();
        }
    }

    [HarmonyPatch(typeof(CourseManager), "InformPlayerScoredInternal")]
    internal static class CatchUpScorePatch
    {
        /// <summary>
        /// Carries the snapshot from the prefix to the postfix through Harmony's __state. The
        /// default value, with Track false, makes the postfix do nothing.
        /// </summary>
        private struct Before
        {
            public bool Track;
            public ulong Guid;
            public int Course;
            public int Match;
        }

        [HarmonyPrefix]
        private static void Prefix(PlayerGolfer playerAsGolfer, out Before __state)
        {
            // As an out parameter, __state must be assigned on every path, including the early
            // returns.
            __state = default;

            try
            {
                if (!Mirror.NetworkServer.active || playerAsGolfer == null || playerAsGolfer.PlayerInfo == null || playerAsGolfer.PlayerInfo.PlayerId == null) return;

                ulong guid = playerAsGolfer.PlayerInfo.PlayerId.Guid;
                if (!Standing.TryIndex(guid, out int index)) return;

                // A hole-in-one: this hole's strokes drop to one, and the course
                // total loses the same number.
                if (LuckyHoleEvent.On && LuckyHoleEvent.Lucky.Remove(guid))
                {
                    var lucky = CourseManager.PlayerStates[index];

                    // For example, a player with matchStrokes 4 and courseStrokes 20 ends with 1
                    // and 17. At 1 stroke or fewer nothing changes, but the guid has still been
                    // used up.
                    if (lucky.matchStrokes > 1)
                    {
                        lucky.courseStrokes = Mathf.Max(0, lucky.courseStrokes - (lucky.matchStrokes - 1));
                        lucky.matchStrokes = 1;
                        CourseManager.PlayerStates[index] = lucky;
                    }

                    Debug.Log("[ChaosMod] Lucky Hole: " + playerAsGolfer.PlayerInfo.name + " gets a hole-in-one");
                }

                // A snapshot is only taken when there is a real bonus to add.
                if (DoublePointsEvent.On && DoublePointsEvent.Multiplier.TryGetValue(guid, out float mult) && mult > 1f)
                {
                    var state = CourseManager.PlayerStates[index];
                    __state = new Before { Track = true, Guid = guid, Course = state.courseScore, Match = state.matchScore };
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[ChaosMod] Catch-up scoring failed: " + e.Message);
            }
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerGolfer playerAsGolfer, Before __state)
        {
            if (!__state.Track) return;

            try
            {
                if (!Standing.TryIndex(__state.Guid, out int index)) return;
                // The multiplier may already be gone, for example if End ran or the bonus was
                // paid, and then the score is left alone.
                if (!DoublePointsEvent.Multiplier.TryGetValue(__state.Guid, out float mult)) return;

                var state = CourseManager.PlayerStates[index];
                // This is the points the original method gave for this score. Match 10 rising to
                // 16 is 6 extra, and at 1.5x that adds 3, for 19 in total.
                int extra = state.matchScore - __state.Match;
                if (extra <= 0) return;

                // Mathf.RoundToInt rounds halves to even, so 1 extra point at 1.5x gives 0.5,
                // which rounds to 0 and adds no bonus.
                int bonus = Mathf.RoundToInt(extra * (mult - 1f));
                if (bonus <= 0) return;

                state.matchScore += bonus;
                state.courseScore += bonus;
                CourseManager.PlayerStates[index] = state;

                // Removing the entry limits the bonus to the player's first qualifying score.
                DoublePointsEvent.Multiplier.Remove(__state.Guid);

                try { playerAsGolfer.PlayerInfo.RpcPopUp(PlayerTextPopupType.ScoreChange, bonus); } catch { }

                Debug.Log("[ChaosMod] Double Points: +" + bonus + " bonus to " + playerAsGolfer.PlayerInfo.name);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[ChaosMod] Double Points failed: " + e.Message);
            }
        }
    }
}
