using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    /// <summary>
    /// Butterfingers: using an item will, more often than not, drop it instead.
    /// </summary>
    public class ButterfingersEvent : RandomEvent
    {
        public const float DropChance = 0.55f;
        public static bool On;

        public override string Id { get { return "Butterfingers"; } }
        public override string Name { get { return "Butterfingers"; } }
        public override string Banner { get { return "BUTTERFINGERS!"; } }
        public override string Subtitle { get { return "Use an item and you'll probably drop it"; } }
        public override void Begin() { On = true; }
        public override void End() { On = false; }
    }

    /// <summary>
    /// Intercepts the local player using their item: rolls against DropChance and, when it lands, drops
    /// the item instead of using it, and reports the use as not having happened.
    /// One roll per use, made on the client that presses the button.
    /// </summary>
    [HarmonyPatch(typeof(PlayerInventory), "TryUseItem")]
    static class ButterfingersPatch
    {
        static readonly MethodInfo slotAt = AccessTools.Method(typeof(PlayerInventory), "GetEffectiveSlot");

        [HarmonyPrefix]
        static bool Prefix(PlayerInventory __instance, bool isAirhornReaction, ref bool shouldEatInput, ref bool __result)
        {
            // Only the local player's own button presses roll; airhorn reactions always pass
            // through.
            if (!ButterfingersEvent.On || __instance == null || !__instance.isLocalPlayer || isAirhornReaction) return true;
            try
            {
                if (__instance.EquippedItemIndex < 0 || slotAt == null) return true;
                var slot = (InventorySlot)slotAt.Invoke(__instance, new object[] { __instance.EquippedItemIndex });
                // Empty slots or items with no uses left go to the normal use path.
                if (slot.itemType == ItemType.None || slot.remainingUses <= 0) return true;

                // Returns true on a 45% roll, so the item is used normally.
                if (Arcade.Range(0f, 1f) >= ButterfingersEvent.DropChance) return true;

                __instance.DropItem();
                shouldEatInput = true;    // the button press is spent on the drop, not an activation
                // Reports the use as not happened to the callers of TryUseItem.
                __result = false;
                Debug.Log("[ChaosMod] Butterfingers: dropped the " + slot.itemType);
                return false;
            }
            catch (System.Exception e) { Debug.LogWarning("[ChaosMod] Butterfingers failed: " + e.Message); return true; }
        }
    }
}
