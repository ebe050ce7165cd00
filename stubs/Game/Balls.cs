// Stand-in for the game's balls, holes and items: Entity, GolfBall, Hittable (+ its settings), GolfHole,
// GolfHoleManager, GolfHoleTrigger, landmines, rockets, physical items, item spawners and item data.
// Plain state only: members hold what is set on them, host actions record their effect.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Mirror;

/// <summary>What a ball, a hittable or a player is as a physical thing; sits beside them on one GameObject.</summary>
public class Entity : MonoBehaviour
{
    public Rigidbody Rigidbody => GetComponent<Rigidbody>();
    public bool HasRigidbody => Rigidbody != null;
    public GolfBall AsGolfBall => GetComponent<GolfBall>();
    public bool IsGolfBall => AsGolfBall != null;
    public PlayerInfo PlayerInfo => GetComponent<PlayerInfo>();
    public bool IsPlayer => PlayerInfo != null;
    public Vector3 GetNetworkedVelocity() => HasRigidbody ? Rigidbody.linearVelocity : Vector3.zero;
}

public enum ReturnState { None }

public class GolfBall : NetworkBehaviour
{
    PlayerGolfer owner;
    public WorldspaceIconUi worldspaceIcon;
    public NameTagUi nameTag;
    Collision lastCollision;

    public PlayerGolfer Networkowner { get => owner; set => owner = value; }
    public PlayerGolfer Owner => owner;
    public Entity AsEntity => GetComponent<Entity>();
    public bool IsHidden { get; set; }
    public bool IsGrounded { get; set; }
    public bool IsStationary { get; set; }
    public RaycastHit GroundData { get; set; }
    public ReturnState OutOfBoundsReturnState { get; set; }

    void FixedUpdate() => OnFixedBUpdate();

    /// <summary>The ball's physics step: a grounded ball is damped, a flying one takes air drag and wind.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFixedBUpdate()
    {
        if (IsGrounded) ApplyLinearDamping();
        else GetComponent<Hittable>()?.ApplyAirDamping(0.001f, 0.0005f, 0.002f, shouldApplyWind: true);
    }

    /// <summary>Slows the body by its Rigidbody.linearDamping over one fixed step.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyLinearDamping()
    {
        var body = GetComponent<Rigidbody>();
        if (body != null && !body.isKinematic) body.linearVelocity *= Mathf.Clamp01(1f - body.linearDamping * Time.fixedDeltaTime);
    }

    /// <summary>Not sent by the stand-in's physics: a host or test calls it with the collision.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter(Collision collision) { lastCollision = collision; }

