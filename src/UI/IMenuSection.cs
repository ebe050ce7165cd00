/*
 * Contract for one menu block, made of a visibility check and a Draw call.
 */
namespace SuperBattleGolfChaosMod.UI
{
    public interface IMenuSection
    {
        bool IsVisible { get; }

        void Draw();
    }
}
