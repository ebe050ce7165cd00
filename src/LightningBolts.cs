/*
 * While the lightning storm event is on, this instance is the network server and a thunderstorm
 * manager exists, this component calls down one strike every 0.6 to 0.85 seconds of unscaled time.
 * Each strike picks a target: either a random player led by their flat velocity, a spot within 10
 * units of a player, or anywhere in a box around the players and main hole. It raycasts down for
 * targetable ground, retrying up to eight picks, and hands the hit point to the thunderstorm
 * manager.
 */
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    public class LightningBolts : MonoBehaviour
    {
        private const float MinGap = 0.6f;
        private const float MaxGap = 0.85f;
        private const float OnPlayerChance = 0.08f;
        private const float NearPlayerChance = 0.10f;
        private const float NearPlayerRadius = 10.0f;
        private const float CourseMargin = 30.0f;
        private const ulong FakeUserGuid = 844503992837UL;

        /// <summary>
        /// Unscaled time of the next strike; 0 means the schedule is idle and restarts with a 0.5
        /// second delay.
        /// </summary>
        private float nextBolt;
        /// <summary>
        /// Incremented before each strike so every ItemUseId built here carries a new index.
        /// </summary>
        private int useIndex;

        private void Update()
        {
            if (!LightningStormEvent.On || !NetworkServer.active || !SingletonBehaviour<ThunderstormManager>.HasInstance)
            {
                // Resetting here makes a resumed storm wait 0.5 seconds rather than firing at once
                // from a stale time.
                nextBolt = 0.0f;
                return;
            }

            if (nextBolt == 0.0f)
            {
                nextBolt = Time.unscaledTime + 0.5f;
            }

            if (Time.unscaledTime < nextBolt)
            {
                return;
            }

            // Scheduled before the target is chosen, so a cycle whose eight attempts all miss
            // still waits a full gap.
            nextBolt = Time.unscaledTime + Random.Range(MinGap, MaxGap);

            List<Vector3> playerPositions = new List<Vector3>();
            List<PlayerInfo> people = new List<PlayerInfo>();
            foreach (PlayerInfo info in Object.FindObjectsByType<PlayerInfo>(FindObjectsSortMode.None))
            {
                if (info == null)
                {
                    continue;
                }

                playerPositions.Add(info.transform.position);
                people.Add(info);
            }

            List<Vector3> around = new List<Vector3>(playerPositions);
            if (GolfHoleManager.MainHole != null)
            {
                around.Add(GolfHoleManager.MainHole.transform.position);
            }

            // With no players and no hole there is nothing to centre the area on, so no strike
            // this cycle.
            if (around.Count == 0)
            {
                return;
            }

            Bounds area = new Bounds(around[0], Vector3.zero);
            foreach (Vector3 point in around)
            {
                area.Encapsulate(point);
            }

            // Expand adds to the total size, so 60 means 30 on each side horizontally; height is
            // left alone, so area.max.y stays the highest player or hole.
            area.Expand(new Vector3(CourseMargin * 2.0f, 0.0f, CourseMargin * 2.0f));

            for (int attempt = 0; attempt < 8; attempt++)
            {
                Vector3 target;
                float roll = Random.value;
                // One roll picks the case: 0.05 strikes a player, 0.12 lands near one (0.08 up to
                // 0.18), 0.5 falls anywhere in the area.
                if (people.Count > 0 && roll < OnPlayerChance)
                {
                    PlayerInfo person = people[Random.Range(0, people.Count)];
                    Vector3 velocity = Vector3.zero;
                    try
                    {
                        if (person.Rigidbody != null)
                        {
                            velocity = person.Rigidbody.linearVelocity;
                        }
                    }
                    catch
                    {
                    }

                    velocity.y = 0.0f;
                    // Aims where the player will be after the game's lead time, so a moving target
                    // can still be caught.
                    target = person.transform.position + velocity * GameManager.ItemSettings.ThunderstormLightningStrikePositionTargetLeadTime;
                }
                else if (playerPositions.Count > 0 && roll < OnPlayerChance + NearPlayerChance)
                {
                    Vector2 offset = Random.insideUnitCircle * NearPlayerRadius;
                    target = playerPositions[Random.Range(0, playerPositions.Count)] + new Vector3(offset.x, 0.0f, offset.y);
                }
                else
                {
                    target = new Vector3(
                        Random.Range(area.min.x, area.max.x),
                        area.max.y,
                        Random.Range(area.min.z, area.max.z));
                }

                // Find the ground under the point; if there's nothing under
                // it, pick another spot.
                RaycastHit hit;
                // Casts from 150 above the area's top for up to 400, ignoring trigger colliders.
                Vector3 origin = new Vector3(target.x, area.max.y + 150.0f, target.z);
                if (!Physics.Raycast(origin, Vector3.down, out hit, 400.0f,
                    (int)GameManager.LayerSettings.ThunderstormTargetablesMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                useIndex++;
                ThunderstormManager.ServerCreateLightningStrike(
                    hit.point,
                    null,
                    null,
                    new ItemUseId(FakeUserGuid, useIndex, ItemType.ThunderstormItem, false));
                return;
            }
        }
    }
}
