/*
 * Defines an event whose Begin and End only toggle the static On flag, with a public Scale
 * constant of 2.5 that other code can read while it is on.
 */
namespace SuperBattleGolfChaosMod
{
    // Makes every golfer enormous; Scale is the size factor.
    public class GiantGolfersEvent : RandomEvent
    {
        public const float Scale = 2.5f;
        public static bool On;
        public override string Id { get { return "GiantGolfers"; } }
        public override string Name { get { return "Giant Golfers"; } }
        public override string Banner { get { return "GIANT GOLFERS!"; } }
        public override string Subtitle { get { return "Everyone is enormous"; } }
        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }
}
