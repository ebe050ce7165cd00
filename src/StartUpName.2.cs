using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using SuperBattleGolfChaosMod.UI.PauseMenuSummary;

namespace SuperBattleGolfChaosMod
{
    /// <summary>
    /// The version here matches LobbySync.ModVersion and the prefix of the host state string.
    /// </summary>
    [BepInPlugin("com.tellavo.chaosmod", "TellaVo Chaos Mod", "1.37.0")]
    public class StartUpName : BaseUnityPlugin
    {
        public static ConfigEntry<bool> ShowTitleText;
        private static GameObject chaosCanvas;

        private void Awake()
        {
            // Bindings run before the components are added so their first Update sees bound
            // config.
            ShowTitleText = Config.Bind("Display", "ShowTitleText", true, "Show the \"Chaos Mod / Created By TellaVo\" text at the bottom of the screen.");
            ModMenu.ToggleKey = Config.Bind("Menu", "ToggleKey", Key.F8, "Key that opens and closes the Chaos Mod menu.");
            // Values outside 0.5..3 are rejected by the config range.
            ModMenu.MenuScale = Config.Bind("Menu", "MenuScale", 1.25f, new ConfigDescription("Extra size multiplier for the menu (it already scales with screen height).", new AcceptableValueRange<float>(0.5f, 3f)));
            ChangingWinds.Bind(Config);
            SpawnAdvantage.Bind(Config);
            ItemGifting.Bind(Config);
            WanderingHole.Bind(Config);
            RandomEvents.Bind(Config);
            gameObject.AddComponent<ModMenu>();
            gameObject.AddComponent<ChangingWinds>();
            gameObject.AddComponent<ItemGifting>();
            gameObject.AddComponent<WanderingHole>();
            gameObject.AddComponent<RandomEvents>();
            gameObject.AddComponent<LobbySync>();
            Logger.LogInfo("TellaVo Chaos Mod loaded! Press " + ModMenu.ToggleKey.Value + " for the menu.");
        }

        private void Start()
        {
            CreateChaosModText();
        }

        public static void ApplyTitleTextVisibility()
        {
            if (chaosCanvas != null && ShowTitleText != null)
            {
                // The title text only shows outside play, and only when the option is on.
                bool shown = ShowTitleText.Value && RandomEvents.OutOfGame();
                if (chaosCanvas.activeSelf != shown) chaosCanvas.SetActive(shown);
            }
        }

        private void Update()
        {
            // The canvas lives across scene loads but is rebuilt if something destroys it.
            if (chaosCanvas == null) CreateChaosModText(); // recreate the text if it was destroyed
            ApplyTitleTextVisibility();
        }

        private void CreateChaosModText()
        {
            if (chaosCanvas != null)
            {
                Destroy(chaosCanvas);
            }

            chaosCanvas = new GameObject("TellaVoChaosCanvas");
            DontDestroyOnLoad(chaosCanvas);

            Canvas canvas = chaosCanvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws it above the game's own overlay canvases.
            canvas.sortingOrder = 999;

            chaosCanvas.AddComponent<CanvasScaler>();
            chaosCanvas.AddComponent<GraphicRaycaster>();

            GameObject textObject = new GameObject("TellaVoChaosText");
            textObject.transform.SetParent(chaosCanvas.transform, false);

            Text text = textObject.AddComponent<Text>();
            text.text = "Chaos Mod\nCreated By TellaVo";
            text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = 42;
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.rebeccaPurple;
            // Disabled so the text never blocks clicks on menus underneath.
            text.raycastTarget = false;

            // white border using outline
            Outline outline = textObject.AddComponent<Outline>();
            outline.effectColor = Color.white;
            outline.effectDistance = new Vector2(2, -2);
            outline.useGraphicAlpha = true;

            // prevent text cutoffs
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;

            RectTransform rect = textObject.GetComponent<RectTransform>();
            // Anchored to the bottom centre and raised 35 units, so it stays at the bottom edge at
            // any resolution.
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = new Vector2(0f, 35f);
            rect.sizeDelta = new Vector2(1000f, 150f);

            ApplyTitleTextVisibility();
        }
    }
}
