/*
 * Pinball bumpers around the hole, built the same way on every machine from one string the host
 * shares. On the host, the event joins a session tag, a random seed and the main hole's position
 * into a pipe-separated string and shares it through LobbySync. Each frame, the PinballBumpers
 * component compares that string with the one its bumpers were built from, and rebuilds when they
 * differ. Placement is seeded from the shared seed, so machines holding the same string roll the
 * same candidate spots. FixedUpdate bounces golf balls on the host only and kicks the local player
 * everywhere, each with its own cooldown.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    // Pinball Bumpers: a ring of bouncy buttons pops up around the hole. Any golf ball
    // hitting one gets speed-boosted off it, and the player gets kicked hard away from it. Bumpers
    // are fixed around where the hole was when the event began.
    public class PinballBumpersEvent : RandomEvent
    {
        public static bool On;
        public const string Key = "chaosmod_bumpers";
        /// <summary>
        /// The host's own copy of the shared string, which its Update reads directly instead of
        /// calling LobbySync.ReadShared; an empty value means no bumpers.
        /// </summary>
        public static string HostValue = "";

        public override string Id { get { return "PinballBumpers"; } }
        public override string Name { get { return "Pinball Bumpers"; } }
        public override string Banner { get { return "PINBALL BUMPERS!"; } }
        public override string Subtitle { get { return "Bouncy bumpers pop up around the green"; } }

        public override void Begin()
        {
            On = true;
            // Clients only raise On and wait for the host's string; the host also needs a main
            // hole to centre the ring on.
            if (!NetworkServer.active || GolfHoleManager.MainHole == null)
                return;
            Vector3 hole = GolfHoleManager.MainHole.transform.position;
            // Format is session|seed|x|y|z. Build ignores the session field, but it keeps the
            // string different across sessions, so Update sees a change and rebuilds.
            HostValue = LobbySync.Session + "|" + Arcade.Next(1000000) + "|" + Wild.FormatFloat(hole.x) + "|" + Wild.FormatFloat(hole.y) + "|" + Wild.FormatFloat(hole.z);
            LobbySync.HostShare(Key, HostValue);
        }

        public override void End()
        {
            On = false;
            if (!NetworkServer.active)
                return;
            HostValue = "";
            // Sharing an empty string makes every Update tear its bumpers down.
            LobbySync.HostShare(Key, "");
        }
    }

    public class PinballBumpers : MonoBehaviour
    {
        private const int Count = 12;
        private const float Radius = 0.9f;
        private const float Height = 1.2f;
        private const float BallSpeed = 17f;
        private const float PlayerKick = 16f;
        private const float PlayerHop = 5f;

        private static readonly Color[] Colors =
        {
            new Color(1f, 0.25f, 0.6f), new Color(0.2f, 0.85f, 1f), new Color(1f, 0.85f, 0.15f),
            new Color(0.4f, 1f, 0.35f), new Color(0.75f, 0.4f, 1f), new Color(1f, 0.5f, 0.15f)
        };

        private class Bumper
        {
            public GameObject Go;
            public Transform Body;
            public Vector3 Pos;
            /// <summary>
            /// Set to 1 on each hit and decayed back to 0, driving the scale pulse in Update.
            /// </summary>
            public float Pop;
        }

        private readonly List<Bumper> bumpers = new List<Bumper>();
        /// <summary>
        /// Time of each ball's last bounce, used for a 0.15 s cooldown; emptied whenever the
        /// bumpers are cleared.
        /// </summary>
        private readonly Dictionary<GolfBall, float> lastBall = new Dictionary<GolfBall, float>();
        private float lastPlayer;
        /// <summary>
        /// The string the current bumpers were built from, so Update rebuilds only on a change.
        /// </summary>
        private string built = "";

        private void Update()
        {
            // When the event is off or the game is not in play, data becomes empty, which clears
            // the bumpers.
            string data = PinballBumpersEvent.On && !RandomEvents.OutOfGame()
                ? (NetworkServer.active ? PinballBumpersEvent.HostValue : LobbySync.ReadShared(PinballBumpersEvent.Key))
                : "";
            if (data == null) data = "";
            if (data != built)
            {
                Clear();
                if (data.Length > 0)
                    Build(data);
                // Recorded even when Build rejects the string, so a bad string is not reparsed
                // every frame.
                built = data;
            }

            foreach (Bumper b in bumpers)
            {
                if (b.Body == null)
                    continue;
                // Decays at 4 per unscaled second: a hit with Pop 1 gives s = 1.3 and a width of
                // 2.34, back to the base 1.8 after 0.25 s.
                b.Pop = Mathf.MoveTowards(b.Pop, 0f, Time.unscaledDeltaTime * 4f);
                float s = 1f + b.Pop * 0.3f;
                b.Body.localScale = new Vector3(1.8f * s, 0.6f, 1.8f * s);
            }
        }

        private void Build(string data)
        {
            string[] parts = data.Split('|');
            float hx, hy, hz;
            int seed;
            if (parts.Length < 5 || !int.TryParse(parts[1], out seed) || !Wild.TryParseFloat(parts[2], out hx) || !Wild.TryParseFloat(parts[3], out hy) || !Wild.TryParseFloat(parts[4], out hz))
                return;

            Vector3 center = new Vector3(hx, hy, hz);
            // A local System.Random seeded from the shared value, so every machine draws the same
            // angles and distances.
            System.Random rng = new System.Random(seed);
            // Stops at Count bumpers or after 300 attempts, so rough terrain can leave fewer than
            // 12.
            for (int tries = 0; tries < 300 && bumpers.Count < Count; tries++)
            {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                // Candidates lie 3.5 to 16.5 units from the hole.
                float d = 3.5f + (float)rng.NextDouble() * 13f;
                Vector3 spot = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d;
                RaycastHit hit;
                // A normal.y below 0.8 rejects ground steeper than about 37 degrees.
                if (!Wild.Ground(spot, out hit) || hit.normal.y < 0.8f)
                    continue;
                spot = hit.point;
                // Keeps spots within 6 units of the hole's height, above water and in bounds.
                if (Mathf.Abs(spot.y - center.y) > 6f || !Wild.AboveWater(spot) || !Wild.InBounds(spot))
                    continue;
                bool crowded = false;
                // Bumpers stay at least 4 units apart horizontally.
                foreach (Bumper o in bumpers)
                    if (Wild.HorizontalDistance(o.Pos, spot) < 4f)
                    {
                        crowded = true;
                        break;
                    }
                if (crowded)
                    continue;
                // Colours cycle by index, so the seventh bumper reuses the first colour.
                bumpers.Add(Make(spot, Colors[bumpers.Count % Colors.Length]));
            }
            Debug.Log("[ChaosMod] Pinball Bumpers: " + bumpers.Count + " bumpers around the hole");
        }

        private Bumper Make(Vector3 p, Color c)
        {
            GameObject go = new GameObject("ChaosModBumper");
            go.transform.position = p;

            GameObject body = Arcade.Shape(PrimitiveType.Cylinder, go.transform, Wild.Mat(c, c * 0.6f));
            Transform bt = body.transform;
            // A unit cylinder primitive is 2 tall, so a Y scale of 0.6 centred at 0.6 spans 0 to
            // 1.2, matching Height.
            bt.localPosition = new Vector3(0f, 0.6f, 0f);
            bt.localScale = new Vector3(1.8f, 0.6f, 1.8f);
            // A convex MeshCollider built from the cylinder's own mesh gives the body a solid
            // shape.
            MeshCollider col = body.gameObject.AddComponent<MeshCollider>();
            col.sharedMesh = body.GetComponent<MeshFilter>().sharedMesh;
            col.convex = true;

            GameObject top = Arcade.Shape(PrimitiveType.Cylinder, go.transform, Wild.Mat(Color.white, Color.white * 0.9f));
            top.transform.localPosition = new Vector3(0f, 1.22f, 0f);
            top.transform.localScale = new Vector3(1.26f, 0.04f, 1.26f);

            // A dark ring under the lid so it reads as a pinball bumper, not just a cylinder.
            GameObject rim = Arcade.Shape(PrimitiveType.Cylinder, go.transform, Wild.Mat(new Color(0.12f, 0.12f, 0.15f), Color.black));
            rim.transform.localPosition = new Vector3(0f, 0.06f, 0f);
            rim.transform.localScale = new Vector3(2.25f, 0.06f, 2.25f);

            Puff.At(p + Vector3.up);
            return new Bumper { Go = go, Body = bt, Pos = p };
        }

        private void FixedUpdate()
        {
            if (bumpers.Count == 0)
                return;

            // Golf balls - host only, since their physics is driven from the server.
            if (NetworkServer.active)
            {
                foreach (GolfBall ball in Arcade.Balls())
                {
                    if (ball == null || ball.IsHidden || ball.AsEntity == null)
                        continue;
                    Rigidbody rb = ball.AsEntity.Rigidbody;
                    if (rb == null || rb.isKinematic)
                        continue;
                    float last;
                    // Skips a ball bounced within the last 0.15 s, so it is not re-fired while
                    // leaving.
                    if (lastBall.TryGetValue(ball, out last) && Time.time - last < 0.15f)
                        continue;

                    Vector3 bp = rb.position;
                    foreach (Bumper b in bumpers)
                    {
                        // A ball counts only between 0.5 below the base and Height + 0.3 = 1.5
                        // above it.
                        if (bp.y > b.Pos.y + Height + 0.3f || bp.y < b.Pos.y - 0.5f)
                            continue;
                        Vector3 away = bp - b.Pos;
                        away.y = 0f;
                        float dist = away.magnitude;
                        // The horizontal hit radius is Radius + 0.35 = 1.25 from the bumper's
                        // centre.
                        if (dist > Radius + 0.35f)
                            continue;

                        Vector3 normal = dist > 0.01f ? away / dist : Vector3.forward;
                        Vector3 v = rb.linearVelocity;
                        Vector3 flat = new Vector3(v.x, 0f, v.z);
                        // The result is at least 17, or 1.3 times the incoming flat speed: a ball
                        // at 20 leaves at 26.
                        float speed = Mathf.Max(BallSpeed, flat.magnitude * 1.3f);

                        // Reflects a ball that is heading inward, otherwise uses the normal.
                        // Averaging with the normal then always biases the shot outward.
                        Vector3 dir = Vector3.Dot(flat, normal) < 0f ? Vector3.Reflect(flat, normal).normalized : normal;
                        dir = (dir + normal).normalized;

                        // Pop it out past the rim so it does not get stuck, then fire it.
                        rb.position = new Vector3(b.Pos.x, bp.y, b.Pos.z) + normal * 1.3f;
                        // Keeps any stronger upward velocity, but gives at least 3 upward.
                        rb.linearVelocity = dir * speed + Vector3.up * Mathf.Max(v.y, 3f);
                        lastBall[ball] = Time.time;
                        b.Pop = 1f;
                        // Only one bumper acts on a ball per physics step.
                        break;
                    }
                }
            }

            // The player.
            PlayerInfo me = Wild.Me();
            // Runs on every machine for its own player only, with a 0.4 s cooldown between kicks.
            if (!Arcade.CanBeMoved(me) || Time.time - lastPlayer < 0.4f)
                return;
            // The hit radius grows with character size, floored at scale 0.5. At scale 1 it is 0.9
            // + 0.55 = 1.45.
            float scale = Mathf.Max(0.5f, me.Movement.CharacterScale);
            Vector3 pp = me.transform.position;
            foreach (Bumper b in bumpers)
            {
                // The player's band runs from 1 below the base to 1.7 above it.
                if (pp.y > b.Pos.y + Height + 0.5f || pp.y < b.Pos.y - 1f)
                    continue;
                Vector3 away = pp - b.Pos;
                away.y = 0f;
                float dist = away.magnitude;
                if (dist > Radius + 0.55f * scale)
                    continue;

                // A player dead centre is pushed backwards.
                Vector3 normal = dist > 0.01f ? away / dist : -me.transform.forward;
                Arcade.Kick(me, normal * PlayerKick + Vector3.up * PlayerHop);
                lastPlayer = Time.time;
                b.Pop = 1f;
                break;
            }
        }

        private void Clear()
        {
            foreach (Bumper b in bumpers)
                Wild.Retire(b.Go);
            bumpers.Clear();
            // Old balls are forgotten along with the layout they hit.
            lastBall.Clear();
        }

        private void OnDestroy()
        {
            Clear();
        }
    }
}
