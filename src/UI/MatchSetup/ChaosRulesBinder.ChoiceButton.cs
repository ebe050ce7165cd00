using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SuperBattleGolfChaosMod.UI.MatchSetup
{
    public partial class ChaosRulesBinder
    {
        /// <summary>
        /// One of the two buttons of a pair row: purple when picked, near-white when not.
        /// </summary>
        public class ChoiceButton
        {
            public Button Button;
            public Image Image;
            public TMP_Text Text;

            /// <summary>
            /// Picked fill and unpicked text share the same purple, so the unpicked text reads as a
            /// faded version of the picked button.
            /// </summary>
            private static readonly Color Picked = new Color(0.40f, 0.20f, 0.60f, 1f);
            private static readonly Color Unpicked = new Color(0.93f, 0.89f, 1f, 1f);
            private static readonly Color PickedText = Color.white;
            private static readonly Color UnpickedText = new Color(0.40f, 0.20f, 0.60f, 0.55f);

            public void Show(bool picked, bool canEdit)
            {
                // The image colour is replaced outright, so any tint the button had before is
                // lost.
                Image.color = picked ? Picked : Unpicked;
                Text.color = picked ? PickedText : UnpickedText;
                // Only interactivity follows canEdit; the colours look the same for a host and for
                // a guest.
                Button.interactable = canEdit;
            }

            /// <summary>Greyed-out look for when neither choice is picked.</summary>
            public void ShowGrey(bool canEdit)
            {
                // Grey is used only when the value is below 0; the row reads neither On nor Off,
                // as with All Effects when only some effects are on.
                Image.color = new Color(0.86f, 0.86f, 0.88f, 1f);
                Text.color = new Color(0.45f, 0.45f, 0.48f, 0.8f);
                Button.interactable = canEdit;
            }
        }

        /// <summary>
        /// Pair row: two mutually-exclusive buttons for one setting; both grey when
        /// neither is picked.
        /// </summary>
        public class PairRow : Row
        {
            public ChoiceButton On, Off;
            public Func<int> GetLocal;   // 1 = On picked, 0 = Off picked, below 0 = neither
            public Func<int> GetShared;

            public override void Refresh(bool canEdit)
            {
                int v = canEdit ? GetLocal() : GetShared();
                // Any negative value counts as "neither", not only -1.
                if (v < 0)
                {
                    On.ShowGrey(canEdit);
                    Off.ShowGrey(canEdit);
                    SetAlpha(Label, FadedAlpha);
                    return;
                }
                // Any value that is not 1 and not negative counts as Off.
                bool isOn = v == 1;
                On.Show(isOn, canEdit);
                Off.Show(!isOn, canEdit);
                SetAlpha(Label, isOn ? 1f : FadedAlpha);
            }
        }
    }
}
