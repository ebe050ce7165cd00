/*
 * Draws the spawn-advantage block. An editor gets an on/off switch and an item-count slider, a
 * modded client of a modded host gets a read-only summary of the host's effective values, and
 * anyone else gets a warning that the host lacks the mod. Config entries are written only when a
 * value changes.
 */
using UnityEngine;

namespace SuperBattleGolfChaosMod.UI.Sections
{
    public class SpawnAdvantageSection : IMenuSection
    {
        public bool IsVisible => SpawnAdvantage.Enabled != null && SpawnAdvantage.ItemCount != null;

        public void Draw()
        {
            MenuStyles.Header("Spawn advantage");
            if (LobbySync.CanEditGameplaySettings)
            {
                bool enabled = MenuStyles.Switch("Spawn advantage", SpawnAdvantage.Enabled.Value);
                if (enabled != SpawnAdvantage.Enabled.Value)
                    SpawnAdvantage.Enabled.Value = enabled;

                bool wasEnabled = GUI.enabled;
                // The slider greys out from this frame's switch result, and the earlier
                // GUI.enabled is restored afterwards so later controls are unaffected.
                GUI.enabled = enabled;
                GUILayout.Space(6);
                float raw = MenuStyles.Slider("Items", SpawnAdvantage.ItemCount.Value, SpawnAdvantage.MinItems, SpawnAdvantage.MaxItems, 1f,
                    v => Mathf.RoundToInt(v).ToString(), "1", "3");
                // The slider value is rounded to a whole item count; a raw 2.6, for example,
                // stores 3.
                int items = Mathf.RoundToInt(raw);
                if (items != SpawnAdvantage.ItemCount.Value) SpawnAdvantage.ItemCount.Value = items;
                GUI.enabled = wasEnabled;

                GUILayout.Space(4);
                GUILayout.Label("Everyone starts each map with random items. Applies from the next map.", MenuStyles.Hint);
            }
            else if (LobbySync.CurrentRole == LobbySync.Role.ClientHostModded)
            {
                MenuStyles.ValueRow("Spawn advantage",
                    LobbySync.EffectiveSpawnAdvantage ? SpawnAdvantage.Describe(LobbySync.EffectiveSpawnItems) : "OFF");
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
