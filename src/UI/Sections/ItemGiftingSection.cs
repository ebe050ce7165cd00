/*
 * Draws the item-gifting part of the mod's menu: whoever may edit gameplay settings gets a switch
 * and an interval slider that write straight into ItemGifting's settings, a client whose host has
 * the mod sees the host's values from LobbySync without editing them, and anyone else sees a
 * warning.
 */
using UnityEngine;

namespace SuperBattleGolfChaosMod.UI.Sections
{
    public class ItemGiftingSection : IMenuSection
    {
        /// <summary>
        /// Draw reads both Enabled and Interval through .Value, so the section stays hidden until
        /// both exist; drawing with either one null would throw a NullReferenceException.
        /// </summary>
        public bool IsVisible => ItemGifting.Enabled != null && ItemGifting.Interval != null;

        public void Draw()
        {
            MenuStyles.Header("Item gifting");
            if (LobbySync.CanEditGameplaySettings)
            {
                bool enabled = MenuStyles.Switch("Item gifting", ItemGifting.Enabled.Value);
                // The setting is written only when the switch's result differs from the stored
                // value, so redrawing every frame makes no write while nothing changes.
                if (enabled != ItemGifting.Enabled.Value)
                    ItemGifting.Enabled.Value = enabled;

                bool wasEnabled = GUI.enabled;
                // Only the slider is disabled, so the switch itself stays clickable.
                GUI.enabled = enabled;
                GUILayout.Space(6);
                float raw = MenuStyles.Slider("Gift every", ItemGifting.Interval.Value, ItemGifting.MinInterval, ItemGifting.MaxInterval, 1f,
                    v => Mathf.RoundToInt(v) + "s", "1s", "15s");
                // Whole seconds from 1 to 15. A drag to 7.4 stores 7.
                int interval = Mathf.RoundToInt(raw);
                if (interval != ItemGifting.Interval.Value) ItemGifting.Interval.Value = interval;
                // The saved GUI.enabled is restored rather than set to true, so a disabled state
                // from an outer caller still holds for the controls drawn after.
                GUI.enabled = wasEnabled;

                GUILayout.Space(4);
                GUILayout.Label("Everyone with a free slot gets a random item this often.", MenuStyles.Hint);
            }
            else if (LobbySync.CurrentRole == LobbySync.Role.ClientHostModded)
            {
                MenuStyles.ValueRow("Item gifting",
                    LobbySync.EffectiveItemGifting ? ItemGifting.Describe(LobbySync.EffectiveGiftInterval) : "OFF");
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
