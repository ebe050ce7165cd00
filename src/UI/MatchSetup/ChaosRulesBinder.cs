using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SuperBattleGolfChaosMod.UI.MatchSetup
{
    /// <summary>
    /// Keeps every chaos row on the MATCH SETUP page showing the right thing:
    /// on when you host (yours wins) or edit in a solo game, the host's value when you
    /// join. Checked about four times a second, and refreshed the moment the page opens.
    /// </summary>
    public partial class ChaosRulesBinder : MonoBehaviour
    {
        public readonly List<Row> Rows = new List<Row>();

        /// <summary>
        /// True while a row is being refreshed — numbers shown on rows must never be
        /// saved back onto your own setting. Without this, joining a host with chaos off
        /// would set your "Chaos Wind" etc. to off for good.
        /// </summary>
        public bool Suppress;

        private void OnEnable()
        {
            // Refreshes straight away when the page opens, so it never shows stale values for up
            // to a quarter second.
            RefreshAll();
        }

        private float nextRefresh;

        private void Update()
        {
            if (Time.unscaledTime < nextRefresh) return;
            // Unscaled time keeps the four-a-second refresh running even when the game's time
            // scale is zero.
            nextRefresh = Time.unscaledTime + 0.25f;
            RefreshAll();
        }

        /// <summary>
        /// Reads CanEditGameplaySettings once, so every row in one pass shows the same side, yours
        /// or the host's.
        /// </summary>
        public void RefreshAll()
        {
            bool canEdit = LobbySync.CanEditGameplaySettings;
            bool wasSuppressed = Suppress;
            // Saves and restores the old flag rather than clearing it, so a RefreshAll called
            // while already suppressed leaves Suppress on afterwards.
            Suppress = true;
            foreach (Row row in Rows)
            {
                try
                {
                    row.Refresh(canEdit);
                }
                catch
                {
                    // One broken row shouldn't stop the rest — this runs inside the page
                    // four times a second.
                }
            }
            Suppress = wasSuppressed;
        }

        /// <summary>One row of the MATCH SETUP page, showing one chaos rule.</summary>
        public abstract class Row
        {
            public TMP_Text Label;

            public abstract void Refresh(bool canEdit);

            /// <summary>How visibly subdued a row reads when it has no effect to show.</summary>
            protected const float FadedAlpha = 0.72f;

            protected static void SetAlpha(TMP_Text t, float a)
            {
                // Rows may have no label; a null text is simply skipped.
                if (t == null) return;
                Color c = t.color;
                c.a = a;
                t.color = c;
            }
        }
    }
}
