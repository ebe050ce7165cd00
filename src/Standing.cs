using System.Collections.Generic;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    // Where each player sits on the course standings: 1.0 for whoever's at the
    // bottom, 0.0 for whoever tops it. The catch-up events scale off this.
    internal static class Standing
    {
        // Shown to whoever's in the lead.
        public const string NotYou = "Not you... give someone else a chance to win";

        /// <summary>
        /// first starts true, so being alone, not found, tied for the top or any failure all count
        /// as leading and get no bonus.
        /// </summary>
        public static float Favor(ulong guid, out bool first)
        {
            first = true;

            try
            {
                List<CourseManager.PlayerState> order = new List<CourseManager.PlayerState>();
                foreach (var s in CourseManager.PlayerStates) order.Add(s);

                if (order.Count <= 1) return 0f;

                // Sorted with PlayerState's own CompareTo; index 0 is the lead.
                order.Sort((a, b) => a.CompareTo(b));

                int rank = order.FindIndex(s => s.playerGuid == guid);
                if (rank < 0) return 0f;

                // Everyone tied at the top is winning, so nobody's favoured.
                if (order[rank].CompareTo(order[0]) == 0) return 0f;

                first = false;
                // With 5 players, rank 2 gives 2 / 4 = 0.5 and last place gives 1.0.
                return Mathf.Clamp01((float)rank / (order.Count - 1));
            }
            catch { return 0f; }
        }

        public static ulong LocalGuid()
        {
            PlayerInfo me = Wild.Me();
            // 0 when there's no local player or id.
            return me != null && me.PlayerId != null ? me.PlayerId.Guid : 0UL;
        }

        /// <summary>
        /// Index into CourseManager.PlayerStates. It is false and -1 when absent or on failure.
        /// </summary>
        public static bool TryIndex(ulong guid, out int index)
        {
            index = -1;

            try
            {
                for (int i = 0; i < CourseManager.PlayerStates.Count; i++)
                    if (CourseManager.PlayerStates[i].playerGuid == guid) { index = i; return true; }
            }
            catch { }

            return false;
        }
    }
}
