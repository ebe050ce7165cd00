// Stand-in for the game's managers, settings, cameras, terrain services and VFX.
// (GameManager and the settings it hands out; the course, wind, terrain, camera, post-processing,
// thunderstorm and hotkey managers; the network manager's Steam lobby; the VFX pools.)
// Plain state only: members hold what is set on them, host actions record their effect.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using Mirror;

/// <summary>The live component of T: set in Awake, cleared in OnDestroy.</summary>
public class SingletonBehaviour<T> : MonoBehaviour where T : MonoBehaviour
{
    static T instance;
    public static T Instance => instance;
    public static bool HasInstance => instance != null;
    protected virtual void Awake() { instance = this as T; }
    protected virtual void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>The live networked component of T: set in Awake, cleared in OnDestroy.</summary>
public class SingletonNetworkBehaviour<T> : NetworkBehaviour where T : NetworkBehaviour
{
    static T instance;
    public static T Instance => instance;
    public static bool HasInstance => instance != null;
    protected virtual void Awake() { instance = this as T; }
    protected virtual void OnDestroy() { if (instance == this) instance = null; }
}

// ---------------------------------------------------------------- GameManager and its settings

/// <summary>The game's settings, handed out statically; a host may replace or tune them.</summary>
public class GameManager : MonoBehaviour
{
    public static Camera Camera => UnityEngine.Camera.main;
    public static LayerSettings LayerSettings { get; set; } = ScriptableObject.CreateInstance<LayerSettings>();
    public static ItemSettings ItemSettings { get; set; } = ScriptableObject.CreateInstance<ItemSettings>();
    public static AudioSettings AudioSettings { get; set; } = ScriptableObject.CreateInstance<AudioSettings>();
    public static CameraGameplaySettings CameraGameplaySettings { get; set; } = ScriptableObject.CreateInstance<CameraGameplaySettings>();
    public static GolfSettings GolfSettings { get; set; } = ScriptableObject.CreateInstance<GolfSettings>();
    public static UiSettings UiSettings { get; set; } = ScriptableObject.CreateInstance<UiSettings>();
    public static ItemCollection AllItems { get; set; } = ScriptableObject.CreateInstance<ItemCollection>();
    /// <summary>The course being played, null out of a course.</summary>
    public static CourseData CurrentCourse { get; set; }
}

public class LayerSettings : ScriptableObject
{
    public LayerMask BallGroundableMask = Physics.DefaultRaycastLayers;
    public LayerMask RocketHittablesMask = Physics.DefaultRaycastLayers;
    public LayerMask ThunderstormTargetablesMask = Physics.DefaultRaycastLayers;
}

public class ItemSettings : ScriptableObject
{
    public Rocket RocketPrefab;
    public float RocketExplosionRange = 4f;
    public float LandminePlantingOffsetIntoGround = 0.05f;
    public float JumboBurgerGiantFormScale = 3f;
    public float JumboBurgerCameraDistanceAddition = 4f;
    public float JumboBurgerGiantFormPlayerCollisionKnockoutMinHorizontalKnockback = 10f;
    public float JumboBurgerGiantFormPlayerCollisionKnockoutMaxHorizontalKnockback = 20f;
    public float JumboBurgerGiantFormPlayerCollisionKnockoutMinVerticalKnockback = 5f;
    public float JumboBurgerGiantFormPlayerCollisionKnockoutMaxVerticalKnockback = 10f;
    public float ThunderstormRadius = 5f;
    public float ThunderstormDesiredHeightAboveEnvironment = 25f;
    public float ThunderstormLightningStrikePositionTargetLeadTime = 0.5f;
}

public class AudioSettings : ScriptableObject
{
    public FMODUnity.EventReference RocketExplosionEvent { get; set; }
}

public class CameraGameplaySettings : ScriptableObject
{
    public ScreenshakeSettings RocketExplosionScreenshakeSettings = CreateInstance<ScreenshakeSettings>();
    public float RocketExplosionImpactFrameDistanceSquared = 400f;
}

public class GolfSettings : ScriptableObject
{
    public Vector3 SwingHitBoxLocalCenter = new Vector3(0f, 0.5f, 1f);
    public Vector3 SwingHitBoxSize = new Vector3(2f, 1f, 2f);
    public Vector3 GetLocalPlayerEffectiveSwingHitBoxLocalCenter() => SwingHitBoxLocalCenter;
    public Vector3 GetLocalPlayerEffectiveSwingHitBoxSize() => SwingHitBoxSize;
}

public class UiSettings : ScriptableObject
{
    /// <summary>The colour of each highlight (white when none is set).</summary>
    public readonly Dictionary<TextHighlight, Color> HighlightColors = new Dictionary<TextHighlight, Color>();
    public string ApplyColorTag(string text, TextHighlight highlight)
        => "<color=#" + ColorUtility.ToHtmlStringRGB(HighlightColors.TryGetValue(highlight, out var c) ? c : Color.white) + ">" + text + "</color>";
}

/// <summary>Every item's data, and the prefab spawned for it.</summary>
public class ItemCollection : ScriptableObject
{
    public readonly Dictionary<ItemType, ItemData> Items = new Dictionary<ItemType, ItemData>();
    public readonly Dictionary<ItemType, PhysicalItem> Prefabs = new Dictionary<ItemType, PhysicalItem>();
    public bool TryGetItemData(ItemType itemType, out ItemData itemData) => Items.TryGetValue(itemType, out itemData);
}

public class CourseData : ScriptableObject
{
    /// <summary>The course's holes, by name.</summary>
    public string[] Holes = new string[0];
}

public class ScreenshakeSettings : ScriptableObject { }

// ---------------------------------------------------------------- course, wind, driving range

public class CourseManager : SingletonNetworkBehaviour<CourseManager>
{
    /// <summary>One player's standing; CompareTo sorts the highest course score first (the lead).</summary>
    public struct PlayerState : System.IComparable<PlayerState>
    {
        public ulong playerGuid;
        public int matchStrokes, courseStrokes, matchScore, courseScore;
        public int CompareTo(PlayerState other) => other.courseScore.CompareTo(courseScore);
    }

