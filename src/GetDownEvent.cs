using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    /// <summary>
    /// Get Down: every so often you dive a random way, the normal dive (DiveType.Normal).
    /// Uses TryDiveInternal, the same entry the dive button uses, so the game's own rules apply:
    /// when it refuses we just try again soon. One dive every few seconds rather than continuous
    /// input, so the player keeps most of their own control.
    /// </summary>
    public class GetDownEvent : RandomEvent
    {
        public static bool On;
        public override string Id { get { return "GetDown"; } }
        public override string Name { get { return "Get Down"; } }
        public override string Banner { get { return "GET DOWN!"; } }
        public override string Subtitle { get { return "Every few seconds you dive in a random direction"; } }
        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }

    public class GetDown : MonoBehaviour
    {
        /// <summary>
        /// Bound by name and parameter types; if the method cannot be found this stays null and
        /// dives never happen.
        /// </summary>
        static readonly MethodInfo dive = AccessTools.Method(typeof(PlayerMovement), "TryDiveInternal",
            new[] { typeof(DiveType), typeof(Vector3) });

        float next = 0f;

        void Update()
        {
            // Leaving the event or the game disarms the timer, so the next start waits 2 to 5 s
            // again.
            if (!GetDownEvent.On || RandomEvents.OutOfGame()) { next = 0f; return; }
            if (next == 0f) next = Time.time + Arcade.Range(2f, 5f);
            if (Time.time < next) return;

            var me = Wild.Me();
            // A player who cannot be moved is checked again in 1 s.
            if (!Arcade.CanBeMoved(me)) { next = Time.time + 1f; return; }

            float a = Arcade.Range(0f, Mathf.PI * 2f);
            // A flat unit vector at a uniformly random angle, with no vertical part.
            var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            bool ok = false;
            try { ok = dive != null && (bool)dive.Invoke(me.Movement, new object[] { DiveType.Normal, dir }); }
            catch (System.Exception e) { Debug.LogWarning("[ChaosMod] Get Down failed: " + e.Message); }

            next = Time.time + (ok ? Arcade.Range(5f, 10f) : 0.5f);   // refused: try again soon, accepted: settle a while
        }
    }
}
