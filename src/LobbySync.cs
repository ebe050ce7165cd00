/*
 * Keeps the mod's gameplay settings in step across a match by reading and writing the shared lobby
 * data behind LobbyLink. A MonoBehaviour calls Poll about once a second. Poll works out from
 * Mirror's server and client state and lobby ownership whether this player hosts, writes its own
 * version into member data, and then either publishes the host's settings as lobby values or
 * parses them back into the host* fields. The Effective* properties then pick, by CurrentRole, the
 * host's mirrored value, a forced off for a vanilla host, or the local config. Paired publish and
 * take methods carry one-off messages (random events, wandering-hole hops, random hole sizes),
 * tagged with a session and a counter so each reader takes a message once. The host also lists
 * members and shows a toast for anyone still without the mod after a grace period.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Mirror;
using SuperBattleGolfChaosMod.UI.PauseMenuSummary;
using UnityEngine;

namespace SuperBattleGolfChaosMod
{
    /// Syncs the *host's* settings to everyone in the match through the lobby's own data.
    /// The host writes its settings as lobby data; every client publishes its own mod version
    /// and session as member data, so the host can tell who is missing the mod.
    public class LobbySync : MonoBehaviour
    {
        /// Bumped every release so the lobby can tell an old mod from a new one.
        public const string ModVersion = "1.37.4";

        // Lobby keys written by the host.
        private const string KeyVersion = "chaosmod_ver";
        /// <summary>
        /// Holds "1" or "0"; a client treats any value other than "0", a missing key included, as
        /// enabled.
        /// </summary>
        private const string KeyHoles = "chaosmod_holes";
        private const string KeyScale = "chaosmod_scale";
        /// <summary>
        /// Holds "0", "1" or "2"; a client reads both "1" and "2" as random and only "2" as
        /// limited.
        /// </summary>
        private const string KeyRandom = "chaosmod_random";
        private const string KeyWind = "chaosmod_wind";
        /// <summary>
        /// A client parses this as an int and clamps it, falling back to 3 when it can't parse it.
        /// </summary>
        private const string KeyWindInterval = "chaosmod_windint";
        private const string KeyChaosWind = "chaosmod_chaoswind";
        private const string KeySpawn = "chaosmod_spawn";
        private const string KeyGift = "chaosmod_gift";
        /// <summary>
        /// Format "interval|id,id,...", for example "20|a,b"; the id list may be empty.
        /// </summary>
        private const string KeyEventSettings = "chaosmod_events";
        /// <summary>
        /// Format "session|number|id", written by PublishEvent and read by TryTakeEvent.
        /// </summary>
        private const string KeyEvent = "chaosmod_event";
        /// <summary>
        /// Format "enabled|radius|interval", with enabled written as "1" or "0".
        /// </summary>
        private const string KeyWanderSettings = "chaosmod_wanderset";
        /// <summary>
        /// Six fields, "session|hop|scene|x|y|z", written by PublishWander and read by
        /// TryTakeWander.
        /// </summary>
        private const string KeyWanderHop = "chaosmod_wander";

        // "session|load|scene|scale|hole|2", written by the host for each hole.
        private const string KeyRandomHole = "chaosmod_hole";

        /// <summary>
        /// Every member writes "version|session" under this key in its own member data, and Poll
        /// reads it back to build Members.
        /// </summary>
        private const string MemberKey = "chaosmod";

        // Give a joiner this long to have written its version before we shout at the
        // host that someone is missing the mod.
        private const float NoModGraceSeconds = 8f;

        /// <summary>
        /// Set only in Poll. It decides which source every Effective property reads.
        /// </summary>
        public static LobbySync.Role CurrentRole { get; private set; } = LobbySync.Role.Offline;
        /// <summary>
        /// Cleared and rebuilt from the lobby's member data on every poll that finds a lobby.
        /// </summary>
        public static readonly List<MemberInfo> Members = new List<MemberInfo>();

        // The version the host player is actually running. For a modded host this is read
        // back out of the lobby; for the local host it is known directly.
        public static string HostModVersion { get; private set; }

        // What hole scaling will actually apply, host's or local.
        public static bool EffectiveHolesEnabled
        {
            get
            {
                // A client of a modded host uses the mirrored value, and a client of a vanilla
                // host is forced off. Offline and Host read the local config, giving false when
                // the entry is null.
                switch (CurrentRole)
                {
                    case Role.ClientHostModded: return hostHolesEnabled;
                    case Role.ClientHostVanilla: return false;
                    default: return HoleSizeMod.Plugin.Enabled != null && HoleSizeMod.Plugin.Enabled.Value;
                }
            }
        }
        public static float EffectiveHoleScale
        {
            get
            {
                // Only a client of a modded host uses the mirrored scale. Every other role, a
                // client of a vanilla host included, reads the local config, or 1 when it is null.
                if (CurrentRole == Role.ClientHostModded) return hostHoleScale;
                return HoleSizeMod.Plugin.HoleScale != null ? HoleSizeMod.Plugin.HoleScale.Value : 1f;
            }
        }

        /// Roll a new scale every hole instead of using the fixed one.
        public static bool EffectiveHolesRandom
        {
            get
            {
                if (CurrentRole == Role.ClientHostModded) return hostHolesRandom;
                return HoleSizeMod.Plugin.Random != null && HoleSizeMod.Plugin.Random.Value;
            }
        }

        /// Random holes use the limited range.
        public static bool EffectiveHolesLimited
        {
            get
            {
                if (CurrentRole == Role.ClientHostModded) return hostHolesLimited;
                return HoleSizeMod.Plugin.Limited != null && HoleSizeMod.Plugin.Limited.Value;
            }
        }

        public static ChangingWinds.WindMode EffectiveWindMode
        {
            get
            {
                switch (CurrentRole)
                {
                    case Role.ClientHostModded: return hostWindMode;
                    case Role.ClientHostVanilla: return ChangingWinds.WindMode.Off;
                    // A null config entry gives Off, the same as a vanilla host.
                    default: return ChangingWinds.Mode != null ? ChangingWinds.Mode.Value : ChangingWinds.WindMode.Off;
                }
            }
        }

        public static bool EffectiveChaosWind
        {
            get
            {
                switch (CurrentRole)
                {
                    case Role.ClientHostModded: return hostChaosWind;
                    case Role.ClientHostVanilla: return false;
                    default: return ChangingWinds.ChaosWind != null && ChangingWinds.ChaosWind.Value;
                }
            }
        }

        public static bool EffectiveSpawnAdvantage
        {
            get
            {
                switch (CurrentRole)
                {
                    case Role.ClientHostModded: return hostSpawnAdvantage;
                    case Role.ClientHostVanilla: return false;
                    default: return SpawnAdvantage.Enabled != null && SpawnAdvantage.Enabled.Value;
                }
            }
        }

        public static int EffectiveSpawnItems
        {
            get
            {
                if (CurrentRole == Role.ClientHostModded) return hostSpawnItems;
                // The fallback of 2 matches the starting value of hostSpawnItems.
                return SpawnAdvantage.ItemCount != null ? SpawnAdvantage.ItemCount.Value : 2;
            }
        }

        public static bool EffectiveItemGifting
        {
            get
            {
                switch (CurrentRole)
                {
                    case Role.ClientHostModded: return hostItemGifting;
                    case Role.ClientHostVanilla: return false;
                    default: return ItemGifting.Enabled != null && ItemGifting.Enabled.Value;
                }
            }
        }

        public static int EffectiveGiftInterval
        {
            get
            {
                if (CurrentRole == Role.ClientHostModded) return hostGiftInterval;
                return ItemGifting.Interval != null ? ItemGifting.Interval.Value : 10;
            }
        }

        public static bool EffectiveWandering
        {
            get
            {
                switch (CurrentRole)
                {
                    case Role.ClientHostModded: return hostWandering;
                    case Role.ClientHostVanilla: return false;
                    default: return WanderingHole.Enabled != null && WanderingHole.Enabled.Value;
                }
            }
        }

        public static int EffectiveWanderRadius
        {
            // Nested conditional: a client of a modded host gets the host's radius, anyone else
            // gets the local radius, or 8 when it is null.
            get => CurrentRole == Role.ClientHostModded ? hostWanderRadius
                : WanderingHole.Radius != null ? WanderingHole.Radius.Value : 8;
        }

        public static int EffectiveWanderInterval
        {
            get => CurrentRole == Role.ClientHostModded ? hostWanderInterval
                : WanderingHole.Interval != null ? WanderingHole.Interval.Value : 15;
        }

        public static int EffectiveWindInterval
        {
            get
            {
                if (CurrentRole == Role.ClientHostModded) return hostWindInterval;
                return ChangingWinds.Interval != null ? ChangingWinds.Interval.Value : 3;
            }
        }

        /// Only offline or as the host may the gameplay settings be changed.
        public static bool CanEditGameplaySettings
        {
            // Clients of either kind of host can't edit. They follow the lobby or the vanilla
            // rules.
            get => CurrentRole == Role.Offline || CurrentRole == Role.Host;
        }

        // The host's settings, as read back from the lobby by a modded client.
        private static bool hostHolesEnabled = true;
        /// <summary>
        /// These start at the same fallbacks the Effective properties use. Poll overwrites them
        /// while the host runs the mod, and an unparsable number keeps the last value, except wind
        /// interval and wind mode, which drop back to 3 and 0.
        /// </summary>
        private static float hostHoleScale = 1f;
        private static bool hostHolesRandom;
        private static bool hostHolesLimited;
        private static ChangingWinds.WindMode hostWindMode;
        private static int hostWindInterval = 3;
        private static bool hostChaosWind;
        private static bool hostSpawnAdvantage;
        private static int hostSpawnItems = 2;
        private static bool hostItemGifting;
        private static int hostGiftInterval = 10;
        private static int hostEventInterval = 20;
        /// <summary>
        /// Cleared and refilled from the host's id list on each poll as a client of a modded host.
        /// </summary>
        private static readonly HashSet<string> hostEvents = new HashSet<string>();
        private static bool hostWandering;
        private static int hostWanderRadius = 8;
        private static int hostWanderInterval = 15;

        // Running counters so a reader can tell a new message from one it already took.
        private static int eventNumber;
        /// <summary>
        /// Null means no read since joining this lobby; "" records a read that found no event yet.
        /// </summary>
        private static string lastEventSession;
        /// <summary>
        /// Starts at -1 so any parsed event number from a new session counts as newer.
        /// </summary>
        private static int lastEventNumber = -1;
        private static int wanderHopNumber;
        private static string lastWanderSession;
        private static int lastWanderHop = -1;
        /// <summary>
        /// Bumped by every PublishRandomHole call, host or not, and carried in the second field of
        /// HoleMessage.
        /// </summary>
        private static int loadNumber;

        // Identifies this client's own messages in the lobby.
        private static readonly string session = new System.Random().Next().ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Unscaled time, so polling keeps running while Time.timeScale is 0.
        /// </summary>
        private static float nextPoll;
        /// <summary>
        /// Zero means no lobby. A different id from link.Id triggers the per-lobby reset in Poll.
        /// </summary>
        private static ulong lastLobbyId;
        /// <summary>
        /// The joined settings string last written by the host; null forces the next host poll to
        /// rewrite every key.
        /// </summary>
        private static string lastWrittenHost;
        /// <summary>
        /// The member value last written; null makes the next poll write it again.
        /// </summary>
        private static string lastWrittenMember;
        /// <summary>
        /// The last joined effective-settings string, so the pause summary refreshes only on a
        /// change.
        /// </summary>
        private static string lastEffective;
        /// <summary>
        /// Members already warned about, so each one gets at most one toast per lobby.
        /// </summary>
        private static readonly HashSet<ulong> warnedIds = new HashSet<ulong>();
        /// <summary>
        /// The unscaled time each member id first appeared, used for the no-mod grace period.
        /// </summary>
        private static readonly Dictionary<ulong, float> firstSeen = new Dictionary<ulong, float>();

        public static int EffectiveEventInterval
        {
            // A client of a vanilla host falls through to the local interval here, unlike the
            // per-event check below, which turns every event off for it.
            get => CurrentRole == Role.ClientHostModded ? hostEventInterval
                : RandomEvents.Interval != null ? RandomEvents.Interval.Value : 20;
        }
        public static bool EffectiveEventEnabled(string id)
        {
            // Ids not in the host's list are off. Offline and Host use the local event's config,
            // and an unknown id gives false.
            if (CurrentRole == Role.ClientHostModded) return hostEvents.Contains(id);
            if (CurrentRole == Role.ClientHostVanilla) return false;
            RandomEvent e = RandomEvents.Find(id);
            return e != null && e.Enabled != null && e.Enabled.Value;
        }

        /// The ids of the locally enabled random events, comma separated.
        private static string LocalEventList()
        {
            // Ids keep RandomEvents.All order. With none enabled the result is "", which a client
            // reads as an empty set.
            List<string> ids = new List<string>();
            foreach (RandomEvent e in RandomEvents.All)
                if (e.Enabled != null && e.Enabled.Value) ids.Add(e.Id);
            return string.Join(",", ids.ToArray());
        }
        public static void PublishEvent(string id)
        {
            // The counter rises even when nothing is written. Readers only check for a higher
            // number, so gaps don't matter.
            eventNumber++;
            try
            {
                LobbyLink link;
                // Only the host writes. For example, with session "123" the fourth event with id
                // "x" is written as "123|4|x".
                if (CurrentRole == Role.Host && LobbyLink.TryGet(out link))
                    link.Set(KeyEvent, session + "|" + eventNumber.ToString() + "|" + id);
            }
            catch (Exception e) { Debug.LogWarning("[ChaosMod] Couldn't share the random event: " + e.Message); }
        }
        /// True once per new event the host has broadcast.
        public static bool TryTakeEvent(out string id)
        {
            // On any false return id stays null.
            id = null;
            LobbyLink link;
            if (!LobbyLink.TryGet(out link)) return false;
            // A missing key becomes "", which splits into one part and fails the three-part check
            // below.
            string[] parts = (link.Get(KeyEvent) ?? "").Split('|');
            // A first read that finds no event yet still records the join, so the host's first
            // event is taken as new.
            int n; if (parts.Length != 3 || !int.TryParse(parts[1], out n)) { if (lastEventSession == null) lastEventSession = ""; return false; }
            // A message from the same session is new only when its number is higher. A message
            // from a different session is taken whatever its number.
            if (parts[0] == lastEventSession && n <= lastEventNumber) return false;
            // Trace: a client joins while the lobby holds "s|5|a". first is true, 5 is recorded
            // and nothing is returned. Next "s|6|b" is returned as "b", and "s|6|b" read again
            // returns false.
            bool first = lastEventSession == null;
            // Recorded before returning, so the same message is never handed out twice.
            lastEventSession = parts[0]; lastEventNumber = n;
            if (first) return false;  // joined mid-round: ignore the event already broadcast
            id = parts[2];
            return true;
        }

        /// This client's own session number, as the lobby sees it.
        public static string Session => session;

        /// Writes one lobby value, only when this client is the host.
        public static void HostShare(string key, string value)
        {
            // Errors from the lobby layer are logged as warnings, not thrown to the caller.
            try
            {
                LobbyLink link;
                if (CurrentRole == Role.Host && LobbyLink.TryGet(out link)) link.Set(key, value);
            }
            catch (Exception e) { Debug.LogWarning("[ChaosMod] Couldn't share " + key + ": " + e.Message); }
        }

        /// Reads one lobby value, or null when not in a lobby.
        public static string ReadShared(string key)
        {
            // Any exception is swallowed and also ends as null.
            try
            {
                LobbyLink link;
                if (LobbyLink.TryGet(out link)) return link.Get(key);
            }
            catch { }
            return null;
        }

        /// Writes one value into this client's own member data.
        public static void ShareMine(string key, string value)
        {
            try
            {
                LobbyLink link;
                // Unlike HostShare, any role may write its own member data.
                if (LobbyLink.TryGet(out link)) link.SetMine(key, value);
            }
            catch (Exception e) { Debug.LogWarning("[ChaosMod] Couldn't send " + key + ": " + e.Message); }
        }
        /// <summary>
        /// Returns (PlayerGuid, value) pairs for members under key. The list is empty when not in a
        /// lobby, and an exception leaves it holding whatever was gathered before it.
        /// </summary>
        public static List<KeyValuePair<ulong, string>> ReadMembers(string key)
        {
            List<KeyValuePair<ulong, string>> all = new List<KeyValuePair<ulong, string>>();
            try
            {
                LobbyLink link;
                if (LobbyLink.TryGet(out link))
                {
                    foreach (LobbyLink.Member m in link.GetMembers(key))
                        all.Add(new KeyValuePair<ulong, string>(m.PlayerGuid, m.Value));
                }
            }
            catch { }
            return all;
        }
        /// Broadcasts the position this round's host picked for a wandering hole.
        public static void PublishWander(string scene, Vector3 p)
        {
            // Bumped even when not host, the same as the event counter.
            wanderHopNumber++;
            try
            {
                LobbyLink link;
                if (CurrentRole == Role.Host && LobbyLink.TryGet(out link))
                {
                    // Invariant culture keeps '.' as the decimal point, and "0.###" trims trailing
                    // zeros: (1.5, 0, -2.25) is written as "1.5|0|-2.25".
                    CultureInfo ci = CultureInfo.InvariantCulture;
                    link.Set(KeyWanderHop, session + "|" + wanderHopNumber.ToString() + "|" + scene + "|"
                        + p.x.ToString("0.###", ci) + "|" + p.y.ToString("0.###", ci) + "|"
                        + p.z.ToString("0.###", ci));
                }
            }
            catch (Exception e) { Debug.LogWarning("[ChaosMod] Couldn't share the hole's hop: " + e.Message); }
        }
        public static bool TryTakeWander(string scene, out Vector3 p)
        {
            // On any false return p stays Vector3.zero.
            p = Vector3.zero;
            LobbyLink link;
            if (!LobbyLink.TryGet(out link)) return false;
            string[] parts = (link.Get(KeyWanderHop) ?? "").Split('|');
            // A hop for another scene is ignored without being recorded, so it isn't taken even
            // after a scene change to it.
            if (parts.Length != 6 || parts[2] != scene) return false;
            int n; if (!int.TryParse(parts[1], out n)) return false;
            // There is no join handling here. A reader's first call takes the hop already in the
            // lobby if it matches the scene.
            if (parts[0] == lastWanderSession && n <= lastWanderHop) return false;
            CultureInfo ci = CultureInfo.InvariantCulture;
            float x, y, z;
            if (!float.TryParse(parts[3], NumberStyles.Float, ci, out x)
                || !float.TryParse(parts[4], NumberStyles.Float, ci, out y)
                || !float.TryParse(parts[5], NumberStyles.Float, ci, out z)) return false;
            // The hop is recorded only after all three coordinates parse.
            lastWanderSession = parts[0]; lastWanderHop = n;
            p = new Vector3(x, y, z);
            return true;
        }
        public static void PublishRandomHole(string scene, float scale)
        {
            // Bumped on every call, including the one HostEnsureHoleShared makes.
            loadNumber++;
            try
            {
                LobbyLink link;
                if (CurrentRole == Role.Host && LobbyLink.TryGet(out link))
                    link.Set(KeyRandomHole, HoleMessage(scene, scale));
            }
            catch (Exception e) { Debug.LogWarning("[ChaosMod] Couldn't share the random hole size: " + e.Message); }
        }
        public static int HoleNumber()
        {
            // Any exception maps to -1, and that value also goes into the hole field of
            // HoleMessage.
            try { return CourseManager.CurrentHoleGlobalIndex; }
            catch { return -1; }  // not loaded a course yet
        }
        /// Six fields, including the hole number, so an old hole's message
        /// stops matching once the host moves on to the next one.
        private static string HoleMessage(string scene, float scale)
        {
            // Example: session "77", loadNumber 3, scene "Course", scale 1.5 and hole 4 give
            // "77|3|Course|1.50|4|2".
            return session + "|" + loadNumber.ToString() + "|" + scene + "|" + scale.ToString("0.00", CultureInfo.InvariantCulture)
                + "|" + HoleNumber().ToString() + "|2";
        }

        /// Republishes this hole's size when the lobby doesn't already hold it.
        public static void HostEnsureHoleShared(string scene, float scale)
        {
            LobbyLink link;
            // Only the host in a lobby may republish.
            if (CurrentRole != Role.Host || !LobbyLink.TryGet(out link)) return;
            string[] parts = (link.Get(KeyRandomHole) ?? "").Split('|');
            string[] mine = HoleMessage(scene, scale).Split('|');
            // Session, scene, scale text and hole number are compared, but the load number is not.
            // An identical message is therefore not rewritten, while one from another session or
            // an older hole is replaced.
            bool already = parts.Length == 6 && parts[0] == mine[0] && parts[2] == mine[2]
                && parts[3] == mine[3] && parts[4] == mine[4];
            if (already) return;
            // The rewrite bumps loadNumber before building the message.
            PublishRandomHole(scene, scale);
            Debug.Log("[HoleSizeMod] Shared this hole's size with the lobby: " + mine[3] + "x (hole " + mine[4] + ")");
        }

        /// Reads the host's hole size for this scene. Unless anyHole is set, the message
        /// must carry all six fields and name the current hole.
        public static bool TryTakeHostRandomHole(string scene, bool anyHole, out float scale)
        {
            // When this returns false the caller should ignore scale, since a failed parse below
            // leaves it at 0.
            scale = 1f;
            LobbyLink link;
            if (!LobbyLink.TryGet(out link)) return false;
            string[] parts = (link.Get(KeyRandomHole) ?? "").Split('|');
            // At least four fields, so a message without a hole number is still read when anyHole
            // is true.
            if (parts.Length < 4 || parts[2] != scene) return false;
            // The hole is compared as text with HoleNumber(), which is "-1" before a course has
            // loaded.
            if (!anyHole && (parts.Length != 6 || parts[4] != HoleNumber().ToString())) return false;
            if (!float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out scale)) return false;
            // Sanity clamp like every other cross-client scale.
            scale = Mathf.Clamp(scale, HoleSizeMod.Plugin.MinScale, HoleSizeMod.Plugin.MaxScale);
            return true;
        }

        /// <summary>
        /// ShowToast sets both values. ToastUntil is unscaled time plus 8 seconds, and this class
        /// doesn't draw the toast.
        /// </summary>
        public static string ToastText { get; private set; }
        public static float ToastUntil { get; private set; }
        private void Update()
        {
            // Limits polling to about once a second of real time.
            if (Time.unscaledTime < nextPoll) return;
            RefreshNow();
        }
        /// Runs the poll now instead of waiting for the next 1 s tick.
        public static void RefreshNow()
        {
            // The next poll is scheduled before polling, so a throwing Poll still waits a full
            // second, and any RefreshNow call restarts that wait.
            nextPoll = Time.unscaledTime + 1f;
            // A throw leaves whatever Poll had already changed in place.
            try { Poll(); }
            catch (Exception e) { Debug.LogWarning("[ChaosMod] Lobby sync error: " + e.Message); }
        }

        /// <summary>
        /// Per poll: detect leaving or switching lobbies, decide the role, write our member value,
        /// then publish or adopt settings, refresh the summary, rebuild Members and warn about
        /// members without the mod.
        /// </summary>
        private static void Poll()
        {
            LobbyLink link;
            if (!LobbyLink.TryGet(out link))
            {
                // Left the lobby (the member disconnected, or the match ended).
                if (CurrentRole != Role.Offline) Debug.Log("[ChaosMod] Left lobby; using local settings.");
                // Resetting lastLobbyId to 0 makes a rejoin of the same lobby go through the
                // new-lobby reset.
                CurrentRole = Role.Offline;
                Members.Clear();
                lastLobbyId = 0UL;
                // With the role now Offline, the effective values come from local config, so the
                // summary may need a refresh.
                NotifyIfEffectiveChanged();
                lastWrittenMember = null;
                lastWrittenHost = null;
                firstSeen.Clear();
                warnedIds.Clear();
                return;
            }

            ulong lobbyId = link.Id;
            // Any change of lobby id, including the first lobby after startup, resets the
            // per-lobby state.
            if (lobbyId != lastLobbyId)
            {
                // A new match: forget everything belonging to the old one.
                lastLobbyId = lobbyId;
                Debug.Log("[ChaosMod] Using the " + link.Kind + " lobby for Chaos Mod sync (" + (link.IAmOwner || Mirror.NetworkServer.active ? "host" : "joined") + ").");
                lastWrittenMember = null;
                lastWrittenHost = null;
                firstSeen.Clear();
                warnedIds.Clear();
                // The next event read is this lobby's first, noted as the join.
                lastEventSession = null; lastEventNumber = -1;
            }

            // A client-only connection never hosts, even if the lobby names us owner.
            // A running server always hosts.
            bool clientOnly = Mirror.NetworkClient.active && !Mirror.NetworkServer.active;
            // An active server is always host. Otherwise, with no client running, lobby ownership
            // decides, and a client-only connection is never host even if it owns the lobby.
            bool iAmHost = Mirror.NetworkServer.active || (link.IAmOwner && !clientOnly);

            // Announce ourselves on every poll: members can join any time
            // during the match.
            string memberVersion = ModVersion + "|" + session;
            // Version and session stay the same within a run, so this writes once after each
            // per-lobby reset.
            if (lastWrittenMember != memberVersion)
            {
                link.SetMine(MemberKey, memberVersion);
                lastWrittenMember = memberVersion;
            }

            if (iAmHost)
            {
                CurrentRole = Role.Host;
                HostModVersion = ModVersion;
                // Hole settings come straight from local config. The rest go through Effective
                // properties, which for the Host role also read local config.
                bool holes = HoleSizeMod.Plugin.Enabled.Value;
                float scale = HoleSizeMod.Plugin.HoleScale.Value;
                bool random = HoleSizeMod.Plugin.Random.Value;
                // Joins every shared value into one string, so an unchanged poll writes no lobby
                // keys. Any setting change rewrites all of them.
                string desired = ModVersion + "|" + holes + "|" + scale.ToString("0.00", CultureInfo.InvariantCulture) + "|" + random
                    + "|" + EffectiveHolesLimited + "|" + EffectiveWindMode + "|" + EffectiveWindInterval + "|" + EffectiveChaosWind + "|" + EffectiveSpawnAdvantage + "|" + EffectiveSpawnItems + "|" + EffectiveItemGifting + "|" + EffectiveGiftInterval + "|" + EffectiveWandering + "|" + EffectiveWanderRadius + "|" + EffectiveWanderInterval
                    + "|" + EffectiveEventInterval + "|" + LocalEventList();
                if (desired != lastWrittenHost)
                {
                    link.Set(KeyVersion, ModVersion);
                    link.Set(KeyHoles, holes ? "1" : "0");
                    link.Set(KeyScale, scale.ToString("0.00", CultureInfo.InvariantCulture));
                    // Value "2" = random scale, limited range.
                    link.Set(KeyRandom, random ? (EffectiveHolesLimited ? "2" : "1") : "0");
                    // Written as the enum's int; a client clamps it to 0..2.
                    link.Set(KeyWind, ((int)EffectiveWindMode).ToString());
                    link.Set(KeyWindInterval, EffectiveWindInterval.ToString());
                    link.Set(KeyChaosWind, EffectiveChaosWind ? "1" : "0");
                    link.Set(KeyEventSettings, EffectiveEventInterval + "|" + LocalEventList());
                    link.Set(KeyWanderSettings, (EffectiveWandering ? "1" : "0") + "|" + EffectiveWanderRadius + "|" + EffectiveWanderInterval);
                    link.Set(KeyGift, (EffectiveItemGifting ? "1" : "0") + "|" + EffectiveGiftInterval);
                    link.Set(KeySpawn, (EffectiveSpawnAdvantage ? "1" : "0") + "|" + EffectiveSpawnItems);
                    lastWrittenHost = desired;
                    Debug.Log("[ChaosMod] Shared host settings to lobby: holes=" + holes + " scale=" + scale + " random=" + random);
                }
            }
            else
            {
                // Adopt the host's settings when the host runs the mod.
                string version = link.Get(KeyVersion);
                // An empty or missing version key means the host doesn't run the mod.
                HostModVersion = string.IsNullOrEmpty(version) ? null : version;
                Role next = HostModVersion == null ? Role.ClientHostVanilla : Role.ClientHostModded;
                if (next == Role.ClientHostModded)
                {
                    hostHolesEnabled = link.Get(KeyHoles) != "0";
                    string random = link.Get(KeyRandom);
                    hostHolesRandom = random == "1" || random == "2";
                    hostHolesLimited = random == "2";
                    // An unparsable value gives mode 0.
                    hostWindMode = (ChangingWinds.WindMode)(int.TryParse(link.Get(KeyWind), out int windValue) ? Mathf.Clamp(windValue, 0, 2) : 0);
                    hostChaosWind = link.Get(KeyChaosWind) == "1";
                    string[] events = (link.Get(KeyEventSettings) ?? "").Split('|');
                    // The interval is taken only when the value has exactly two fields. Otherwise
                    // the previous interval stays.
                    if (events.Length == 2 && int.TryParse(events[0], out int interval)) hostEventInterval = Mathf.Clamp(interval, RandomEvents.MinInterval, RandomEvents.MaxInterval);
                    hostEvents.Clear();
                    // Empty ids are skipped, so "20|" gives an empty set, and a malformed value
                    // also leaves the set empty.
                    if (events.Length == 2) foreach (string id in events[1].Split(',')) if (id.Length > 0) hostEvents.Add(id);
                    string[] wander = (link.Get(KeyWanderSettings) ?? "").Split('|');
                    // A malformed value turns wandering off but keeps the last radius and
                    // interval.
                    hostWandering = wander.Length == 3 && wander[0] == "1";
                    if (wander.Length == 3 && int.TryParse(wander[1], out int wr)) hostWanderRadius = Mathf.Clamp(wr, WanderingHole.MinRadius, WanderingHole.MaxRadius);
                    if (wander.Length == 3 && int.TryParse(wander[2], out int wi)) hostWanderInterval = Mathf.Clamp(wi, WanderingHole.MinInterval, WanderingHole.MaxInterval);
                    string[] gift = (link.Get(KeyGift) ?? "").Split('|');
                    hostItemGifting = gift.Length == 2 && gift[0] == "1";
                    if (gift.Length == 2 && int.TryParse(gift[1], out int gi)) hostGiftInterval = Mathf.Clamp(gi, ItemGifting.MinInterval, ItemGifting.MaxInterval);
                    string[] spawn = (link.Get(KeySpawn) ?? "").Split('|');
                    hostSpawnAdvantage = spawn.Length == 2 && spawn[0] == "1";
                    if (spawn.Length == 2 && int.TryParse(spawn[1], out int sn)) hostSpawnItems = Mathf.Clamp(sn, SpawnAdvantage.MinItems, SpawnAdvantage.MaxItems);
                    // Unlike the other intervals, a failed parse resets this to 3.
                    hostWindInterval = int.TryParse(link.Get(KeyWindInterval), out int windInterval) ? Mathf.Clamp(windInterval, ChangingWinds.MinInterval, ChangingWinds.MaxInterval) : 3;
                    // A failed parse keeps the previous host scale.
                    if (float.TryParse(link.Get(KeyScale), NumberStyles.Float, CultureInfo.InvariantCulture, out float scale))
                    {
                        hostHoleScale = Mathf.Clamp(scale, HoleSizeMod.Plugin.MinScale, HoleSizeMod.Plugin.MaxScale);
                    }
                }
                // Logs only when the role changes.
                if (next != CurrentRole)
                {
                    Debug.Log("[ChaosMod] In lobby as client. Host mod: " + (HostModVersion ?? "none"));
                }
                // A client of a vanilla host keeps the old host* values, but the Effective
                // properties ignore them in that role.
                CurrentRole = next;
            }
            // Runs every poll, and returns early when nothing changed.
            NotifyIfEffectiveChanged();
            Members.Clear();
            float now = Time.unscaledTime;
            foreach (LobbyLink.Member m in link.GetMembers(MemberKey))
            {
                ulong id = m.Id;
                // The first sighting survives later polls and is cleared only on a lobby change or
                // leaving the lobby.
                if (!firstSeen.ContainsKey(id)) firstSeen[id] = now;
                // Value is "<mod version>|<session>"; a matching session marks our own entry.
                string[] parts = (m.Value ?? "").Split('|');
                // Split always yields at least one part, so parts[0] is safe. An empty value
                // becomes a null ModVersion, which counts as no mod.
                Members.Add(new MemberInfo {
                    Id = id, Name = m.Name, IsHost = m.IsOwner, IsMe = m.IsMe || (parts.Length > 1 && parts[1] == session),
                    ModVersion = string.IsNullOrEmpty(parts[0]) ? null : parts[0], FirstSeen = firstSeen[id] });
            }

            // Only the host warns about members missing the mod.
            if (CurrentRole == Role.Host)
            {
                foreach (MemberInfo mem in Members)
                {
                    // Skips our own entry, members with any version, and members already warned
                    // about.
                    if (mem.IsMe || mem.ModVersion != null || warnedIds.Contains(mem.Id)) continue;
                    // A brand new joiner hasn't written its version yet for a
                    // few seconds; don't flag them until they've had a chance.
                    if (now - mem.FirstSeen < NoModGraceSeconds) continue;
                    // Recorded before the toast, so each member is warned once per lobby.
                    warnedIds.Add(mem.Id);
                    ShowToast(mem.Name + " doesn't have Chaos Mod. They'll see normal-size holes. (Press "
                        + (ModMenu.ToggleKey != null ? ModMenu.ToggleKey.Value.ToString() : "F8") + " for the player list)");
                }
            }
        }
        /// Refreshes the pause menu's summary card when the effective settings change.
        private static void NotifyIfEffectiveChanged()
        {
            // The joined values act as a fingerprint; any change in one of them triggers a
            // refresh.
            string now = EffectiveHolesEnabled + "|" + EffectiveHoleScale + "|" + EffectiveHolesRandom + "|" + EffectiveHolesLimited + "|" + EffectiveWindMode + "|" + EffectiveWindInterval + "|" + EffectiveChaosWind + "|" + EffectiveSpawnAdvantage + "|" + EffectiveSpawnItems + "|" + EffectiveItemGifting + "|" + EffectiveGiftInterval + "|" + EffectiveWandering + "|" + EffectiveWanderRadius + "|" + EffectiveWanderInterval + "|" + EffectiveEventInterval + "|" + RandomEvents.DescribeEnabled();
            if (now == lastEffective) return;
            lastEffective = now;
            // The first call always refreshes, because lastEffective starts null.
            PauseRulesSummary.Refresh();
        }

        public static void ShowToast(string text)
        {
            ToastText = text;
            // A new toast replaces the current one and restarts the 8-second window.
            ToastUntil = Time.unscaledTime + 8f;
            Debug.Log("[ChaosMod] " + text);
        }
        /// Counts the other members without the mod. 0 when offline.
        public static int CountWithoutMod()
        {
            int n = 0;
            // Excludes our own entry. Offline, Members is empty, so the count is 0.
            foreach (MemberInfo m in Members) if (!m.IsMe && m.ModVersion == null) n++;
            return n;
        }

        /// <summary>
        /// A per-poll snapshot of one lobby member, built from its member value.
        /// </summary>
        public class MemberInfo
        {
            public ulong Id;
            public string Name;
            public bool IsHost;
            public bool IsMe;
            public string ModVersion;
            public float FirstSeen;
        }

        /// <summary>
        /// Offline and Host use local settings. The two client roles mirror a modded host or force
        /// the mod's features off.
        /// </summary>
        public enum Role
        {
            Offline = 0,
            Host = 1,
            ClientHostModded = 2,
            ClientHostVanilla = 3,
        }
    }
}
