using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using FMODUnity;
using Mirror;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using SuperBattleGolfChaosMod.UI.PauseMenuSummary;

namespace SuperBattleGolfChaosMod
{
    // Keeps every player in a lobby using the same settings.
    // The lobby host's settings win: clients with the mod apply them automatically.
    // If some client doesn't have Chaos Mod, the host sees a warning, and that player sees
    // normal-size holes.
    //
    // How it syncs: Steam lobby data. The host SETS "chaosmod_holes" / "chaosmod_scale" (and more) on its lobby;
    // every member just READS it. Members also set their own lobby member data ("chaosmod" = mod version)
    // so the host can tell who's running the mod vs who isn't.
    public class LobbySync : MonoBehaviour
    {
        /// <summary>
        /// Written as this client's member data and as the lobby's version key; a client treats any
        /// non-empty version key as a modded host.
        /// </summary>
        public const string ModVersion = "1.37.0";

        // Lobby data keys (host writes these).
        private const string KeyVersion = "chaosmod_ver";
        private const string KeyHoles = "chaosmod_holes";
        private const string KeyScale = "chaosmod_scale";
        /// <summary>
        /// Only "1" and "2" count as random on clients; "2" also sets limited, and anything else
        /// reads as off.
        /// </summary>
        private const string KeyRandom = "chaosmod_random";   // "0" = off, "1" = random, "2" = random + limited
        // Wind settings, shared along with the shared holes/random, so every player gets the same wind.
        private const string KeyWind = "chaosmod_wind";       // ChangingWinds.WindMode as a number (0..2)
        private const string KeyWindInterval = "chaosmod_windint";
        private const string KeyChaosWind = "chaosmod_chaoswind"; // "1" = on
        private static ChangingWinds.WindMode hostWindMode = ChangingWinds.WindMode.Off;
        private static bool hostChaosWind;                     // the host's chaos-wind setting
        private const string KeySpawn = "chaosmod_spawn";       // "1|<items>" = spawn advantage
        private static bool hostSpawnAdvantage;                // the host's spawn-advantage settings
        private const string KeyGift = "chaosmod_gift";         // "1|<interval>" = item gifting
        private static bool hostItemGifting;                   // the host's item-gifting settings

        /// <summary>
        /// The host* fields below start at the same defaults the Effective* properties use when a
        /// setting isn't bound, and a field keeps its last value when its lobby key is missing or
        /// doesn't parse.
        /// </summary>
        private static int hostWindInterval = 3;
        private static int hostSpawnItems = 2;
        private static int hostGiftInterval = 10;
        private static int hostEventInterval = 20;
        private readonly static HashSet<string> hostEvents = new HashSet<string>();
        /// <summary>
        /// Only applied when splitting on '|' gives exactly two parts; the interval is clamped to
        /// 10..60 and empty ids are dropped.
        /// </summary>
        private const string KeyEventSettings = "chaosmod_events";  // "<interval>|ids,of,enabled,events"
        /// <summary>
        /// The session part lets clients tell a fresh run from an earlier one whose event numbers
        /// restarted at 1.
        /// </summary>
        private const string KeyEvent = "chaosmod_event";        // "<session>|<eventNumber>|<eventId>"
        private static int hostWanderRadius = 8;
        private static int hostWanderInterval = 15;
        /// <summary>
        /// Applied only with exactly three parts; radius is clamped to 3..15 and interval to 5..30.
        /// </summary>
        private const string KeyWanderSettings = "chaosmod_wanderset"; // "1|radius|interval" = wandering hole
        private static bool hostWandering;   // the host's wandering-hole setting
        /// <summary>
        /// Coordinates use invariant culture so a comma-decimal locale on either side still parses.
        /// </summary>
        private const string KeyWanderHop = "chaosmod_wander"; // "<session>|<hop>|<scene>|x|y|z"
        /// <summary>
        /// Counts up on every PublishEvent call, even when nothing is written, so numbers seen by
        /// clients can skip.
        /// </summary>
        private static int eventNumber;
        private static string lastEventSession;
        /// <summary>
        /// -1 so the first event number (1) is newer than anything seen.
        /// </summary>
        private static int lastEventNumber = -1;

