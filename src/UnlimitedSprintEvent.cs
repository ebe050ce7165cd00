/*
 * While Unlimited Sprint is on and a game is running, each UnlimitedSprint component checks the
 * local player every half second. When their remaining speed boost is 1.5 seconds or less, it
 * calls PlayerMovement's AddSpeedBoost through reflection with 6. A failure is logged and pauses
 * further tries for five seconds.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    public class UnlimitedSprintEvent : RandomEvent
    {
        public static bool On;

        public override string Id => "UnlimitedSprint";
        public override string Name => "Unlimited Sprint";
        public override string Banner => "UNLIMITED SPRINT!";
        public override string Subtitle => "Everyone runs like they had a coffee";

        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }

    public class UnlimitedSprint : MonoBehaviour
    {
        /// <summary>
        /// The method is looked up once and then shared by every instance.
        /// </summary>
        private static MethodInfo addBoost;
        private float nextTry;

        private void Update()
        {
            if (!UnlimitedSprintEvent.On || RandomEvents.OutOfGame()) return;
            if (Time.time < nextTry) return;
            // The next try is set before the try block, so even a failed attempt waits; the catch
            // pushes the wait out to five seconds.
            nextTry = Time.time + 0.5f;

            try
            {
                PlayerInfo me = Wild.Me();
                if (me == null || me.Movement == null) return;
                // The boost is only topped up when it is nearly used, not stacked on every check.
                if (me.Movement.SpeedBoostRemainingTime > 1.5f) return;

                if (addBoost == null)
                    addBoost = AccessTools.Method(typeof(PlayerMovement), "AddSpeedBoost");

                // If the lookup found nothing, addBoost stays null and this call throws, which is
                // handled by the catch below. The lookup is tried again on the next attempt.
                addBoost.Invoke(me.Movement, new object[] { 6f });
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ChaosMod] Unlimited Sprint failed: " + e.Message);
                nextTry = Time.time + 5f;
            }
        }
    }
}
