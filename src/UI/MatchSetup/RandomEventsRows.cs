/*
 * Builds the random-event rows: an interval slider, an All Effects pair that sums up and sets
 * every event, and one pair row per event in a category. The master pair's getter counts enabled
 * events into a three-state value, and its setter writes each event's Enabled entry, the same
 * entries the per-effect rows read, so switching one effect can move the master row into its grey
 * neither state.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SuperBattleGolfChaosMod.UI.MatchSetup
{
    /// <summary>How often a random event starts (seconds); faded while no effect is on.</summary>
    public class RandomEventTimerRows : IMatchSetupRows
    {
        /// <summary>
        /// Unlike the other sliders' tests, this one checks the local RandomEvents state through
        /// DescribeEnabled, not a LobbySync value, and counts as active while that result has a
        /// nonzero length.
        /// </summary>
        public void AddRows(MatchSetupRulesBuilder rows)
        {
            // The timer slider.
            rows.AddSlider(
                "Event Every",
                "A new random event starts every this many seconds, picked from the ones switched" +
                    " on below. Each lasts 30 seconds, so short timers can" +
                    " have several different events at once (the same one never stacks). Every" +
                    " player needs Chaos Mod for these.",
                RandomEvents.MinInterval, RandomEvents.MaxInterval, 1f,
                v => Mathf.RoundToInt(v) + "s",
                () => RandomEvents.Interval.Value,
                v => RandomEvents.Interval.Value = Mathf.RoundToInt(v),
                () => LobbySync.EffectiveEventInterval,
                () => RandomEvents.DescribeEnabled().Length > 0);
        }
    }

    /// <summary>Master On/Off pair — switches every event at once.</summary>
    public class RandomEventMasterRows : IMatchSetupRows
    {
        public void AddRows(MatchSetupRulesBuilder rows)
        {
            // The setter skips events with no Enabled entry and only writes entries that differ;
            // the local getter counts those entry-less events as off.
            rows.AddTriPair(
                "All Effects",
                "Turn every random event effect on or off at once. When only some are on," +
                    " neither is picked. You can still switch single effects below.",
                "On", "Off",
                () => State(e => e.Enabled != null && e.Enabled.Value),
                v => { foreach (var e in RandomEvents.All) if (e.Enabled != null && e.Enabled.Value != v) e.Enabled.Value = v; },
                () => State(e => LobbySync.EffectiveEventEnabled(e.Id)));
        }

        /// <summary>0 = no effect is On, 1 = every one is On, -1 = some of each.</summary>
        private static int State(Func<RandomEvent, bool> isOn)
        {
            // With 5 events, 5 on returns 1, none on returns 0 and 3 on returns -1, which PairRow
            // shows as both buttons grey. An empty list returns 0. An event counted as off
            // locally, such as one with no Enabled entry, keeps the local state from ever reaching
            // 1.
            int n = 0;
            foreach (var e in RandomEvents.All) if (isOn(e)) n++;
            if (n == 0) return 0;
            return n == RandomEvents.All.Count ? 1 : -1;
        }
    }

    /// <summary>One category's effects — one pair row per effect.</summary>
    public class RandomEventEffectRows : IMatchSetupRows
    {
        private readonly EffectCategory category;

        public RandomEventEffectRows(EffectCategory category)
        {
            this.category = category;
        }

        public void AddRows(MatchSetupRulesBuilder rows)
        {
            // The get-local side reads yours; the get-shared side reads the host's.
            foreach (var e in RandomEvents.InCategory(category))
            {
                // Each row's lambdas capture this per-iteration local, so every row keeps its own
                // event.
                RandomEvent ev = e;
                // The shared side asks LobbySync by event Id, so the host's value is matched to
                // this event through its Id.
                rows.AddPair(ev.Name,
                    ev.Subtitle + " for 30 seconds, when it comes up as a random event.",
                    "On", "Off",
                    () => ev.Enabled.Value,
                    v => ev.Enabled.Value = v,
                    () => LobbySync.EffectiveEventEnabled(ev.Id));
            }
        }
    }
}
