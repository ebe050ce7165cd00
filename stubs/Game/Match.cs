// Stand-in for the host's part of a match: builds what the game's course scene and network
// session would hold (a terrain with a green, the hole with its cup, triggers and backup
// colliders, the managers, the item data and an item spawner, a sun, the rocket and landmine
// prefabs, the camera, a swing power bar, players with their balls, and a lobby; the wind is
// rolled), so the mod runs as it would in a hosted match. Used by the example and the tests.
using System.Collections.Generic;
using System.Linq;
using Epic.OnlineServices;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

public static class Match
{
    public const string Scene = "Course_Meadow_Hole1";
    public const ulong HostGuid = 1001, GuestGuid = 1002;
    public static readonly ProductUserId HostUser = new ProductUserId("host-user"), GuestUser = new ProductUserId("guest-user");

    public static Terrain Terrain { get; private set; }
    public static GolfHole Hole { get; private set; }
    public static PlayerInfo Local { get; private set; }
    public static PlayerInfo Other { get; private set; }
    public static BEosLobby Lobby { get; private set; }
    static int lobbies;
    /// <summary>The pause menu with its match setup menu, as the course scene holds it.</summary>
    public static PauseMenu Menu { get; private set; }
    public static readonly List<GameObject> Objects = new List<GameObject>();
    /// <summary>A game input action that is on while playing (the menu pauses it).</summary>
    public static readonly InputAction Move = new InputAction("Move");

    /// <summary>Hosts a match: this machine is server and client, the local player is the host,
    /// with one other player, both with a ball, on a course with a hole, in an Epic lobby.</summary>
    public static void Host()
    {
        End();
        SceneManager.SetActiveSceneName(Scene);
        NetworkServer.active = true;
        NetworkClient.active = true;
        Lobby = new BEosLobby("lobby-" + ++lobbies, HostUser, "Host");
        Lobby.Join(GuestUser, "Guest");
        BEosLobby.CurrentUserId = HostUser;
        BEosLobbyManager.CurrentLobby = Lobby;
        Move.Enable();

        var cam = Add(new GameObject("Main Camera") { tag = "MainCamera" });
        cam.AddComponent<Camera>();
        cam.AddComponent<OrbitCameraModule>();
        cam.AddComponent<FirstPersonCameraModule>();
        cam.transform.position = new Vector3(0f, 8f, -12f);

        Terrain = BuildTerrain();
        var managers = Add(new GameObject("Managers"));
        managers.AddComponent<TerrainManager>();
        managers.AddComponent<CourseManager>();
        managers.AddComponent<WindManager>();
        managers.AddComponent<CameraModuleController>();
        managers.AddComponent<GameplayCameraManager>();
        managers.AddComponent<ThunderstormManager>();
        Add(new GameObject("Sun")).AddComponent<Light>().type = LightType.Directional;
        // The rocket and landmine prefabs, kept out of the scene as assets are.
        GameManager.ItemSettings.RocketPrefab = Asset("Rocket").AddComponent<Rocket>();
        var mine = Asset("Landmine");
        mine.AddComponent<Landmine>();
        GameManager.AllItems.Prefabs[ItemType.Landmine] = mine.AddComponent<PhysicalItem>();
        var post = managers.AddComponent<PostProcessingManager>();
        post.baseVolume = Add(new GameObject("Base Volume")).AddComponent<Volume>();
        // Every item's data (2 uses each), and the level's item spawner, its pool empty until a caller fills it.
        foreach (ItemType item in System.Enum.GetValues(typeof(ItemType)))
            if (item != ItemType.None) GameManager.AllItems.Items[item] = new ItemData { MaxUses = 2 };
        Add(new GameObject("Item Spawner")).AddComponent<ItemSpawner>();

        Local = AddPlayer("Host", HostGuid, new Vector3(-2f, Ground(-2f, -20f), -20f), true);
        Other = AddPlayer("Guest", GuestGuid, new Vector3(2f, Ground(2f, -20f), -20f), false);
        Hole = BuildHole(new Vector3(0f, Ground(0f, 20f), 20f));
        Menu = Add(PauseMenu.Build().gameObject).GetComponent<PauseMenu>();
        Add(new GameObject("Swing Power Bar")).AddComponent<SwingPowerBarUi>();
        // The server rolls the wind as a hole starts.
        WindManager.Instance.RandomizeWind();
    }

