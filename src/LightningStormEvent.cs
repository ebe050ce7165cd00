using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    /// <summary>
    /// Lightning Storm. While it runs, <see cref="StormSky"/> is driven toward
    /// its stormy look; ending the event lets it clear again.
    /// </summary>
    public class LightningStormEvent : RandomEvent
    {
        public static bool On;

        public override string Id { get { return "LightningStorm"; } }
        public override string Name { get { return "Lightning Storm"; } }
        public override string Banner { get { return "LIGHTNING STORM!"; } }
        public override string Subtitle { get { return "Lightning strikes all over the course"; } }

        public override void Begin()
        {
            On = true;
            StormSky.Target = 1f;
        }

        public override void End()
        {
            On = false;
            StormSky.Target = 0f;
        }

        /// <summary>
        /// The bounding box of every player and the current hole, widened by
        /// <paramref name="margin"/> on each side. Returns false if there's
        /// nothing to anchor to yet.
        /// </summary>
        public static bool TryGetPlayArea(float margin, out Bounds area)
        {
            area = default(Bounds);
            List<Vector3> pts = new List<Vector3>();

            foreach (PlayerInfo player in Object.FindObjectsByType<PlayerInfo>(FindObjectsSortMode.None))
            {
                if (player != null) pts.Add(player.transform.position);
            }
            // The hole counts even with no players, so the area can anchor on it alone.
            if (GolfHoleManager.MainHole != null) pts.Add(GolfHoleManager.MainHole.transform.position);

            if (pts.Count == 0) return false;

            area = new Bounds(pts[0], Vector3.zero);
            foreach (Vector3 p in pts) area.Encapsulate(p);
            // Expand takes the full size change, so doubling the margin widens each side by
            // margin; height stays unchanged.
            area.Expand(new Vector3(margin * 2f, 0f, margin * 2f));
            return true;
        }
    }
}
