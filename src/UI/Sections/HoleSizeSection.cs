/*
 * Draws the Variable Holes part of the mod's own menu with GUILayout, in one of three forms:
 * editable controls when LobbySync allows editing, a read-only summary when the role is
 * ClientHostModded, or a warning otherwise. The editable form uses the same four-way encoding of
 * Enabled, Random and Limited as the MATCH SETUP dropdown and writes config entries directly once
 * the user picks something new.
 */
using System;
using UnityEngine;

namespace SuperBattleGolfChaosMod.UI.Sections
{
    /// <summary>Variable-holes size slider (~0.25-15x; one tick left = ball-sized).</summary>
    public class HoleSizeSection : IMenuSection
    {
        // Same steps as the MATCH SETUP slider: 0.25-15x, all the way left = ball sized.
        private const float MinScale = 0.25f;
        /// <summary>
        /// The right end of the slider is labelled from this value, so 15 reads "15x".
        /// </summary>
        private const float MaxScale = 15f;
        private const float Step = 0.25f;

        /// <summary>
        /// Draw dereferences both entries without null checks, so the section stays hidden until
        /// they exist.
        /// </summary>
        public bool IsVisible => HoleSizeMod.Plugin.Enabled != null && HoleSizeMod.Plugin.HoleScale != null;

        public void Draw()
        {
            MenuStyles.Header("Variable holes");

            if (LobbySync.CanEditGameplaySettings)
            {
                DrawEditable();
                return;
            }

            if (LobbySync.CurrentRole == LobbySync.Role.ClientHostModded)
            {
                string state = !LobbySync.EffectiveHolesEnabled ? "OFF"
                    : !LobbySync.EffectiveHolesRandom ? "ON"
                    : LobbySync.EffectiveHolesLimited ? "LIMITED" : "RANDOM";
                MenuStyles.ValueRow("Variable holes", state);
                // In the random modes the fixed scale doesn't apply, so the size of the current
                // hole is shown instead, with up to two decimals.
                MenuStyles.ValueRow("Hole size", LobbySync.EffectiveHolesRandom
                    ? "Random (this hole: " + HoleSizeMod.Plugin.Describe(HoleSizeMod.Plugin.CurrentHoleScale, "0.##") + ")"
                    : HoleSizeMod.Plugin.Describe(LobbySync.EffectiveHoleScale, "0.00"));
                GUILayout.Space(4f);
                GUILayout.Label("Set by the host. Only the host can change these.", MenuStyles.Hint);
                return;
            }

            // Reached when the player can't edit and the role isn't ClientHostModded.
            GUILayout.Label("The host doesn't have Chaos Mod, so Variable Holes is off for this game.", MenuStyles.Warn);
        }

        private void DrawEditable()
        {
            // Four-way choice: off / fixed / random / limited.
            int mode = !HoleSizeMod.Plugin.Enabled.Value ? 0
                : !HoleSizeMod.Plugin.Random.Value ? 1
                : HoleSizeMod.Plugin.Limited.Value ? 3 : 2;
            // Writes only when the pick changes, so redrawing every frame doesn't rewrite the
            // config entries.
            int picked = MenuStyles.Choice("Variable holes", mode, new[] { "OFF", "ON", "RANDOM", "LIMITED" });
            if (picked != mode)
            {
                HoleSizeMod.Plugin.Enabled.Value = picked != 0;
                HoleSizeMod.Plugin.Random.Value = picked >= 2;
                HoleSizeMod.Plugin.Limited.Value = picked == 3;
            }

            // Uses the new pick rather than the stored mode, so the slider unlocks in the same
            // frame the user picks ON.
            bool showSlider = picked == 1;          // the fixed-size slider only applies to ON
            // GUI.enabled is global IMGUI state; it is saved here and restored after the slider so
            // the controls below aren't left disabled.
            bool previous = GUI.enabled;
            GUI.enabled = showSlider;
            GUILayout.Space(6f);
            float scale = MenuStyles.Slider("Hole size", HoleSizeMod.Plugin.HoleScale.Value,
                MinScale, MaxScale, Step,
                v => HoleSizeMod.Plugin.Describe(v, "0.00"),
                "Ball sized", MaxScale + "x");
            // The approximate compare keeps float noise from rewriting the entry every frame.
            if (!Mathf.Approximately(scale, HoleSizeMod.Plugin.HoleScale.Value))
            {
                HoleSizeMod.Plugin.HoleScale.Value = scale;
            }
            GUI.enabled = previous;

            GUILayout.Space(4f);
            GUILayout.Label(
                LobbySync.CurrentRole == LobbySync.Role.Host
                    ? "1x is normal size; all the way left is ball sized. RANDOM gives every hole its own size; LIMITED does the same up to 5x. You're the host: everyone with Chaos Mod uses these settings. Changes apply to the next hole."
                    : "1x is normal size; all the way left is ball sized. RANDOM gives every hole its own size; LIMITED does the same up to 5x. Changes apply to the next hole that loads. When you host, everyone uses your settings.",
                MenuStyles.Hint);
        }
    }
}
