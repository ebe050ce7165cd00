// Stand-in for the game's menus and HUD: pause menu, match setup rules and options, swing power bar, name tags, world-space icons.
// Plain state only: members hold what is set on them, host actions record their effect.
using UnityEngine;
using Mirror;

public class DropdownOption : MonoBehaviour { }
public class MatchSetupRules : MonoBehaviour { }
public class NameTagUi : MonoBehaviour { }
public class PauseMenu : MonoBehaviour { public void UpdateRules() { } }
public class SliderOption : MonoBehaviour { }
public class SwingPowerBarUi : MonoBehaviour { }
public class WorldspaceIconUi : MonoBehaviour { }
