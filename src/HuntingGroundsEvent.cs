using Mirror;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    // Hunting Grounds: the host picks one golfer as the hunter, who stalks the others under the
    // smoke bomb's invisibility. The hunter's guid is shared to modded clients through the lobby.
    public class HuntingGroundsEvent : RandomEvent
    {
        public static bool On;
        public const string Key = "chaosmod_hunter";
        public static string HostValue = "";

        public override string Id { get { return "HuntingGrounds"; } }
        public override string Name { get { return "Hunting Grounds"; } }
        public override string Banner { get { return "HUNTING GROUNDS!"; } }
        public override string Subtitle { get { return "An invisible hunter is stalking the course"; } }

        public override void Begin()
        {
            On = true;
            // Only the host picks the hunter; clients read it from the lobby.
            if (!NetworkServer.active)
                return;
            var golfers = HotPotato.Golfers();
            // With no golfers there is no hunter.
            HostValue = golfers.Count > 0 ? golfers[UnityEngine.Random.Range(0, golfers.Count)].PlayerId.Guid.ToString() : "";
            LobbySync.HostShare(Key, HostValue);
        }

        public override void End()
        {
            On = false;
            if (!NetworkServer.active)
                return;
            HostValue = "";
            LobbySync.HostShare(Key, "");
        }
    }

    /// <summary>Keeps the hunter cloaked on the hunter's own machine, re-using the smoke bomb's own invisibility.</summary>
    public class HuntingGrounds : MonoBehaviour
    {
        const float RecloakDelay = 1.5f;    // time visible, and not doing anything, before we cloak again

        /// <summary>True exactly while Hunting Grounds runs and the local player is its hunter.</summary>
        public static bool LocalIsHunter
        {
            get
            {
                if (!HuntingGroundsEvent.On) return false;
                var me = Wild.Me();
                // The host reads its own HostValue; clients read the lobby copy.
                string data = NetworkServer.active ? HuntingGroundsEvent.HostValue : LobbySync.ReadShared(HuntingGroundsEvent.Key);
                ulong hunter;
                return me != null && ulong.TryParse(data, out hunter) && hunter != 0UL && hunter == me.PlayerId.Guid;
            }
        }

        float visibleSince = -1f;
        // Only drop a cloak we put up ourselves, not one from a real smoke bomb.
        bool cloakedByUs;
        int use;
        void Update()
        {
            var me = Wild.Me();
            bool active = LocalIsHunter && !RandomEvents.OutOfGame();
            if (me == null) return;

            if (!active)
            {
                if (cloakedByUs)
                    try { me.LocalPlayerCancelSmokeBombInvisibility(); } catch { }
                cloakedByUs = false;
                visibleSince = -1f;
                return;
            }
            // Hide and Seek leaves its cloak on the hunter to us when it ends, so it counts as ours.
            if (me.IsSmokeBombInvisibilityActive) { if (HideAndSeekEvent.On) cloakedByUs = true; visibleSince = -1f; return; }

            if (visibleSince < 0f) { visibleSince = cloakedByUs ? Time.time : -RecloakDelay; cloakedByUs = false; }
            bool busy = false;
            try { busy = !(me.Movement.IsVisible && !me.Movement.IsKnockedOutOrRecovering && !me.Movement.IsRespawning) || me.AsGolfer != null && (me.AsGolfer.IsSwinging || me.AsGolfer.IsChargingSwing); } catch { }
            if (busy || Time.time - visibleSince < RecloakDelay) return;

            try
            {
                use++;
                // Use ids start at 930001, clear of Hide and Seek's.
                me.LocalPlayerActivateSmokeBomb(new ItemUseId(me.PlayerId.Guid, 930000 + use, ItemType.SmokeBomb, false));
                cloakedByUs = true;
            }
            catch (System.Exception e) { Debug.LogWarning("[ChaosMod] Hunting Grounds cloak failed: " + e.Message); }
            visibleSince = -1f;
        }
    }
}
