using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    /// <summary>
    /// Random Event: Ghost Balls.
    ///
    /// In the air a ball becomes a ghost: it goes fully invisible (its
    /// renderers are switched off, and its icon and name tag faded out) while
    /// it keeps flying, and it shows again once it is on the ground.
    ///
    /// This is done on each client for its own view of the balls; the physics
    /// are untouched.
    ///
    /// Arming waits out the shot: a ball only goes ghost after a stop or a
    /// sharp speed gain.
    /// </summary>
    public class GhostBallsEvent : RandomEvent
    {
        public static bool On;

        public override string Id { get { return "GhostBalls"; } }
        public override string Name { get { return "Ghost Balls"; } }
        public override string Banner { get { return "GHOST BALLS!"; } }
        public override string Subtitle { get { return "Balls turn invisible in the air"; } }

        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }

    public class GhostBalls : MonoBehaviour
    {
        /// <summary>
        /// Seconds a ball must stay airborne before hiding; shorter airtime is treated as a hop.
        /// </summary>
        const float AirDelay = 0.12f;
        const float MinSpeed = 3f;
        /// <summary>
        /// A speed rise of over 6 m/s in one frame is read as a fresh hit and re-arms a ball still
        /// flying from the previous shot.
        /// </summary>
        const float HitJump = 6f;
        static readonly Dictionary<GolfBall, State> states = new Dictionary<GolfBall, State>();
        static readonly AccessTools.FieldRef<GolfBall, WorldspaceIconUi> iconRef =
            AccessTools.FieldRefAccess<GolfBall, WorldspaceIconUi>("worldspaceIcon");
        static readonly AccessTools.FieldRef<GolfBall, NameTagUi> tagRef =
            AccessTools.FieldRefAccess<GolfBall, NameTagUi>("nameTag");

        /// <summary>Icons and name tags currently held invisible. Destroyed
        /// ones are removed lazily in Show.</summary>
        public static readonly HashSet<Component> HiddenUi = new HashSet<Component>();

        public static bool IsGhost(GolfBall b)
        {
            return b != null && states.TryGetValue(b, out State s) && s.Ghost;
        }

        void Update()
        {
            if (!GhostBallsEvent.On || RandomEvents.OutOfGame())
            {
                if (states.Count > 0)
                {
                    foreach (KeyValuePair<GolfBall, State> kv in states) Show(kv.Key, kv.Value);
                    states.Clear();
                }
                return;
            }

            // Built every frame, so balls that vanished from the scene are found below and shown
            // again before their state is dropped.
            var seen = new HashSet<GolfBall>();
            foreach (GolfBall b in FindObjectsByType<GolfBall>(FindObjectsSortMode.None))
            {
                if (b == null) continue;
                seen.Add(b);
                if (!states.TryGetValue(b, out State s))
                {
                    s = new State();
                    states[b] = s;
                }

                // Anything the game is holding it at is not flying.
                if (b.IsHidden || b.OutOfBoundsReturnState != ReturnState.None)
                {
                    if (s.Ghost) Show(b, s);
                    // Once the game releases the ball, its next flight may hide it right away.
                    s.Armed = true;
                    s.AirSince = -1f;
                    continue;
                }

                Rigidbody rb = b.AsEntity != null ? b.AsEntity.Rigidbody
                    : b.GetComponent<Rigidbody>();
                float speed = rb != null ? rb.linearVelocity.magnitude : 0f;
                if (!s.Armed && (b.IsStationary || speed - s.LastSpeed > HitJump))
                {
                    s.Armed = true;
                }

                if (s.Ghost)
                {
                    // Disarmed on landing, so a roll-off bounce cannot hide it again until it
                    // stops or is hit.
                    if (b.IsGrounded) { Show(b, s); s.Armed = false; }
                    else KeepHidden(b, s);
                }
                // A brief hop is not flight.
                else if (s.Armed && !b.IsGrounded)
                {
                    if (s.AirSince < 0f) s.AirSince = Time.time;
                    // Both the airtime and 3 m/s are needed, so a ball dropping gently is not
                    // hidden.
                    if (Time.time - s.AirSince >= AirDelay && speed >= MinSpeed) Hide(b, s);
                }
                else s.AirSince = -1f;
                s.LastSpeed = speed;
            }

            var gone = new List<GolfBall>(states.Keys);
            foreach (GolfBall b in gone)
            {
                if (b == null || !seen.Contains(b))
                {
                    // A destroyed ball has nothing to restore, but its entry is still removed.
                    if (b != null) Show(b, states[b]);
                    states.Remove(b);
                }
            }
        }

        static void Hide(GolfBall b, State s)
        {
            s.Ghost = true;
            s.AirSince = -1f;
            KeepHidden(b, s);
        }

        // Renderers that appear while the ball is a ghost are caught too, so
        // this runs every frame the ghost is in the air.
        static void KeepHidden(GolfBall b, State s)
        {
            foreach (Renderer r in b.GetComponentsInChildren<Renderer>(true))
            {
                // Only renderers this event turned off are recorded, so Show
                // does not switch on anything the game hid itself.
                if (r != null && !r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                    s.Hidden.Add(r);
                }
            }
            // The icon and the name tag are hidden by zeroing their canvas
            // group's alpha after their own LateUpdate.
            Fade(iconRef(b), s);
            Fade(tagRef(b), s);
        }

        static void Fade(Component ui, State s)
        {
            if (ui == null) return;
            HiddenUi.Add(ui);
            // The shared set may hold a component for several balls' states, while each state
            // lists it once so Show removes only what it faded.
            if (!s.FadedUi.Contains(ui)) s.FadedUi.Add(ui);
        }

        public static void ZeroAlpha(Component ui, CanvasGroup g)
        {
            // Runs after the UI's own LateUpdate, which would otherwise restore the alpha each
            // frame.
            if (ui != null && g != null && HiddenUi.Contains(ui)) g.alpha = 0f;
        }

        static void Show(GolfBall b, State s)
        {
            s.Ghost = false;
            foreach (Renderer r in s.Hidden)
            {
                if (r != null) r.forceRenderingOff = false;
            }
            s.Hidden.Clear();
            // The patches stop enforcing when a component is removed from the set.
            foreach (Component c in s.FadedUi) HiddenUi.Remove(c);
            s.FadedUi.Clear();
            // Destroyed components compare equal to null in Unity and would otherwise stay in the
            // set for good.
            HiddenUi.RemoveWhere(c => c == null);
            // Let the egg proxy take over again right away.
            if (b != null) EggVisuals.Refresh(b);
        }

        void OnDestroy()
        {
            // Nothing is left invisible if this component goes away mid-event.
            foreach (KeyValuePair<GolfBall, State> kv in states) Show(kv.Key, kv.Value);
            states.Clear();
        }

        class State
        {
            public bool Ghost;
            public float LastSpeed;
            /// <summary>
            /// A new ball starts armed so a ball seen for the first time in flight can hide right
            /// away.
            /// </summary>
            public bool Armed = true;
            /// <summary>
            /// -1 means not airborne; any other value is the time the current flight began.
            /// </summary>
            public float AirSince = -1f;
            public readonly List<Renderer> Hidden = new List<Renderer>();
            public readonly List<Component> FadedUi = new List<Component>();
        }
    }

    /// <summary>
    /// The icon's own refresh writes its canvas group, so the fade is applied
    /// on its postfix. Only components in the hidden set are touched.
    /// </summary>
    [HarmonyPatch(typeof(WorldspaceIconUi), "LateUpdate")]
    static class GhostIconPatch
    {
        static readonly AccessTools.FieldRef<WorldspaceIconUi, CanvasGroup> groupRef =
            AccessTools.FieldRefAccess<WorldspaceIconUi, CanvasGroup>("canvasGroup");

        [HarmonyPostfix]
        static void Postfix(WorldspaceIconUi __instance)
        {
            // Skipped while nothing is hidden, so the common case costs only a count check.
            if (GhostBalls.HiddenUi.Count > 0) GhostBalls.ZeroAlpha(__instance, groupRef(__instance));
        }
    }

    [HarmonyPatch(typeof(NameTagUi), "LateUpdate")]
    static class GhostNameTagPatch
    {
        static readonly AccessTools.FieldRef<NameTagUi, CanvasGroup> groupRef =
            AccessTools.FieldRefAccess<NameTagUi, CanvasGroup>("canvasGroup");

        [HarmonyPostfix]
        static void Postfix(NameTagUi __instance)
        {
            if (GhostBalls.HiddenUi.Count > 0) GhostBalls.ZeroAlpha(__instance, groupRef(__instance));
        }
    }
}
