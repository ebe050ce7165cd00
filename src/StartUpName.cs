/*
 * Serves as the plugin entry point: it binds the mod's config entries, attaches the feature
 * components to its own GameObject, and builds two overlay canvases. One canvas holds title text
 * centered at the bottom, and the other a round link button near the bottom-right corner. Both
 * canvases survive scene loads and are rebuilt from Update whenever either is destroyed. Each
 * frame their shared visibility comes from the ShowTitleText setting and RandomEvents.OutOfGame().
 * DiscordButton owns the button canvas, its hover scaling, an icon loaded from an embedded
 * resource, and a manual click check for scenes without an EventSystem.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SuperBattleGolfChaosMod
{
    /// <summary>
    /// BepInEx loads this class as a plugin under this GUID and runs Awake, Start and Update on the
    /// plugin's GameObject.
    /// </summary>
    [BepInPlugin("com.tellavo.chaosmod", "TellaVo Chaos Mod", "1.37.4")]
    public class StartUpName : BaseUnityPlugin
    {
        // User settings (change these in the plugin's .cfg file in BepInEx/config)
        public static ConfigEntry<bool> ShowTitleText;
        public const string DiscordUrl = "https://community.example/invite";
        private static GameObject chaosCanvas;
        private static GameObject discordCanvas;

        /// <summary>
        /// Handles the click for both the button listener and the fallback click check; a failure
        /// to open the link is only logged.
        /// </summary>
        public static void OpenDiscord()
        {
            try { UnityEngine.Application.OpenURL(DiscordUrl); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[ChaosMod] Couldn't open the Discord link: " + e.Message); }
        }

        /// <summary>
        /// Config entries are bound before the components are added and before the log line reads
        /// ToggleKey.Value; ModMenu.Update does nothing while ToggleKey is null. The
        /// acceptable-value range keeps MenuScale between 0.5 and 3.0.
        /// </summary>
        private void Awake()
        {
            ShowTitleText = Config.Bind("Display", "ShowTitleText", true,
                "Show the \"Chaos Mod / Created By TellaVo\" text at the bottom of the screen.");
            ModMenu.ToggleKey = Config.Bind("Menu", "ToggleKey", Key.F8, "Key that opens and closes the Chaos Mod menu.");
            ModMenu.MenuScale = Config.Bind("Menu", "MenuScale", 1.25f, new BepInEx.Configuration.ConfigDescription("Extra size multiplier for the menu (it already scales with screen height).", new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 3.0f)));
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

        // Shows or hides the title text + Discord button
        public static void ApplyTitleTextVisibility()
        {
            // Does nothing until the title canvas exists and the setting is bound. SetActive is
            // called only on a change because this runs every frame, and the link canvas takes the
            // same state as the title.
            if (chaosCanvas != null && ShowTitleText != null)
            {
                bool visible = ShowTitleText.Value && RandomEvents.OutOfGame();
                if (chaosCanvas.activeSelf != visible) chaosCanvas.SetActive(visible);
                if (discordCanvas != null && discordCanvas.activeSelf != visible) discordCanvas.SetActive(visible);
            }
        }

        /// <summary>
        /// Each frame this rebuilds missing canvases, reapplies visibility, then polls the fallback
        /// click.
        /// </summary>
        private void Update()
        {
            // Recreate them if something destroyed them
            if (chaosCanvas == null || discordCanvas == null) CreateChaosModText();
            ApplyTitleTextVisibility();
            DiscordButton.CheckFallbackClick();
        }

        /// <summary>
        /// The old title canvas is destroyed first, and DiscordButton.Create does the same for its
        /// own canvas, so a rebuild from Update leaves no duplicates. Sorting order 999 keeps the
        /// text under the link button's 1000.
        /// </summary>
        private void CreateChaosModText()
        {
            if (chaosCanvas != null)
            {
                UnityEngine.Object.Destroy(chaosCanvas);
            }

            // The title text at the bottom of the screen
            chaosCanvas = new GameObject("TellaVoChaosCanvas");
            UnityEngine.Object.DontDestroyOnLoad(chaosCanvas);
            Canvas canvas = chaosCanvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 999;
            // The scaler keeps its default mode here, unlike the link canvas, which scales with
            // screen height.
            chaosCanvas.AddComponent<CanvasScaler>();
            chaosCanvas.AddComponent<GraphicRaycaster>();

            GameObject textObj = new GameObject("TellaVoChaosText");
            textObj.transform.SetParent(chaosCanvas.transform, false);
            Text chaosText = textObj.AddComponent<Text>();
            chaosText.text = "Chaos Mod\nCreated By TellaVo\n<size=28>Help decide our next mod! Join the TellaVo Discord!</size>";
            chaosText.supportRichText = true;
            chaosText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            chaosText.fontSize = 42;
            chaosText.fontStyle = FontStyle.Bold;
            chaosText.alignment = TextAnchor.MiddleCenter;
            chaosText.color = Color.rebeccaPurple;
            chaosText.raycastTarget = false; // Clicking it lets the game pick things up again.
            Outline outline = textObj.AddComponent<Outline>();
            outline.effectColor = Color.white;
            outline.effectDistance = new Vector2(2f, -2f);
            outline.useGraphicAlpha = true; // Outline matches letters, doesn't touch the background
            chaosText.horizontalOverflow = HorizontalWrapMode.Overflow; // Text is wider than the box, center it.
            chaosText.verticalOverflow = VerticalWrapMode.Overflow;

            RectTransform rectTransform = textObj.GetComponent<RectTransform>();
            rectTransform.anchorMin = new Vector2(0.5f, 0f);
            rectTransform.anchorMax = new Vector2(0.5f, 0f);
            rectTransform.pivot = new Vector2(0.5f, 0f);
            // Resting point: 25px above the bottom of the screen, and it grows up from there.
            rectTransform.anchoredPosition = new Vector2(0f, 25f);
            // With a bottom-center anchor and pivot, the 1000 by 175 box stays horizontally
            // centered, and the overflow settings let the three lines draw outside it.
            rectTransform.sizeDelta = new Vector2(1000, 175);

            // Round icon in the bottom-right corner that opens the Discord
            discordCanvas = DiscordButton.Create();

            // New objects start active, so visibility is applied at once to hide a rebuilt canvas
            // that should not show.
            ApplyTitleTextVisibility();
        }
    }

    // Round circle in the bottom-right corner that opens the Discord
    public static class DiscordButton
    {
        /// <summary>
        /// Sizes and offsets are in the scaler's 1920x1080 reference units, not screen pixels.
        /// </summary>
        const float Size = 92f;
        const float RightOffset = 236f;
        const float BottomOffset = 100f;
        /// <summary>
        /// Kept so Create can destroy the previous canvas and CheckFallbackClick can hit-test the
        /// icon.
        /// </summary>
        static GameObject canvasObject;
        static RectTransform iconRect;

        public static GameObject Create()
        {
            if (canvasObject != null) UnityEngine.Object.Destroy(canvasObject);
            canvasObject = new GameObject("TellaVoDiscordCanvas");
            UnityEngine.Object.DontDestroyOnLoad(canvasObject);
            var canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 1000; // above the Chaos Mod title so the clickable parts not in the background
            var scaler = canvasObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Matching height fully gives a scale of screen height / 1080; at 2160 pixels high,
            // the 100-unit bottom offset becomes 200 pixels and the 92-unit icon becomes 184.
            scaler.matchWidthOrHeight = 1f; // match the screen height so vertical offsets stay pixel-accurate at any resolution
            canvasObject.AddComponent<GraphicRaycaster>();

            var iconObj = new GameObject("TellaVoDiscordIcon", typeof(RectTransform));
            iconObj.transform.SetParent(canvasObject.transform, false);
            iconRect = (RectTransform)iconObj.transform;
            // The corner anchor and centered pivot put the icon's center 236 units left of the
            // right edge and 100 units up.
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(1f, 0f);
            iconRect.pivot = new Vector2(0.5f, 0.5f);
            iconRect.anchoredPosition = new Vector2(-RightOffset, BottomOffset);
            iconRect.sizeDelta = new Vector2(Size, Size);

            var image = iconObj.AddComponent<Image>();
            image.preserveAspect = true; // keeps the logo's actual shape so it looks round
            var logo = LoadLogo();
            if (logo != null) image.sprite = logo;
            else image.color = new Color(0.4f, 0.2f, 0.6f, 1f); // fallback if the logo didn't load

            var button = iconObj.AddComponent<Button>();
            button.targetGraphic = image;
            button.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
            // ColorBlock is a struct, so it is copied, edited and reassigned; only pressing
            // darkens the image.
            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = Color.white;
            colors.selectedColor = Color.white;
            colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            button.colors = colors;
            button.onClick.AddListener(StartUpName.OpenDiscord);

            iconObj.AddComponent<HoverGrow>();

            // Hover text shown under the logo
            var captionObj = new GameObject("Caption", typeof(RectTransform));
            captionObj.transform.SetParent(iconObj.transform, false);
            var captionText = captionObj.AddComponent<Text>();
            captionText.text = "Our Discord";
            captionText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            captionText.fontSize = 19;
            captionText.fontStyle = FontStyle.Bold;
            captionText.alignment = TextAnchor.UpperCenter;
            captionText.color = Color.white;
            captionText.raycastTarget = false;
            captionText.horizontalOverflow = HorizontalWrapMode.Overflow;
            captionText.verticalOverflow = VerticalWrapMode.Overflow;
            var captionOutline = captionObj.AddComponent<Outline>();
            captionOutline.effectColor = new Color(0.3f, 0.12f, 0.5f, 1f);
            captionOutline.effectDistance = new Vector2(1.5f, -1.5f);
            var captionRect = (RectTransform)captionObj.transform;
            // Anchored at the icon's bottom center with a top pivot, the caption hangs 2 units
            // below the icon.
            captionRect.anchorMin = captionRect.anchorMax = new Vector2(0.5f, 0f);
            captionRect.pivot = new Vector2(0.5f, 1f);
            captionRect.anchoredPosition = new Vector2(0f, -2f);
            captionRect.sizeDelta = new Vector2(200f, 26f);
            return canvasObject;
        }

        // Backup click check in case Unity's own clicking doesn't activate the logo (EventSystem missing in some scenes)
        public static void CheckFallbackClick()
        {
            // Runs only without an EventSystem, since with one the Button receives the click
            // itself. It also skips while the canvas is hidden or not yet built.
            if (UnityEngine.EventSystems.EventSystem.current != null || canvasObject == null || !canvasObject.activeInHierarchy || iconRect == null) return;
            var mouse = UnityEngine.InputSystem.Mouse.current;
            // A null camera is what RectangleContainsScreenPoint takes for a ScreenSpaceOverlay
            // canvas, and the mouse position is in screen pixels.
            if (mouse != null && mouse.leftButton.wasPressedThisFrame
                && RectTransformUtility.RectangleContainsScreenPoint(iconRect, mouse.position.ReadValue(), null))
            {
                StartUpName.OpenDiscord();
            }
        }

        // Grows the logo slightly while hovering over it
        class HoverGrow : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
        {
            /// <summary>
            /// Set only by pointer events, which need an EventSystem, so the icon does not grow on
            /// the fallback path.
            /// </summary>
            bool over;
            public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e) { over = true; }
            public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e) { over = false; }
            void OnDisable() { over = false; transform.localScale = Vector3.one; }
            void Update()
            {
                float target = over ? 1.12f : 1f;
                // Scale changes by at most 2 per unscaled second, so growing from 1 to 1.12 takes
                // about 0.06 seconds and still runs when timeScale is 0.
                float s = Mathf.MoveTowards(transform.localScale.x, target, Time.unscaledDeltaTime * 2f);
                transform.localScale = new Vector3(s, s, 1f);
            }
        }

        // Reads the SOLTANEX logo embedded in the DLL and turns it into a sprite
        static Sprite LoadLogo()
        {
            try
            {
                byte[] bytes;
                // Reads in a loop because Stream.Read can return fewer bytes than requested, and
                // stops early at end of stream.
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ChaosMod.soltanex_icon.png"))
                {
                    if (stream == null) { UnityEngine.Debug.LogWarning("[ChaosMod] SOLTANEX logo not found in the DLL."); return null; }
                    bytes = new byte[stream.Length];
                    int read = 0;
                    while (read < bytes.Length)
                    {
                        int n = stream.Read(bytes, read, bytes.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                }
                // Loaded by name so this still works if a future Unity version moves the function to another assembly.
                var imageType = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                // Looked up by reflection; if the type or method is missing, the logo is skipped
                // and Create uses a plain colored image.
                var loadImage = imageType?.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
                if (loadImage == null) { UnityEngine.Debug.LogWarning("[ChaosMod] Couldn't load the SOLTANEX logo (no ImageConversion)."); return null; }
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                loadImage.Invoke(null, new object[] { tex, bytes });
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                // LoadImage resizes the texture to the decoded image, so the sprite rect uses the
                // texture's final width and height, centered at 100 pixels per unit.
                return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[ChaosMod] Couldn't load the SOLTANEX logo: " + e.Message); return null; }
        }
    }
}
