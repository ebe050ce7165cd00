/*
 * Shows the chaos preset as a four-button choice to a player who can edit gameplay settings, and
 * applies the picked preset. Other players see the preset name read-only. The current preset is
 * matched against local settings for an editor and against shared settings otherwise, and its
 * description is always shown.
 */
using HoleSizeMod;
using UnityEngine;

namespace SuperBattleGolfChaosMod.UI.Sections
{
    public class ChaosPresetSection : IMenuSection
    {
        private static readonly string[] Buttons = { "OFF", "MILD", "SPICY", "CHAOS" };

        public bool IsVisible => Plugin.Enabled != null && WanderingHole.Enabled != null;

        public void Draw()
        {
            MenuStyles.Header("Chaos preset");
            int current = LobbySync.CanEditGameplaySettings
                ? ChaosPresets.Match(ChaosPresets.Local())
                : ChaosPresets.Match(ChaosPresets.Shared());

            if (LobbySync.CanEditGameplaySettings)
            {
                // Button indexes sit one below ChaosPresets' numbering: button 0 (OFF) is preset
                // 1, so values are shifted by one each way.
                int picked = MenuStyles.Choice("Preset", current - 1, Buttons);
                if (picked != current - 1)
                    ChaosPresets.Apply(picked + 1);
            }
            else
            {
                MenuStyles.ValueRow("Preset", ChaosPresets.Names[current]);
            }

            GUILayout.Label(ChaosPresets.Describe(current), MenuStyles.Hint);
        }
    }
}
