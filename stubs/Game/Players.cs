// Stand-in for the game's players: PlayerInfo, PlayerMovement, PlayerGolfer, PlayerInventory, PlayerId, their
// level-bounds tracker, golf cart seat, swing aim preview, item use ids, inventory slots and enums.
// Plain state only: members hold what is set on them, host actions record their effect.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Mirror;

/// <summary>
/// Player components keep plain state, and their Rpc and Cmd methods run directly on the calling
/// instance, appending to lists or counters. PlayerInfo finds its sibling components through
/// GetComponent on each access. At Start it registers itself under its guid, or 0 without a
/// PlayerId. Dives and knock-outs are refused while the player is knocked out or respawning, and
/// FixedUpdate then leaves the body alone. The inventory gets its four empty slots from Start only
/// while a server is active, so ServerTryAddItem finds no space before that.
/// </summary>
public enum ItemType { None, Rocket, Landmine, SmokeBomb, ElectromagnetShield, ThunderstormItem, SpellRocket }
public enum KnockoutType { None, GolfBall, GolfBallBounce, GolfBallImpact, JumboBurgerGiantFormPlayerCollision }
public enum SwingType { None, RocketDriver, JumboBurger }
public enum DiveType { Normal }
public enum PlayerTextPopupType { ScoreChange }
public enum EliminationReason { None, ChaosMod }
public enum ElectromagnetShieldHitBlockType { None }
public enum GolfCartExitType { Default }
public enum Team { None }

/// <summary>One use of an item: who used it, the how-many-th use, and which item.</summary>
public struct ItemUseId
{
    public ulong userGuid;
    public int index;
    public ItemType itemType;
    public bool isReaction;
    public ItemUseId(ulong userGuid, int index, ItemType itemType, bool isReaction = false)
    { this.userGuid = userGuid; this.index = index; this.itemType = itemType; this.isReaction = isReaction; }
    public static ItemUseId Invalid => default;
}

public struct InventorySlot
{
    public ItemType itemType;
    public int remainingUses;
    public InventorySlot(ItemType itemType, int remainingUses) { this.itemType = itemType; this.remainingUses = remainingUses; }
}

/// <summary>The golf cart seat a player sits in; invalid when the player is on foot.</summary>
public struct GolfCartSeat
{
    public GameObject golfCart;
    public bool IsValid() => golfCart != null;
}

/// <summary>The player's network id.</summary>
public class PlayerId : NetworkBehaviour
{
    public ulong Guid { get; set; }
}

/// <summary>Tells the server where the player came back into the level.</summary>
public class LevelBoundsTracker : NetworkBehaviour
{
    /// <summary>The teleports the player reported, in order.</summary>
    public readonly List<(Vector3 position, Quaternion rotation)> TeleportsIntoBounds = new List<(Vector3, Quaternion)>();
    public void CmdInformTeleportedIntoBounds(Vector3 position, Quaternion rotation) => TeleportsIntoBounds.Add((position, rotation));
}

/// <summary>The aim line drawn while swinging: the last start point and direction it was given.</summary>
public static class SwingTrajectoryPreview
{
    public static Vector3 Position { get; private set; }
    public static Vector3 Direction { get; private set; }
    public static void SetData(Vector3 position, Vector3 direction) { Position = position; Direction = direction; }
}

public class PlayerInfo : NetworkBehaviour
{
    /// <summary>Every live player by guid; each registers itself at Start and leaves at OnDestroy.</summary>
    public static readonly Dictionary<ulong, PlayerInfo> playerInfoPerPlayerGuid = new Dictionary<ulong, PlayerInfo>();
    ulong registeredGuid;
    bool isElectromagnetShieldActive, isSmokeBombInvisibilityActive;
    public PoolableParticleSystem electromagnetShieldVfx;
    /// <summary>The pop-ups sent to all clients over this player, in order.</summary>
    public readonly List<(PlayerTextPopupType type, int amount)> PopUps = new List<(PlayerTextPopupType, int)>();
    public int PickedUpItemFromItemSpawnerCount { get; private set; }

