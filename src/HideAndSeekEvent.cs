using Mirror;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    /// <summary>
    /// Hide and Seek: everyone is cloaked with the smoke bomb's invisibility, and knocking someone out
    /// scores Points. Each client cloaks only its own local player.
    ///
    /// The cloak doesn't go up while you're knocked out, respawning or swinging; once it drops, it
    /// waits RecloakDelay before going up again.
    /// </summary>
    public class HideAndSeekEvent : RandomEvent
    {
        public const int Points = 20;   // banked when you knock someone out
        public static bool On;

        public override string Id { get { return "HideAndSeek"; } }
        public override string Name { get { return "Hide and Seek"; } }
        public override string Banner { get { return "HIDE AND SEEK!"; } }
        public override string Subtitle { get { return "Everyone's invisible. Hit someone for " + Points + " points"; } }
        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }

    /// <summary>Keeps the local player cloaked for the duration, re-using the smoke bomb's own invisibility.</summary>
    public class HideAndSeek : MonoBehaviour
    {
        const float RecloakDelay = 1.5f;    // time visible, and not doing anything, before we cloak again

        float visibleSince = -1f;
        // Only drop a cloak we put up ourselves, not one from a real smoke bomb.
        bool cloakedByUs;
        int use;
        void Update()
        {
            var me = Wild.Me();
            bool active = HideAndSeekEvent.On && !RandomEvents.OutOfGame();
            if (me == null) return;

            if (!active)
            {
                if (cloakedByUs)
                    try { if (!HuntingGrounds.LocalIsHunter) me.LocalPlayerCancelSmokeBombInvisibility(); } catch { }
                cloakedByUs = false;
                visibleSince = -1f;
                return;
            }
            // A smoke bomb's cloak counts as cloaked, so no cloak of our own goes on top of it.
            if (me.IsSmokeBombInvisibilityActive) { visibleSince = -1f; return; }    // already cloaked, leave the timer fresh

            // -RecloakDelay lets the first cloak pass the delay check at once.
            if (visibleSince < 0f) { visibleSince = cloakedByUs ? Time.time : -RecloakDelay; cloakedByUs = false; }   // the first cloak goes up at once; after ours drops, wait the full delay
            bool busy = false;
            // If the checks throw, the player is taken as not busy.
            try { busy = !(me.Movement.IsVisible && !me.Movement.IsKnockedOutOrRecovering && !me.Movement.IsRespawning) || me.AsGolfer != null && (me.AsGolfer.IsSwinging || me.AsGolfer.IsChargingSwing); } catch { }
            if (busy || Time.time - visibleSince < RecloakDelay) return;

            try
            {
                use++;
                // Use ids start at 920001 and count up per component.
                me.LocalPlayerActivateSmokeBomb(new ItemUseId(me.PlayerId.Guid, 920000 + use, ItemType.SmokeBomb, false));
                cloakedByUs = true;
            }
            catch (System.Exception e) { Debug.LogWarning("[ChaosMod] Hide and Seek cloak failed: " + e.Message); }
            // Reset even on failure, so a failed cloak waits out the full delay before the next
            // try.
            visibleSince = -1f;
        }
    }
}
