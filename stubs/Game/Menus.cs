// Stand-in for the game's menus and HUD: pause menu, match setup rules and options, swing power bar, name tags, world-space icons.
// Plain state only: members hold what is set on them, host actions record their effect.
// PauseMenu.Build and MatchSetupRules.Build make the menus with their children the way the game's scene holds them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Mirror;

/// <summary>
/// Menu and HUD components keep plain fields and record host calls; each option control forwards
/// its change event to one stored callback, and Initialize clears earlier listeners first so
/// repeated calls never stack. PauseMenu.Build creates its root inactive and activates it last, so
/// Awake collects the three menu buttons only after their container is assigned. The rules tab's
/// OnEnable, which initializes it, runs only once the tab and every parent are active, so inside
/// the pause menu it waits for OpenMatchSetup and for SelectTab(1).
/// </summary>
public enum TextHighlight { Secondary }

public class SliderOption : MonoBehaviour
{
    public Slider Slider;
    /// <summary>The value text next to the slider.</summary>
    public TMP_Text label;
    Action onValueChanged;
    public float value => Slider.value;
    public float valueWithoutNotify { set => Slider.SetValueWithoutNotify(value); }
    public void SetValueText(string text) => label.text = text;
    public void SetLimits(float min, float max) { Slider.minValue = min; Slider.maxValue = max; }
    public void Initialize(Action onValueChanged, float value)
    {
        this.onValueChanged = onValueChanged;
        Slider.onValueChanged.RemoveAllListeners();
        Slider.onValueChanged.AddListener(v => this.onValueChanged());
        Slider.SetValueWithoutNotify(value);
    }
}

public class DropdownOption : MonoBehaviour
{
    public TMP_Dropdown Dropdown;
    Component localized;
    Action onValueChanged;
    public TMP_Text captionText => Dropdown.captionText;
    public int value => Dropdown.value;
    public int valueWithoutNotify { set => Dropdown.SetValueWithoutNotify(value); }
    public void SetOptions(List<string> options) { Dropdown.ClearOptions(); Dropdown.AddOptions(options); }
    public void Initialize(Action onValueChanged, int value)
    {
        this.onValueChanged = onValueChanged;
        Dropdown.onValueChanged.RemoveAllListeners();
        Dropdown.onValueChanged.AddListener(v => this.onValueChanged());
        Dropdown.SetValueWithoutNotify(value);
    }
}

/// <summary>Tooltips of a menu, by the rect they show over.</summary>
public class TooltipUi : MonoBehaviour
{
    public readonly Dictionary<RectTransform, string> tooltips = new Dictionary<RectTransform, string>();
    public void RegisterTooltip(RectTransform rect, string text, string title) => tooltips[rect] = text;
}

/// <summary>Controller navigation over the selectables below it.</summary>
public class GridNavigationGroup : MonoBehaviour
{
    public Selectable[] selectables = new Selectable[0];
    public void UpdateNavigation() => selectables = GetComponentsInChildren<Selectable>();
}

public class MatchSetupRules : MonoBehaviour
{
    public enum Rule { Wind }
    /// <summary>The match's rule values.</summary>
    public static readonly Dictionary<Rule, float> values = new Dictionary<Rule, float>();
    public static float GetValue(Rule rule) => values.TryGetValue(rule, out float v) ? v : 0f;

    public SliderOption swingPower;
    public DropdownOption overchargeSideSpin;
    public TooltipUi tooltip;
    GridNavigationGroup gridNavigationGroup;
    public bool initialized;

    // The rules card is set up each time it is shown.
    void OnEnable() => Initialize();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize() { initialized = true; }

