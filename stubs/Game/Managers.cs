// Stand-in for the game's managers, settings, cameras, terrain services and VFX.
// Plain state only: members hold what is set on them, host actions record their effect.
using UnityEngine;
using Mirror;

public class CourseManager : MonoBehaviour { }
public class FirstPersonCameraModule : MonoBehaviour { }
public class OrbitCameraModule : MonoBehaviour { }
public class PoolableParticleSystem : MonoBehaviour { }
public class TerrainGrassRenderer : MonoBehaviour { }
public class ThunderstormCloudVfx : MonoBehaviour { }
public class WindManager : MonoBehaviour { }
public class ScreenshakeSettings { }

namespace PowerSlap.Audio { internal class Placeholder { } }
namespace PowerSlap.Networking { internal class Placeholder { } }
