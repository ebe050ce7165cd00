// Stand-in for the game's players: PlayerInfo, PlayerMovement, PlayerGolfer, PlayerInventory and their ids and enums.
// Plain state only: members hold what is set on them, host actions record their effect.
using UnityEngine;
using Mirror;

public class PlayerInfo : MonoBehaviour { }
public class PlayerMovement : MonoBehaviour { }
public class PlayerGolfer : MonoBehaviour { }
public class PlayerInventory : MonoBehaviour { }
public enum ItemType { None }
public enum KnockoutType { None }
public enum SwingType { None }
