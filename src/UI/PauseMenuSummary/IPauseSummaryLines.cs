/*
 * Contract for types that supply label and value pairs for a pause menu summary.
 */
using System.Collections.Generic;

namespace SuperBattleGolfChaosMod.UI.PauseMenuSummary
{
    public interface IPauseSummaryLines
    {
        IEnumerable<KeyValuePair<string, string>> GetLines();
    }
}
