using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SuperBattleGolfChaosMod.UI.MatchSetup
{
    public partial class ChaosRulesBinder
    {
        /// <summary>Row with a non-On/Off dropdown (wind mode, variable holes).</summary>
        public class ChoiceRow : Row
        {
            /// <summary>Fade the caption and label when the first option is showing.</summary>
            public bool FadeFirst = true;
            public DropdownOption Dropdown;
            public Func<int> GetLocal;
            public Func<int> GetShared;

            public override void Refresh(bool canEdit)
            {
                int v = canEdit ? GetLocal() : GetShared();
                // The index is not range-checked; a getter must return a value inside the option
                // list.
                if (Dropdown.value != v) Dropdown.valueWithoutNotify = v;
                // Redraws the caption, because setting the value without notify may leave the
                // caption showing the old option.
                Dropdown.Dropdown.RefreshShownValue();

                // The first option means "has no effect".
                bool faded = FadeFirst && v == 0;
                SetAlpha(Dropdown.captionText, faded ? FadedAlpha : 1f);
                SetAlpha(Label, faded ? FadedAlpha : 1f);
            }
        }
    }
}