    /// <summary>The rules tab: a scroll view whose content holds a heading, the box with the
    /// overcharge side spin dropdown and swing power slider in its row container, and a spacer.</summary>
    public static MatchSetupRules Build(Transform parent)
    {
        GameObject tab = MenuBuild.Node("Rules Tab", parent);
        tab.SetActive(false);
        GameObject scroll = MenuBuild.Node("Scroll View", tab.transform, new Vector2(640f, 600f));
        GameObject viewport = MenuBuild.Node("Viewport", scroll.transform, new Vector2(640f, 600f));
        GameObject content = MenuBuild.Node("Content", viewport.transform, new Vector2(640f, 1000f));
        content.AddComponent<VerticalLayoutGroup>();
        ScrollRect sr = scroll.AddComponent<ScrollRect>();
        sr.viewport = (RectTransform)viewport.transform;
        sr.content = (RectTransform)content.transform;

        MenuBuild.Label("Heading", content.transform, "Gameplay");
        GameObject box = MenuBuild.Node("Gameplay Box", content.transform, new Vector2(620f, 180f));
        box.AddComponent<Image>();
        box.AddComponent<VerticalLayoutGroup>();
        MenuBuild.Node("Box Header", box.transform, new Vector2(620f, 20f)).AddComponent<Image>();
        GameObject rows = MenuBuild.Node("Rows", box.transform, new Vector2(600f, 140f));
        rows.AddComponent<VerticalLayoutGroup>();
        rows.AddComponent<LayoutElement>().preferredHeight = 140f;

        GameObject side = MenuBuild.Node("Overcharge Side Spin", rows.transform, new Vector2(600f, 60f));
        MenuBuild.Label("Label", side.transform, "Overcharge Side Spin");
        GameObject control = MenuBuild.Node("Dropdown", side.transform, new Vector2(300f, 50f));
        control.AddComponent<Image>();
        TMP_Dropdown dropdown = control.AddComponent<TMP_Dropdown>();
        dropdown.captionText = MenuBuild.Label("Caption", control.transform, "");
        DropdownOption sideOption = side.AddComponent<DropdownOption>();
        sideOption.Dropdown = dropdown;
        sideOption.SetOptions(new List<string> { "On", "Off" });

        GameObject power = MenuBuild.Node("Swing Power", rows.transform, new Vector2(600f, 60f));
        MenuBuild.Label("Label", power.transform, "Swing Power");
        GameObject sliderObject = MenuBuild.Node("Slider", power.transform, new Vector2(300f, 50f));
        SliderOption powerOption = power.AddComponent<SliderOption>();
        powerOption.Slider = sliderObject.AddComponent<Slider>();
        powerOption.label = MenuBuild.Label("Value", power.transform, "");

        MenuBuild.Node("Spacer", content.transform, new Vector2(620f, 20f));

        MatchSetupRules rules = tab.AddComponent<MatchSetupRules>();
        rules.swingPower = powerOption;
        rules.overchargeSideSpin = sideOption;
        rules.tooltip = tab.AddComponent<TooltipUi>();
        rules.gridNavigationGroup = tab.AddComponent<GridNavigationGroup>();
        tab.SetActive(true);
        return rules;
    }
}

public class MenuTabs : MonoBehaviour
{
    public GameObject[] tabs = new GameObject[0];
    public int selectedTab;
    public void SelectTab(int index)
    {
        selectedTab = index;
        for (int i = 0; i < tabs.Length; i++) tabs[i].SetActive(i == index);
    }
}

public class MatchSetupMenu : MonoBehaviour
{
    public MatchSetupRules rulesTab;
}

/// <summary>A scroll view that snaps between a number of steps.</summary>
public class ScrollViewSnap : MonoBehaviour
{
    public int steps;
    public void SetSteps(int steps) => this.steps = steps;
}

public class PauseMenu : SingletonBehaviour<PauseMenu>
{
    public static bool IsPaused { get; set; }
    public GameObject menuButtonContainer;
    public MatchSetupMenu matchSetupMenu;
    public GameObject rulesTemplate;
    public RectTransform rulesContainer;
    public HorizontalLayoutGroup rulesLayoutGroup;
    public ScrollViewSnap scrollViewSnap;
    public GameObject rulesDummy;
    public GameObject rulesLeftButton, rulesRightButton;
    public GameObject rulesCycleLeftButtonPrompt, rulesCycleRightButtonPrompt;
    Button[] allButtons = new Button[0];
    /// <summary>The game's own rules cards.</summary>
    GameObject[] allRules = new GameObject[0];
    /// <summary>Each button's position in the list, as UpdateButtonOffsets last worked it out.</summary>
    public Vector3[] buttonOffsets = new Vector3[0];

