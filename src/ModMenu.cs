using System.Collections.Generic;
using BepInEx.Configuration;
using SuperBattleGolfChaosMod.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace SuperBattleGolfChaosMod
{
    // In-game settings menu
    public class ModMenu : MonoBehaviour
    {
        public static ConfigEntry<Key> ToggleKey;
        // Extra size multiplier for the whole menu (UI scale already grows with the screen height)
        public static ConfigEntry<float> MenuScale;

        // All of the menu sections, in the order they appear. New features get added to this list instead of
        // needing to be appended to a single monolithic DrawWindow method.
        static readonly List<IMenuSection> Sections = new List<IMenuSection>
        {
            new UI.Sections.TitleTextSection(),
            new UI.Sections.ChaosPresetSection(),
            new UI.Sections.HoleSizeSection(),
            new UI.Sections.WanderingHoleSection(),
            new UI.Sections.ChangingWindsSection(),
            new UI.Sections.SpawnAdvantageSection(),
            new UI.Sections.ItemGiftingSection(),
            new UI.Sections.RandomEventsSection(),
            new UI.Sections.PlayersSection()
        };

        bool open;
        /// <summary>
        /// The height starts small because GUILayout.Window resizes it to fit its content.
        /// </summary>
        UnityEngine.Rect windowRect = new UnityEngine.Rect(40f, 40f, 400f, 10f);
        UnityEngine.CursorLockMode previousLockState;
        bool previousCursorVisible;     // Input System actions we paused while the menu is open (so the game doesn't also
                                        // get the clicks/keys that are scrolling and editing the menu)
        readonly List<InputAction> pausedActions = new List<InputAction>();

        void Update()
        {
            var kb = Keyboard.current;
            if (kb == null || ToggleKey == null) return;
            // Keys are read straight from the keyboard, not through actions, so this still works
            // while game input is paused. The toggle key is checked before Escape.
            if (kb[ToggleKey.Value].wasPressedThisFrame) SetOpen(!open);
            else if (open && kb.escapeKey.wasPressedThisFrame) SetOpen(false);
        }

        void LateUpdate()
        {
            // The Escape key closes the menu, but the game can still relock the cursor (on the same frame or shortly
            // after). Forcing it back every frame the menu is open stops your mouse from disappearing when you close it.
            if (open)
            {
                UnityEngine.Cursor.lockState = UnityEngine.CursorLockMode.None;
                UnityEngine.Cursor.visible = true;
            }
        }

        void OnDisable()
        {
            // Restores game input and the cursor if the component is disabled while open.
            if (open) SetOpen(false);
        }

        void SetOpen(bool value)
        {
            // Without this guard a second open would overwrite the saved cursor state with the
            // menu's unlocked one.
            if (open == value) return;
            open = value;
            if (open)
            {
                // The cursor state is saved before anything changes it, and restored only after
                // input resumes on close.
                previousLockState = UnityEngine.Cursor.lockState;
                previousCursorVisible = UnityEngine.Cursor.visible;
                PauseGameInput();
            }
            else
            {
                ResumeGameInput();
                UnityEngine.Cursor.lockState = previousLockState;
                UnityEngine.Cursor.visible = previousCursorVisible;
            }
        }

        // Turns off all the enabled input actions; the menu reads the keyboard directly, so it can still be
        // opened/closed.
        void PauseGameInput()
        {
            pausedActions.Clear();
            try
            {
                // Collected in full before disabling, so exactly this set is re-enabled later. If
                // an exception stops this part way, the actions already listed are still resumed.
                foreach (var action in InputSystem.ListEnabledActions()) pausedActions.Add(action);
                foreach (var action in pausedActions) action.Disable();
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning("[ChaosMod] Couldn't pause game input: " + e.Message);
            }
        }

        void ResumeGameInput()
        {
            foreach (var action in pausedActions)
            {
                // Only actions still disabled are re-enabled, and one failure does not stop the
                // rest.
                try { if (action != null && !action.enabled) action.Enable(); } catch { }
            }
            pausedActions.Clear();
        }

        // Size multiplier for everything in the menu, keeps it readable on 1440p/4K without distorting the layout
        static float UiScale
        {
            // Example: at 2160 px high with MenuScale 1.25 the scale is 2 × 1.25 = 2.5. At 480 px
            // it stays at the 0.5 floor.
            get { return UnityEngine.Mathf.Max(0.5f, UnityEngine.Screen.height / 1080f) * (MenuScale != null ? MenuScale.Value : 1f); }
        }

        void OnGUI()
        {
            MenuStyles.Ensure();
            // The toast is drawn even while the menu is closed.
            DrawToast();
            if (!open) return;

            var previousMatrix = UnityEngine.GUI.matrix;
            // windowRect is kept in unscaled units; the matrix is restored so later GUI code is
            // unaffected.
            UnityEngine.GUI.matrix = UnityEngine.Matrix4x4.Scale(new UnityEngine.Vector3(UiScale, UiScale, 1f));
            // This window id must not clash with any other IMGUI window.
            windowRect = GUILayout.Window(6048261, windowRect, DrawWindow, UnityEngine.GUIContent.none, MenuStyles.Window, GUILayout.Width(400f));
            UnityEngine.GUI.matrix = previousMatrix;
        }

        void DrawWindow(int id)
        {
            GUILayout.Label("Chaos Mod", MenuStyles.Title);
            GUILayout.Label("Created by TellaVo", MenuStyles.Hint);

            foreach (var section in Sections)
            {
                bool visible;
                // A section that throws in IsVisible is hidden; one that throws in Draw shows its
                // error inline, so the other sections still draw.
                try { visible = section.IsVisible; } catch { visible = false; }
                if (!visible) continue;
                GUILayout.Space(12f);
                try { section.Draw(); }
                catch (System.Exception e) { GUILayout.Label("This section hit an error: " + e.Message, MenuStyles.Warn); }
            }

            GUILayout.Space(14f);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Press " + ToggleKey.Value + " to close", MenuStyles.Hint);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", MenuStyles.Button, GUILayout.Width(90f), GUILayout.Height(28f)))
            {
                SetOpen(false);
            }
            GUILayout.EndHorizontal();

            // Called last so the controls above get mouse events before the window drag does.
            UnityEngine.GUI.DragWindow();
        }

        // Short lobby message shown at the top of the screen until it expires.
        void DrawToast()
        {
            // Hidden when there is no text or once unscaled time passes ToastUntil.
            if (string.IsNullOrEmpty(LobbySync.ToastText) || UnityEngine.Time.unscaledTime > LobbySync.ToastUntil) return;
            const float tw = 520f, th = 64f, y = 24f;
            float s = UiScale;
            var prev = UnityEngine.GUI.matrix;
            UnityEngine.GUI.matrix = UnityEngine.Matrix4x4.Scale(new UnityEngine.Vector3(s, s, 1f));
            // The screen width is divided by the scale because the matrix scales positions too.
            // Example: 1920 wide at s 1.25 is 1536 units, so x = (1536 − 520) / 2 = 508.
            float x = (UnityEngine.Screen.width / s - tw) * 0.5f;
            UnityEngine.GUI.Box(new UnityEngine.Rect(x, y, tw, th), LobbySync.ToastText, MenuStyles.Toast);
            UnityEngine.GUI.matrix = prev;
        }
    }
}