    public PlayerId PlayerId => GetComponent<PlayerId>();
    public PlayerMovement Movement => GetComponent<PlayerMovement>();
    public PlayerGolfer AsGolfer => GetComponent<PlayerGolfer>();
    public PlayerInventory Inventory => GetComponent<PlayerInventory>();
    public Rigidbody Rigidbody => GetComponent<Rigidbody>();
    public Entity AsEntity => GetComponent<Entity>();
    public LevelBoundsTracker LevelBoundsTracker => GetComponent<LevelBoundsTracker>();
    public Transform HeadBone { get; set; }
    public SphereCollider ElectromagnetShieldCollider { get; set; }
    public GolfCartSeat ActiveGolfCartSeat { get; set; }
    public bool IsInJumboBurgerGiantForm { get; set; }
    public bool IsElectromagnetShieldActive => isElectromagnetShieldActive;
    public bool IsSmokeBombInvisibilityActive => isSmokeBombInvisibilityActive;

    void Start()
    {
        registeredGuid = PlayerId != null ? PlayerId.Guid : 0UL;
        playerInfoPerPlayerGuid[registeredGuid] = this;
    }

    void OnDestroy()
    {
        // The entry is removed only if it still points at this player. A later player registered
        // under the same guid therefore keeps its entry.
        if (playerInfoPerPlayerGuid.TryGetValue(registeredGuid, out var p) && ReferenceEquals(p, this))
            playerInfoPerPlayerGuid.Remove(registeredGuid);
    }

    public void ExitGolfCart(GolfCartExitType exitType = GolfCartExitType.Default) => ActiveGolfCartSeat = default;

    public void LocalPlayerActivateElectromagnetShield(ItemUseId itemUseId)
    {
        isElectromagnetShieldActive = true;
        OnIsElectromagnetShieldActiveChanged();
    }

    public void LocalPlayerCancelElectromagnetShield(bool playEffects)
    {
        isElectromagnetShieldActive = false;
        OnIsElectromagnetShieldActiveChanged();
    }

    /// <summary>The shield's collider and bubble follow whether the shield is up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnIsElectromagnetShieldActiveChanged()
    {
        if (ElectromagnetShieldCollider != null) ElectromagnetShieldCollider.enabled = isElectromagnetShieldActive;
        if (electromagnetShieldVfx != null) electromagnetShieldVfx.gameObject.SetActive(isElectromagnetShieldActive);
    }

    public void LocalPlayerActivateSmokeBomb(ItemUseId itemUseId) => isSmokeBombInvisibilityActive = true;
    public void LocalPlayerCancelSmokeBombInvisibility() => isSmokeBombInvisibilityActive = false;

    public void RpcPopUp(PlayerTextPopupType type, int amount) => PopUps.Add((type, amount));
    public void RpcInformPickedUpItemFromItemSpawner() => PickedUpItemFromItemSpawnerCount++;
}

public class PlayerMovement : NetworkBehaviour
{
    public Vector2 moveVector2d;
    public Vector2 rawMoveVector2d;
    float characterScale = 1f;
    Vector3 moveDirection;
    float walkSpeed = 6f, airSpeed = 4f, speedBoostFactor = 1.5f;
    Bounds orbitCameraSubjectLocalBounds = new Bounds(Vector3.up, new Vector3(1f, 2f, 1f));
    /// <summary>The dives taken, in order.</summary>
    public readonly List<(DiveType type, Vector3 direction)> Dives = new List<(DiveType, Vector3)>();
    /// <summary>The local positions where collision knockout effects were played for all clients.</summary>
    public readonly List<Vector3> CollisionKnockoutEffects = new List<Vector3>();

