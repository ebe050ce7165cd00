using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    /// <summary>
    /// Force Field: the game's electromagnet shield toggled at random. Every second or few it flips on
    /// or off around you, with whatever knockback and deflection the shield normally brings.
    /// </summary>
    public class ForceFieldEvent : RandomEvent
    {
        public static bool On;
        public override string Id { get { return "ForceField"; } }
        public override string Name { get { return "Force Field"; } }
        public override string Banner { get { return "FORCE FIELD!"; } }
        public override string Subtitle { get { return "A shield flickers on and off around you"; } }
        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }

    /// <summary>Flips our shield on and off on its own schedule for the duration.</summary>
    public class ForceField : MonoBehaviour
    {
        bool ours;
        /// <summary>
        /// Zero is the unarmed state; Time.time is never exactly 0 once armed.
        /// </summary>
        float next = 0f;       // 0 = pick a fresh delay before the next flip
        int use;

        void Update()
        {
            var me = Wild.Me();
            if (me == null) return;
            bool active = ForceFieldEvent.On && !RandomEvents.OutOfGame();

            if (!active)
            {
                // Only a shield this component raised is dropped; another source's shield is left
                // alone.
                if (ours) Drop(me);
                next = 0f;
                return;
            }

            if (next == 0f) next = Time.time + Arcade.Range(0.5f, 2f);
            if (Time.time < next) return;

            try
            {
                // A shield of our own stays up 1.5 to 4 s and then drops for 1 to 3.5 s.
                if (me.IsElectromagnetShieldActive && ours) { Drop(me); next = Time.time + Arcade.Range(1f, 3.5f); }
                else if (me.IsElectromagnetShieldActive) next = Time.time + 1f;      // someone else's, not ours
                else if (me.Movement == null || me.Movement.IsRespawning) next = Time.time + 1f;
                else
                {
                    use++;
                    // Use ids start at 930001, separate from the 920000 range Hide and Seek uses.
                    me.LocalPlayerActivateElectromagnetShield(new ItemUseId(me.PlayerId.Guid, 930000 + use, ItemType.ElectromagnetShield, false));
                    ours = true;
                    next = Time.time + Arcade.Range(1.5f, 4f);
                }
            }
            catch (System.Exception e) { Debug.LogWarning("[ChaosMod] Force Field failed: " + e.Message); next = Time.time + 3f; }
        }

        void Drop(PlayerInfo me)
        {
            try { if (me.IsElectromagnetShieldActive) me.LocalPlayerCancelElectromagnetShield(false); } catch { }
            ours = false;
        }
    }
}
