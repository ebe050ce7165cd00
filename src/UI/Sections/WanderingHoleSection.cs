/*
 * Draws the wandering-hole part of the mod's menu. Whoever may edit gameplay settings gets an
 * on/off switch plus radius and hop-interval sliders that write straight into WanderingHole's
 * settings. A client whose host runs the mod sees the host's effective values from LobbySync and
 * cannot edit them. Any other client gets a warning instead.
 */
using UnityEngine;

namespace SuperBattleGolfChaosMod.UI.Sections
{
    public class WanderingHoleSection : IMenuSection
    {
        /// <summary>
        /// Only Enabled is checked here, but Draw also reads Radius and Interval.
        /// </summary>
        public bool IsVisible => WanderingHole.Enabled != null;

        public void Draw()
        {
            MenuStyles.Header("Wandering hole");
            if (LobbySync.CanEditGameplaySettings)
            {
                bool enabled = MenuStyles.Switch("Wandering hole", WanderingHole.Enabled.Value);
                if (enabled != WanderingHole.Enabled.Value)
                    WanderingHole.Enabled.Value = enabled;

                // GUI.enabled follows the switch's returned value, not the stored setting, so the
                // sliders unlock on the same frame the switch is flipped.
                bool wasEnabled = GUI.enabled;
                // Both the radius and interval sliders sit inside this disabled block. GUI.enabled
                // is restored after the second one.
                GUI.enabled = enabled;
                GUILayout.Space(6);
                float rawRadius = MenuStyles.Slider("Radius", WanderingHole.Radius.Value,
                    WanderingHole.MinRadius, WanderingHole.MaxRadius, 1f,
                    v => Mathf.RoundToInt(v) + "m",
                    "3m", "15m");
                // Rounded to whole metres, from 3 to 15.
                int radius = Mathf.RoundToInt(rawRadius);
                // The rounded values are compared, so a drag that stays within one whole metre,
                // such as 7.2 to 7.4 (both round to 7), makes no write.
                if (radius != WanderingHole.Radius.Value) WanderingHole.Radius.Value = radius;
                GUILayout.Space(6);
                float rawInterval = MenuStyles.Slider("Hop every", WanderingHole.Interval.Value,
                    WanderingHole.MinInterval, WanderingHole.MaxInterval, 1f,
                    v => Mathf.RoundToInt(v) + "s",
                    "5s", "30s");
                // Rounded to whole seconds, from 5 to 30.
                int interval = Mathf.RoundToInt(rawInterval);
                // Like the radius, the interval is written only when its rounded value changes; a
                // drag from 12.4 to 12.6 moves it from 12 to 13 and writes once.
                if (interval != WanderingHole.Interval.Value) WanderingHole.Interval.Value = interval;
                GUI.enabled = wasEnabled;

                GUILayout.Space(4);
                GUILayout.Label("The hole hops around the green (holes max 5x). Everyone needs Chaos Mod. Applies from the next hole.", MenuStyles.Hint);
            }
            else if (LobbySync.CurrentRole == LobbySync.Role.ClientHostModded)
            {
                // Describe gets the values LobbySync reports as effective, not this machine's own
                // settings, so a client shows what the host runs.
                MenuStyles.ValueRow("Wandering hole",
                    LobbySync.EffectiveWandering ? WanderingHole.Describe(LobbySync.EffectiveWanderRadius, LobbySync.EffectiveWanderInterval) : "OFF");
                GUILayout.Space(4);
                GUILayout.Label("Set by the host.", MenuStyles.Hint);
            }
            else
            {
                GUILayout.Label("The host doesn't have Chaos Mod.", MenuStyles.Warn);
            }
        }
    }
}
