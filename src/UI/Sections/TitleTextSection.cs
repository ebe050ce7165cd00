/*
 * Draws one switch for the title text. When it is toggled, the new value is stored first and only
 * then is ApplyTitleTextVisibility called.
 */
using UnityEngine;

namespace SuperBattleGolfChaosMod.UI.Sections
{
    public class TitleTextSection : IMenuSection
    {
        public bool IsVisible => StartUpName.ShowTitleText != null;

        public void Draw()
        {
            MenuStyles.Header("Display");
            bool show = MenuStyles.Switch("Show \"Chaos Mod\" title text", StartUpName.ShowTitleText.Value);
            if (show != StartUpName.ShowTitleText.Value)
            {
                StartUpName.ShowTitleText.Value = show;
                StartUpName.ApplyTitleTextVisibility();
            }
        }
    }
}