    /// <summary>Tears the match down: back to the menu, offline, no lobby.</summary>
    public static void End()
    {
        foreach (var go in Objects) if (go != null) Object.DestroyImmediate(go);
        Objects.Clear();
        NetworkServer.active = false;
        NetworkClient.active = false;
        BEosLobbyManager.CurrentLobby = null;
        BNetworkManager.SteamLobby = null;
        Move.Disable();
        SceneManager.SetActiveSceneName("Menu");
    }

    static GameObject Add(GameObject go) { Objects.Add(go); return go; }
    static GameObject Asset(string name) { var go = new GameObject(name); Engine.Unregister(go); return go; }

    /// <summary>The ground height at x, z.</summary>
    public static float Ground(float x, float z) => Terrain.SampleHeight(new Vector3(x, 0f, z)) + Terrain.GetPosition().y;

    /// <summary>A 200 m square of gently rolling ground, fairway everywhere and a green (layer 1)
    /// of 14 m radius around the hole at (0, 20).</summary>
    static Terrain BuildTerrain()
    {
        var data = new TerrainData { heightmapResolution = 129, size = new Vector3(200f, 40f, 200f) };
        var heights = new float[129, 129];
        for (int z = 0; z < 129; z++)
            for (int x = 0; x < 129; x++)
                heights[z, x] = 0.1f + 0.01f * Mathf.Sin(x * 0.05f) * Mathf.Cos(z * 0.05f);
        data.SetHeights(0, 0, heights);
        data.alphamapResolution = 256;
        data.SetAlphamapLayers(2);
        data.terrainLayers = new[] { new TerrainLayer { name = "Fairway" }, new TerrainLayer { name = "Green" } };
        var maps = new float[256, 256, 2];
        for (int z = 0; z < 256; z++)
            for (int x = 0; x < 256; x++)
            {
                float wx = x * 200f / 255f - 100f, wz = z * 200f / 255f - 100f;
                bool green = new Vector2(wx, wz - 20f).magnitude < 14f;
                maps[z, x, green ? 1 : 0] = 1f;
            }
        data.SetAlphamaps(0, 0, maps);

        var go = Add(new GameObject("Terrain"));
        go.transform.position = new Vector3(-100f, 0f, -100f);
        var terrain = go.AddComponent<Terrain>();
        terrain.terrainData = data;
        go.AddComponent<TerrainCollider>().terrainData = data;
        go.AddComponent<TerrainGrassRenderer>();
        return terrain;
    }

    static PlayerInfo AddPlayer(string name, ulong guid, Vector3 at, bool local)
    {
        var go = Add(new GameObject(name));
        go.SetActive(false);
        go.transform.position = at;
        go.AddComponent<NetworkIdentity>().isLocalPlayer = local;
        go.AddComponent<PlayerId>().Guid = guid;
        go.AddComponent<Rigidbody>();
        go.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
        go.AddComponent<Entity>();
        go.AddComponent<Hittable>();
        var info = go.AddComponent<PlayerInfo>();
        go.AddComponent<PlayerMovement>();
        var golfer = go.AddComponent<PlayerGolfer>();
        go.AddComponent<PlayerInventory>();
        go.AddComponent<LevelBoundsTracker>();
        go.AddComponent<Animator>();
        go.SetActive(true);

        var ball = Add(new GameObject(name + " Ball"));
        ball.transform.position = at + new Vector3(0f, 0.05f, 1.5f);
        ball.AddComponent<Rigidbody>();
        ball.AddComponent<SphereCollider>().radius = 0.05f;
        ball.AddComponent<Entity>();
        ball.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Ball" };
        ball.AddComponent<MeshRenderer>();
        var golfBall = ball.AddComponent<GolfBall>();
        golfBall.IsGrounded = true; // at rest on the ground
        var icon = new GameObject("Icon");
        icon.transform.SetParent(ball.transform, false);
        golfBall.worldspaceIcon = icon.AddComponent<WorldspaceIconUi>();
        var hittable = ball.AddComponent<Hittable>();
        hittable.SwingSettings.MaxPowerSwingHitSpeed = 40f;
        hittable.SwingSettings.MaxPowerPuttHitSpeed = 10f;
        hittable.settings.Wind.WindFactor = hittable.settings.Wind.CrossWindFactor = 1f;
        golfBall.Networkowner = golfer;
        golfer.NetworkownBall = golfBall;
        return info;
    }