    // Hides the singleton's Awake (and calls it) so the patched method is not virtual.
    [MethodImpl(MethodImplOptions.NoInlining)]
    new void Awake()
    {
        base.Awake();
        if (menuButtonContainer != null) allButtons = menuButtonContainer.GetComponentsInChildren<Button>(true);
        UpdateButtonOffsets();
    }

    void UpdateButtonOffsets()
    {
        buttonOffsets = new Vector3[allButtons.Length];
        for (int i = 0; i < allButtons.Length; i++) buttonOffsets[i] = allButtons[i].transform.localPosition;
    }

    public void OpenMatchSetup() => matchSetupMenu.gameObject.SetActive(true);

    /// <summary>Counts the active rules cards and sets the scroll steps, padding card and arrows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRules()
    {
        // Build does not call this, so the scroll steps, padding card and arrows keep their built
        // state until it runs. Three active cards give CeilToInt(1.5) = 2 steps, show the padding
        // card because the count is odd, and show the arrows and prompts because the count is
        // above two. The default two cards give one step and hide all of these. With zero cards
        // the container is hidden.
        int total = 0;
        foreach (GameObject card in allRules) if (card != null && card.activeSelf) total++;
        scrollViewSnap.SetSteps(Mathf.CeilToInt(total / 2f));
        rulesDummy.SetActive(total % 2 != 0);
        rulesContainer.gameObject.SetActive(total > 0);
        rulesLeftButton.SetActive(total > 2);
        rulesRightButton.SetActive(total > 2);
        rulesCycleLeftButtonPrompt.SetActive(total > 2);
        rulesCycleRightButtonPrompt.SetActive(total > 2);
    }

    /// <summary>The pause menu: its button list (Resume, Match Setup calling OpenMatchSetup,
    /// Quit), the rules cards view (template, the game's cards, padding card, arrows, prompts) and
    /// the match setup menu with its General and Rules tabs.</summary>
    public static PauseMenu Build(int gameRulesCards = 2)
    {
        GameObject root = MenuBuild.Node("Pause Menu", null, new Vector2(1920f, 1080f));
        root.SetActive(false);
        root.AddComponent<Canvas>();
        PauseMenu menu = root.AddComponent<PauseMenu>();

        menu.menuButtonContainer = MenuBuild.Node("Menu Buttons", root.transform, new Vector2(300f, 200f));
        menu.menuButtonContainer.transform.localPosition = new Vector3(300f, 700f, 0f);
        menu.menuButtonContainer.AddComponent<VerticalLayoutGroup>();
        foreach (string text in new[] { "Resume", "Match Setup", "Quit" })
        {
            GameObject b = MenuBuild.Node(text + " Button", menu.menuButtonContainer.transform, new Vector2(300f, 50f));
            b.transform.localPosition = new Vector3(0f, -60f * b.transform.GetSiblingIndex(), 0f);
            b.AddComponent<Image>();
            Button button = b.AddComponent<Button>();
            MenuBuild.Label("Text", b.transform, text);
            if (text == "Match Setup") button.onClick.AddPersistentListener(menu, nameof(OpenMatchSetup));
        }

        GameObject view = MenuBuild.Node("Rules View", root.transform, new Vector2(1000f, 300f));
        menu.scrollViewSnap = view.AddComponent<ScrollViewSnap>();
        GameObject container = MenuBuild.Node("Rules", view.transform, new Vector2(1000f, 300f));
        menu.rulesContainer = (RectTransform)container.transform;
        menu.rulesLayoutGroup = container.AddComponent<HorizontalLayoutGroup>();
        menu.rulesLayoutGroup.padding = new RectOffset(20, 20, 0, 0);
        menu.rulesLayoutGroup.spacing = 40f;
        menu.rulesTemplate = MenuBuild.Node("Rules Card", container.transform, new Vector2(460f, 300f));
        menu.rulesTemplate.AddComponent<Image>();
        MenuBuild.Label("Title", menu.rulesTemplate.transform, "");
        MenuBuild.Label("Body", menu.rulesTemplate.transform, "");
        menu.rulesTemplate.SetActive(false);
        menu.allRules = new GameObject[gameRulesCards];
        for (int i = 0; i < gameRulesCards; i++)
        {
            menu.allRules[i] = Instantiate(menu.rulesTemplate, container.transform);
            menu.allRules[i].name = "Rules Card " + (i + 1);
            menu.allRules[i].SetActive(true);
        }
        menu.rulesDummy = MenuBuild.Node("Rules Dummy", container.transform, new Vector2(460f, 300f));
        menu.rulesLeftButton = MenuBuild.Node("Rules Left Button", view.transform, new Vector2(50f, 50f));
        menu.rulesRightButton = MenuBuild.Node("Rules Right Button", view.transform, new Vector2(50f, 50f));
        menu.rulesCycleLeftButtonPrompt = MenuBuild.Node("Rules Cycle Left Prompt", view.transform, new Vector2(50f, 50f));
        menu.rulesCycleRightButtonPrompt = MenuBuild.Node("Rules Cycle Right Prompt", view.transform, new Vector2(50f, 50f));

        GameObject setup = MenuBuild.Node("Match Setup Menu", root.transform, new Vector2(1920f, 1080f));
        setup.SetActive(false);
        menu.matchSetupMenu = setup.AddComponent<MatchSetupMenu>();
        GameObject general = MenuBuild.Node("General Tab", setup.transform, new Vector2(640f, 600f));
        menu.matchSetupMenu.rulesTab = MatchSetupRules.Build(setup.transform);
        MenuTabs tabs = MenuBuild.Node("Tabs", setup.transform, new Vector2(640f, 50f)).AddComponent<MenuTabs>();
        tabs.tabs = new[] { general, menu.matchSetupMenu.rulesTab.gameObject };
        tabs.SelectTab(0);

        root.SetActive(true);
        return menu;
    }
}

