/*
 * Wraps whichever lobby the game currently has, Epic or Steam, behind one API for lobby-wide keys,
 * per-member keys and the member list. TryGet picks the backend, trying the Epic lobby before the
 * Steam lobby, and returns a new wrapper each call. The Epic backend splits long values across
 * several attributes and prefixes member values with the local player guid. The Steam backend
 * passes values straight to lobby data. Both backends report an unset member value as null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Epic.OnlineServices;
using Mirror;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using Lobby = Steamworks.Data.Lobby;

namespace SuperBattleGolfChaosMod
{
    public abstract partial class LobbyLink
    {
        internal const string MemberTagKey = "chaosmod";
        public abstract string Kind { get; }
        public abstract ulong Id { get; }
        public abstract bool IAmOwner { get; }
        public abstract string Get(string key);
        public abstract void Set(string key, string value);
        public abstract void SetMine(string key, string value);
        public abstract List<Member> GetMembers(string key);
        /// <summary>
        /// On success, link holds a wrapper for the first valid lobby found, Epic before Steam.
        /// Exceptions from either lookup are swallowed so the method falls through; on failure link
        /// stays null and the method returns false.
        /// </summary>
        public static bool TryGet(out LobbyLink link)
        {
            link = null;
            try
            {
                var l = BEosLobbyManager.CurrentLobby;
                if (l != null && l.IsValid() && !string.IsNullOrEmpty(l.Id))
                { link = new EosLink(l); return true; }
            }
            catch { }
            try
            {
                if (Steamworks.SteamClient.IsValid)
                {
                    Lobby lobby = default;
                    if (BNetworkManager.TryGetSteamLobby(ref lobby))
                    { link = new SteamLink(lobby); return true; }
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Returns the first player info marked as local, or 0 when none is registered; 0 also
        /// marks an unknown guid in Member.PlayerGuid.
        /// </summary>
        internal static ulong LocalPlayerGuid()
        {
            foreach (var pi in PlayerInfo.playerInfoPerPlayerGuid.Values)
                if (pi != null && pi.isLocalPlayer && pi.PlayerId != null) return pi.PlayerId.Guid;
            return 0UL;
        }
        /// <summary>
        /// Computes 64-bit FNV-1a over the UTF-16 chars, treating null as empty; a result of 0
        /// becomes 1, so a hashed id is never 0.
        /// </summary>
        internal static ulong Hash(string s)
        {
            const ulong offset = 14695981039346656037UL, prime = 1099511628211UL;
            ulong h = offset;
            var v = s ?? "";
            for (int i = 0; i < v.Length; i++)
            { h ^= v[i]; h *= prime; }
            return h == 0 ? 1UL : h;
        }
        public class Member
        {
            public ulong Id;
            public ulong PlayerGuid;
            public string Name;
            public bool IsOwner;
            public bool IsMe;
            public string Value;
        }
        private class EosLink : LobbyLink
        {
            private readonly BEosLobby lobby;
            public EosLink(BEosLobby lobby) { this.lobby = lobby; }
            public override string Kind { get { return "Epic"; } }
            public override ulong Id { get { return Hash(lobby.Id); } }
            public override bool IAmOwner { get { return lobby.IsCurrentUserOwner(); } }
            const int MaxPart = 900;
            const string SplitMark = "@@";
            /// <summary>
            /// Holds the chunk count last written for each key; it is static, so all EosLink
            /// instances share it. Set uses it to remove chunks that a shorter value no longer
            /// needs.
            /// </summary>
            static readonly Dictionary<string, int> partsWritten = new Dictionary<string, int>();
            /// <summary>
            /// A missing map, key or attribute gives null; StringValue is preferred, and
            /// GetValueAsString covers non-string attributes.
            /// </summary>
            static string Read(Dictionary<string, BEosAttribute> attributes, string key)
            {
                if (attributes == null || key == null) return null;
                BEosAttribute a;
                if (!attributes.TryGetValue(key, out a) || a == null) return null;
                return (a.StringValue != null ? a.StringValue : a.GetValueAsString());
            }
            public override string Get(string key)
            {
                string header = Read(lobby.Attributes, key);
                // A header without the split mark is the value itself. With it, "@@3" for example
                // joins key~1, key~2 and key~3 in order; an unparsable count or any missing chunk
                // gives null rather than a partial value.
                if (header == null || !header.StartsWith(SplitMark)) return header;
                int parts;
                if (!int.TryParse(header.Substring(SplitMark.Length), out parts)) return null;
                var sb = new System.Text.StringBuilder();
                for (int i = 1; i <= parts; i++)
                {
                    string part = Read(lobby.Attributes, key + "~" + i);
                    if (part == null) return null;
                    sb.Append(part);
                }
                return sb.ToString();
            }
            public override void Set(string key, string value)
            {
                // Empty and null both mean remove, and the early return skips writing when the
                // reassembled current value already matches.
                if (string.IsNullOrEmpty(value)) value = null;
                if (Get(key) == value) return;
                int was; partsWritten.TryGetValue(key, out was);
                int parts = 0;
                if (value == null)
                {
                    lobby.RemoveLobbyAttribute(key);
                }
                else if (value.Length <= MaxPart && !value.StartsWith(SplitMark))
                {
                    lobby.SetLobbyAttribute(new BEosAttribute(key, value, Epic.OnlineServices.Lobby.LobbyAttributeVisibility.Public));
                }
                else
                {
                    // Values over MaxPart, and short ones starting with the split mark that would
                    // otherwise be read as a header, are chunked. For example, 2000 chars gives
                    // (2000+899)/900 = 3 parts of 900, 900 and 200, then header "@@3".
                    parts = (value.Length + MaxPart - 1) / MaxPart;
                    for (int i = 1; i <= parts; i++)
                    {
                        int start = (i - 1) * MaxPart;
                        lobby.SetLobbyAttribute(new BEosAttribute(key + "~" + i, value.Substring(start, Math.Min(MaxPart, value.Length - start)), Epic.OnlineServices.Lobby.LobbyAttributeVisibility.Public));
                    }
                    lobby.SetLobbyAttribute(new BEosAttribute(key, SplitMark + parts, Epic.OnlineServices.Lobby.LobbyAttributeVisibility.Public));
                }
                // parts stays 0 on removal and single-attribute writes, so every chunk recorded
                // earlier is removed; if was is 3 and parts is now 2, only key~3 goes.
                for (int i = parts + 1; i <= was; i++) lobby.RemoveLobbyAttribute(key + "~" + i);
                partsWritten[key] = parts;
            }
            /// <summary>
            /// Stores non-tag values as "guid~value" so GetMembers can tell which player set them;
            /// an empty result removes the member attribute.
            /// </summary>
            public override void SetMine(string key, string value)
            {
                string stored = value;
                if (key != MemberTagKey && !string.IsNullOrEmpty(value))
                    stored = LocalPlayerGuid() + "~" + value;
                if (string.IsNullOrEmpty(stored)) lobby.RemoveOwnMemberAttribute(key);
                else lobby.SetOwnMemberAttribute(new BEosAttribute(key, stored, Epic.OnlineServices.Lobby.LobbyAttributeVisibility.Public));
            }
            /// <summary>
            /// Splits at the first '~' when the text before it parses as a ulong, so "42~ready"
            /// gives PlayerGuid 42 and Value "ready"; otherwise Value keeps the whole string and
            /// PlayerGuid is 0. Ids are hashes of the user id string, and IsMe is left false.
            /// </summary>
            public override System.Collections.Generic.List<Member> GetMembers(string key)
            {
                var members = new System.Collections.Generic.List<Member>();
                if (lobby.Members == null) return members;
                string ownerId = lobby.OwnerId != null ? lobby.OwnerId.ToString() : null;
                foreach (var kv in lobby.Members)
                {
                    var m = kv.Value;
                    if (m == null) continue;
                    string uid = m.Id != null ? m.Id.ToString() : "";
                    string stored = Read(m.Attributes, key);
                    ulong guid = 0;
                    string value = stored;
                    if (key != MemberTagKey && stored != null)
                    {
                        int sep = stored.IndexOf('~');
                        if (sep > 0 && ulong.TryParse(stored.Substring(0, sep), out guid))
                            value = stored.Substring(sep + 1);
                    }
                    members.Add(new Member {
                        Id = Hash(uid), PlayerGuid = guid,
                        Name = string.IsNullOrEmpty(m.DisplayName) ? "Player" : m.DisplayName,
                        IsOwner = ownerId != null && uid == ownerId, IsMe = false, Value = value });
                }
                return members;
            }
        }
        private partial class SteamLink : LobbyLink
        {
            private readonly Lobby lobby;
            public SteamLink(Lobby lobby) { this.lobby = lobby; }
            public override string Kind { get { return "Steam"; } }
            public override ulong Id { get { return lobby.Id.Value; } }
            public override bool IAmOwner { get { return lobby.Owner.Id.Value == Steamworks.SteamClient.SteamId.Value; } }
            public override string Get(string key) { return lobby.GetData(key); }
            /// <summary>
            /// Null is written as an empty string, and GetMembers maps empty member data back to
            /// null to match EosLink.
            /// </summary>
            public override void Set(string key, string value) { lobby.SetData(key, value ?? ""); }
            public override void SetMine(string key, string value) { lobby.SetMemberData(key, value ?? ""); }
            public override System.Collections.Generic.List<Member> GetMembers(string key)
            {
                var members = new System.Collections.Generic.List<Member>();
                ulong ownerId = lobby.Owner.Id.Value;
                ulong myId = Steamworks.SteamClient.SteamId.Value;
                foreach (var friend in lobby.Members)
                {
                    ulong id = friend.Id.Value;
                    string value = lobby.GetMemberData(friend, key);
                    members.Add(new Member {
                        Id = id, PlayerGuid = id, Name = friend.Name, IsOwner = id == ownerId, IsMe = id == myId,
                        Value = string.IsNullOrEmpty(value) ? null : value });
                }
                return members;
            }
        }
    }
}