    static int currentHoleGlobalIndex;
    /// <summary>Every registered player's state, kept by the CourseManager.</summary>
    public static readonly List<PlayerState> PlayerStates = new List<PlayerState>();
    public static event System.Action CurrentHoleGlobalIndexChanged;
    public static int CurrentHoleCourseIndex { get; set; }
    public static int CurrentHoleGlobalIndex
    {
        get => currentHoleGlobalIndex;
        set { if (currentHoleGlobalIndex == value) return; currentHoleGlobalIndex = value; CurrentHoleGlobalIndexChanged?.Invoke(); }
    }

    /// <summary>Gives each registered player a state.</summary>
    void Update()
    {
        foreach (var guid in PlayerInfo.playerInfoPerPlayerGuid.Keys)
            if (PlayerStates.FindIndex(s => s.playerGuid == guid) < 0) PlayerStates.Add(new PlayerState { playerGuid = guid });
    }

    protected override void OnDestroy() { base.OnDestroy(); PlayerStates.Clear(); }

    static int IndexOf(PlayerGolfer golfer)
    {
        ulong guid = golfer.PlayerInfo.PlayerId.Guid;
        return PlayerStates.FindIndex(s => s.playerGuid == guid);
    }

    /// <summary>A hit of the player's own ball counts one stroke.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnServerPlayerHitOwnBall(PlayerGolfer hitter)
    {
        int i = IndexOf(hitter);
        if (i < 0) return;
        var state = PlayerStates[i];
        state.matchStrokes++;
        state.courseStrokes++;
        PlayerStates[i] = state;
    }

    /// <summary>The player scored: the points go to its match and course score.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InformPlayerScoredInternal(PlayerGolfer playerAsGolfer, int points)
    {
        int i = IndexOf(playerAsGolfer);
        if (i < 0) return;
        var state = PlayerStates[i];
        state.matchScore += points;
        state.courseScore += points;
        PlayerStates[i] = state;
    }

