using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    /// <summary>
    /// Bumper cars: every player is a driver now. The local player bounces back
    /// off anyone they run into. There is no randomness: your approach speed and
    /// angle decide the kick, like body-checking someone in a cart.
    ///
    /// One strike per pair per cooldown, so a contact that lasts several
    /// physics steps is not counted as stacked hits.
    /// </summary>
    public class BumperCars : MonoBehaviour
    {
        /// <summary>
        /// Contact radius for two players at scale 1; it grows with their mean scale but never
        /// below half, so 1.25 m becomes at least 0.625 m.
        /// </summary>
        const float Reach = 1.25f;
        /// <summary>
        /// Slower approaches than this (m/s) are treated as brushing past and never bump.
        /// </summary>
        const float MinClosing = 1.2f;
        const float BaseKick = 12f;
        /// <summary>
        /// Kick grows with closing speed: closing at 5 m/s gives 12 + 5 * 2.2 = 23, and from about
        /// 8.2 m/s on it is capped at 30.
        /// </summary>
        const float KickPerSpeed = 2.2f;
        const float MaxKick = 30f;
        const float Hop = 6f;
        const float Cooldown = 0.6f;

        /// <summary>
        /// Keyed by the other player, so each pair has its own cooldown and one bump does not block
        /// a bump with someone else.
        /// </summary>
        readonly Dictionary<PlayerInfo, float> lastBump = new Dictionary<PlayerInfo, float>();
        Vector3 prevVelocity;

        void FixedUpdate()
        {
            // Toggling the event mid-round must not carry a strike across.
            if (!BumperCarsEvent.On || RandomEvents.OutOfGame()) { lastBump.Clear(); return; }

            PlayerInfo self = null;
            foreach (PlayerInfo p in PlayerInfo.playerInfoPerPlayerGuid.Values)
                if (p != null && p.isLocalPlayer) { self = p; break; }
            if (self == null || self.Movement == null) return;
            Rigidbody body = self.Rigidbody != null ? self.Rigidbody
                : self.GetComponent<Rigidbody>();
            if (body == null || body.isKinematic) return;

            if (self.Movement.IsKnockedOutOrRecovering || self.Movement.IsRespawning
                || self.ActiveGolfCartSeat.IsValid())
            {
                // A knocked-out, respawning or seated player must not carry an old approach speed
                // into the next contact.
                prevVelocity = Vector3.zero;
                return;
            }
            Vector3 v = body.linearVelocity;
            v.y = 0f;
            // The contact may already have slowed the body this step, so the
            // faster of this and the previous step's speed is used.
            Vector3 rememberedV = v.sqrMagnitude >= prevVelocity.sqrMagnitude ? v : prevVelocity;
            prevVelocity = v;

            foreach (PlayerInfo other in PlayerInfo.playerInfoPerPlayerGuid.Values)
            {
                if (other == null || other == self || other.Movement == null) continue;
                if (other.Movement.IsRespawning || other.Movement.IsKnockedOutOrRecovering
                    || other.ActiveGolfCartSeat.IsValid()) continue;

                Vector3 gap = other.transform.position - self.transform.position;
                // Players more than 1.8 m apart vertically are on different levels and never
                // collide, whatever their horizontal gap.
                if (Mathf.Abs(gap.y) > 1.8f) continue;
                gap.y = 0f;
                float radius = Reach * Mathf.Max(0.5f, (self.Movement.CharacterScale + other.Movement.CharacterScale) * 0.5f);
                float dist = gap.magnitude;
                if (dist > radius) continue;
                // When both stand on the same spot there is no direction between them, so the
                // player's facing is used to avoid dividing by zero.
                Vector3 dir = dist > 0.01f ? gap / dist : self.transform.forward;

                Vector3 otherV = Vector3.zero;
                // A failing velocity read is taken as a standing target rather than skipping the
                // bump.
                try { otherV = other.AsEntity.GetNetworkedVelocity(); } catch { }
                otherV.y = 0f;
                float closing = Vector3.Dot(rememberedV - otherV, dir);
                if (closing < MinClosing) continue;

                // Without the cooldown every physics step of the same contact
                // would land as a fresh bump.
                if (lastBump.TryGetValue(other, out float bumpedAt)
                    && Time.time - bumpedAt < Cooldown) continue;

                lastBump[other] = Time.time;
                float kick = Mathf.Min(MaxKick, BaseKick + closing * KickPerSpeed);
                // Leave the ground first so the hop is not cancelled by grounding.
                try { self.Movement.Unground(false); } catch { }
                body.linearVelocity = -dir * kick + Vector3.up * Hop;
                // Forget the remembered speed so the next step does not bump again
                // off the same approach.
                prevVelocity = Vector3.zero;
                Debug.Log($"[ChaosMod] Bumper Cars: bounced off {other.name} at {closing:0.0} m/s");
                // Only one bump per step, so two players touched at once do not overwrite each
                // other's kick.
                break;
            }
        }
    }
}