public class SwingPowerBarUi : MonoBehaviour
{
    public static bool terrainLayersShown, flagIconShown;
    public CanvasGroup fillGroup, powerLevelGroup;
    public float normalizedPower;
    bool isDisplayingOvercharge;
    object shakeTween, popTween;

    void Awake()
    {
        if (fillGroup == null) fillGroup = MenuBuild.Node("Fill", transform, new Vector2(100f, 20f)).AddComponent<CanvasGroup>();
        if (powerLevelGroup == null) powerLevelGroup = MenuBuild.Node("Power Level", transform, new Vector2(100f, 20f)).AddComponent<CanvasGroup>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNormalizedPowerInternal(float normalizedPower)
    {
        this.normalizedPower = normalizedPower;
        fillGroup.alpha = 1f;
        powerLevelGroup.alpha = 1f;
        isDisplayingOvercharge = normalizedPower > 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetTerrainLayers() { terrainLayersShown = true; }
    public static void HideTerrainLayers() { terrainLayersShown = false; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetFlagIcon() { flagIconShown = true; }
    public static void HideFlagIcon() { flagIconShown = false; }
}

public class NameTagUi : MonoBehaviour
{
    CanvasGroup canvasGroup;
    void Awake() { if (canvasGroup == null) canvasGroup = gameObject.AddComponent<CanvasGroup>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate() { canvasGroup.alpha = 1f; }
}

public class WorldspaceIconUi : MonoBehaviour
{
    CanvasGroup canvasGroup;
    void Awake() { if (canvasGroup == null) canvasGroup = gameObject.AddComponent<CanvasGroup>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate() { canvasGroup.alpha = 1f; }
}

/// <summary>Makes the UI objects of the menus built above.</summary>
internal static class MenuBuild
{
    internal static GameObject Node(string name, Transform parent, Vector2 size = default)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        if (parent != null) go.transform.SetParent(parent, false);
        if (size != default) ((RectTransform)go.transform).sizeDelta = size;
        return go;
    }

    internal static TMP_Text Label(string name, Transform parent, string text)
    {
        TMP_Text label = Node(name, parent, new Vector2(300f, 50f)).AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }
}