    public PlayerInfo PlayerInfo => GetComponent<PlayerInfo>();
    public float CharacterScale => characterScale;
    public float NetworkcharacterScale
    {
        get => characterScale;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            if (characterScale == value) return;
            characterScale = value;
            OnCharacterScaleChanged();
        }
    }
    public bool IsGrounded { get; set; }
    public bool IsKnockedOutOrRecovering { get; set; }
    public bool IsRespawning { get; set; }
    public bool IsVisible { get; set; } = true;
    public float SpeedBoostRemainingTime { get; set; }

    public void AddSpeedBoost(float duration) => SpeedBoostRemainingTime += duration;
    public void Unground(bool resetJump) => IsGrounded = false;

    public void Teleport(Vector3 position, Quaternion rotation, bool resetVelocity)
    {
        transform.SetPositionAndRotation(position, rotation);
        var body = GetComponent<Rigidbody>();
        if (resetVelocity && body != null) body.linearVelocity = Vector3.zero;
    }

    public bool TryDiveInternal(DiveType diveType, Vector3 direction)
    {
        if (IsKnockedOutOrRecovering || IsRespawning) return false;
        Dives.Add((diveType, direction));
        return true;
    }

    public bool TryKnockOut(PlayerInfo responsiblePlayer, KnockoutType knockoutType, bool isSelfInflicted, Vector3 localHitPoint,
        float hitDistance, Vector3 knockback, ElectromagnetShieldHitBlockType shieldHitBlockType, ItemUseId itemUseId,
        bool isFromItem, bool playEffects, ref bool wasBlocked, ref bool wasKnockedOut)
    {
        if (IsKnockedOutOrRecovering || IsRespawning) return false;
        wasKnockedOut = true;
        InformKnockedOutInternal(responsiblePlayer, knockoutType);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void InformKnockedOutInternal(PlayerInfo responsiblePlayer, KnockoutType knockoutType)
    {
        IsKnockedOutOrRecovering = true;
    }

    public void PlayCollisionKnockoutEffectsForAllClients(Vector3 localPosition) => CollisionKnockoutEffects.Add(localPosition);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Bounds GetOrbitCameraSubjectLocalBounds()
    {
        return orbitCameraSubjectLocalBounds;
    }

    /// <summary>The player's size shows on its transform.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnCharacterScaleChanged()
    {
        transform.localScale = Vector3.one * characterScale;
    }

    /// <summary>Grows the player to the jumbo burger's giant size.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void AnimateJumboBurgerGiantModeScale()
    {
        characterScale = GameManager.ItemSettings.JumboBurgerGiantFormScale;
        OnCharacterScaleChanged();
    }

    void Update()
    {
        ProcessMovementInput();
        if (SpeedBoostRemainingTime > 0f) SpeedBoostRemainingTime = Mathf.Max(0f, SpeedBoostRemainingTime - Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void ProcessMovementInput()
    {
        moveDirection = new Vector3(moveVector2d.x, 0f, moveVector2d.y);
    }

    /// <summary>On the ground the body moves at the target speed along the input; in the air only while there is input.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        var body = GetComponent<Rigidbody>();
        if (body == null || body.isKinematic || IsKnockedOutOrRecovering) return;
        if (!IsGrounded && moveDirection == Vector3.zero) return;
        var v = moveDirection * GetTargetSpeed();
        body.linearVelocity = new Vector3(v.x, body.linearVelocity.y, v.z);
    }

    float GetTargetSpeed()
    {
        return IsGrounded ? GetTargetSpeedOnGround() : GetTargetSpeedInAir();

        [MethodImpl(MethodImplOptions.NoInlining)]
        float GetTargetSpeedOnGround() => SpeedBoostRemainingTime > 0f ? walkSpeed * speedBoostFactor : walkSpeed;
        [MethodImpl(MethodImplOptions.NoInlining)]
        float GetTargetSpeedInAir() => SpeedBoostRemainingTime > 0f ? airSpeed * speedBoostFactor : airSpeed;
    }
}

public class PlayerGolfer : NetworkBehaviour
{
    float swingPitch, holeDistanceEstimation;

    public PlayerInfo PlayerInfo => GetComponent<PlayerInfo>();
    public GolfBall NetworkownBall { get; set; }
    public Hittable LockOnTarget { get; set; }
    public bool IsChargingSwing { get; set; }
    public bool IsSwinging { get; set; }
    public float SwingNormalizedCharge { get; set; }
    public float SwingPitch => swingPitch;
    public bool IsEliminated { get; private set; }
    public EliminationReason EliminationReason { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetPitchInternal(float pitch, bool informServer)
    {
        swingPitch = pitch;
    }

    /// <summary>Forward, tilted up by the pitch around the golfer's right axis.</summary>
    Vector3 GetSwingDirection(float pitch) => Quaternion.AngleAxis(-pitch, transform.right) * transform.forward;

    /// <summary>The charge is let go and the swing fires.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ReleaseSwingChargeInternal()
    {
        IsChargingSwing = false;
    }

    /// <summary>The player's own ball was hit: on the server the course counts the stroke.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnPlayerHitOwnBall()
    {
        if (isServer) CourseManager.OnServerPlayerHitOwnBall(this);
    }

    /// <summary>A client's own-ball hit, run on the server.</summary>
    void CmdInformHitOwnBall() => CourseManager.OnServerPlayerHitOwnBall(this);

    public void ServerEliminate(EliminationReason reason)
    {
        IsEliminated = true;
        EliminationReason = reason;
    }

    void Update()
    {
        if (!isLocalPlayer || NetworkownBall == null) return;
        UpdateHoleDistanceEstimationForOwnBall();
        UpdateSwingTrajectoryPreview();

        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateHoleDistanceEstimationForOwnBall()
        {
            holeDistanceEstimation = GolfHoleManager.MainHole != null
                ? Vector3.Distance(NetworkownBall.transform.position, GolfHoleManager.MainHole.transform.position) : 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateSwingTrajectoryPreview()
        {
            SwingTrajectoryPreview.SetData(NetworkownBall.transform.position, GetSwingDirection(swingPitch));
        }
    }
}

public class PlayerInventory : NetworkBehaviour
{
    const int SlotCount = 4;
    public readonly List<InventorySlot> slots = new List<InventorySlot>();

    public PlayerInfo PlayerInfo => GetComponent<PlayerInfo>();
    public int EquippedItemIndex { get; set; } = -1;
    public bool IsAimingItem { get; set; }

    void Start()
    {
        if (NetworkServer.active) OnStartServer();
    }

    /// <summary>The server gives the inventory its empty slots.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStartServer()
    {
        while (slots.Count < SlotCount) slots.Add(default);
    }

    InventorySlot GetEffectiveSlot(int index) => index >= 0 && index < slots.Count ? slots[index] : default;

    public bool HasSpaceForItem(out int freeSlotIndex)
    {
        freeSlotIndex = slots.FindIndex(s => s.itemType == ItemType.None);
        return freeSlotIndex >= 0;
    }

    public bool ServerTryAddItem(ItemType itemType, int remainingUses)
    {
        if (!HasSpaceForItem(out int index)) return false;
        slots[index] = new InventorySlot(itemType, remainingUses);
        return true;
    }

    /// <summary>Uses one charge of the equipped item; a slot with none left is emptied.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryUseItem(bool isAirhornReaction, out bool shouldEatInput)
    {
        shouldEatInput = false;
        var slot = GetEffectiveSlot(EquippedItemIndex);
        if (slot.itemType == ItemType.None || slot.remainingUses <= 0) return false;
        slot.remainingUses--;
        // A slot holding one use drops to zero and is reset to the empty default, which makes it
        // free for HasSpaceForItem. A slot holding three uses keeps its item with two left.
        slots[EquippedItemIndex] = slot.remainingUses > 0 ? slot : default;
        shouldEatInput = true;
        return true;
    }

    /// <summary>Drops the equipped item out of its slot.</summary>
    public void DropItem()
    {
        if (EquippedItemIndex >= 0 && EquippedItemIndex < slots.Count) slots[EquippedItemIndex] = default;
    }

    public bool TryDeselectItem(bool playEffects, bool force)
    {
        if (EquippedItemIndex < 0) return false;
        EquippedItemIndex = -1;
        IsAimingItem = false;
        return true;
    }
}
