/*
 * Gives each player who has a free slot one random item at a set interval while the feature is on
 * and this is the server. Update runs a per-instance timer, and GiftEveryone walks every
 * PlayerInventory, picks an item with SpawnAdvantage.PickItem and adds it with full uses.
 */
using BepInEx.Configuration;
using Mirror;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    /// Every so many seconds, every player gets a random item, as long as they have
    /// a free slot. The interval is adjustable from the config. Runs on the server.
    public class ItemGifting : MonoBehaviour
    {
        public const int MinInterval = 1;
        public const int MaxInterval = 15;

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<int> Interval;

        /// <summary>
        /// 0 means the timer is not set; disabling resets it, so turning the feature back on waits
        /// a full interval before the first gift.
        /// </summary>
        private float nextGift;

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Item Gifting", "Enabled", false,
                "Every player gets a random item every Interval seconds (if they have a free slot).");
            Interval = config.Bind("Item Gifting", "Interval", 10,
                new ConfigDescription("Seconds between gifts.",
                    new AcceptableValueRange<int>(MinInterval, MaxInterval)));
        }

        private void Update()
        {
            if (Enabled == null || !Enabled.Value || !Mirror.NetworkServer.active)
            {
                nextGift = 0f;
                return;
            }

            if (nextGift <= 0f)
            {
                // The first delay uses Interval.Value as read, and later delays are clamped to
                // 1-15: at interval 10, enabling at time 5 gives gifts at 15, then 25.
                nextGift = Time.time + Interval.Value;
                return;
            }

            if (Time.time < nextGift)
            {
                return;
            }
            nextGift = Time.time + Mathf.Clamp(Interval.Value, MinInterval, MaxInterval);

            GiftEveryone();
        }

        private static void GiftEveryone()
        {
            int gave = 0;
            foreach (var inventory in Object.FindObjectsByType<PlayerInventory>(FindObjectsSortMode.None))
            {
                // Each player has a separate try, so one failing inventory does not stop the
                // others.
                try
                {
                    if (inventory.PlayerInfo == null || !inventory.HasSpaceForItem(out _))
                    {
                        continue;
                    }
                    ItemType itemType = SpawnAdvantage.PickItem(inventory);
                    if (itemType == ItemType.None ||
                        !GameManager.AllItems.TryGetItemData(itemType, out ItemData data))
                    {
                        continue;
                    }

                    if (inventory.ServerTryAddItem(itemType, data.MaxUses))
                    {
                        gave++;
                        // The pickup notice is sent only after the item was actually added.
                        try { inventory.PlayerInfo.RpcInformPickedUpItemFromItemSpawner(); }
                        catch { /* cosmetic notification only; don't fail the gift on a network RPC */ }
                    }
                }
                catch (System.Exception e)
                {
                    UnityEngine.Debug.LogWarning("[ChaosMod] Item Gifting failed for a player: " + e.Message);
                }
            }

            if (gave > 0)
            {
                UnityEngine.Debug.Log("[ChaosMod] Item Gifting gave " + gave + " item(s).");
            }
        }

        public static string Describe(int seconds) => "Every " + seconds + "s";
    }
}