        private static int wanderHopNumber;
        private static string lastWanderSession;
        private static int lastWanderHop = -1;

        // Random Hole: the host shares each hole's size so modded players get the same size.
        // Shared as "<session>|<n>|<scene>|<scale>|<hole>|<version>".
        private const string KeyRandomHole = "chaosmod_hole";
        private static bool hostHolesRandom;   // the lobby host rolls random hole sizes
        private static bool hostHolesLimited;  // the host's limited setting
        /// <summary>
        /// Bumped on each PublishRandomHole call; HostEnsureHoleShared ignores this part when
        /// comparing.
        /// </summary>
        private static int loadNumber;

        // Who's running what. The host writes the settings fields; everyone else READS them (so each
        // client shows effective values instead of writing defaults into the lobby's key-value data).
        public enum Role { Offline, Host, ClientHostModded, ClientHostVanilla }
        /// <summary>
        /// Offline is also used for a lobby whose Steam client isn't valid; Offline and Host both
        /// read the local config.
        /// </summary>
        public static Role CurrentRole { get; private set; } = Role.Offline;
        /// <summary>Human-readable version of the host's lobby mod (e.g. "1.33.1"), or null if none.</summary>
        public static string HostModVersion { get; private set; }

        // Effective settings: the host's when the host has the mod, otherwise this player's own.

        public static bool EffectiveHolesEnabled
        {
            get
            {
                switch (CurrentRole)
                {
                    case Role.ClientHostModded:  return hostHolesEnabled;
                    // A vanilla host can't share settings, so chaos features stay off for its
                    // clients.
                    case Role.ClientHostVanilla: return false;
                    default:                     return HoleSizeMod.Plugin.Enabled != null && HoleSizeMod.Plugin.Enabled.Value;
                }
            }
        }

        public static float EffectiveHoleScale
        {
            get
            {
                if (CurrentRole == Role.ClientHostModded) return hostHoleScale;
                return HoleSizeMod.Plugin.HoleScale != null ? HoleSizeMod.Plugin.HoleScale.Value : 1f;
            }
        }

        // Random-hole settings; with a modded host they follow that host.
        public static bool EffectiveHolesLimited
        {
            get
            {
                if (CurrentRole == Role.ClientHostModded) return hostHolesLimited;
                return HoleSizeMod.Plugin.Limited != null && HoleSizeMod.Plugin.Limited.Value;
            }
        }
        public static bool EffectiveHolesRandom
        {
            get
            {
                if (CurrentRole == Role.ClientHostModded) return hostHolesRandom;
                return HoleSizeMod.Plugin.Random != null && HoleSizeMod.Plugin.Random.Value;
            }
        }

        public static ChangingWinds.WindMode EffectiveWindMode
        {
            get
            {
                switch (CurrentRole)
                {
                    case Role.ClientHostModded:  return hostWindMode;
                    case Role.ClientHostVanilla: return ChangingWinds.WindMode.Off;
                    // The config value is cast straight to the enum here; only values read from
                    // the lobby are clamped.
                    default:                     return ChangingWinds.Mode != null ? (ChangingWinds.WindMode)ChangingWinds.Mode.Value : ChangingWinds.WindMode.Off;
                }
            }
        }

        public static bool EffectiveChaosWind
        {
            get
            {
                switch (CurrentRole)
                {
                    case Role.ClientHostModded:  return hostChaosWind;
                    case Role.ClientHostVanilla: return false;
                    default:                     return ChangingWinds.ChaosWind != null && ChangingWinds.ChaosWind.Value;
                }
            }
        }

        public static bool EffectiveSpawnAdvantage
        {
            get
            {
                switch (CurrentRole)
                {
                    case Role.ClientHostModded:  return hostSpawnAdvantage;
                    case Role.ClientHostVanilla: return false;
                    default:                     return SpawnAdvantage.Enabled != null && SpawnAdvantage.Enabled.Value;
                }
            }
        }

