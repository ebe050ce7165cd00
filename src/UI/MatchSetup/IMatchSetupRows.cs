/*
 * Contract for types that add their own rows to a match setup rules builder.
 */
namespace SuperBattleGolfChaosMod.UI.MatchSetup
{
    public interface IMatchSetupRows
    {
        void AddRows(MatchSetupRulesBuilder rows);
    }
}