    /// <summary>Spawns the item type's prefab (null without one) at the pose, moving as given.</summary>
    public PhysicalItem ServerSpawnItem(ItemType itemType, int remainingUses, Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity,
        PlayerInventory owner, ItemUseId itemUseId, bool fromItemSpawner)
    {
        if (!GameManager.AllItems.Prefabs.TryGetValue(itemType, out var prefab)) return null;
        var item = Object.Instantiate(prefab, position, rotation);
        var rigidbody = item.GetComponent<Rigidbody>();
        if (rigidbody != null) { rigidbody.linearVelocity = velocity; rigidbody.angularVelocity = angularVelocity; }
        return item;
    }
}

public class WindManager : SingletonNetworkBehaviour<WindManager>
{
    public enum WindType { Low, Moderate, High, DrivingRange }

    public WindSettings windSettings = ScriptableObject.CreateInstance<WindSettings>();
    int currentWindSpeed, currentWindAngle;
    /// <summary>
    /// These setters only store the value, unlike Mirror's generated Network properties for a
    /// SyncVar, whose setter also marks the changed value dirty so that it is sent to clients.
    /// </summary>
    public int NetworkcurrentWindSpeed { get => currentWindSpeed; set => currentWindSpeed = value; }
    public int NetworkcurrentWindAngle { get => currentWindAngle; set => currentWindAngle = value; }

    /// <summary>The wind as a vector: its speed along its angle (degrees about up from +z).</summary>
    public static Vector3 Wind => HasInstance ? Quaternion.Euler(0f, Instance.currentWindAngle, 0f) * Vector3.forward * Instance.currentWindSpeed : Vector3.zero;

    /// <summary>A new random angle and a speed within the settings' range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RandomizeWind()
    {
        NetworkcurrentWindAngle = Random.Range(0, 360);
        NetworkcurrentWindSpeed = Random.Range(windSettings.minLowWindSpeed, windSettings.maxHighWindSpeed + 1);
    }
}

public class WindSettings : ScriptableObject
{
    public int minLowWindSpeed = 5, maxLowWindSpeed = 15;
    public int minModerateWindSpeed = 15, maxModerateWindSpeed = 30;
    public int minHighWindSpeed = 30, maxHighWindSpeed = 50;
}

public class DrivingRangeManager : SingletonBehaviour<DrivingRangeManager> { }

// ---------------------------------------------------------------- terrain

/// <summary>The terrains of the level and the caches built from them at Start.</summary>
public class TerrainManager : MonoBehaviour
{
    /// <summary>One terrain's slice of the layer-weight cache, laid out like its alphamap.</summary>
    public struct JobsTerrain
    {
        public int layerWeightStartIndex;
        public int2 layerDataPointCount;
        public int layerCount;
        public int GetLayerWeightPointLinearStartIndex(int2 point) => layerWeightStartIndex + (point.y * layerDataPointCount.x + point.x) * layerCount;
    }

    public static readonly List<Terrain> Terrains = new List<Terrain>();
    /// <summary>A terrain's size in x and z.</summary>
    public static Vector2 TerrainSize { get; private set; }
    public static NativeArray<float> AllTerrainLayerWeights { get; private set; }
    public static NativeHashMap<int2, JobsTerrain> SpatiallyHashedJobsTerrains { get; private set; }

    public static int2 GetSpatialHash(float2 position, float2 terrainSize)
        => new int2(Mathf.FloorToInt(position.x / terrainSize.x), Mathf.FloorToInt(position.y / terrainSize.y));

    void Start()
    {
        Terrains.AddRange(Terrain.activeTerrains);
        if (Terrains.Count == 0) return;
        var size = Terrains[0].terrainData.size;
        TerrainSize = new Vector2(size.x, size.z);
        var weights = new List<float>();
        var hashed = new NativeHashMap<int2, JobsTerrain>(Terrains.Count, Allocator.Persistent);
        foreach (var terrain in Terrains)
        {
            var data = terrain.terrainData;
            var jobs = new JobsTerrain { layerWeightStartIndex = weights.Count, layerDataPointCount = new int2(data.alphamapWidth, data.alphamapHeight), layerCount = data.alphamapLayers };
            var maps = data.GetAlphamaps(0, 0, data.alphamapWidth, data.alphamapHeight);
            for (int z = 0; z < data.alphamapHeight; z++) for (int x = 0; x < data.alphamapWidth; x++) for (int l = 0; l < data.alphamapLayers; l++) weights.Add(maps[z, x, l]);
            var center = terrain.transform.position + data.size * 0.5f;
            hashed.TryAdd(GetSpatialHash(new float2(center.x, center.z), new float2(TerrainSize.x, TerrainSize.y)), jobs);
        }
        AllTerrainLayerWeights = new NativeArray<float>(weights.ToArray(), Allocator.Persistent);
        SpatiallyHashedJobsTerrains = hashed;
    }

