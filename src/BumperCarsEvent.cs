/*
 * Defines a random event whose Begin and End just switch a shared static flag, alongside its fixed
 * id and display text.
 */
namespace SuperBattleGolfChaosMod
{
    // While on, running into someone sends both players flying.
    public class BumperCarsEvent : RandomEvent
    {
        /// <summary>
        /// Static, so one value covers all instances and reads without any instance.
        /// </summary>
        public static bool On;
        public override string Id { get { return "BumperCars"; } }
        public override string Name { get { return "Bumper Cars"; } }
        public override string Banner { get { return "BUMPER CARS!"; } }
        public override string Subtitle { get { return "Run into someone and you both go flying"; } }

        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }
}