    /// <summary>The hole: a cup mesh 1 m across with its mesh collider, the game's three
    /// triggers, backup colliders under the rim, a fade plane and a flag.</summary>
    public static GolfHole BuildHole(Vector3 at)
    {
        var go = Add(new GameObject("Hole"));
        go.SetActive(false);
        go.transform.position = at;
        var cup = CupMesh();
        go.AddComponent<MeshFilter>().sharedMesh = cup;
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        var collider = go.AddComponent<MeshCollider>();
        collider.sharedMesh = cup;

        var trigger = new GameObject("Trigger");
        trigger.transform.SetParent(go.transform, false);
        var triggers = trigger.AddComponent<GolfHoleTrigger>();
        triggers.ballTrigger = Box(trigger.transform, "ballTrigger", new Vector3(0f, -0.35f, 0f), new Vector3(1f, 0.3f, 1f), true);
        triggers.golfCartTrigger = Box(trigger.transform, "golfCartTrigger", new Vector3(0f, 0.5f, 0f), new Vector3(1.2f, 1f, 1.2f), true);
        triggers.generalTrigger = Box(trigger.transform, "generalTrigger", new Vector3(0f, -0.2f, 0f), new Vector3(1f, 0.5f, 1f), true);

        var backup = new GameObject("Backup colliders");
        backup.transform.SetParent(go.transform, false);
        foreach (var side in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
        {
            var b = backup.AddComponent<BoxCollider>();
            b.center = side * 0.55f + new Vector3(0f, -0.3f, 0f);
            b.size = new Vector3(side.x != 0f ? 0.1f : 1.1f, 0.6f, side.z != 0f ? 0.1f : 1.1f);
        }

        var fade = new GameObject("Object fade plane");
        fade.transform.SetParent(go.transform, false);
        fade.AddComponent<MeshRenderer>();

        var flag = new GameObject("Flag");
        flag.transform.SetParent(go.transform, false);

        var hole = go.AddComponent<GolfHole>();
        hole.Collider = collider;
        hole.flag = flag.transform;
        go.SetActive(true);
        return hole;
    }

    static BoxCollider Box(Transform parent, string name, Vector3 center, Vector3 size, bool trigger)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var box = go.AddComponent<BoxCollider>();
        box.center = center; box.size = size; box.isTrigger = trigger;
        return box;
    }

    /// <summary>A straight-walled cup: a rim ring at the top, a ring at the floor, the floor's centre.</summary>
    static Mesh CupMesh()
    {
        const int n = 16;
        var v = new List<Vector3>();
        for (int i = 0; i < n; i++)
        {
            float a = i * Mathf.PI * 2f / n;
            v.Add(new Vector3(Mathf.Cos(a) * 0.5f, 0f, Mathf.Sin(a) * 0.5f));
            v.Add(new Vector3(Mathf.Cos(a) * 0.5f, -0.6f, Mathf.Sin(a) * 0.5f));
        }
        v.Add(new Vector3(0f, -0.6f, 0f));
        var t = new List<int>();
        for (int i = 0; i < n; i++)
        {
            int a = i * 2, b = (i + 1) % n * 2;
            t.AddRange(new[] { a, b, a + 1, b, b + 1, a + 1, a + 1, b + 1, 2 * n });
        }
        var mesh = new Mesh { name = "Cup" };
        mesh.vertices = v.ToArray();
        mesh.triangles = t.ToArray();
        mesh.RecalculateNormals();
        return mesh;
    }
}
