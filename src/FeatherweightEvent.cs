/*
 * Defines a random event whose Begin and End only raise and lower the shared static On flag.
 */
namespace SuperBattleGolfChaosMod
{
    public class FeatherweightEvent : RandomEvent
    {
        /// <summary>
        /// Public factor of 2; nothing in this class applies it.
        /// </summary>
        public const float WindMultiplier = 2.0f;

        public static bool On;

        public override string Id => "Featherweight";
        public override string Name => "Featherweight Balls";
        public override string Banner => "FEATHERWEIGHT BALLS!";
        public override string Subtitle => "Wind pushes balls twice as hard";
        public override void Begin() => On = true;
        public override void End() => On = false;
    }
}
