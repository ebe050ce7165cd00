/*
 * While the storm event is on and the game isn't out of play, lays a grid of pooled thunderstorm
 * cloud effects over the map and drifts them along one shared random wind. Update spawns once when
 * the condition turns true and despawns once when it turns false, using the active flag to tell
 * the edges apart. The clouds and drift lists are parallel, one velocity per cloud at the same
 * index. Despawn plays each cloud's exit and returns them to the pool after a delay; OnDestroy
 * returns any still held straight away.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    public class StormClouds : MonoBehaviour
    {
        /// <summary>
        /// Cap on grid cells; Spawn enlarges each cell until columns times rows fits under it.
        /// </summary>
        private const int MaxClouds = 48;
        /// <summary>
        /// Widens the terrain box by 25 on each side, and doubles as the fallback height above
        /// ground when item settings can't be read.
        /// </summary>
        private const float PastEdge = 25.0f;
        /// <summary>
        /// Margin handed to the storm's own play-area lookup when no terrain is found.
        /// </summary>
        private const float Margin = 35.0f;
        private const float ExtraHeight = 10.0f;
        private const float DriftSpeed = 0.5f;
        /// <summary>
        /// Seconds between starting the despawn animation and returning the clouds to the pool.
        /// </summary>
        private const float ReturnDelay = 2.5f;

        private readonly List<ThunderstormCloudVfx> clouds = new List<ThunderstormCloudVfx>();
        private readonly List<Vector3> drift = new List<Vector3>();
        /// <summary>
        /// Set true at the start of Spawn even when it fails, so a failed spawn isn't retried every
        /// frame until the event ends.
        /// </summary>
        private bool active;

        private void Update()
        {
            bool should = LightningStormEvent.On && !RandomEvents.OutOfGame();
            if (should && !active)
            {
                Spawn();
            }
            else if (!should && active)
            {
                Despawn();
            }

            if (!active)
            {
                return;
            }

            for (int i = 0; i < clouds.Count; i++)
            {
                if (clouds[i] == null)
                {
                    continue;
                }

                // Uses scaled deltaTime, so drift follows game speed, unlike the lightning timer.
                clouds[i].transform.position += drift[i] * Time.deltaTime;
            }
        }

        /// <summary>
        /// Builds the union of all terrain boxes; a terrain's position is its corner, so the centre
        /// is position plus half its size. Any exception leaves the union as built so far, and no
        /// usable terrain falls back to the play area.
        /// </summary>
        private static bool TryGetMapArea(out Bounds area)
        {
            area = new Bounds();
            bool any = false;
            try
            {
                foreach (Terrain terrain in TerrainManager.Terrains)
                {
                    if (terrain == null || terrain.terrainData == null)
                    {
                        continue;
                    }

                    Vector3 size = terrain.terrainData.size;
                    Bounds block = new Bounds(terrain.transform.position + size * 0.5f, size);
                    if (!any)
                    {
                        area = block;
                        any = true;
                    }
                    else
                    {
                        area.Encapsulate(block);
                    }
                }
            }
            catch
            {
            }

            if (!any)
            {
                return LightningStormEvent.TryGetPlayArea(Margin, out area);
            }

            // Expand adds to the total size, so 50 gives 25 past each edge in x and z.
            area.Expand(new Vector3(PastEdge * 2.0f, 0.0f, PastEdge * 2.0f));
            return true;
        }

        private void Spawn()
        {
            active = true;

            Bounds area;
            if (!TryGetMapArea(out area))
            {
                return;
            }

            float heightAbove = PastEdge;
            float extra = ExtraHeight;
            try
            {
                heightAbove = GameManager.ItemSettings.ThunderstormDesiredHeightAboveEnvironment;
                // extra is 1.9 times the thunderstorm radius, and each grid cell is twice that
                // wide.
                extra = GameManager.ItemSettings.ThunderstormRadius * 1.9f;
            }
            catch
            {
            }

            Vector3 wind = Quaternion.Euler(0.0f, Random.Range(0.0f, 360.0f), 0.0f) * Vector3.forward;

            // Grid cells follow the shape of the map so the clouds cover the
            // whole layout.
            float cloudSize = extra * 2.0f;
            // Example: a 200 by 120 area with 40-wide cells gives 5 by 3, 15 clouds.
            int columns = Mathf.Max(1, Mathf.CeilToInt(area.size.x / cloudSize));
            int rows = Mathf.Max(1, Mathf.CeilToInt(area.size.z / cloudSize));

            // Keep the number of clouds sane on big maps by enlarging each one.
            while (columns * rows > MaxClouds)
            {
                // Example: 400 by 400 at 40 gives 100 cells; growing by 1.1 per pass reaches about
                // 70.9 after five passes, where 6 by 6 gives 36.
                cloudSize *= 1.1f;
                columns = Mathf.Max(1, Mathf.CeilToInt(area.size.x / cloudSize));
                rows = Mathf.Max(1, Mathf.CeilToInt(area.size.z / cloudSize));
            }

            float half = cloudSize * 0.5f;
            // Rays start 200 above the area's top and reach 2000 past its height, so they clear
            // tall terrain.
            float searchTop = area.max.y + 200.0f;
            float searchLength = area.size.y + 2000.0f;

            // Highest player or hole height; clouds never float below it, and the area's centre is
            // used when there are neither.
            float playerTop = float.MinValue;
            foreach (PlayerInfo info in Object.FindObjectsByType<PlayerInfo>(FindObjectsSortMode.None))
            {
                if (info != null)
                {
                    playerTop = Mathf.Max(playerTop, info.transform.position.y);
                }
            }

            if (GolfHoleManager.MainHole != null)
            {
                playerTop = Mathf.Max(playerTop, GolfHoleManager.MainHole.transform.position.y);
            }

            if (playerTop == float.MinValue)
            {
                playerTop = area.center.y;
            }

            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    // Spread the clouds a little apart so they don't stack in
                    // crisp rectangles.
                    float x = (column + Random.Range(0.3f, 0.7f)) / columns;
                    // Each cloud sits between 30% and 70% of the way across its cell, so the grid
                    // doesn't look regular.
                    float z = (row + Random.Range(0.3f, 0.7f)) / rows;
                    Vector3 position = new Vector3(
                        Mathf.Lerp(area.min.x, area.max.x, x),
                        searchTop,
                        Mathf.Lerp(area.min.z, area.max.z, z));

                    // Look beneath the spot for the ground and float the cloud
                    // above it, never lower than the highest player or the hole.
                    RaycastHit hit;
                    // If the ray hits nothing, the highest player or hole serves as the ground.
                    float ground = playerTop;
                    if (Physics.Raycast(position, Vector3.down, out hit, searchLength,
                        (int)GameManager.LayerSettings.ThunderstormTargetablesMask,
                        QueryTriggerInteraction.Ignore))
                    {
                        ground = Mathf.Max(hit.point.y, playerTop);
                    }

                    // Height is the ground plus heightAbove plus ExtraHeight, with a jitter of
                    // -2 to +4.
                    position.y = ground + heightAbove + ExtraHeight + Random.Range(-2.0f, 4.0f);

                    ThunderstormCloudVfx cloud = null;
                    try
                    {
                        cloud = VfxPersistentData.GetUnusedThunderstormCloud();
                    }
                    catch
                    {
                    }

                    if (cloud == null)
                    {
                        // An empty pool ends the whole spawn; clouds already placed stay and
                        // drift.
                        return;
                    }

                    cloud.transform.SetPositionAndRotation(position, Quaternion.Euler(0.0f, Random.Range(0.0f, 360.0f), 0.0f));
                    float width = half * Random.Range(0.9f, 1.2f);
                    // Width is half the cell times 0.9 to 1.2, and height is capped at extra so
                    // big cells don't make tall clouds.
                    cloud.transform.localScale = new Vector3(width, Mathf.Min(width, extra), width);

                    try
                    {
                        cloud.SetTeam(Team.None);
                    }
                    catch
                    {
                    }

                    cloud.gameObject.SetActive(true);
                    try
                    {
                        cloud.PlaySpawn();
                    }
                    catch
                    {
                    }

                    clouds.Add(cloud);
                    // Appended right after its cloud so the two lists keep matching indices.
                    drift.Add(wind * DriftSpeed * Random.Range(0.7f, 1.3f));
                }
            }
        }

        private void Despawn()
        {
            active = false;
            // Copies the list so the delayed callback still holds these clouds while the lists are
            // emptied for a later spawn.
            List<ThunderstormCloudVfx> leaving = new List<ThunderstormCloudVfx>(clouds);
            clouds.Clear();
            drift.Clear();

            foreach (ThunderstormCloudVfx cloud in leaving)
            {
                if (cloud == null)
                {
                    continue;
                }

                try
                {
                    cloud.PlayDespawn();
                }
                catch
                {
                }
            }

            RandomEvents.RunLater(ReturnDelay, delegate
            {
                foreach (ThunderstormCloudVfx cloud in leaving)
                {
                    if (cloud == null)
                    {
                        continue;
                    }

                    try
                    {
                        VfxPersistentData.ReturnThunderstormCloud(cloud);
                    }
                    catch
                    {
                    }
                }
            });
        }

        /// <summary>
        /// Only clouds still in the list are returned here; ones already handed to a pending
        /// delayed return are not in it.
        /// </summary>
        private void OnDestroy()
        {
            foreach (ThunderstormCloudVfx cloud in clouds)
            {
                if (cloud == null)
                {
                    continue;
                }

                try
                {
                    VfxPersistentData.ReturnThunderstormCloud(cloud);
                }
                catch
                {
                }
            }
        }
    }
}
