// Stand-in for Mirror networking: whether this machine is server and/or client (settable), the
// NetworkBehaviour flags a host sets on its objects, the network clock and Spawn/Destroy.
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public static class NetworkServer
    {
        public static bool active { get; set; }
        /// <summary>The objects spawned on the network.</summary>
        public static readonly List<GameObject> Spawned = new List<GameObject>();
        public static void Spawn(GameObject obj, NetworkConnectionToClient ownerConnection = null) { if (!Spawned.Contains(obj)) Spawned.Add(obj); }
        public static void Destroy(GameObject obj) { Spawned.Remove(obj); Object.Destroy(obj); }
    }

    public static class NetworkClient
    {
        public static bool active { get; set; }
    }

    public static class NetworkTime
    {
        public static double time => Time.unscaledTime;
    }

    public class NetworkConnection
    {
        public NetworkIdentity identity { get; set; }
    }
    public class NetworkConnectionToClient : NetworkConnection { }

    public class NetworkIdentity : MonoBehaviour
    {
        static uint nextId;
        public uint netId { get; set; } = ++nextId;
        public bool isLocalPlayer { get; set; }
        public bool isServer => NetworkServer.active;
        public bool isClient => NetworkClient.active;
        public bool isOwned { get; set; }
        public NetworkConnectionToClient connectionToClient { get; set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        bool localPlayer;
        /// <summary>Set by the host on the local player's objects.</summary>
        public bool isLocalPlayer { get => localPlayer || (netIdentity != null && netIdentity.isLocalPlayer); set => localPlayer = value; }
        public bool isServer => NetworkServer.active;
        public bool isClient => NetworkClient.active;
        public bool isOwned { get => isLocalPlayer; }
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public uint netId => netIdentity != null ? netIdentity.netId : 0u;
        public NetworkConnectionToClient connectionToClient => netIdentity?.connectionToClient;
    }
}
