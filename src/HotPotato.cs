/*
 * Runs a hot-potato mini-game inside a networked golf match, with the host as the single
 * authority. Begin picks a random holder. The holder's overcharged swing sends a numbered throw
 * request, and the host turns an accepted request into one shared flight; whoever that flight hits
 * becomes the new holder. End, when asked to explode, deals a rocket-style blast at the holder and
 * eliminates that player shortly after. Shared state travels as pipe-separated strings through
 * LobbySync: the host publishes one versioned state string, and each client posts its own throw
 * request. Every machine steps the flight locally, only the host tests hits, and visuals and the
 * HUD slot are built lazily and redrawn each frame from the same static fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;
using Mirror;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SuperBattleGolfChaosMod {
    /// <summary>
    /// Hot Potato. Someone holds the potato (it floats above their head, bright red and flashing).
    /// When they swing, the potato flies at the nearest rival; whoever it hits now holds it, until
    /// the timer runs out and it explodes on its holder. Eliminated players are out of the game.
    ///
    /// Uses no item slots, on purpose: it never collides with special items, mushrooms or food, and
    /// nothing at all changes while it is off. Flights are locally simulated on every client -- only
    /// the throw itself and hit/explode events travel (host to all).
    /// </summary>
    public class HotPotato : MonoBehaviour {
        /// <summary>
        /// Lobby key for the host's full state string, written by Publish and parsed by ApplyState;
        /// clients only read it.
        /// </summary>
        const string KeyState = "chaosmod_potato";
        const string KeyThrow = "chaosmod_pthrow"; // personal: a client's throw, to the host

        /// <summary>
        /// Launch speed along the throw direction, and also the base speed of a homing flight,
        /// which then grows by HomingAccel per second of age.
        /// </summary>
        const float ThrowSpeed = 32f;
        const float MinThrowSpeed = 10f;   // a swing has to put the potato in the air
        const float HomingRange = 70f;     // only a rival this close can be locked onto
        /// <summary>
        /// Measured in degrees on the horizontal plane by BestTargetAhead.
        /// </summary>
        const float HomingCone = 35f;      // and roughly in the direction the golfer swings
        /// <summary>
        /// Applies only to flights without a live target; homing flights ignore gravity.
        /// </summary>
        const float Gravity = 14f;
        /// <summary>
        /// Example: after 1 s of flight a homing potato moves at 32 + 25 = 57 units per second.
        /// </summary>
        const float HomingAccel = 25f;
        /// <summary>
        /// Lifetime cap for untargeted flights only; targeted flights end at 8 s of age in
        /// HostUpdate.
        /// </summary>
        const float MaxFlight = 2.2f;
        /// <summary>
        /// Largest distance between a golfer's head point and the segment the potato covered in one
        /// frame that still counts as a hit.
        /// </summary>
        const float HitRadius = 1.4f;
        const float ThrowCooldown = 0.8f;  // one swing = one throw

        // The blast is dealt in the host's name (host-authoritative health), using the game's own
        // explosion math -- the same hits a rocket does.
        const ulong FakeUserGuid = 844503992838ul;

        /// <summary>
        /// One potato flight. A single static instance exists, so at most one flight is in the air
        /// at a time. Id grows with each accepted throw, which lets clients tell a new flight from
        /// an update to the current one.
        /// </summary>
        class Flight {
            public int Id;
            public bool Live;
            public ulong Thrower;
            public ulong Target;
            public Vector3 Pos, Vel;
            public float Age;
        }

        static readonly Flight flight = new Flight();
        /// <summary>
        /// For each sender, the highest throw sequence number the host has already consumed. This
        /// keeps a value that stays in the lobby from being accepted again on every frame.
        /// </summary>
        static readonly Dictionary<ulong, int> lastThrowReq = new Dictionary<ulong, int>();

        static bool active;       // host-replicated: is the game on?
        static ulong holder;      // host-replicated: who has the potato
        static int boomId;        // host-replicated boom counter
        static Vector3 boomPos;
        /// <summary>
        /// Bumped by each Publish; a client applies a state string only when its version differs
        /// from the last one it saw.
        /// </summary>
        static int stateVer;      // host side
        static int flightCounter; // host side
        static string pendingLocalThrow; // host only: the host's own throw, handled in HostUpdate
        /// <summary>
        /// Counter for the ItemUseId of each blast, so each explosion carries its own use index.
        /// </summary>
        static int useIndex;
        /// <summary>
        /// Client-side marks: seenVer -1 means no state has been applied yet, seenBoom is the last
        /// boom played, and seenFlight is the last flight id seeded locally.
        /// </summary>
        static int seenVer = -1, seenBoom, seenFlight;
        /// <summary>
        /// Local throw sequence; each request carries the next value so the host can drop repeats.
        /// </summary>
        static int myThrowReq;
        /// <summary>
        /// Starts 10 s in the past so the first throw is never blocked by the cooldown.
        /// </summary>
        static float lastThrowTime = -10f;
        /// <summary>
        /// Last session tag adopted by SameSessionAsHost.
        /// </summary>
        static string hostSession;

        static GameObject potato;     // the floating visual (both host and clients)
        static Light glow;
        static GameObject hud;        // the little potato slot in the bottom bar
        static Text hint;
        /// <summary>
        /// Kept so Blink can flash the emission colour; it stays null when no suitable shader was
        /// found.
        /// </summary>
        static Material potatoMat;
        /// <summary>
        /// These three are created lazily once and then reused by PotatoTexture, PotatoSprite and
        /// SkinTexture.
        /// </summary>
        static Texture2D potatoTex;
        static Sprite potatoSprite;
        static Texture2D skinTex;

        static readonly Color WarmGlow = new Color(1f, 0.45f, 0.1f);
        static readonly Color Red = new Color(1f, 0.05f, 0.03f);

        /// <summary>
        /// True only while the game is on and the local player is the holder. The non-zero check
        /// stops a missing local player (guid 0) from matching an empty holder.
        /// </summary>
        public static bool LocalHolds {
            get { return active && holder != 0UL && holder == LocalGuid(); }
        }

        // ---------------------------------------------------------------------------- lifecycle
        public static void Begin() {
            // Host only; clients learn that the game has started from the state string the host
            // publishes.
            if (!NetworkServer.active) return;
            var gs = Golfers();
            // With no registered golfers the game stays off.
            if (gs.Count == 0) return;
            active = true;
            holder = gs[UnityEngine.Random.Range(0, gs.Count)].PlayerId.Guid;
            flight.Live = false;
            lastThrowReq.Clear();
            // Throws still in the lobby are from earlier rounds, so their numbers count as seen.
            foreach (var m in LobbySync.ReadMembers(KeyThrow)) {
                int seq;
                // Only the leading sequence field matters here; a null or malformed value fails to
                // parse and is skipped.
                if (int.TryParse((m.Value ?? "").Split('|')[0], out seq)) lastThrowReq[m.Key] = seq;
            }
            // Publishing makes the new holder visible to every client, and it also clears the
            // host's own item selection if the host was picked.
            Publish();
            Debug.Log("[ChaosMod] Hot Potato starts with " + NameOf(holder));
        }

        public static void End(bool explode) {
            // On the host, only an active game is ended. The blast runs before holder is cleared
            // because HostExplode needs the victim's guid.
            if (NetworkServer.active && active) {
                if (explode && holder != 0UL) HostExplode(holder);
                active = false;
                holder = 0UL;
                flight.Live = false;
                Publish();
            } else if (!NetworkServer.active) {
                active = false;
                holder = 0UL;
                flight.Live = false;
            }
        }

        // ---------------------------------------------------------------------------- host
        void Update() {
            // Host and clients share this component: the host runs the authoritative logic,
            // clients mirror the published state, and both redraw. Any exception is logged and the
            // next frame tries again.
            try {
                if (NetworkServer.active) HostUpdate(Time.deltaTime);
                else ClientUpdate(Time.deltaTime);
                UpdateVisuals();
            } catch (Exception e) {
                Debug.LogWarning("[ChaosMod] Hot Potato error: " + e.Message);
            }
        }

        static void HostUpdate(float dt) {
            if (!active) return;
            // holder must still be in the round
            if (holder != 0UL && FindPlayer(holder) == null) {
                var gs = Golfers();
                // A replacement holder is drawn at random. With nobody left, holder becomes 0, and
                // the potato is hidden unless a flight is live.
                holder = gs.Count > 0 ? gs[UnityEngine.Random.Range(0, gs.Count)].PlayerId.Guid : 0UL;
                Publish();
            }
            // the host's own throw is handled here directly
            if (pendingLocalThrow != null) {
                var msg = pendingLocalThrow;
                pendingLocalThrow = null;
                // Routing through TryAcceptThrow applies the same sequence, holder and live-flight
                // checks as for remote throws.
                TryAcceptThrow(LocalGuid(), msg);
            }
            // Each member's last throw stays in the lobby, so the same request is seen on every
            // frame; lastThrowReq makes each sequence number count once.
            foreach (var m in LobbySync.ReadMembers(KeyThrow))
                if (!string.IsNullOrEmpty(m.Value)) TryAcceptThrow(m.Key, m.Value);

            if (!flight.Live) return;
            // prev keeps the position before this step, so the hit test and the ground check cover
            // the whole path of the frame, not just its end point.
            var prev = flight.Pos;
            Step(dt);

            // A flight whose target has left the round ends at once; an untargeted flight (Target
            // 0) carries on.
            bool targeted = flight.Target != 0UL && FindPlayer(flight.Target) != null;
            if (flight.Target != 0UL && !targeted) { flight.Live = false; Publish(); return; }

            foreach (var p in Golfers()) {
                var guid = p.PlayerId.Guid;
                if (guid == flight.Thrower) continue; // can't hit its own thrower
                // A homing potato can only hit its chosen target; an untargeted one hits the first
                // other golfer found along its path.
                if (targeted && guid != flight.Target) continue;
                // Example: a frame moving from (0,2,0) to (3,2,0) passes a head point at (2,1,0)
                // one unit away, which is inside HitRadius 1.4, so that golfer becomes the holder.
                Vector3 head = p.transform.position + Vector3.up * 1f;
                if (DistanceToSegment(head, prev, flight.Pos) < HitRadius) {
                    holder = guid;
                    flight.Live = false;
                    Publish();
                    Debug.Log("[ChaosMod] Hot Potato: " + NameOf(flight.Thrower) + " hit " + NameOf(guid));
                    if (guid == LocalGuid()) TakeOutItemsIfMine();
                    return;
                }
            }
            // Homing flights are not stopped by the ground or by MaxFlight, only by the 8 s age
            // cap. Untargeted flights end after MaxFlight seconds or when this frame's segment
            // crosses groundable geometry.
            if (targeted) {
                if (flight.Age > 8f) { flight.Live = false; Publish(); }
            } else if (flight.Age > MaxFlight || Physics.Linecast(prev, flight.Pos, GameManager.LayerSettings.BallGroundableMask, QueryTriggerInteraction.Ignore)) {
                flight.Live = false;
                Publish();
            }
        }

        /// <summary>
        /// Validates a throw message and, if it passes, starts the shared flight from the position
        /// and velocity the sender reported. The sequence number is recorded before the holder and
        /// live-flight checks, so a rejected request is still consumed and is not retried on later
        /// frames.
        /// </summary>
        static void TryAcceptThrow(ulong from, string msg) {
            // seq|pos|vel|target
            var p = msg.Split('|');
            int seq;
            // Exactly four fields with an integer sequence are required; for example
            // "5|1,2,3|0,8,31|76" passes this check.
            if (p.Length != 4 || !int.TryParse(p[0], out seq)) return;
            int prev;
            // Equal or lower numbers repeat a request that was already handled.
            if (lastThrowReq.TryGetValue(from, out prev) && seq <= prev) return;
            lastThrowReq[from] = seq;
            if (from != holder) return;              // only the potato holder throws
            if (flight.Live) return;
            Vector3 pos, vel;
            ulong target;
            // A malformed vector or target leaves the request consumed but starts no flight.
            if (!TryVec(p[1], out pos) || !TryVec(p[2], out vel) || !ulong.TryParse(p[3], out target)) return;
            // flightCounter gives each flight a fresh Id, so clients reseed their local simulation
            // exactly once per throw.
            flightCounter++;
            flight.Id = flightCounter;
            flight.Live = true;
            flight.Thrower = from;
            flight.Target = target;
            flight.Pos = pos;
            flight.Vel = vel;
            flight.Age = 0f;
            Publish();
        }

        static void ClientUpdate(float dt) {
            // Clients take every authoritative field from the host string and only advance the
            // flight between updates; they never test hits.
            string st = LobbySync.ReadShared(KeyState);
            if (!string.IsNullOrEmpty(st)) ApplyState(st);
            if (flight.Live) Step(dt);
        }

        static void Step(float dt) {
            // Advances the shared flight by dt in the same way on host and clients. With a live
            // target the potato homes on a point 1 unit above the target at a speed that grows
            // with age; without one it falls under Gravity.
            flight.Age += dt;
            PlayerInfo tgt = flight.Target != 0UL ? FindPlayer(flight.Target) : null;
            if (tgt != null) {
                // aim at the target's head, but let it get away if it ducks hard -- don't loop around them
                Vector3 aim = tgt.transform.position + Vector3.up * 1.0f;
                Vector3 to = aim - flight.Pos;
                float spd = ThrowSpeed + HomingAccel * flight.Age;
                Vector3 want = to.normalized * spd;
                if (flight.Age < 0.2f) // a grazing turn at launch only
                    flight.Vel = Vector3.RotateTowards(flight.Vel, want, 6f * dt, spd);
                else
                    flight.Vel = want;
                // If the target is within this frame's travel, the potato is placed exactly on the
                // aim point instead of overshooting. For example, at speed 57 and dt 0.02,
                // anything within 1.14 units snaps.
                if (to.magnitude <= spd * dt) { flight.Pos = aim; return; }
            } else {
                // This branch is also taken when a target guid is set but that player is gone; on
                // the host, HostUpdate ends such a flight right after this step.
                flight.Vel += Vector3.down * Gravity * dt;
            }
            flight.Pos += flight.Vel * dt;
        }

        // ---------------------------------------------------------------------------- throwing
        /// <summary>Called when a golfer releases a swing; loosing one with the holder throws the potato.</summary>
        public static void TryThrow(PlayerGolfer golfer) {
            // Runs on the thrower's own machine: only the local holder, with no potato already in
            // the air, can send a request.
            if (!LocalHolds || flight.Live) return;
            // This applies ThrowCooldown (0.8 s) so a single swing release cannot produce two
            // throws.
            if (Time.time - lastThrowTime < ThrowCooldown) return;
            // The charge must exceed 1; a charge of exactly 1.0 counts as a tap.
            if (golfer.SwingNormalizedCharge <= 1f) return; // only a real swing flings it; a tap does nothing

            // Set before the direction and target lookups, so the cooldown starts even if those
            // lookups fail.
            lastThrowTime = Time.time;
            // try to use the ball's actual flight direction (accounts for pitch), fallback to forward
            Vector3 dir = golfer.transform.forward;
            try {
                // Looked up by name through reflection; if the method is absent or throws, dir
                // stays the golfer's forward vector.
                var dirResult = AccessTools.Method(typeof(PlayerGolfer), "GetSwingDirection").Invoke(golfer, new object[] { golfer.SwingPitch });
                if (dirResult is Vector3) dir = (Vector3)dirResult;
            } catch {}
            // Tilts the launch upward: a level forward (0,0,1) becomes about (0, 0.24, 0.97).
            dir = (dir.normalized + Vector3.up * 0.25f).normalized;

            ulong target = 0;
            try {
                // use the real lock-on if the game has one
                if (golfer.LockOnTarget != null && golfer.LockOnTarget.AsEntity != null && golfer.LockOnTarget.AsEntity.IsPlayer)
                    target = golfer.LockOnTarget.AsEntity.PlayerInfo.PlayerId.Guid;
            } catch {}
            // Targets are chosen in order: the game's lock-on player, then the best rival in the
            // swing cone, then the nearest rival. target stays 0 only when there is no other
            // golfer, which gives an untargeted, gravity-driven flight.
            if (target == 0) target = BestTargetAhead(golfer, dir);
            // nothing in the golfer's cone: aim it at whoever is closest rather than flying without a target
            if (target == 0) target = NearestGolfer(golfer);

            // The launch point sits ahead of and above the thrower, 1.4 up and 0.8 forward.
            Vector3 pos = golfer.transform.position + Vector3.up * 1.4f + golfer.transform.forward * 0.8f;
            myThrowReq++;
            // Message layout is seq|pos|vel|target, matching the parser in TryAcceptThrow.
            string msg = myThrowReq + "|" + Vec(pos) + "|" + Vec(dir * ThrowSpeed) + "|" + target;
            // The host queues its own throw for HostUpdate; a client writes it to its lobby member
            // data for the host to read.
            if (NetworkServer.active) pendingLocalThrow = msg; else LobbySync.ShareMine(KeyThrow, msg);
        }

        /// <summary>
        /// Compares squared straight-line distance to every other golfer, ignoring range and angle;
        /// returns 0 only when no other golfer exists.
        /// </summary>
        static ulong NearestGolfer(PlayerGolfer golfer) {
            ulong me = golfer.PlayerInfo != null ? golfer.PlayerInfo.PlayerId.Guid : 0UL;
            ulong best = 0UL;
            float bestD = float.MaxValue;
            foreach (var p in Golfers()) {
                if (p.PlayerId.Guid == me) continue;
                float d = (p.transform.position - golfer.transform.position).sqrMagnitude;
                if (d < bestD) { bestD = d; best = p.PlayerId.Guid; }
            }
            return best;
        }

        /// <summary>
        /// Picks the rival inside HomingRange and within HomingCone degrees of the flattened swing
        /// direction that has the lowest score, where one degree weighs as much as about 6.7 units
        /// of distance. Example: 10 degrees at 20 units scores 26, while 5 degrees at 50 units
        /// scores 25, so the farther but better-aimed rival wins.
        /// </summary>
        static ulong BestTargetAhead(PlayerGolfer golfer, Vector3 dir) {
            ulong me = golfer.PlayerInfo != null ? golfer.PlayerInfo.PlayerId.Guid : 0UL;
            Vector3 flatDir = new Vector3(dir.x, 0, dir.z).normalized;
            ulong best = 0;
            float bestScore = float.MaxValue;
            foreach (var p in Golfers()) {
                ulong guid = p.PlayerId.Guid;
                if (guid == me) continue;
                Vector3 to = p.transform.position - golfer.transform.position;
                float dist = to.magnitude;
                // Players closer than 0.5 units are skipped along with those out of range.
                if (dist > HomingRange || dist < 0.5f) continue;
                float ang = Vector3.Angle(flatDir, new Vector3(to.x, 0, to.z));
                if (ang > HomingCone) continue;
                float score = ang * 2f + dist * 0.3f;
                if (score < bestScore) { bestScore = score; best = guid; }
            }
            return best;
        }

        // ---------------------------------------------------------------------------- the blast
        static void HostExplode(ulong who) {
            // Host only. Hits every Hittable within rocket range of the victim's chest as if a
            // rocket had exploded there, bumps boomId for the effects, and schedules the victim's
            // elimination. End publishes right after this call, which plays the boom on every
            // machine.
            var victim = FindPlayer(who);
            if (victim == null) return;
            Vector3 center = victim.transform.position + Vector3.up * 0.8f;
            float range = 4f;
            // Falls back to 4 units if the game's rocket range cannot be read.
            try { range = GameManager.ItemSettings.RocketExplosionRange; } catch {}
            var cols = Physics.OverlapSphere(center, range, GameManager.LayerSettings.RocketHittablesMask, QueryTriggerInteraction.Ignore);
            var done = new HashSet<Hittable>();
            useIndex++;
            var useId = new ItemUseId(FakeUserGuid, useIndex, ItemType.Rocket, false);
            foreach (var c in cols) {
                var h = c != null ? c.GetComponentInParent<Hittable>() : null;
                // A body with several colliders is hit only once, thanks to the HashSet.
                if (h == null || !done.Add(h)) continue;
                try {
                    Vector3 closest; float sqr;
                    // If no closest point is found, the hit is treated as point-blank at the
                    // body's centre of mass, or at its position when it has no rigidbody.
                    if (!h.TryGetClosestPointOnAllActiveColliders(center, out closest, out sqr, -1)) {
                        sqr = 0f;
                        closest = h.AsEntity.HasRigidbody ? h.AsEntity.Rigidbody.worldCenterOfMass : h.transform.position;
                    }
                    Vector3 away = closest - center;
                    // A zero direction would give no push, so a body exactly at the centre is sent
                    // straight up.
                    if (away == Vector3.zero) away = Vector3.up;
                    h.HitWithItem(ItemType.Rocket, useId,
                        h.transform.InverseTransformPoint(closest), away,
                        h.transform.InverseTransformPoint(center), Mathf.Sqrt(sqr),
                        null,       // instigator (no attacker: it's self-inflicted)
                        false, false, true, NetworkTime.time, 0UL);
                } catch (Exception e) { Debug.LogWarning("[ChaosMod] Hot Potato blast hit failed: " + e.Message); }
            }
            boomId++;
            boomPos = center;
            Debug.Log("[ChaosMod] Hot Potato blew up " + NameOf(who));
            // a beat later, the body is out of the round
            var victimGolf = victim.AsGolfer;
            // Elimination waits 0.9 s and runs only if this machine is still the server at that
            // moment.
            RandomEvents.RunLater(0.9f, () => {
                try { if (victimGolf != null && NetworkServer.active) victimGolf.ServerEliminate(EliminationReason.ChaosMod); }
                catch (Exception e) { Debug.LogWarning("[ChaosMod] Hot Potato elimination failed: " + e.Message); }
            });
        }

        /// <summary>The game's own rocket boom: the rocket pool particles,
        /// its explosion camera shake and sound. Cosmetic only.</summary>
        static void PlayBoom(Vector3 pos) {
            // Each effect is tried on its own, so a failure in one does not block the others.
            try {
                PoolableParticleSystem fx;
                if (VfxPersistentData.TryGetPooledVfx(VfxType.Rocket, out fx)) {
                    fx.transform.SetPositionAndRotation(pos, Quaternion.identity);
                    fx.Play(true);
                }
            } catch { }
            try { CameraModuleController.Shake(GameManager.CameraGameplaySettings.RocketExplosionScreenshakeSettings, pos, 1f, 1f); } catch { }
            try {
                if (GameplayCameraManager.ShouldPlayImpactFrameForExplosion(pos, GameManager.ItemSettings.RocketExplosionRange, GameManager.CameraGameplaySettings.RocketExplosionImpactFrameDistanceSquared))
                    CameraModuleController.PlayImpactFrame(pos);
            } catch { }
            PlaySound("RocketExplosionEvent", pos);
        }

        static void PlaySound(string audioSettingName, Vector3 pos) {
            try {
                // Reads the named event from the game's audio settings, then calls the FMOD
                // RuntimeManager.PlayOneShot overload whose parameters are exactly that event's
                // type and a Vector3, all through reflection; any failure is silent.
                var evt = Traverse.Create(GameManager.AudioSettings).Property(audioSettingName).GetValue();
                if (evt == null) return;
                Type rm = AccessTools.TypeByName("FMODUnity.RuntimeManager");
                if (rm == null) return;
                foreach (var m in rm.GetMethods()) {
                    if (m.Name != "PlayOneShot") continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 2 && ps[0].ParameterType == evt.GetType() && ps[1].ParameterType == typeof(Vector3)) {
                        m.Invoke(null, new object[] { evt, pos });
                        return;
                    }
                }
            } catch { }
        }

        // ---------------------------------------------------------------------------- state
        static void Publish() {
            // Host only. Serializes the whole state into twelve pipe-separated fields, led by the
            // session and a fresh version, so every call reaches clients even when the values
            // repeat earlier ones.
            stateVer++;
            string s = LobbySync.Session + "|" + stateVer + "|"
                + (active ? 1 : 0) + "|" + holder + "|"
                + flight.Id + "|" + (flight.Live ? 1 : 0) + "|" + flight.Thrower + "|" + flight.Target + "|"
                + Vec(flight.Pos) + "|" + Vec(flight.Vel) + "|"
                + boomId + "|" + Vec(boomPos);
            LobbySync.HostShare(KeyState, s);
            // The host never runs ApplyState, so its own booms and its own item deselection are
            // handled here.
            if (boomId != seenBoom) { seenBoom = boomId; PlayBoom(boomPos); }
            if (holder == LocalGuid()) TakeOutItemsIfMine();
        }

        static void ApplyState(string s) {
            // session|ver|active|holder|flightId|live|thrower|target|pos|vel|boomId|boomPos
            var p = s.Split('|');
            int ver;
            // Rejects strings with the wrong field count, a session that is not accepted, or a
            // version that does not parse. Any version different from the last one seen is
            // applied, not only higher ones.
            if (p.Length != 12 || (p[0] != LobbySync.Session && !SameSessionAsHost(p[0])) || !int.TryParse(p[1], out ver)) return;
            if (ver == seenVer) return;
            // first is true for the first state applied since start or since a session change.
            bool first = seenVer < 0;
            seenVer = ver;

            ulong h, thr, tgt;
            int fid, bid;
            Vector3 pos, vel, bpos;
            // seenVer is already updated at this point, so a string that fails to parse is skipped
            // and not retried, but the game fields keep their previous values.
            if (!ulong.TryParse(p[3], out h) || !int.TryParse(p[4], out fid) || !ulong.TryParse(p[6], out thr) || !ulong.TryParse(p[7], out tgt) || !TryVec(p[8], out pos) || !TryVec(p[9], out vel) || !int.TryParse(p[10], out bid) || !TryVec(p[11], out bpos)) return;

            // Captured before holder changes, so a fresh catch can be detected below.
            bool wasMine = LocalHolds;
            active = p[2] == "1";
            holder = h;
            bool live = p[5] == "1";
            // Only a new flight id reseeds the local simulation; later versions carrying the same
            // id leave the locally stepped position untouched.
            if (live && fid != seenFlight) {
                seenFlight = fid;
                flight.Id = fid;
                flight.Thrower = thr;
                flight.Target = tgt;
                flight.Pos = pos;
                flight.Vel = vel;
                flight.Age = 0f;
            }
            flight.Live = live;

            if (first) {
                // joining mid-game should not replay an old boom
                seenBoom = bid;
            } else {
                if (bid != seenBoom) { seenBoom = bid; PlayBoom(bpos); }
                if (!wasMine && LocalHolds) TakeOutItemsIfMine();
            }
        }

        /// <summary>
        /// Accepts any session tag. When the tag differs from the last one seen, it records the new
        /// tag and resets seenVer, so the next string is treated as a first read that does not
        /// replay an old boom.
        /// </summary>
        static bool SameSessionAsHost(string s) {
            if (hostSession == null) hostSession = s;
            if (hostSession != s) { hostSession = s; seenVer = -1; }
            return true;
        }

        /// <summary>
        /// Deselects the local player's current item when the player and an inventory are found;
        /// errors are ignored.
        /// </summary>
        static void TakeOutItemsIfMine() {
            var info = FindPlayer(LocalGuid());
            if (info == null || info.Inventory == null) return;
            try { info.Inventory.TryDeselectItem(false, true); } catch { }
        }

        // ---------------------------------------------------------------------------- visuals
        static void UpdateVisuals() {
            // The potato shows while the game is on and either a flight is live or someone holds
            // it, and never while the local player is out of the game.
            bool show = active && (flight.Live || holder != 0UL) && !RandomEvents.OutOfGame();

            if (potato == null && show) BuildPotato();
            if (potato != null) {
                potato.SetActive(show);
                if (show) {
                    Vector3 pos;
                    if (flight.Live) {
                        pos = flight.Pos;
                    } else {
                        var hp = FindPlayer(holder);
                        if (hp == null) {
                            potato.SetActive(false);
                            pos = Vector3.zero;
                        } else {
                            Vector3 head = hp.HeadBone != null ? hp.HeadBone.position : hp.transform.position + Vector3.up * 1.6f;
                            // Hovers about 0.95 above the head and bobs by up to 0.12 at 4 radians
                            // per second.
                            pos = head + Vector3.up * (0.95f + Mathf.Sin(Time.time * 4f) * 0.12f);
                        }
                    }
                    potato.transform.position = pos;
                    // Tumbles at 140 and 90 degrees per second about two axes.
                    potato.transform.rotation = Quaternion.Euler(Time.time * 140f, Time.time * 90f, 0f);
                    Blink();
                }
            }

            // The HUD slot appears only for the local holder and hides while the pause menu is
            // open. The hint is rewritten on every frame, so any initial text is replaced.
            bool hudShow = show && LocalHolds;
            if (hud == null && hudShow) BuildHud();
            if (hud != null) {
                bool paused = false;
                try { paused = PauseMenu.IsPaused; } catch { }
                hud.SetActive(hudShow && !paused);
                if (hint != null) hint.text = flight.Live ? "Thrown!" : "Overcharge your swing to launch it!";
            }
        }

        static void Blink() {
            // The flash period shrinks from 0.8 s, with 30 s or more left, to 0.12 s at zero. With
            // 15 s left, t is 0.5 and the period is 0.46 s; the first half of each period is the
            // bright red phase.
            float timeLeft = RandomEvents.TimeLeft("HotPotato");
            float t = Mathf.Clamp01(timeLeft / 30f); // 1=new, 0=about to pop
            float period = Mathf.Lerp(0.12f, 0.8f, t);
            bool phase = Mathf.Repeat(Time.time, period) < period * 0.5f;
            if (glow != null) {
                glow.color = phase ? Red : WarmGlow;
                glow.intensity = phase ? 7f : 2f;
                glow.range = phase ? 6.0f : 4.0f;
            }
            if (potatoMat != null && potatoMat.HasProperty("_EmissionColor"))
                potatoMat.SetColor("_EmissionColor", phase ? new Color(1.6f, 0.05f, 0.02f) : new Color(0.35f, 0.12f, 0.02f));
        }

        // ----------------------------------------------------- HUD slot (game's own UI, cloned)
        static Texture2D PotatoTexture() {
            // Paints the 128x128 HUD icon once and caches it. Each pixel is rotated by 0.45 rad
            // and tested against an ellipse with half-axes 0.86 and 0.6 whose radius wobbles with
            // angle. e above 1 stays transparent, 0.86 to 1 is outline, and everything inside is
            // shaded from a lighting term.
            if (potatoTex != null) return potatoTex;
            const int sz = 128;
            potatoTex = new Texture2D(sz, sz, TextureFormat.RGBA32, false);
            potatoTex.filterMode = FilterMode.Bilinear;
            var dark = new Color(0.22f, 0.13f, 0.07f);      // outline
            var light = new Color(0.93f, 0.74f, 0.47f);     // sunlit
            var mid = new Color(0.80f, 0.58f, 0.33f);       // body
            var shade = new Color(0.60f, 0.40f, 0.21f);     // shadow side
            var inner = new Color(0.47f, 0.30f, 0.15f);     // dimples
            var bright = new Color(1f, 0.93f, 0.78f);       // a soft highlight
            float a = 0.45f, ca = Mathf.Cos(a), sa = Mathf.Sin(a);

            for (int y = 0; y < sz; y++) for (int x = 0; x < sz; x++) {
                float dx = (x - 64f) / 64f, dy = (y - 64f) / 64f;
                float rx = dx * ca + dy * sa;               // along the length
                float ry = -dx * sa + dy * ca;              // across the width
                float ang = Mathf.Atan2(ry, rx);
                // lumpy silhouette: a couple of wavelengths of noise around the outline
                float lump = 1f + 0.06f * Mathf.Sin(ang * 3f + 0.7f) + 0.04f * Mathf.Sin(ang * 5f + 2f);
                float e = Mathf.Sqrt((rx / 0.86f) * (rx / 0.86f) + (ry / 0.6f) * (ry / 0.6f)) / lump;
                Color c = Color.clear;
                if (e <= 1f) {
                    if (e > 0.86f) c = dark; // the outline, lumps and all
                    else {
                        // shade: light comes from the upper left
                        float lit = Mathf.Clamp01(0.55f + (-rx * 0.45f + ry * 0.55f) - e * 0.35f);
                        // Example: at the centre lit is 0.55, which is below 0.6, so the colour
                        // sits about 92% of the way from shade to mid.
                        c = lit > 0.6f ? Color.Lerp(mid, light, (lit - 0.6f) / 0.4f) : Color.Lerp(shade, mid, lit / 0.6f);
                        // potato eyes
                        bool eye = Spot(x, y, 42, 74, 5.5f) || Spot(x, y, 78, 60, 4.5f) || Spot(x, y, 60, 44, 4f) || Spot(x, y, 88, 82, 3.5f);
                        if (eye) c = inner;
                        // Draws a ring-shaped sheen: pixels inside radius 9 around (46,86) but
                        // outside the slightly widened largest eye.
                        if (Spot(x, y, 46, 86, 9f) && !Spot(x, y, 42, 74, 6f)) c = Color.Lerp(c, bright, 0.55f); // highlight on the biggest eye
                    }
                    c.a = 1f;
                }
                potatoTex.SetPixel(x, y, c);
            }
            potatoTex.Apply();
            return potatoTex;
        }

        /// <summary>
        /// The comparison is strict, so pixels exactly at the radius fall outside.
        /// </summary>
        static bool Spot(int x, int y, int cx, int cy, float rad) {
            return (x - cx) * (x - cx) + (y - cy) * (y - cy) < rad * rad;
        }

        static Sprite PotatoSprite() {
            // Built once from the cached texture, with a centred pivot and 100 pixels per unit.
            if (potatoSprite == null) potatoSprite = Sprite.Create(PotatoTexture(), new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
            return potatoSprite;
        }

        /// A potato-shaped mesh: a sphere with lumpy silhouette and a smooth-ish bump field,
        /// squashed on the length axis.
        static Mesh PotatoMesh() {
            // A temporary primitive supplies its sphere mesh. The copy is edited and the primitive
            // destroyed, which leaves the built-in mesh untouched.
            var prim = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var src = prim.GetComponent<MeshFilter>().sharedMesh;
            var m = UnityEngine.Object.Instantiate(src);
            UnityEngine.Object.Destroy(prim);
            // deform vertices outward/inward a little so the silhouette is potato-ish
            var verts = m.vertices;
            for (int i = 0; i < verts.Length; i++) {
                Vector3 n = verts[i].normalized;
                // Noise is sampled from the vertex direction, so vertices that share a direction,
                // such as duplicates along UV seams, move together and the surface stays closed.
                float bump = Mathf.PerlinNoise(n.x * 2.1f + 3f, n.y * 2.1f + n.z * 1.7f + 5f) - 0.5f;
                // With bump roughly within plus or minus 0.5, the radius factor lies near 0.84 to
                // 1.16, plus a small ripple of up to 0.05.
                float r = 1f + bump * 0.32f + 0.05f * Mathf.Sin(n.x * 7f) * Mathf.Cos(n.z * 6f);
                Vector3 p = n * 0.5f * r;
                p = Vector3.Scale(p, new Vector3(1.15f, 0.78f, 0.86f)); // long, squashed potato
                verts[i] = p;
            }
            m.vertices = verts;
            // Normals and bounds must be rebuilt after the vertices move; otherwise lighting and
            // culling would still use the sphere's.
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        static Texture2D SkinTexture() {
            if (skinTex != null) return skinTex;
            skinTex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            Color skin = new Color(0.82f, 0.62f, 0.38f), dimple = new Color(0.52f, 0.34f, 0.17f);
            // The fixed seed 7 puts the 14 dimples in the same places on every run, each with a
            // radius of 2 to 5 pixels.
            var rng = new System.Random(7);
            var pts = new List<Vector3>();
            for (int i = 0; i < 14; i++) pts.Add(new Vector3(rng.Next(128), rng.Next(128), 2 + rng.Next(4)));
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++) {
                    // Soft noise shifts the skin up to 18% toward the dimple colour; pixels inside
                    // a dimple disc take the full dimple colour.
                    float n = Mathf.PerlinNoise(x * 0.15f, y * 0.15f) * 0.18f;
                    Color c = Color.Lerp(skin, dimple, n);
                    foreach (var d in pts)
                        if ((x - d.x) * (x - d.x) + (y - d.y) * (y - d.y) < d.z * d.z) { c = dimple; break; }
                    skinTex.SetPixel(x, y, c);
                }
            skinTex.Apply();
            return skinTex;
        }

        static void BuildPotato() {
            potato = new GameObject("ChaosModHotPotato");
            // Survives scene loads, so a single object is reused for the whole session.
            UnityEngine.Object.DontDestroyOnLoad(potato);
            var mf = potato.AddComponent<MeshFilter>();
            mf.sharedMesh = PotatoMesh();
            var mr = potato.AddComponent<MeshRenderer>();
            potato.transform.localScale = Vector3.one * 0.5f;

            // Tries URP shaders from Lit down to Unlit. If none exists, the renderer gets no
            // material and Blink has nothing to tint.
            var sh = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Simple Lit") ?? Shader.Find("Universal Render Pipeline/Unlit");
            if (sh != null) {
                var mat = new Material(sh);
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
                if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", SkinTexture());
                if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.15f);
                // The emission keyword must be enabled for _EmissionColor to show; the starting
                // colour matches Blink's dim phase.
                if (mat.HasProperty("_EmissionColor")) { mat.EnableKeyword("_EMISSION"); mat.SetColor("_EmissionColor", new Color(0.35f, 0.12f, 0.02f)); }
                mr.sharedMaterial = mat;
                potatoMat = mat;
            }
            var glowGo = new GameObject("Glow");
            glowGo.transform.SetParent(potato.transform, false);
            // A child point light carries the flashing glow; Blink switches its colour, intensity
            // and range.
            glow = glowGo.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = WarmGlow;
            glow.range = 4f;
            glow.intensity = 3f;
        }

        // ---------------------------------------------------------------------------- HUD slot
        static void BuildHud() {
            // Clones the game's second hotbar slot into a new slot to the left of the row, swaps
            // its icon for the potato and its key label for "0", and adds a hint line. At least
            // three slots are needed to measure the spacing; with fewer, a standalone canvas is
            // built instead.
            HotkeyUi[] slots = null;
            try {
                if (SingletonBehaviour<Hotkeys>.HasInstance)
                    slots = Traverse.Create(SingletonBehaviour<Hotkeys>.Instance).Field("hotkeyUis").GetValue<HotkeyUi[]>();
            } catch { }
            if (slots == null || slots.Length < 3 || slots[1] == null || slots[0] == null) {
                BuildFallbackHud();
                return;
            }
            var slot0 = slots[0].RectTransform; // the leftmost slot
            var slot1 = slots[1].RectTransform;
            var slot2 = slots[2].RectTransform;
            var canvasHud = slot1.GetComponentInParent<Canvas>();
            Transform parent = canvasHud != null ? canvasHud.transform : slot1.parent;

            var source = slots[1].gameObject;
            // Example: if slots sit 100 px apart, the clone lands 210 px left of the leftmost
            // slot.
            Vector3 step = slot2.position - slot1.position; // the slot pitch
            // a couple of steps to the left of the leftmost slot
            Vector3 pos = slot0.position - step * 2.1f;
            // worldPositionStays keeps the clone's world placement while it is reparented under
            // the canvas; its size, scale and position are then set explicitly.
            hud = UnityEngine.Object.Instantiate(source, parent, true);
            hud.name = "Chaos Mod Slot 0";
            // never breathe, and never TMP-localize our throwaway image
            foreach (var c in hud.GetComponentsInChildren<Component>(true))
                if (c != null && (c.GetType().Name == "LocalizeStringEvent" || c is LayoutElement)) UnityEngine.Object.DestroyImmediate(c);
            var rt = (RectTransform)hud.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = slot1.rect.size;
            // Scales the clone so its world size matches slot 1 under its new parent, falling back
            // to unit scale when either scale is not positive.
            rt.localScale = slot1.lossyScale.x > 0f && parent.lossyScale.x > 0f ? Vector3.one * (slot1.lossyScale.x / parent.lossyScale.x) : Vector3.one;
            rt.position = pos;
            var ui = hud.GetComponent<HotkeyUi>();
            Debug.Log("[ChaosMod] Hot Potato slot 0 made from '" + source.name + "' under '" + parent.name + "'");

            if (ui != null) {
                var t = Traverse.Create(ui);
                try {
                    var icon = t.Field("icon").GetValue<Image>();
                    if (icon != null) {
                        icon.gameObject.SetActive(true);
                        icon.sprite = PotatoSprite();
                        icon.preserveAspect = true;
                        var ic = icon.color; ic.a = 1f; icon.color = ic;
                    } else Debug.LogWarning("[ChaosMod] Slot 0: no icon image");
                } catch (Exception e) { Debug.LogWarning("[ChaosMod] Slot 0 icon failed: " + e.Message); }
                try { var disarmed = t.Field("disarmed").GetValue<Image>(); if (disarmed != null) disarmed.enabled = false; } catch { }
                try { var counter = t.Field("usesParent").GetValue<RectTransform>(); if (counter != null) counter.gameObject.SetActive(false); } catch { }
                try { var nameLabel = t.Field("name").GetValue<RectTransform>(); if (nameLabel != null) nameLabel.gameObject.SetActive(false); } catch { }
                try { var sel = t.Field("selected").GetValue<CanvasGroup>(); if (sel != null) sel.alpha = 1f; } catch { }
                ui.enabled = false; // never let the game's own UpdateUi erase our icon
            }

            // inner label: a lone short label inside the clone (normally the item's bind key)
            bool keyReplaced = false;
            // Any TMP text of one or two characters, usually the key binding, becomes "0"; longer
            // texts are left alone.
            foreach (var txt in hud.GetComponentsInChildren<TMPro.TMP_Text>(true)) {
                string trimmed = txt.text != null ? txt.text.Trim() : "";
                if (trimmed.Length > 0 && trimmed.Length <= 2) { txt.text = "0"; keyReplaced = true; }
            }
            // When no such text exists, a "0" label is drawn inside the button prompt image and
            // stretched to fill it.
            if (!keyReplaced) {
                try {
                    var prompt = Traverse.Create(ui).Field("buttonPrompt").GetValue<Image>();
                    if (prompt != null) {
                        prompt.gameObject.SetActive(true);
                        prompt.sprite = null;
                        prompt.color = new Color(0.22f, 0.22f, 0.24f, 1f);
                        var label = MakeText(prompt.transform, "0", 20, Vector2.zero);
                        label.color = Color.white;
                        var lrt = (RectTransform)label.transform;
                        lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one;
                        lrt.offsetMax = lrt.offsetMin = Vector2.zero;
                    }
                } catch { }
            }

            // hint text to the left, above the row -- our own copy, styled like the game's "taken"
            // counter (caps, small, heavy outline), so it matches without touching the original
            var hgo = new GameObject("Hint");
            hgo.transform.SetParent(hud.transform, false);
            hint = hgo.AddComponent<Text>();
            hint.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            hint.fontSize = 24;
            hint.fontStyle = FontStyle.Bold;
            hint.alignment = TextAnchor.LowerRight;
            hint.horizontalOverflow = HorizontalWrapMode.Overflow;
            hint.verticalOverflow = VerticalWrapMode.Overflow;
            hint.raycastTarget = false;
            hint.color = new Color(0.4f, 0.2f, 0.6f, 1f);
            var ho = hgo.AddComponent<RoundOutline>();
            ho.Size = 2.5f;
            var hr = (RectTransform)hgo.transform;
            // Anchored to the clone's top-right corner with a bottom-right pivot, 12 units up, so
            // the text sits above the slot and extends leftward from that corner.
            hr.anchorMin = hr.anchorMax = new Vector2(1f, 1f); hr.pivot = new Vector2(1f, 0f);
            hr.anchoredPosition = new Vector2(0f, 12f);
            hr.sizeDelta = new Vector2(600f, 36f);
            hud.transform.SetAsLastSibling(); // draw over the game's own items (e.g. the timer tile)
        }

        static void BuildFallbackHud() {
            // Used when the hotbar cannot be read. Its own overlay canvas, at sort order 997 and
            // scaling with a 1920x1080 reference matched on height, holds the potato image and the
            // hint.
            hud = new GameObject("ChaosModPotatoSlot");
            UnityEngine.Object.DontDestroyOnLoad(hud);
            var canvas = hud.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 997;
            var scaler = hud.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 1f;
            // the potato image, anchored to the bottom right of the screen
            var slot = new GameObject("Potato");
            slot.transform.SetParent(hud.transform, false);
            var img = slot.AddComponent<Image>();
            img.sprite = PotatoSprite();
            var srt = (RectTransform)slot.transform;
            srt.anchorMin = srt.anchorMax = new Vector2(1f, 0f);
            // Placed 600 left of and 112 above the bottom-right corner, in reference pixels.
            srt.anchoredPosition = new Vector2(-600f, 112f);
            srt.sizeDelta = new Vector2(80f, 80f);
            // This starting text is replaced on every frame by UpdateVisuals.
            hint = MakeText(slot.transform, "Swing to throw it!", 24, new Vector2(0f, 64f));
            hint.color = new Color(0.4f, 0.2f, 0.6f, 1f);
        }

        /// <summary>
        /// Creates a centred 200x40 label in built-in Arial at the given offset from the parent's
        /// centre; overflow is allowed, so longer text is not clipped.
        /// </summary>
        static Text MakeText(Transform parent, string s, int size, Vector2 offset) {
            var go = new GameObject("Text");
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<Text>();
            t.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            t.fontSize = size;
            t.fontStyle = FontStyle.Bold;
            t.alignment = TextAnchor.MiddleCenter;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.text = s;
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = offset;
            rt.sizeDelta = new Vector2(200f, 40f);
            return t;
        }

        // ---------------------------------------------------------------------------- helpers
        static ulong LocalGuid() {
            // Scans all registered players for the local one and returns 0 until a local player
            // exists.
            foreach (var pi in PlayerInfo.playerInfoPerPlayerGuid.Values)
                if (pi != null && pi.isLocalPlayer) return pi.PlayerId.Guid;
            return 0UL;
        }

        static PlayerInfo FindPlayer(ulong guid) {
            PlayerInfo pi;
            // guid 0 never matches, so callers can use 0 to mean "no holder" or "no target".
            return (guid != 0UL && PlayerInfo.playerInfoPerPlayerGuid.TryGetValue(guid, out pi)) ? pi : null;
        }

        internal static List<PlayerInfo> Golfers() {
            var res = new List<PlayerInfo>();
            // Collects every registered player with a non-zero id, in dictionary order; the list
            // is rebuilt on each call.
            foreach (var pi in PlayerInfo.playerInfoPerPlayerGuid.Values)
                if (pi != null && pi.PlayerId != null && pi.PlayerId.Guid != 0UL) res.Add(pi);
            return res;
        }

        static string NameOf(ulong guid) {
            var pi = FindPlayer(guid);
            return pi != null ? pi.name : guid.ToString();
        }

        /// <summary>Distance from a point to a segment (capsule-vs-point hit for the potato ball).</summary>
        static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b) {
            Vector3 ab = b - a;
            // Projects p onto ab and clamps the result to the segment; a segment shorter than
            // about 0.001 counts as the point a. Example: a=(0,0,0), b=(10,0,0), p=(4,1,0) gives
            // t=0.4 and a distance of 1.
            float t = ab.sqrMagnitude > 1e-6f ? Mathf.Clamp01((Vector3.Dot(p - a, ab)) / ab.sqrMagnitude) : 0f;
            return Vector3.Distance(p, a + ab * t);
        }

        static string Vec(Vector3 v) {
            var ci = CultureInfo.InvariantCulture;
            // Uses invariant culture with up to three decimals, so 1.23456 becomes 1.235; the
            // invariant dot keeps decimals from clashing with the comma separator.
            return v.x.ToString("0.###", ci) + "," + v.y.ToString("0.###", ci) + "," + v.z.ToString("0.###", ci);
        }

        static bool TryVec(string s, out Vector3 v) {
            v = Vector3.zero;
            var p = s.Split(',');
            var ci = CultureInfo.InvariantCulture;
            float x, y, z;
            // Requires exactly three comma-separated invariant floats; anything else returns false
            // and leaves v at zero.
            if (p.Length != 3 || !float.TryParse(p[0], NumberStyles.Float, ci, out x) || !float.TryParse(p[1], NumberStyles.Float, ci, out y) || !float.TryParse(p[2], NumberStyles.Float, ci, out z)) return false;
            v = new Vector3(x, y, z);
            return true;
        }
    }
}