    void OnDestroy()
    {
        Terrains.Clear();
        AllTerrainLayerWeights.Dispose();
        SpatiallyHashedJobsTerrains.Dispose();
    }
}

/// <summary>The terrain's grass: one blade per alphamap texel, at the ground, in world space.</summary>
public class TerrainGrassRenderer : MonoBehaviour
{
    NativeList<float3> nativePositions;
    bool registeredCallback;
    bool initialized;

    void Start() { InitializeRuntimeData(); }

    void InitializeRuntimeData()
    {
        var terrain = GetComponent<Terrain>();
        var data = terrain.terrainData;
        var origin = terrain.transform.position;
        nativePositions = new NativeList<float3>(data.alphamapWidth * data.alphamapHeight, Allocator.Persistent);
        for (int z = 0; z < data.alphamapHeight; z++)
            for (int x = 0; x < data.alphamapWidth; x++)
            {
                var p = origin + new Vector3((x + 0.5f) / data.alphamapWidth * data.size.x, 0f, (z + 0.5f) / data.alphamapHeight * data.size.z);
                nativePositions.Add(new float3(p.x, origin.y + terrain.SampleHeight(p), p.z));
            }
        RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
        registeredCallback = true;
        initialized = true;
    }

    void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera) { }

    void OnDestroy()
    {
        if (registeredCallback) RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
        if (nativePositions.IsCreated) nativePositions.Dispose();
    }
}

// ---------------------------------------------------------------- cameras and post-processing

public class PostProcessingManager : SingletonBehaviour<PostProcessingManager>
{
    public Volume baseVolume;
}

public class GameplayCameraManager : SingletonBehaviour<GameplayCameraManager>
{
    /// <summary>True when the gameplay camera is within the distance of the blast's edge.</summary>
    public static bool ShouldPlayImpactFrameForExplosion(Vector3 position, float explosionRange, float impactFrameDistanceSquared)
    {
        var camera = GameManager.Camera;
        if (camera == null) return false;
        float d = Mathf.Max(0f, Vector3.Distance(camera.transform.position, position) - explosionRange);
        return d * d <= impactFrameDistanceSquared;
    }

    /// <summary>Points the orbit camera at the local player, with its orbit bounds.</summary>
    public void UpdateOrbitCameraSubject(bool instant, bool force)
    {
        if (!CameraModuleController.TryGetOrbitModule(out var orbit)) return;
        foreach (var player in PlayerInfo.playerInfoPerPlayerGuid.Values)
        {
            if (!player.isLocalPlayer) continue;
            orbit.SetSubject(player.transform);
            orbit.SetSubjectLocalBounds(player.Movement.GetOrbitCameraSubjectLocalBounds());
        }
    }
}

/// <summary>Finds the camera modules and records the shakes and impact frames asked for.</summary>
public class CameraModuleController : MonoBehaviour
{
    public static readonly List<(ScreenshakeSettings settings, Vector3? source, float intensityScale, float durationScale)> Shakes
        = new List<(ScreenshakeSettings, Vector3?, float, float)>();
    public static readonly List<Vector3> ImpactFrames = new List<Vector3>();

    public static bool TryGetOrbitModule(out OrbitCameraModule orbitModule)
    {
        orbitModule = Object.FindFirstObjectByType<OrbitCameraModule>();
        return orbitModule != null;
    }
    public static void Shake(ScreenshakeSettings settings, float intensityScale, float durationScale) => Shakes.Add((settings, null, intensityScale, durationScale));
    public static void Shake(ScreenshakeSettings settings, Vector3 source, float intensityScale, float durationScale) => Shakes.Add((settings, source, intensityScale, durationScale));
    public static void PlayImpactFrame(Vector3 position) => ImpactFrames.Add(position);
}

