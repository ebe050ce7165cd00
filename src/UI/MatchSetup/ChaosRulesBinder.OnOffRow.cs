using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SuperBattleGolfChaosMod.UI.MatchSetup
{
    public partial class ChaosRulesBinder
    {
        /// <summary>On/Off row bound to two booleans: local (you) and shared-effective (host's).</summary>
        public class OnOffRow : Row
        {
            public DropdownOption Dropdown;
            public Func<bool> GetLocal;
            public Func<bool> GetShared;

            public override void Refresh(bool canEdit)
            {
                // Value 0 = On, 1 = Off.
                bool shown = canEdit ? GetLocal() : GetShared();
                // The dropdown lists On before Off, so true maps to 0.
                int desired = shown ? 0 : 1;
                // Sets the value without notify so the refresh does not fire the change handler
                // and write the shown value back onto your setting.
                if (Dropdown.value != desired) Dropdown.valueWithoutNotify = desired;

                // Faded while it's off: it has no effect then.
                float alpha = shown ? 1f : FadedAlpha;
                SetAlpha(Dropdown.captionText, alpha);
                SetAlpha(Label, alpha);
            }
        }
    }
}
