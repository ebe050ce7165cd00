namespace SuperBattleGolfChaosMod
{
    public class DoubleTimeEvent : RandomEvent
    {
        /// <summary>
        /// The factor the game speed is multiplied by while the event is on.
        /// </summary>
        public const float Speed = 2.0f;

        public static bool On;

        public override string Id => "DoubleTime";
        public override string Name => "Double Time";
        public override string Banner => "DOUBLE TIME!";
        public override string Subtitle => "The whole game runs at double speed";

        public override void Begin()
        {
            On = true;
            // The flag is set first, both here and in End, so Apply sees the new state.
            GameSpeed.Apply();
        }

        public override void End()
        {
            On = false;
            GameSpeed.Apply();
        }

        /// <summary>
        /// Called after the game finishes assigning its base speed, so feel
        /// settings don't wipe the doubling out.
        /// </summary>
        public static void Keep()
        {
            GameSpeed.Keep();
        }
    }
}