public class OrbitCameraModule : MonoBehaviour
{
    public Transform Subject;
    public Bounds SubjectLocalBounds;
    public Vector3 CameraSpaceTrackingOffset;
    public float DistanceAddition;
    public float Yaw, Pitch;

    public void SetSubject(Transform subject) { Subject = subject; }
    public void SetSubjectLocalBounds(Bounds bounds) { SubjectLocalBounds = bounds; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCameraSpaceTrackingOffset(Vector3 offset) { CameraSpaceTrackingOffset = offset; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDistanceAddition(float distanceAddition) { DistanceAddition = distanceAddition; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Rotate(Vector2 axis) { Yaw += axis.x; Pitch += axis.y; }
}

public class FirstPersonCameraModule : MonoBehaviour
{
    public float Yaw, Pitch;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Rotate(Vector2 axis) { Yaw += axis.x; Pitch += axis.y; }
}

// ---------------------------------------------------------------- VFX

public enum VfxType { Rocket }

/// <summary>The pools of persistent effects: clouds are reused once returned.</summary>
public static class VfxPersistentData
{
    static readonly Stack<ThunderstormCloudVfx> unusedClouds = new Stack<ThunderstormCloudVfx>();

    public static ThunderstormCloudVfx GetUnusedThunderstormCloud()
    {
        if (unusedClouds.Count > 0) return unusedClouds.Pop();
        var go = new GameObject("Thunderstorm Cloud");
        go.SetActive(false);
        return go.AddComponent<ThunderstormCloudVfx>();
    }
    public static void ReturnThunderstormCloud(ThunderstormCloudVfx cloud) { cloud.gameObject.SetActive(false); unusedClouds.Push(cloud); }
    public static bool TryGetPooledVfx(VfxType type, out PoolableParticleSystem vfx)
    {
        vfx = new GameObject(type + " Vfx").AddComponent<PoolableParticleSystem>();
        return true;
    }
}

public class PoolableParticleSystem : MonoBehaviour
{
    public bool Played;
    public void Play(bool withChildren) { Played = true; }
}

public class ThunderstormCloudVfx : MonoBehaviour
{
    public Team Team;
    public bool Spawned;
    public void SetTeam(Team team) { Team = team; }
    public void PlaySpawn() { Spawned = true; }
    public void PlayDespawn() { Spawned = false; }
}

public class ThunderstormManager : SingletonBehaviour<ThunderstormManager>
{
    /// <summary>The strikes created, in order.</summary>
    public static readonly List<(Vector3 position, ItemUseId itemUseId)> Strikes = new List<(Vector3, ItemUseId)>();
    public static void ServerCreateLightningStrike(Vector3 position, PlayerInfo owner, Hittable target, ItemUseId itemUseId) => Strikes.Add((position, itemUseId));
}

// ---------------------------------------------------------------- HUD hotkeys, networking

public class Hotkeys : SingletonBehaviour<Hotkeys>
{
    public HotkeyUi[] hotkeyUis;
}

/// <summary>One item slot of the hotkey bar.</summary>
public class HotkeyUi : MonoBehaviour
{
    public UnityEngine.UI.Image icon, disarmed, buttonPrompt;
    public RectTransform usesParent;
    new RectTransform name; // the item name label; private so it hides Object.name only here
    public CanvasGroup selected;
    public RectTransform RectTransform => (RectTransform)transform;
}

public class BNetworkManager : MonoBehaviour
{
    /// <summary>The Steam lobby this machine is in, if any (set by the host).</summary>
    public static Steamworks.Data.Lobby? SteamLobby { get; set; }
    public static bool TryGetSteamLobby(ref Steamworks.Data.Lobby lobby)
    {
        if (SteamLobby == null) return false;
        lobby = SteamLobby.Value;
        return true;
    }
}

namespace PowerSlap.Audio { internal class Placeholder { } }
namespace PowerSlap.Networking { internal class Placeholder { } }
