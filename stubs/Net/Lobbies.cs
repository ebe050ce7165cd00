// Stand-in for the two lobby services the game uses: Steamworks' lobbies (reached through the
// game's BNetworkManager) and the game's BEos* layer over Epic Online Services. Lobbies are
// in-memory key/value stores with members; "this machine" is whichever member is the current
// user (SteamClient.SteamId, BEosLobby.CurrentUserId), so one process can act as host or client.
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    /// <summary>
    /// Steam lobby state is kept in a static table keyed by lobby id and shared by every Lobby
    /// value that has that Id, so Create must run before any other member is used, or the
    /// dictionary lookup throws. Create and Join also record display names, which Friend.Name reads
    /// and falls back to "Player" when none is known. Lobby-wide data and Epic attributes change
    /// only when the current user owns the lobby. Member data is always written under the current
    /// user's id.
    /// </summary>
    public struct SteamId
    {
        public ulong Value;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
        public override string ToString() => Value.ToString();
    }

    public struct Friend
    {
        public SteamId Id;
        public Friend(SteamId id) { Id = id; }
        public string Name => Data.Lobby.Names.TryGetValue(Id.Value, out var n) ? n : "Player";
    }

    public static class SteamClient
    {
        public static bool IsValid { get; set; }
        public static SteamId SteamId { get; set; }
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        class Store
        {
            public ulong Owner;
            public readonly List<ulong> Members = new List<ulong>();
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            public readonly Dictionary<(ulong, string), string> MemberData = new Dictionary<(ulong, string), string>();
        }
        static readonly Dictionary<ulong, Store> stores = new Dictionary<ulong, Store>();
        internal static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();

        public SteamId Id { get; private set; }
        Store S => stores[Id.Value];

        /// <summary>The stand-in's way to make a lobby owned by owner.</summary>
        public static Lobby Create(ulong id, ulong owner, string ownerName)
        {
            stores[id] = new Store { Owner = owner };
            var lobby = new Lobby { Id = id };
            lobby.Join(owner, ownerName);
            return lobby;
        }
        public void Join(ulong member, string name) { if (!S.Members.Contains(member)) S.Members.Add(member); Names[member] = name; }
        public void Leave(ulong member) => S.Members.Remove(member);

        public Friend Owner => new Friend(S.Owner);
        public IEnumerable<Friend> Members => S.Members.Select(m => new Friend(m)).ToList();
        public string GetData(string key) => S.Data.TryGetValue(key, out var v) ? v : "";
        public bool SetData(string key, string value)
        {
            if (S.Owner != SteamClient.SteamId.Value) return false;
            S.Data[key] = value; return true;
        }
        public void SetMemberData(string key, string value) => S.MemberData[(SteamClient.SteamId.Value, key)] = value;
        public string GetMemberData(Friend member, string key) => S.MemberData.TryGetValue((member.Id.Value, key), out var v) ? v : "";
    }
}

namespace Epic.OnlineServices
{
    public class ProductUserId
    {
        readonly string id;
        public ProductUserId(string id) { this.id = id; }
        public override string ToString() => id;
        public override bool Equals(object o) => o is ProductUserId p && p.id == id;
        public override int GetHashCode() => id.GetHashCode();
    }
}

namespace Epic.OnlineServices.Lobby
{
    public enum LobbyAttributeVisibility { Public, Private }
}

public class BEosAttribute
{
    public string Key { get; }
    public string StringValue { get; }
    public Epic.OnlineServices.Lobby.LobbyAttributeVisibility Visibility { get; }
    public BEosAttribute(string key, string value, Epic.OnlineServices.Lobby.LobbyAttributeVisibility visibility)
    {
        Key = key; StringValue = value; Visibility = visibility;
    }
    public string GetValueAsString() => StringValue;
}

public class BEosLobbyMember
{
    public Epic.OnlineServices.ProductUserId Id { get; set; }
    public string DisplayName { get; set; }
    public Dictionary<string, BEosAttribute> Attributes { get; } = new Dictionary<string, BEosAttribute>();
}

public class BEosLobby
{
    /// <summary>Who "this machine" is in Epic lobbies.</summary>
    public static Epic.OnlineServices.ProductUserId CurrentUserId { get; set; }

    public string Id { get; }
    public Epic.OnlineServices.ProductUserId OwnerId { get; set; }
    public Dictionary<string, BEosAttribute> Attributes { get; } = new Dictionary<string, BEosAttribute>();
    public Dictionary<Epic.OnlineServices.ProductUserId, BEosLobbyMember> Members { get; } = new Dictionary<Epic.OnlineServices.ProductUserId, BEosLobbyMember>();

    public BEosLobby(string id, Epic.OnlineServices.ProductUserId owner, string ownerName)
    {
        Id = id; OwnerId = owner;
        Join(owner, ownerName);
    }
    public BEosLobbyMember Join(Epic.OnlineServices.ProductUserId user, string name)
    {
        if (!Members.TryGetValue(user, out var m)) Members[user] = m = new BEosLobbyMember { Id = user, DisplayName = name };
        return m;
    }
    public bool IsValid() => true;
    public bool IsCurrentUserOwner() => CurrentUserId != null && CurrentUserId.Equals(OwnerId);
    public void SetLobbyAttribute(BEosAttribute a) { if (IsCurrentUserOwner()) Attributes[a.Key] = a; }
    public void RemoveLobbyAttribute(string key) { if (IsCurrentUserOwner()) Attributes.Remove(key); }
    public void SetOwnMemberAttribute(BEosAttribute a) { if (CurrentUserId != null && Members.TryGetValue(CurrentUserId, out var m)) m.Attributes[a.Key] = a; }
    public void RemoveOwnMemberAttribute(string key) { if (CurrentUserId != null && Members.TryGetValue(CurrentUserId, out var m)) m.Attributes.Remove(key); }
}

public static class BEosLobbyManager
{
    public static BEosLobby CurrentLobby { get; set; }
}
