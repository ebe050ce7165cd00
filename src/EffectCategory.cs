/*
 * Lists the categories that random events are sorted into; the events menu gives each one its own
 * titled group.
 */
namespace SuperBattleGolfChaosMod
{
    public enum EffectCategory
    {
        Player,
        Ball,
        World,
        Other
    }
}
