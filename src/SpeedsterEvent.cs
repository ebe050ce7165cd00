using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// Speedster and Double Time. Both are multipliers on Time.timeScale.
// Speedster slows the world to 0.5 and makes the local player faster.
namespace SuperBattleGolfChaosMod
{
    public class SpeedsterEvent : RandomEvent
    {
        public override string Id { get { return "Speedster"; } }
        public override string Name { get { return "Speedster"; } }
        public override string Banner { get { return "SPEEDSTER!"; } }
        public override string Subtitle { get { return "You're so fast the world is in slow motion"; } }

        public const float WorldSpeed = 0.5f;
        public const float PlayerBoost = 2.4f;

        // Static so the Harmony patch on PlayerMovement doesn't need an
        // instance.
        public static bool On;

        public override void Begin() { On = true; GameSpeed.Apply(); }
        public override void End() { On = false; GameSpeed.Apply(); }
    }

    public static class GameSpeed
    {
        public static float Want
        {
            // Both events multiply together, so with Double Time and Speedster on at once the
            // world runs at 2 × 0.5 = 1, normal speed.
            get { return (DoubleTimeEvent.On ? DoubleTimeEvent.Speed : 1f) * (SpeedsterEvent.On ? SpeedsterEvent.WorldSpeed : 1f); }
        }

        public static void Apply()
        {
            // A timeScale of 0 is left at 0, so starting or ending an event never unpauses the
            // game.
            if (Time.timeScale <= 0f) return; // the game is paused: leave it.
            Time.timeScale = Want;
        }

        // Something else can reset timeScale to 1, so put it back whenever
        // it's drifted.
        public static void Keep()
        {
            float want = Want;
            // This only restores a scale that has been reset to exactly 1. A pause at 0 is left
            // alone, and when Want is 1 there is nothing to keep.
            if (!Mathf.Approximately(want, 1f) && Mathf.Approximately(Time.timeScale, 1f))
                Time.timeScale = want;
        }
    }

    // Patches the ground and air target-speed local functions by name.
    // Parameterless ones only.
    [HarmonyPatch]
    static class SpeedsterMovePatch
    {
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(PlayerMovement)))
                if ((m.Name.Contains("g__GetTargetSpeedOnGround") || m.Name.Contains("g__GetTargetSpeedInAir")) &&
                    m.GetParameters().Length == 0)
                    yield return m;
        }

        [HarmonyPostfix]
        static void Postfix(PlayerMovement __instance, ref float __result)
        {
            // The boost applies only to the local player. In real time they move at 2.4 × 0.5 =
            // 1.2 times normal speed while everything else runs at half.
            if (SpeedsterEvent.On && __instance != null && __instance.isLocalPlayer)
                __result *= SpeedsterEvent.PlayerBoost;
        }
    }

    // Speeds up the local player's Animator while Speedster runs and puts it
    // back to 1 when it ends.
    public class Speedster : MonoBehaviour
    {
        static System.Type animType;
        static System.Reflection.PropertyInfo speedProp;
        Component anim;

        void Update()
        {
            bool want = SpeedsterEvent.On && !RandomEvents.OutOfGame();
            if (animType == null)
            {
                // Animator is looked up by name. If the lookup fails, Update returns here every
                // frame and nothing is changed.
                animType = AccessTools.TypeByName("UnityEngine.Animator");
                if (animType == null) return;
                speedProp = AccessTools.Property(animType, "speed");
            }
            if (want && anim == null)
            {
                PlayerInfo local = Wild.Me();
                if (local != null) anim = local.GetComponentInChildren(animType);
            }
            if (anim == null || speedProp == null) return;
            float target = want ? SpeedsterEvent.PlayerBoost : 1f;
            try
            {
                // The speed is written only when it differs, so the Animator isn't touched every
                // frame.
                if (!Mathf.Approximately((float)speedProp.GetValue(anim, null), target))
                    speedProp.SetValue(anim, target, null);
            }
            catch { }
            // Once speed is back at 1 the cached Animator is dropped, so the next Begin looks up
            // the current local player again.
            if (!want) anim = null;
        }
    }
}
