/*
 * Draws the random-events block. An editor gets an interval slider rounded to whole seconds, an
 * All Effects master switch, and one switch per event grouped under category titles in
 * CategoryOrder. Each entry is written only on a change. A modded client of a modded host sees the
 * settings read-only, and other clients see a warning. Every role then sees the events happening
 * now, if there are any.
 */
using UnityEngine;

namespace SuperBattleGolfChaosMod.UI.Sections
{
    public class RandomEventsSection : IMenuSection
    {
        public bool IsVisible => RandomEvents.Interval != null;

        public void Draw()
        {
            MenuStyles.Header("Random events");
            if (LobbySync.CanEditGameplaySettings)
            {
                float raw = MenuStyles.Slider("Event every", RandomEvents.Interval.Value, RandomEvents.MinInterval, RandomEvents.MaxInterval, 1f,
                    v => Mathf.RoundToInt(v) + "s", "10s", "60s");
                int interval = Mathf.RoundToInt(raw);
                if (interval != RandomEvents.Interval.Value)
                    RandomEvents.Interval.Value = interval;
                GUILayout.Space(4);

                // The master switch shows as on only when every event is enabled; with no events
                // at all it stays on.
                bool allOn = true;
                foreach (RandomEvent evt in RandomEvents.All)
                    if (!evt.Enabled.Value) { allOn = false; break; }
                bool everything = MenuStyles.Switch("All Effects", allOn);
                if (everything != allOn)
                {
                    // Turning the master switch on from a mixed state enables every event. Turning
                    // it off is only possible when all are on, and it disables them all.
                    foreach (RandomEvent evt in RandomEvents.All)
                        if (evt.Enabled.Value != everything)
                            evt.Enabled.Value = everything;
                }

                foreach (EffectCategory category in RandomEvents.CategoryOrder)
                {
                    GUILayout.Space(6);
                    GUILayout.Label(RandomEvents.CategoryTitle(category), MenuStyles.Hint);
                    foreach (RandomEvent evt in RandomEvents.InCategory(category))
                    {
                        bool on = MenuStyles.Switch(evt.Name, evt.Enabled.Value);
                        if (on != evt.Enabled.Value)
                            evt.Enabled.Value = on;
                    }
                }

                GUILayout.Label("A random switched-on event starts on this timer and lasts 30s, so short timers can overlap different events (never the same one twice). Everyone needs Chaos Mod.", MenuStyles.Hint);
            }
            else if (LobbySync.CurrentRole == LobbySync.Role.ClientHostModded)
            {
                string enabled = RandomEvents.DescribeEnabled();
                // An empty DescribeEnabled result shows as OFF. Otherwise the host's interval is
                // shown, with the enabled list below it as a hint.
                MenuStyles.ValueRow("Random events",
                    enabled.Length == 0 ? "OFF" : $"Every {LobbySync.EffectiveEventInterval}s");
                if (enabled.Length > 0)
                    GUILayout.Label(enabled, MenuStyles.Hint);
                GUILayout.Label("Set by the host.", MenuStyles.Hint);
            }
            else
            {
                GUILayout.Label("The host doesn't have Chaos Mod.", MenuStyles.Warn);
            }

            string active = RandomEvents.DescribeActive();
            if (active.Length > 0)
                MenuStyles.ValueRow("Happening now", active, MenuStyles.Ok);
        }
    }
}
