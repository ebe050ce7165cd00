/*
 * The host drops spell rockets from the sky onto random ground or near a random golfer, and when
 * one of its own rockets explodes over land it records a rock (ground position plus size) and
 * shares the whole rock list through lobby data. Update runs on every machine each frame. The host
 * drops new rockets, every machine hides each rocket without a launcher behind a glowing rock
 * visual, and every machine matches its local rock objects to the wanted list. The host takes that
 * list straight from hostRocks, while clients parse the shared string
 * "session|version|x,y,z,size;...". A Harmony postfix on Rocket.ServerExplode routes explosions
 * into HostOnExplode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FMODUnity;
using HarmonyLib;
using Mirror;
using PowerSlap.Audio;
using PowerSlap.Networking;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace SuperBattleGolfChaosMod
{
    // ======================================================================
    //  Meteor Shower: a real spell-rocket hailstorm on your head.
    // ======================================================================

    public class MeteorShower : MonoBehaviour
    {
        /// <summary>
        /// Lobby key that the host writes the rock list to and that clients read it from.
        /// </summary>
        private const string KeyRocks = "chaosmod_rocks";

        /// <summary>
        /// The wait between host drops is drawn between MinGap and MaxGap seconds.
        /// </summary>
        private const float MinGap = 0.8f;
        private const float MaxGap = 1.4f;
        /// <summary>
        /// Height above the target point at which each meteor rocket is spawned.
        /// </summary>
        private const float DropHeight = 70f;
        /// <summary>
        /// Chance that a drop aims near a golfer instead of at random ground.
        /// </summary>
        private const float NearGolferChance = 0.3f;

        /// <summary>
        /// Rockets spawned by this host. HostOnExplode ignores any rocket not in this list, so only
        /// meteors leave rocks.
        /// </summary>
        private readonly static List<Rocket> hostRockets = new List<Rocket>();
        /// <summary>
        /// Host-side rock list: xyz is the resting point and w is the size. Publish and the host's
        /// SyncRocks read it.
        /// </summary>
        private readonly static List<Vector4> hostRocks = new List<Vector4>();

        /// <summary>
        /// A locally built rock. Data is the exact Vector4 that SyncRocks matches against the
        /// wanted list, and Go is the object built from it.
        /// </summary>
        private class Rock { public Vector4 Data; public GameObject Go; }
        private readonly static List<Rock> rocks = new List<Rock>();
        /// <summary>
        /// The last shared string a client parsed. SyncRocks skips parsing while it is unchanged,
        /// and it is reset to "" whenever the event is off.
        /// </summary>
        private static string lastRockData = "";

        /// <summary>
        /// Bumped on every Publish, so each published string differs from the last even when the
        /// rock list is the same.
        /// </summary>
        private static int ver;
        /// <summary>
        /// Counter that gives each meteor a distinct ItemUseId, offset by 700000.
        /// </summary>
        private static int useIndex;
        /// <summary>
        /// Time.time before which HostDrop does nothing.
        /// </summary>
        private static float nextMeteor;
        private static Material rockMat;
        private static Material hotMat;

        public static void HostBegin()
        {
            if (!NetworkServer.active) return;
            hostRocks.Clear();
            // The first meteor comes half a second after the event starts.
            nextMeteor = Time.time + 0.5f;
            // Publishing the cleared list makes clients retire rocks left from an earlier shower.
            Publish();
        }

        public static void HostEnd()
        {
            if (!NetworkServer.active) return;
            foreach (Rocket rocket in hostRockets)
            {
                if (rocket != null)
                {
                    // NetworkServer.Destroy removes the flying meteor on all clients. A failure on
                    // one rocket is swallowed so the loop still reaches the rest.
                    try { NetworkServer.Destroy(rocket.gameObject); } catch { }
                }
            }
            hostRockets.Clear();
            hostRocks.Clear();
            // The emptied list is published so clients retire their rocks too.
            Publish();
        }

        /// <summary>
        /// Builds the shared string and bumps ver first. For example, session S at version 4 with
        /// one rock gives "S|4|x,y,z,size", and with no rocks it gives "S|4|", which SyncRocks
        /// reads as an empty list.
        /// </summary>
        private static void Publish()
        {
            ver++;
            var data = new StringBuilder();
            data.Append(LobbySync.Session).Append('|').Append(ver).Append('|');
            for (int i = 0; i < hostRocks.Count; i++)
            {
                if (i > 0) data.Append(';');
                Vector4 r = hostRocks[i];
                data.Append(Wild.FormatFloat(r.x)).Append(',').Append(Wild.FormatFloat(r.y)).Append(',').Append(Wild.FormatFloat(r.z)).Append(',').Append(Wild.FormatFloat(r.w));
            }
            LobbySync.HostShare(KeyRocks, data.ToString());
        }

        internal static void HostOnExplode(Rocket r, Vector3 at)
        {
            // Player-fired rockets have a Launcher and are ignored, as is any rocket this host did
            // not spawn as a meteor.
            if (!MeteorShowerEvent.On || r == null || r.Launcher != null) return;
            if (!hostRockets.Contains(r)) return;
            hostRockets.Remove(r);

            // Half the rocks are small (1.5 to 4) and half are large (4 to 10).
            float size = UnityEngine.Random.value < 0.5f ? UnityEngine.Random.Range(1.5f, 4f) : UnityEngine.Random.Range(4f, 10f);
            // The clearance around the hole grows with size: a size 10 rock is skipped within 11
            // units of the hole.
            if (Wild.NearHole(at, 5f + size * 0.6f)) return;

            RaycastHit hit;
            // Ground is searched from 3 units above the blast. The hit is used only if it lies
            // within 6 vertical units of the blast, so a blast high in the air keeps its own point
            // instead of snapping to distant ground.
            Vector3 stay = (Wild.Ground(at + Vector3.up * 3f, out hit) && Mathf.Abs(hit.point.y - at.y) < 6f)
                ? hit.point
                : at;
            if (!Wild.AboveWater(stay)) return;

            hostRocks.Add(new Vector4(stay.x, stay.y, stay.z, size));
            Publish();
        }

        private void Update()
        {
            try
            {
                // When the event is off or the game is not running, on is false, and the two calls
                // below tear down all visuals and rocks.
                bool on = MeteorShowerEvent.On && !RandomEvents.OutOfGame();
                // Only the server spawns meteors.
                if (on && NetworkServer.active) HostDrop();
                DressRockets(on);
                SyncRocks(on);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ChaosMod] Meteor Shower update failed: " + e.Message);
            }
        }

        private static void HostDrop()
        {
            if (Time.time < nextMeteor) return;
            // The next drop is scheduled before any target search, so a failed search still waits
            // a full gap.
            nextMeteor = Time.time + UnityEngine.Random.Range(MinGap, MaxGap);

            Vector3 at = Vector3.zero;
            bool fromGolfer = false;

            // Usually the meteors land wherever, but every now and then one goes straight for someone.
            if (UnityEngine.Random.value < NearGolferChance)
            {
                List<PlayerInfo> golfers = new List<PlayerInfo>();
                foreach (PlayerInfo info in PlayerInfo.playerInfoPerPlayerGuid.Values)
                    if (info != null) golfers.Add(info);
                if (golfers.Count > 0)
                {
                    PlayerInfo target = golfers[UnityEngine.Random.Range(0, golfers.Count)];
                    // The target is up to 6 units from the golfer horizontally, taken from the
                    // ground under that offset. If there is no ground or the point is within 6
                    // units of the hole, the random-ground fallback is used.
                    Vector2 offset = UnityEngine.Random.insideUnitCircle * 6f;
                    RaycastHit hit;
                    if (Wild.Ground(target.transform.position + new Vector3(offset.x, 0f, offset.y), out hit)
                        && !Wild.NearHole(hit.point, 6f))
                    {
                        at = hit.point;
                        fromGolfer = true;
                    }
                }
            }

            // Fallback target is random ground kept more than 12 units from the hole. If none is
            // found, this drop is skipped.
            if (!fromGolfer && !Wild.RandomGround(25f, out at, out _, p => !Wild.NearHole(p, 12f))) return;

            // The spawn point sits up to 18 units off to the side, so the rocket falls at an angle
            // toward the target. An 18 unit offset against 70 height is about 14 degrees from
            // vertical.
            Vector2 flat = UnityEngine.Random.insideUnitCircle * 18f;
            Vector3 sky = at + new Vector3(flat.x, DropHeight, flat.y);
            Quaternion rot = Quaternion.LookRotation(at - sky);
            Rocket rocket = UnityEngine.Object.Instantiate(GameManager.ItemSettings.RocketPrefab, sky, rot);
            if (rocket == null) return;
            useIndex++;
            // The use id's index is 700000 plus the counter, which is a different offset from the
            // 600000 that Minefield uses.
            rocket.ServerInitialize(null, null, new ItemUseId(0UL, 700000 + useIndex, ItemType.SpellRocket));
            NetworkServer.Spawn(rocket.gameObject);
            hostRockets.Add(rocket);
            // Drops rockets that have already been destroyed so the list does not grow without
            // bound.
            hostRockets.RemoveAll(x => x == null);
        }

        // Everyone's rockets get a fiery rock glowing inside their trail. The real rocket is hidden.
        private readonly static Dictionary<Rocket, GameObject> dressed = new Dictionary<Rocket, GameObject>();

        /// <summary>
        /// First removes visuals whose rocket is gone or all visuals when the event is off. Keys
        /// are gathered in a separate list because a Dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private static void DressRockets(bool on)
        {
            List<Rocket> dead = null;
            foreach (var kv in dressed)
            {
                if (kv.Key == null || !on)
                {
                    if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
                    (dead ?? (dead = new List<Rocket>())).Add(kv.Key);
                }
            }
            if (dead != null) foreach (Rocket k in dead) dressed.Remove(k);
            if (!on) return;

            // Scans all rockets every frame, so meteors spawned on the host are dressed on every
            // client as they appear.
            foreach (Rocket r in UnityEngine.Object.FindObjectsByType<Rocket>(FindObjectsSortMode.None))
            {
                // Rockets with a Launcher (player shots) keep their normal look, and each rocket
                // is dressed only once.
                if (r == null || r.Launcher != null || dressed.ContainsKey(r)) continue;

                // Hides the real rocket's renderers, including those on inactive children, without
                // disabling the rocket itself.
                foreach (Renderer ren in r.GetComponentsInChildren<Renderer>(true)) ren.forceRenderingOff = true;

                if (hotMat == null) hotMat = Wild.Mat(new Color(0.25f, 0.12f, 0.06f), new Color(2.2f, 0.7f, 0.1f));
                GameObject rock = new GameObject("ChaosModMeteor");
                // Parented to the rocket so the visual flies with it. It goes away when the rocket
                // is destroyed, which leaves a null key that the cleanup above removes.
                rock.transform.SetParent(r.transform, false);
                rock.transform.localScale = Vector3.one * UnityEngine.Random.Range(2.5f, 4.5f);
                rock.AddComponent<MeshFilter>().sharedMesh = Wild.RockMesh(UnityEngine.Random.Range(0, 1000));
                MeshRenderer mr = rock.AddComponent<MeshRenderer>();
                if (hotMat != null) mr.sharedMaterial = hotMat;

                Light light = rock.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.5f, 0.15f);
                light.range = 14f;
                light.intensity = 4f;

                TrailRenderer trail = rock.AddComponent<TrailRenderer>();
                trail.time = 0.6f;
                trail.startWidth = 1.6f;
                trail.endWidth = 0f;
                if (hotMat != null) trail.sharedMaterial = hotMat;

                dressed[r] = rock;
            }
        }

        /// <summary>
        /// Computes the wanted rock list and reconciles rocks with it: the host uses hostRocks, a
        /// client uses the parsed shared string, and when off the list is empty so every rock is
        /// retired.
        /// </summary>
        private static void SyncRocks(bool on)
        {
            // The host never reads the shared string (null), and when off the string is "".
            string data = on ? (NetworkServer.active ? null : LobbySync.ReadShared(KeyRocks)) : "";
            var want = new List<Vector4>();
            if (on && NetworkServer.active) want.AddRange(hostRocks);
            else if (on && !string.IsNullOrEmpty(data))
            {
                if (data == lastRockData) return;
                lastRockData = data;
                string[] parts = data.Split('|');
                // The string is used only when it has exactly three fields and a non-empty third.
                // Each entry that fails to give four parsable floats is skipped on its own.
                if (parts.Length == 3 && parts[2].Length > 0)
                {
                    foreach (string item in parts[2].Split(';'))
                    {
                        string[] f = item.Split(',');
                        float x, y, z, s;
                        if (f.Length == 4 && Wild.TryParseFloat(f[0], out x) && Wild.TryParseFloat(f[1], out y) && Wild.TryParseFloat(f[2], out z) && Wild.TryParseFloat(f[3], out s))
                            want.Add(new Vector4(x, y, z, s));
                    }
                }
            }

            // Walks backward so RemoveAt does not shift entries still to be checked. Any rock
            // whose exact data is no longer wanted is retired.
            for (int i = rocks.Count - 1; i >= 0; i--)
            {
                if (!want.Contains(rocks[i].Data))
                {
                    Wild.Retire(rocks[i].Go);
                    rocks.RemoveAt(i);
                }
            }
            foreach (Vector4 r in want)
            {
                bool have = false;
                // Builds only data not yet present, so identical entries in the wanted list
                // produce a single rock.
                foreach (Rock k in rocks) if (k.Data == r) { have = true; break; }
                if (!have) rocks.Add(new Rock { Data = r, Go = BuildRock(r) });
            }
            // Clearing the cached string lets a later shower parse the host's data again even if
            // it matches the old string.
            if (!on) lastRockData = "";
        }

        /// <summary>
        /// The rock is raised by 18% of its size and flattened to 80% height. The mesh seed comes
        /// from its position, for example x 10, z 20 gives 130 + 140 = 270, so the same rock data
        /// gives the same shape on every machine. Its rotation is random on each machine.
        /// </summary>
        private static GameObject BuildRock(Vector4 v)
        {
            if (rockMat == null) rockMat = Wild.Mat(new Color(0.28f, 0.25f, 0.23f), new Color(0.25f, 0.06f, 0f));
            GameObject go = new GameObject("ChaosModMeteorRock");
            float size = v.w;
            go.transform.position = new Vector3(v.x, v.y + size * 0.18f, v.z);
            go.transform.rotation = Quaternion.Euler(UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f));
            go.transform.localScale = new Vector3(size, size * 0.8f, size);
            Mesh mesh = Wild.RockMesh(Mathf.RoundToInt(v.x * 13f + v.z * 7f));
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            if (rockMat != null) mr.sharedMaterial = rockMat;
            MeshCollider mc = go.AddComponent<MeshCollider>();
            mc.sharedMesh = mesh;
            // A convex mesh collider makes the rock a solid obstacle.
            mc.convex = true;
            Puff.At(go.transform.position + Vector3.up * size * 0.4f);
            return go;
        }
    }

    [HarmonyPatch(typeof(Rocket), "ServerExplode")]
    internal static class MeteorExplodePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Rocket __instance, Vector3 worldPosition)
        {
            // Exceptions are swallowed so a rock-recording failure cannot break the game's own
            // explosion handling.
            try { MeteorShower.HostOnExplode(__instance, worldPosition); } catch { }
        }
    }
}
