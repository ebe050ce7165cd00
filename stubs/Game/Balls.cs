// Stand-in for the game's balls, holes and items: GolfBall, Hittable, GolfHole, GolfHoleManager, landmines, rockets, item spawners.
// Plain state only: members hold what is set on them, host actions record their effect.
using UnityEngine;
using Mirror;

public class GolfBall : MonoBehaviour { }
public class GolfHole : MonoBehaviour { }
public class Hittable : MonoBehaviour { }
public class Landmine : MonoBehaviour { }
public class Rocket : MonoBehaviour { }
public class HittableSettings { }