    // What the game tells a ball before something moves it: it is no longer at rest.
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnWillApplyGolfSwingHitPhysics() { IsStationary = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnWillApplyItemHitPhysics() { IsStationary = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnWillApplyRocketLauncherBackBlastHitPhysics() { IsStationary = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnWillApplyRocketDriverSwingPostHitSpinHitPhysics() { IsStationary = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnWillApplyScoreKnockbackPhysics() { IsStationary = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnWillApplyJumpPadPhysics() { IsStationary = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnWasHitByGolfSwing() { IsStationary = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnWillTeleport() { IsStationary = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnRespawned() { IsStationary = true; }
}

public class HittableWindSettings
{
    public float WindFactor { get; set; }
    public float CrossWindFactor { get; set; }
}

public class HittableSettings
{
    public HittableWindSettings Wind { get; set; } = new HittableWindSettings();
}

public class SwingHittableSettings
{
    public float MaxPowerSwingHitSpeed { get; set; }
    public float MaxPowerPuttHitSpeed { get; set; }
}

public class Hittable : NetworkBehaviour
{
    public HittableSettings settings = new HittableSettings();
    public SwingType currentlySwungSwingType;

    public Entity AsEntity => GetComponent<Entity>();
    public SwingHittableSettings SwingSettings { get; set; } = new SwingHittableSettings();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsHittableBySwing() { return isActiveAndEnabled; }

    /// <summary>The speed a swing of that power sends this off at, from the swing settings.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSwingHitSpeed(float normalizedPower, bool isPutt)
    {
        return normalizedPower * (isPutt ? SwingSettings.MaxPowerPuttHitSpeed : SwingSettings.MaxPowerSwingHitSpeed);
    }

    /// <summary>Air drag on the body relative to the wind (split along and across its flight by the wind settings);
    /// the drag factor follows the swing type it was last hit with.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyAirDamping(float defaultLinearAirDragFactor, float rocketDriverSwingLinearAirDragFactor,
        float jumboBurgerGiantSwingLinearAirDragFactor, bool shouldApplyWind)
    {
        var body = GetComponent<Rigidbody>();
        if (body == null || body.isKinematic) return;
        var windForce = Vector3.zero;
        if (shouldApplyWind)
        {
            var along = Vector3.Project(WindManager.Wind, body.linearVelocity);
            windForce = along * settings.Wind.WindFactor + (WindManager.Wind - along) * settings.Wind.CrossWindFactor;
        }
        float drag = currentlySwungSwingType == SwingType.JumboBurger ? jumboBurgerGiantSwingLinearAirDragFactor
            : currentlySwungSwingType == SwingType.RocketDriver ? rocketDriverSwingLinearAirDragFactor : defaultLinearAirDragFactor;
        var relative = body.linearVelocity - windForce;
        body.linearVelocity -= relative * Mathf.Max(0f, drag * relative.magnitude * Time.fixedDeltaTime);
    }

    /// <summary>A golf swing: tells the ball, then sends the body along direction at the swing's hit speed, spun by sideSpin.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitWithGolfSwing(PlayerGolfer hitter, Vector3 direction, float normalizedPower, float sideSpin, bool isPutt, SwingType swingType)
    {
        currentlySwungSwingType = swingType;
        var ball = GetComponent<GolfBall>();
        if (ball != null) ball.OnWillApplyGolfSwingHitPhysics();
        var body = GetComponent<Rigidbody>();
        if (body == null) return;
        body.linearVelocity = direction.normalized * GetSwingHitSpeed(normalizedPower, isPutt);
        body.angularVelocity = Vector3.up * sideSpin;
    }

    /// <summary>Every item use that hit this, in order.</summary>
    public List<ItemUseId> ItemHits { get; } = new List<ItemUseId>();

    /// <summary>An item's hit: recorded in ItemHits.</summary>
    public void HitWithItem(ItemType itemType, ItemUseId itemUseId, Vector3 localHitPoint, Vector3 direction, Vector3 localOrigin, float distance,
        PlayerInfo instigator, bool isReaction, bool isReflected, bool isExplosion, double hitTime, ulong instigatorGuid)
    {
        ItemHits.Add(itemUseId);
    }

    /// <summary>The closest point to point on this hittable's enabled, solid colliders in layerMask (-1: all).</summary>
    public bool TryGetClosestPointOnAllActiveColliders(Vector3 point, out Vector3 closestPoint, out float sqrDistance, int layerMask)
    {
        closestPoint = point; sqrDistance = float.PositiveInfinity;
        bool found = false;
        foreach (var c in GetComponentsInChildren<Collider>())
        {
            if (!c.enabled || c.isTrigger || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
            var p = c.ClosestPoint(point);
            float d = (p - point).sqrMagnitude;
            if (d < sqrDistance) { closestPoint = p; sqrDistance = d; found = true; }
        }
        return found;
    }
}

public static class GolfHoleManager
{
    /// <summary>The hole being played: set by the hole at Start, cleared when it is destroyed.</summary>
    public static GolfHole MainHole { get; set; }
}

public class GolfHole : MonoBehaviour
{
    public Transform flag;
    public Collider Collider { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { GolfHoleManager.MainHole = this; }

    void OnDestroy() { if (GolfHoleManager.MainHole == this) GolfHoleManager.MainHole = null; }
}

public class GolfHoleTrigger : MonoBehaviour
{
    public Collider ballTrigger;
    public Collider golfCartTrigger;
    public Collider generalTrigger;
}

public class PhysicalItem : NetworkBehaviour { }

public class ItemData : ScriptableObject
{
    public int MaxUses { get; set; }
}

public class ItemSpawnerSettings
{
    /// <summary>The items this level's spawners hand out.</summary>
    public List<ItemType> Items { get; } = new List<ItemType>();
    public ItemType GetRandomItemFor(PlayerInfo player) => Items.Count > 0 ? Items[Random.Range(0, Items.Count)] : ItemType.None;
}

public class ItemSpawner : MonoBehaviour
{
    public ItemSpawnerSettings settings = new ItemSpawnerSettings();
}

public enum LandmineArmType { DynamicRandom }

public class Landmine : NetworkBehaviour
{
    LandmineArmType armType;
    PlayerInventory planter;
    ItemUseId itemUseId;

    public void ServerInitialize(LandmineArmType armType, PlayerInventory planter, ItemUseId itemUseId)
    {
        this.armType = armType; this.planter = planter; this.itemUseId = itemUseId;
    }
}

public class Rocket : NetworkBehaviour
{
    /// <summary>The inventory that fired it; null for a rocket spawned by the host itself.</summary>
    public PlayerInventory Launcher { get; private set; }
    Hittable lockOnTarget;
    ItemUseId itemUseId;

    public void ServerInitialize(PlayerInventory launcher, Hittable lockOnTarget, ItemUseId itemUseId)
    {
        Launcher = launcher; this.lockOnTarget = lockOnTarget; this.itemUseId = itemUseId;
    }

    /// <summary>The rocket blows up at worldPosition and is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerExplode(Vector3 worldPosition)
    {
        NetworkServer.Destroy(gameObject);
    }
}
