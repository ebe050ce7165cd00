/*
 * Draws the changing-winds block in one of three ways, depending on lobby role. A player who can
 * edit gameplay settings gets a chaos-wind switch, an OFF/ON/RANDOM choice and an interval slider.
 * Each control writes to its ChangingWinds entry only when its value differs. A modded client of a
 * modded host sees read-only values from LobbySync's effective settings, and anyone else sees a
 * warning that the host lacks the mod.
 */
using UnityEngine;

namespace SuperBattleGolfChaosMod.UI.Sections
{
    public class ChangingWindsSection : IMenuSection
    {
        public bool IsVisible => ChangingWinds.Mode != null && ChangingWinds.Interval != null;

        private const int ChaosWindMinKmh = 50;
        private const int ChaosWindMaxKmh = 150;

        private static readonly string[] Options = { "OFF", "ON", "RANDOM" };

        public void Draw()
        {
            MenuStyles.Header("Changing winds");
            if (LobbySync.CanEditGameplaySettings)
            {
                bool chaos = MenuStyles.Switch($"Chaos wind ({ChaosWindMinKmh}-{ChaosWindMaxKmh} km/h)", ChangingWinds.ChaosWind.Value);
                if (chaos != ChangingWinds.ChaosWind.Value)
                    ChangingWinds.ChaosWind.Value = chaos;
                GUILayout.Space(4);

                // Choice works on indexes, so the mode is cast to int and back; Options must stay
                // in the same order as the enum values.
                int current = (int)ChangingWinds.Mode.Value;
                int picked = MenuStyles.Choice("Changing winds", current, Options);
                if (picked != current) ChangingWinds.Mode.Value = (ChangingWinds.WindMode)picked;

                bool wasEnabled = GUI.enabled;
                // The check uses picked rather than the stored mode, so the slider greys out in
                // the same frame the choice changes.
                GUI.enabled = picked == (int)ChangingWinds.WindMode.On;
                GUILayout.Space(6);
                float rawInterval = MenuStyles.Slider("Change every", ChangingWinds.Interval.Value, ChangingWinds.MinInterval, ChangingWinds.MaxInterval, 1f,
                    v => Mathf.RoundToInt(v) + "s", "1s", "5s");
                // The slider returns a float, so the interval is rounded to whole seconds; a raw
                // 3.4, for example, stores 3.
                int interval = Mathf.RoundToInt(rawInterval);
                if (interval != ChangingWinds.Interval.Value) ChangingWinds.Interval.Value = interval;
                GUI.enabled = wasEnabled;

                GUILayout.Space(4);
                GUILayout.Label("The wind gets a new direction and speed, inside the range of the game's Wind setting (or Chaos wind when it's on). RANDOM changes after 1-5 seconds each time.", MenuStyles.Hint);
            }
            else if (LobbySync.CurrentRole == LobbySync.Role.ClientHostModded)
            {
                var mode = LobbySync.EffectiveWindMode;
                MenuStyles.ValueRow("Chaos wind", LobbySync.EffectiveChaosWind ? "ON" : "OFF");
                MenuStyles.ValueRow("Changing winds", mode == ChangingWinds.WindMode.Off ? "OFF" : ChangingWinds.Describe(mode, LobbySync.EffectiveWindInterval));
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
