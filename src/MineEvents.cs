/*
 * The Minefield event sets a static flag and asks the host to plant landmines: 28 at the start,
 * then one more every 1.25 seconds while fewer than 52 live mines remain. Each mine is made by
 * calling CourseManager's ServerSpawnItem through reflection, armed with a dynamic random arm
 * type, and network-spawned. HostEnd destroys every tracked mine. All planting and removal is done
 * only on the server.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    public class MinefieldEvent : RandomEvent
    {
        /// <summary>
        /// Read by Minefield.Update to decide whether to keep planting.
        /// </summary>
        public static bool On;

        public override string Id { get { return "Minefield"; } }
        public override string Name { get { return "Minefield"; } }
        public override string Banner { get { return "MINEFIELD!"; } }
        public override string Subtitle { get { return "Mines are hidden all over the course"; } }

        public override void Begin()
        {
            On = true;
            Minefield.HostBegin();
        }

        public override void End()
        {
            On = false;
            Minefield.HostEnd();
        }
    }

    public class Minefield : MonoBehaviour
    {
        private const int StartMines = 28;
        private const int MaxMines = 52;
        private const float ExtraEvery = 1.25f;

        /// <summary>
        /// Mines planted by this host. Destroyed ones are pruned each update, so the cap counts
        /// only live mines.
        /// </summary>
        private readonly static List<Landmine> mines = new List<Landmine>();
        private static float nextMine;
        private static int useIndex;
        /// <summary>
        /// Cached reflection handle for the spawn method, looked up on first use.
        /// </summary>
        private static System.Reflection.MethodInfo spawnItem;

        public static void HostBegin()
        {
            if (!NetworkServer.active) return;
            // All starting mines are attempted in one frame. Each attempt can fail quietly, so
            // fewer than 28 may be placed.
            for (int i = 0; i < StartMines; i++) SpawnOne();
            nextMine = Time.time + ExtraEvery;
        }

        public static void HostEnd()
        {
            if (!NetworkServer.active) return;
            foreach (Landmine m in mines)
                if (m != null)
                {
                    try { NetworkServer.Destroy(m.gameObject); } catch { }
                }
            mines.Clear();
        }

        private void Update()
        {
            if (!(MinefieldEvent.On && NetworkServer.active) || RandomEvents.OutOfGame()) return;
            mines.RemoveAll(m => m == null);
            // Once 52 mines are live, no more are added until some are set off or destroyed.
            if (Time.time < nextMine || mines.Count >= MaxMines) return;
            nextMine = Time.time + ExtraEvery;
            SpawnOne();
        }

        private static void SpawnOne()
        {
            try
            {
                if (!SingletonNetworkBehaviour<CourseManager>.HasInstance) return;

                Vector3 at, normal;
                // A mine is never placed within 4 units of a golfer or 5 units of the hole.
                if (!Wild.RandomGround(20f, out at, out normal, x => !Wild.NearAnyGolfer(x, 4f) && !Wild.NearHole(x, 5f))) return;

                if (spawnItem == null)
                    spawnItem = AccessTools.Method(typeof(CourseManager), "ServerSpawnItem",
                        new[] { typeof(ItemType), typeof(int), typeof(Vector3), typeof(Quaternion), typeof(Vector3), typeof(Vector3), typeof(PlayerInventory), typeof(ItemUseId), typeof(bool) });

                // Tilts the mine's up axis to the ground normal and then gives it a random yaw.
                Quaternion rot = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                // Sinks the mine along its own down axis by the game's planting offset, so it sits
                // the way a planted mine does.
                Vector3 pos = at + rot * Vector3.down * GameManager.ItemSettings.LandminePlantingOffsetIntoGround;

                useIndex++;
                // The use id's index is 600000 plus the counter, which is a different offset from
                // the meteors' 700000.
                ItemUseId uid = new ItemUseId(0UL, 600000 + useIndex, ItemType.Landmine);
                // The argument order must match the parameter types given in the lookup: type,
                // count, position, rotation, two zero vectors, no inventory, the use id and false.
                PhysicalItem item = (PhysicalItem)spawnItem.Invoke(
                    SingletonNetworkBehaviour<CourseManager>.Instance,
                    new object[] { ItemType.Landmine, 1, pos, rot, Vector3.zero, Vector3.zero, null, uid, false });
                if (item == null) return;
                Landmine mine = item.GetComponent<Landmine>();
                // If the spawned item is not a landmine it is destroyed, so no stray item is left.
                if (mine == null)
                {
                    UnityEngine.Object.Destroy(item.gameObject);
                    return;
                }
                mine.ServerInitialize(LandmineArmType.DynamicRandom, null, uid);
                NetworkServer.Spawn(mine.gameObject);
                mines.Add(mine);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ChaosMod] Minefield couldn't plant a mine: " + e.Message);
            }
        }
    }
}
