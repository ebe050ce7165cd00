/*
 * Shakes the camera, shoves the local player and jolts resting golf balls while an earthquake
 * event is active. EarthquakeEvent only sets and clears the static On flag in Begin and End, and
 * the Earthquake component checks that flag every frame. Update runs on every machine and handles
 * the camera shake and the local player's shove. FixedUpdate acts only while NetworkServer.active
 * and pushes the balls. Each effect keeps its own Time.time deadline, so the three effects fire at
 * independent rates.
 */
using Mirror;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    public class EarthquakeEvent : RandomEvent
    {
        /// <summary>
        /// Static so the Earthquake component can read it without holding the event instance.
        /// </summary>
        public static bool On;
        public override string Id { get { return "Earthquake"; } }
        public override string Name { get { return "Earthquake"; } }
        public override string Banner { get { return "EARTHQUAKE!"; } }
        public override string Subtitle { get { return "The whole course is shaking"; } }
        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }

    // One MonoBehaviour does the shaking and the pushing. Balls get nudged by the server.
    public class Earthquake : MonoBehaviour
    {
        private ScreenshakeSettings shake;
        /// <summary>
        /// Deadlines in Time.time seconds; they start at 0, so each effect fires on the first frame
        /// the event is on.
        /// </summary>
        private float nextShake;
        private float nextShove;
        private float nextBallJolt;

        private void Update()
        {
            if (!EarthquakeEvent.On || RandomEvents.OutOfGame()) return;

            if (Time.time >= nextShake)
            {
                nextShake = Time.time + 0.4f;
                try
                {
                    // The settings asset is created once and reused; any exception from the shake
                    // is swallowed so the shove below still runs.
                    if (shake == null) shake = ScriptableObject.CreateInstance<ScreenshakeSettings>();
                    CameraModuleController.Shake(shake, 1.4f, 0.5f);
                }
                catch { }
            }

            if (Time.time >= nextShove)
            {
                // The 0.8–1.6 s deadline advances even when the checks below skip the player, so
                // the next try waits a full interval.
                nextShove = Time.time + Random.Range(0.8f, 1.6f);
                PlayerInfo me = Wild.Me();
                try
                {
                    // Shoves only a grounded, conscious player who is not respawning, not in a
                    // golf cart seat and not charging or taking a swing.
                    if (me != null && me.Movement != null && me.Movement.IsGrounded && !me.Movement.IsKnockedOutOrRecovering && !me.Movement.IsRespawning &&
                        !me.ActiveGolfCartSeat.IsValid() && (me.AsGolfer == null || (!me.AsGolfer.IsChargingSwing && !me.AsGolfer.IsSwinging)))
                    {
                        Rigidbody rb = me.Rigidbody != null ? me.Rigidbody : me.GetComponent<Rigidbody>();
                        if (rb != null && !rb.isKinematic)
                        {
                            // A random unit direction scaled to 2.5–4.5; for example, direction
                            // (0.6, 0.8) times 3 adds (1.8, y, 2.4) to the velocity, where y is
                            // 2–3.5.
                            Vector2 d = Random.insideUnitCircle.normalized * Random.Range(2.5f, 4.5f);
                            me.Movement.Unground(false);
                            rb.linearVelocity += new Vector3(d.x, Random.Range(2f, 3.5f), d.y);
                        }
                    }
                }
                catch { }
            }
        }

        // host side: jolts every grounded ball that isn't stuck
        private void FixedUpdate()
        {
            // Only the server moves balls, and it checks at most once per 0.35–0.65 s.
            if (!EarthquakeEvent.On || !NetworkServer.active || RandomEvents.OutOfGame()) return;
            if (Time.time < nextBallJolt) return;
            nextBallJolt = Time.time + Random.Range(0.35f, 0.65f);

            foreach (GolfBall b in Object.FindObjectsByType<GolfBall>(FindObjectsSortMode.None))
            {
                // Hidden, airborne and stuck balls are left alone.
                if (b == null || b.IsHidden || !b.IsGrounded || StickyBallsPatch.IsStuck(b)) continue;
                Rigidbody rb = b.AsEntity != null ? b.AsEntity.Rigidbody : b.GetComponent<Rigidbody>();
                if (rb == null || rb.isKinematic) continue;
                // WakeUp makes a sleeping body react to the velocity change.
                rb.WakeUp();
                Vector2 d = Random.insideUnitCircle.normalized * Random.Range(1.2f, 2.8f);
                // Weaker than the player shove: 1.2–2.8 sideways and 0.6–1.6 upward.
                rb.linearVelocity += new Vector3(d.x, Random.Range(0.6f, 1.6f), d.y);
            }
        }
    }
}
