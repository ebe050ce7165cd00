using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SuperBattleGolfChaosMod.UI.MatchSetup
{
    public partial class ChaosRulesBinder
    {
        /// <summary>Slider row bound to one local setting and one shared-effective setting.</summary>
        public class SliderRow : Row
        {
            public SliderOption Slider;
            public float Step;
            public Func<float, string> Format;
            public Func<float> GetLocal;
            public Func<float> GetShared;
            public Func<bool> ActiveWhen;

            public override void Refresh(bool canEdit)
            {
                float v = canEdit ? GetLocal() : GetShared();
                // Snaps to the step before showing, e.g. a stored 2.6 with step 0.25 shows as 2.5;
                // the stored setting is left as it is.
                v = Mathf.Round(v / Step) * Step;
                // An approximate compare stops float noise from rewriting the slider every quarter
                // second.
                if (!Mathf.Approximately(Slider.value, v))
                {
                    Slider.valueWithoutNotify = v;
                }
                Slider.SetValueText(Format(v));

                bool active = ActiveWhen == null || ActiveWhen();
                SetAlpha(Slider.label, active ? 1f : FadedAlpha);
                SetAlpha(Label, active ? 1f : FadedAlpha);
                // Only someone who can edit drags it, and an inactive slider not even the host,
                // since it has no effect then.
                Slider.Slider.interactable = active && canEdit;
            }
        }
    }
}