        public static int EffectiveSpawnItems
        {
            get
            {
                if (CurrentRole == Role.ClientHostModded) return hostSpawnItems;
                return SpawnAdvantage.ItemCount != null ? SpawnAdvantage.ItemCount.Value : 2;
            }
        }

        public static bool EffectiveItemGifting
        {
            get
            {
                switch (CurrentRole)
                {
                    case Role.ClientHostModded:  return hostItemGifting;
                    case Role.ClientHostVanilla: return false;
                    default:                     return ItemGifting.Enabled != null && ItemGifting.Enabled.Value;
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

        /// <summary>
        /// With a modded host, an id the host listed counts as enabled even if this client has no
        /// such event.
        /// </summary>
        public static bool EffectiveEventEnabled(string id)
        {
            if (CurrentRole == Role.ClientHostModded) return hostEvents.Contains(id);
            if (CurrentRole == Role.ClientHostVanilla) return false;
            RandomEvent e = RandomEvents.Find(id);
            return e != null && e.Enabled != null && e.Enabled.Value;
        }

        public static int EffectiveEventInterval
        {
            get
            {
                if (CurrentRole == Role.ClientHostModded) return hostEventInterval;
                return RandomEvents.Interval != null ? RandomEvents.Interval.Value : 20;
            }
        }

        public static bool EffectiveWandering
        {
            get
            {
                switch (CurrentRole)
                {
                    case Role.ClientHostModded:  return hostWandering;
                    case Role.ClientHostVanilla: return false;
                    default:                     return WanderingHole.Enabled != null && WanderingHole.Enabled.Value;
                }
            }
        }
        public static int EffectiveWanderRadius
        {
            get { return CurrentRole == Role.ClientHostModded ? hostWanderRadius : (WanderingHole.Radius != null ? WanderingHole.Radius.Value : 8); }
        }
        public static int EffectiveWanderInterval
        {
            get { return CurrentRole == Role.ClientHostModded ? hostWanderInterval : (WanderingHole.Interval != null ? WanderingHole.Interval.Value : 15); }
        }
        // Can gameplay settings be edited in the menu? Only in single player mode or if the player is the host
        public static bool CanEditGameplaySettings
        {
            get { return CurrentRole == Role.Offline || CurrentRole == Role.Host; }
        }
        public static int EffectiveWindInterval
        {
            get
            {
                if (CurrentRole == Role.ClientHostModded) return hostWindInterval;
                return ChangingWinds.Interval != null ? ChangingWinds.Interval.Value : 3;
            }
        }

        // Ids of the events switched on locally, comma-separated; the host shares them with the lobby.
        private static string LocalEventList()
        {
            List<string> ids = new List<string>();
            foreach (RandomEvent e in RandomEvents.All)
                if (e.Enabled != null && e.Enabled.Value) ids.Add(e.Id);
            return string.Join(",", ids.ToArray());
        }

        /// <summary>
        /// The number is bumped before the role check, so calls made while not hosting still use up
        /// numbers.
        /// </summary>
        public static void PublishEvent(string id)
        {
            eventNumber++;
            Lobby lobby;
            try
            {
                // Lobby data is "session|number|id"; TryTakeEvent depends on exactly three parts.
                if (CurrentRole == Role.Host && SteamClient.IsValid && BNetworkManager.TryGetSteamLobby(out lobby))
                    lobby.SetData(KeyEvent, session + "|" + eventNumber + "|" + id);
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[ChaosMod] Couldn't share the random event: " + e.Message); }
        }

        /// <summary>A new event picked by the host of this lobby, if there is one (the first one seen is skipped).</summary>
        public static bool TryTakeEvent(out string id)
        {
            id = null;
            Lobby lobby;
            if (!SteamClient.IsValid || !BNetworkManager.TryGetSteamLobby(out lobby)) return false;
            string[] parts = (lobby.GetData(KeyEvent) ?? "").Split('|');
            int n;
            if (parts.Length != 3 || !int.TryParse(parts[1], out n)) return false;
            // Same session and a number not above the last one means it has already been handled.
            if (parts[0] == lastEventSession && n <= lastEventNumber) return false;

            // The first value seen after joining is only recorded, not returned, so a client
            // doesn't replay an event that was already in the lobby before it joined.
            bool first = lastEventSession == null;
            lastEventSession = parts[0];
            lastEventNumber = n;
            // A new session after the first still returns its event at once.
            if (first) return false;
            id = parts[2];
            return true;
        }

        /// <summary>This run's session id, for telling this run's lobby writes from earlier ones.</summary>
        public static string Session => session;

        /// <summary>Writes a key into the lobby as the host (shared with everyone).</summary>
        public static void HostShare(string key, string value)
        {
            Lobby lobby;
            try
            {
                // Only the host writes lobby data; for anyone else this call does nothing.
                if (CurrentRole == Role.Host && SteamClient.IsValid && BNetworkManager.TryGetSteamLobby(out lobby))
                    lobby.SetData(key, value);
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[ChaosMod] Couldn't share " + key + ": " + e.Message); }
        }

        /// <summary>Reads a key from the lobby (null when not in a lobby). Anyone can.</summary>
        public static string ReadShared(string key)
        {
            Lobby lobby;
            // Any failure reads as null, just like not being in a lobby.
            try { if (SteamClient.IsValid && BNetworkManager.TryGetSteamLobby(out lobby)) return lobby.GetData(key); }
            catch { }
            return null;
        }

        /// <summary>Sends this player's own value for a key (each member sets their own member data).</summary>
        public static void ShareMine(string key, string value)
        {
            Lobby lobby;
            try
            {
                if (SteamClient.IsValid && BNetworkManager.TryGetSteamLobby(out lobby))
                    lobby.SetMemberData(key, value);
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[ChaosMod] Couldn't send " + key + ": " + e.Message); }
        }

        /// <summary>Every current lobby member's value for a key, paired with their Steam id (empty list
        /// when not in a lobby). A member's value can be missing or blank at times — the caller decides.</summary>
        public static List<KeyValuePair<ulong, string>> ReadMembers(string key)
        {
            List<KeyValuePair<ulong, string>> result = new List<KeyValuePair<ulong, string>>();
            Lobby lobby;
            try
            {
                if (SteamClient.IsValid && BNetworkManager.TryGetSteamLobby(out lobby))
                    foreach (Friend member in lobby.Members)
                    {
                        Friend m = member;
                        // The value may be null or empty for members who never wrote this key.
                        result.Add(new KeyValuePair<ulong, string>(m.Id.Value, lobby.GetMemberData(m, key)));
                    }
            }
            catch { }
            return result;
        }

        public static void PublishWander(string scene, Vector3 p)
        {
            wanderHopNumber++;
            Lobby lobby;
            try
            {
                if (CurrentRole == Role.Host && SteamClient.IsValid && BNetworkManager.TryGetSteamLobby(out lobby))
                {
                    CultureInfo inv = CultureInfo.InvariantCulture;
                    lobby.SetData(KeyWanderHop, session + "|" + wanderHopNumber + "|" + scene + "|" +
                        p.x.ToString("0.###", inv) + "|" + p.y.ToString("0.###", inv) + "|" + p.z.ToString("0.###", inv));
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[ChaosMod] Couldn't share the hole's hop: " + e.Message); }
        }

        /// <summary>A new hop from the host for this scene (false when not in a lobby or nothing new).</summary>
        public static bool TryTakeWander(string scene, out Vector3 p)
        {
            p = Vector3.zero;
            Lobby lobby;
            if (!SteamClient.IsValid || !BNetworkManager.TryGetSteamLobby(out lobby)) return false;
            string[] parts = (lobby.GetData(KeyWanderHop) ?? "").Split('|');
            // Hops for another scene are ignored without updating the last-seen state, so they can
            // be taken later in that scene.
            if (parts.Length != 6 || parts[2] != scene) return false;
            int n;
            if (!int.TryParse(parts[1], out n)) return false;
            if (parts[0] == lastWanderSession && n <= lastWanderHop) return false;
            CultureInfo inv = CultureInfo.InvariantCulture;
            float x, y, z;
            if (!float.TryParse(parts[3], NumberStyles.Float, inv, out x) ||
                !float.TryParse(parts[4], NumberStyles.Float, inv, out y) ||
                !float.TryParse(parts[5], NumberStyles.Float, inv, out z)) return false;
            // Last-seen state only advances once all three coordinates parse, so a broken value is
            // retried on the next read.
            lastWanderSession = parts[0];
            lastWanderHop = n;
            p = new Vector3(x, y, z);
            return true;
        }

        /// <summary>As the host, shares this hole's size with the lobby.</summary>
        public static void PublishRandomHole(string scene, float scale)
        {
            loadNumber++;
            Lobby lobby;
            try
            {
                if (CurrentRole == Role.Host && SteamClient.IsValid && BNetworkManager.TryGetSteamLobby(out lobby))
                    lobby.SetData(KeyRandomHole, HoleMessage(scene, scale));
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[ChaosMod] Couldn't share the random hole size: " + e.Message); }
        }

        /// <summary>Which hole (numbered across the whole run) this client is on, or -1.</summary>
        public static int HoleNumber()
        {
            // Any exception (for instance, no course loaded) is reported as -1.
            try { return CourseManager.CurrentHoleGlobalIndex; }
            catch { return -1; }
        }

        // "<session>|<loadNumber>|<scene>|<scale>|<hole>|<version>".
        private static string HoleMessage(string scene, float scale)
        {
            // "|2" is a fixed format tag at the end; e.g. session 12345, load 3, scene Course1,
            // 1.50x on hole 4 gives "12345|3|Course1|1.50|4|2".
            return session + "|" + loadNumber + "|" + scene + "|" +
                scale.ToString("0.00", CultureInfo.InvariantCulture) + "|" + HoleNumber() + "|2";
        }

        /// <summary>When the lobby's shared hole size doesn't match this hole (session, scene, scale
        /// or hole number), re-share the right one.</summary>
        public static void HostEnsureHoleShared(string scene, float scale)
        {
            Lobby lobby;
            if (!(CurrentRole == Role.Host && SteamClient.IsValid) ||
                !BNetworkManager.TryGetSteamLobby(out lobby)) return;
            string[] parts = (lobby.GetData(KeyRandomHole) ?? "").Split('|');
            string[] want = HoleMessage(scene, scale).Split('|');
            // The load number and the format tag are left out of the comparison, so re-sharing the
            // same hole doesn't loop.
            bool same = parts.Length == 6 && parts[0] == want[0] && parts[2] == want[2] &&
                parts[3] == want[3] && parts[4] == want[4];
            if (same) return;
            PublishRandomHole(scene, scale);
            UnityEngine.Debug.Log("[HoleSizeMod] Shared this hole's size with the lobby: " + want[3] + "x (hole " + want[4] + ")");
        }

        /// <summary>A size the lobby host picked for this hole, if there is one.
        /// With anyHole the host's last shared size counts for any hole of this scene.</summary>
        public static bool TryTakeHostRandomHole(string scene, bool anyHole, out float scale)
        {
            scale = 1f;
            Lobby lobby;
            if (!SteamClient.IsValid || !BNetworkManager.TryGetSteamLobby(out lobby)) return false;
            string[] parts = (lobby.GetData(KeyRandomHole) ?? "").Split('|');
            // Four parts are enough when anyHole is set, so a shorter message without a hole
            // number is still accepted.
            if (parts.Length < 4 || parts[2] != scene) return false;
            // HoleNumber() may be -1, which then only matches a message that also carries -1.
            if (!anyHole && (parts.Length != 6 || parts[4] != HoleNumber().ToString())) return false;
            if (!float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out scale)) return false;
            // Same 0.25..15 range as the shared fixed scale.
            scale = Mathf.Clamp(scale, 0.25f, 15f);
            return true;
        }
        /// <summary>
        /// A new random number per game start, so stale lobby values from a previous run aren't
        /// taken as new.
        /// </summary>
        private static readonly string session = new System.Random().Next().ToString(CultureInfo.InvariantCulture);
        private static readonly Dictionary<ulong, float> firstSeen = new Dictionary<ulong, float>(); // when we first saw each member
        public static readonly List<MemberInfo> Members = new List<MemberInfo>();  // current lobby members

        private static bool hostHolesEnabled = true;
        private static float hostHoleScale = 1f;
        private const string MemberKey = "chaosmod"; // this client's mod version
        private static readonly HashSet<ulong> warnedIds = new HashSet<ulong>();  // don't keep warning the same people
        /// <summary>
        /// Seconds of Time.unscaledTime a member must be in the lobby before the host warns about
        /// them.
        /// </summary>
        private const float NoModGraceSeconds = 8f; // give new joiners a chance to load the mod first
        private static float nextPoll = 0f;
        private static ulong lastLobbyId = 0UL;
        private static string lastWrittenHost;                                    // last host settings we wrote (host only)
        private static string lastWrittenMember;                                  // our last member data write
        private static string lastEffective;      // effective values last seen

        public class MemberInfo
        {
            public ulong Id;
            public string Name;
            public bool IsHost;
            public bool IsMe;
            public string ModVersion;   // null = doesn't have the mod
            public float FirstSeen;     // time we first saw them this lobby
        }

        /// <summary>
        /// Polls at most once per second of unscaled time, so pausing or time scaling doesn't stop
        /// the sync.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < nextPoll) return;
            RefreshNow();
        }

        public static void RefreshNow()
        {
            // Sets the next poll time before polling, so a throwing Poll still waits a full
            // second.
            nextPoll = Time.unscaledTime + 1f;
            try { Poll(); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[ChaosMod] Lobby sync error: " + e.Message); }
        }

        private static void Poll()
        {
            Lobby lobby;
            if (!SteamClient.IsValid || !BNetworkManager.TryGetSteamLobby(out lobby))
            {
                if (CurrentRole != Role.Offline) UnityEngine.Debug.Log("[ChaosMod] Left lobby; using local settings.");
                CurrentRole = Role.Offline;
                Members.Clear();
                lastLobbyId = 0UL;
                // Called after the role becomes Offline so the summary shows local settings at
                // once.
                NotifyIfEffectiveChanged();
                lastWrittenMember = null;
                lastWrittenHost = null;
                firstSeen.Clear();
                warnedIds.Clear();
                return;
            }

            ulong lid = lobby.Id.Value;
            // Joining a different lobby clears write caches and warnings so member data and host
            // settings are written again.
            if (lid != lastLobbyId)
            {
                lastLobbyId = lid;
                lastWrittenMember = null;
                lastWrittenHost = null;
                firstSeen.Clear();
                warnedIds.Clear();
            }

            ulong me = SteamClient.SteamId.Value;
            ulong owner = lobby.Owner.Id.Value;
            // "Host" = whoever owns the lobby or runs the Mirror server.
            bool iAmHost = NetworkServer.active || owner == me;

            // Tell everyone we run Chaos Mod (even before the host knows our version).
            if (lastWrittenMember != ModVersion)
            {
                lobby.SetMemberData(MemberKey, ModVersion);
                lastWrittenMember = ModVersion;
            }

            if (iAmHost)
            {
                CurrentRole = Role.Host;
                HostModVersion = ModVersion;
                // Reads the config entries directly; these throw if unbound, which RefreshNow
                // catches and logs.
                bool en = HoleSizeMod.Plugin.Enabled.Value;
                float sc = HoleSizeMod.Plugin.HoleScale.Value;
                bool rnd = HoleSizeMod.Plugin.Random.Value;
                // Snapshot of every shared setting; all lobby keys are rewritten only when it
                // changes, keeping Steam writes down.
                string hostState = "1.37.0|" + en + "|" + sc.ToString("0.00", CultureInfo.InvariantCulture) + "|" + rnd + "|" + EffectiveHolesLimited + "|" + EffectiveWindMode + "|" + EffectiveWindInterval + "|" + EffectiveChaosWind + "|" + EffectiveSpawnAdvantage + "|" + EffectiveSpawnItems + "|" + EffectiveItemGifting + "|" + EffectiveGiftInterval + "|" + EffectiveWandering + "|" + EffectiveWanderRadius + "|" + EffectiveWanderInterval + "|" + EffectiveEventInterval + "|" + LocalEventList();
                if (hostState != lastWrittenHost)
                {
                    lobby.SetData(KeyVersion, ModVersion);
                    lobby.SetData(KeyHoles, en ? "1" : "0");
                    lobby.SetData(KeyScale, sc.ToString("0.00", CultureInfo.InvariantCulture));
                    // Limited is sent only together with random ("2"); without random the limited
                    // flag isn't shared.
                    lobby.SetData(KeyRandom, rnd ? (EffectiveHolesLimited ? "2" : "1") : "0");
                    lobby.SetData(KeyWind, ((int)EffectiveWindMode).ToString());
                    lobby.SetData(KeyWindInterval, EffectiveWindInterval.ToString());
                    lobby.SetData(KeyChaosWind, EffectiveChaosWind ? "1" : "0");
                    lobby.SetData(KeyEventSettings, EffectiveEventInterval + "|" + LocalEventList());
                    lobby.SetData(KeyWanderSettings, (EffectiveWandering ? "1" : "0") + "|" + EffectiveWanderRadius + "|" + EffectiveWanderInterval);
                    lobby.SetData(KeyGift, (EffectiveItemGifting ? "1" : "0") + "|" + EffectiveGiftInterval);
                    lobby.SetData(KeySpawn, (EffectiveSpawnAdvantage ? "1" : "0") + "|" + EffectiveSpawnItems);
                    lastWrittenHost = hostState;
                    UnityEngine.Debug.Log("[ChaosMod] Shared host settings to lobby: holes=" + en + " scale=" + sc + " random=" + rnd);
                }
            }
            else
            {
                string hv = lobby.GetData(KeyVersion);
                // An empty version key means a vanilla host.
                HostModVersion = string.IsNullOrEmpty(hv) ? null : hv;
                Role newRole = HostModVersion != null ? Role.ClientHostModded : Role.ClientHostVanilla;
                if (newRole == Role.ClientHostModded)
                {
                   // Client always FOLLOWS the host's settings.
                    hostHolesEnabled = lobby.GetData(KeyHoles) != "0";
                    string rnd = lobby.GetData(KeyRandom);
                    hostHolesRandom = rnd == "1" || rnd == "2";
                    hostHolesLimited = rnd == "2";
                    int wm;
                    hostWindMode = int.TryParse(lobby.GetData(KeyWind), out wm)
                        ? (ChangingWinds.WindMode)Mathf.Clamp(wm, 0, 2)
                        : ChangingWinds.WindMode.Off;
                    hostChaosWind = lobby.GetData(KeyChaosWind) == "1";
                    string[] evs = (lobby.GetData(KeyEventSettings) ?? "").Split('|');
                    int ei;
                    if (evs.Length == 2 && int.TryParse(evs[0], out ei)) hostEventInterval = Mathf.Clamp(ei, 10, 60);
                    hostEvents.Clear();
                    if (evs.Length == 2) foreach (string id in evs[1].Split(',')) if (id.Length > 0) hostEvents.Add(id);
                    string[] wk = (lobby.GetData(KeyWanderSettings) ?? "").Split('|');
                    hostWandering = wk.Length == 3 && wk[0] == "1";
                    int wn;
                    if (wk.Length == 3 && int.TryParse(wk[1], out wn)) hostWanderRadius = Mathf.Clamp(wn, 3, 15);
                    if (wk.Length == 3 && int.TryParse(wk[2], out wn)) hostWanderInterval = Mathf.Clamp(wn, 5, 30);
                    string[] gf = (lobby.GetData(KeyGift) ?? "").Split('|');
                    hostItemGifting = gf.Length == 2 && gf[0] == "1";
                    int iv;
                    if (gf.Length == 2 && int.TryParse(gf[1], out iv)) hostGiftInterval = Mathf.Clamp(iv, 1, 15);
                    string[] ka = (lobby.GetData(KeySpawn) ?? "").Split('|');
                    hostSpawnAdvantage = ka.Length == 2 && ka[0] == "1";
                    int ki;
                    if (ka.Length == 2 && int.TryParse(ka[1], out ki)) hostSpawnItems = Mathf.Clamp(ki, 1, 3);
                    int wi;
                    // A missing or bad value resets to 3 rather than keeping the last one.
                    hostWindInterval = int.TryParse(lobby.GetData(KeyWindInterval), out wi) ? Mathf.Clamp(wi, 1, 5) : 3;
                    float hs;
                    if (float.TryParse(lobby.GetData(KeyScale), NumberStyles.Float, CultureInfo.InvariantCulture, out hs))
                    {
                        hostHoleScale = Mathf.Clamp(hs, 0.25f, 15f);
                    }
                }
                if (newRole != CurrentRole)
                {
                    UnityEngine.Debug.Log("[ChaosMod] In lobby as client. Host mod: " + (HostModVersion ?? "none"));
                }
                CurrentRole = newRole;
            }
            NotifyIfEffectiveChanged();

            // Members' mod versions (and when we first saw each).
            Members.Clear();
            float now = Time.unscaledTime;
            foreach (Friend friend in lobby.Members)
            {
                Friend f = friend;
                ulong sid = f.Id.Value;
                // First sighting is kept across polls so the grace period counts from when they
                // joined, not from the latest poll.
                if (!firstSeen.ContainsKey(sid)) firstSeen[sid] = now;
                string v = lobby.GetMemberData(f, MemberKey);
                Members.Add(new MemberInfo
                {
                    Id = sid,
                    Name = f.Name,
                    IsHost = sid == owner,
                    IsMe = sid == me,
                    ModVersion = string.IsNullOrEmpty(v) ? null : v,
                    FirstSeen = firstSeen[sid],
                });
            }

            // Host-only: warn about members without Chaos Mod(after a grace period)(once each).
            if (CurrentRole == Role.Host)
            {
                foreach (MemberInfo m in Members)
                {
                    // Skips self, members with the mod, and anyone already warned in this lobby.
                    if (m.IsMe || m.ModVersion != null || warnedIds.Contains(m.Id)) continue;
                    if (now - m.FirstSeen < NoModGraceSeconds) continue; // they might be downloading the mod
                    warnedIds.Add(m.Id);
                    ShowToast(m.Name + " doesn't have Chaos Mod. They'll see normal-size holes. (Press " + (ModMenu.ToggleKey != null ? ModMenu.ToggleKey.Value.ToString() : "F8") + " for the player list)");
                }
            }
        }

        /// <summary>Tells the pause-menu summary when the effective settings change.</summary>
        private static void NotifyIfEffectiveChanged()
        {
            // Includes the local event description rather than the host's event list, so a change
            // in the host's enabled events alone doesn't trigger a refresh here.
            string eff = EffectiveHolesEnabled + "|" + EffectiveHoleScale + "|" + EffectiveHolesRandom + "|" + EffectiveHolesLimited + "|" + EffectiveWindMode + "|" + EffectiveWindInterval + "|" + EffectiveChaosWind + "|" + EffectiveSpawnAdvantage + "|" + EffectiveSpawnItems + "|" + EffectiveItemGifting + "|" + EffectiveGiftInterval + "|" + EffectiveWandering + "|" + EffectiveWanderRadius + "|" + EffectiveWanderInterval + "|" + EffectiveEventInterval + "|" + RandomEvents.DescribeEnabled();
            if (eff == lastEffective) return;
            lastEffective = eff;
            PauseRulesSummary.Refresh();
        }

        /// <summary>Shows a short message near the top of the screen (also logs it).</summary>
        public static void ShowToast(string text)
        {
            ToastText = text;
            // The toast stays for 8 seconds of unscaled time.
            ToastUntil = Time.unscaledTime + 8f;
            UnityEngine.Debug.Log("[ChaosMod] " + text);
        }

        public static string ToastText { get; private set; }
        public static float ToastUntil { get; private set; }

        /// <summary>How many lobby members (besides you) don't have the mod.</summary>
        public static int CountWithoutMod()
        {
            int n = 0;
            foreach (MemberInfo m in Members) if (!m.IsMe && m.ModVersion == null) n++;
            return n;
        }
    }
}
