/*
 * Tornado start spot, chosen by the host and shared with every player. On the host, Begin picks a
 * ground spot and shares a pipe-separated string under its key: session, a random number,
 * NetworkTime.time to three decimals, and the spot's x and z. PickStart anchors candidates on
 * random players and prefers spots far from all of them, keeping the farthest one seen as a
 * fallback. End shares an empty string to stop the tornado.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Mirror;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    // Tornado: a twister spawns a good distance away from the players and tears across the
    // course.
    public class TornadoEvent : RandomEvent
    {
        public static bool On;
        public const string Key = "chaosmod_tornado";
        public static string HostValue = "";

        /// <summary>
        /// Candidates fall on a 45 to 65 unit ring around a chosen player.
        /// </summary>
        private const float MinSpawnDistance = 45f;
        private const float MaxSpawnDistance = 65f;

        public override string Id { get { return "Tornado"; } }
        public override string Name { get { return "Tornado"; } }
        public override string Banner { get { return "TORNADO!"; } }
        public override string Subtitle { get { return "A twister is tearing across the course"; } }

        public override void Begin()
        {
            On = true;
            if (!NetworkServer.active)
                return;
            Vector3 s = PickStart();
            // Only x and z are sent; no height is included.
            HostValue = LobbySync.Session + "|" + Arcade.Next(1000000) + "|" +
                        NetworkTime.time.ToString("0.000", CultureInfo.InvariantCulture) + "|" +
                        Wild.FormatFloat(s.x) + "|" + Wild.FormatFloat(s.z);
            LobbySync.HostShare(Key, HostValue);
        }

        // A ground spot the storm rolls in from, somewhere around a random player.
        private static Vector3 PickStart()
        {
            List<PlayerInfo> players = new List<PlayerInfo>();
            foreach (PlayerInfo p in PlayerInfo.playerInfoPerPlayerGuid.Values)
                if (p != null)
                    players.Add(p);
            Vector3 hole = GolfHoleManager.MainHole != null ? GolfHoleManager.MainHole.transform.position : Vector3.zero;
            // With no players, the start is the main hole, or the world origin if there is none.
            if (players.Count == 0)
                return hole;

            // Prefer a start that is at least some distance from every player; keep the best
            // fallback if the course is too cramped for that.
            Vector3 fallback = hole;
            float fallbackDist = -1f;
            // Forty tries, each anchored on a random player.
            for (int tries = 0; tries < 40; tries++)
            {
                Vector3 anchor = players[Arcade.Next(players.Count)].transform.position;
                float a = Arcade.Range(0f, Mathf.PI * 2f);
                Vector3 p = anchor + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Arcade.Range(MinSpawnDistance, MaxSpawnDistance);
                RaycastHit hit;
                if (!Wild.Ground(p, out hit) || !Wild.AboveWater(hit.point) || !Wild.InBounds(hit.point))
                    continue;
                float nearest = float.MaxValue;
                foreach (PlayerInfo pl in players)
                    nearest = Mathf.Min(nearest, Wild.HorizontalDistance(pl.transform.position, hit.point));
                // A spot is accepted only if it is at least 36 units from every player. For
                // example, a spot 50 from its anchor but 30 from another player becomes only a
                // fallback candidate.
                if (nearest >= MinSpawnDistance * 0.8f)
                    return hit.point;
                if (nearest > fallbackDist)
                {
                    fallbackDist = nearest;
                    fallback = hit.point;
                }
            }
            // If every try failed the ground, water or bounds checks, this is still the hole
            // position.
            return fallback;
        }

        public override void End()
        {
            On = false;
            if (!NetworkServer.active)
                return;
            // Clearing HostValue and the shared key ends the tornado for everyone.
            HostValue = "";
            LobbySync.HostShare(Key, "");
        }
    }
}
