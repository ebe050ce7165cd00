using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using SuperBattleGolfChaosMod.UI;
using SuperBattleGolfChaosMod.UI.Sections;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SuperBattleGolfChaosMod
{

    /// <summary>
    /// Hotkey-driven settings window. While open it frees the cursor, switches off the game's input
    /// actions, and draws the listed sections plus any lobby toast.
    /// </summary>
    public class ModMenu : MonoBehaviour
    {
        public static ConfigEntry<Key> ToggleKey;

        public static ConfigEntry<float> MenuScale;
        // Sections, top to bottom. To add one: create a class implementing IMenuSection under
        // UI/Sections/ and list it here. To remove one, drop it from the list. To change the
        // order, reorder the list.
        static readonly List<IMenuSection> Sections = new List<IMenuSection>()
        {
            new TitleTextSection(),
            new ChaosPresetSection(),
            new HoleSizeSection(),
            new WanderingHoleSection(),
            new ChangingWindsSection(),
            new SpawnAdvantageSection(),
            new ItemGiftingSection(),
            new RandomEventsSection(),
            new PlayersSection(),
        };

        private Rect windowRect = new Rect(40f, 40f, 400f, 10f);

        // Game actions we shut down while the menu is open. Space or Enter would otherwise swing
        // the club behind the menu.
        private readonly List<InputAction> pausedActions = new List<InputAction>();

        private bool open;

        // The cursor state from before the menu opened, put back when it closes.
        private CursorLockMode previousLockState;
        private bool previousCursorVisible;

        private void Update()
        {
            Keyboard keyboard = Keyboard.current;

            if (keyboard == null || ToggleKey == null)
                return;

            // The toggle key is checked first, so pressing it and Escape in the same frame only
            // toggles.
            if (keyboard[ToggleKey.Value].wasPressedThisFrame)
            {
                SetOpen(!open);
            }
            else if (open && keyboard.escapeKey.wasPressedThisFrame)
            {
                SetOpen(false);
            }
        }

        private void LateUpdate()
        {
            // Scripts later this frame can retake the cursor. Put it right back.
            if (open)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        /// <summary>
        /// Closing here returns the cursor and the switched-off actions when the component is
        /// disabled with the menu open.
        /// </summary>
        private void OnDisable()
        {
            if (open)
                SetOpen(false);
        }

        private void SetOpen(bool value)
        {
            // Repeat calls do nothing. A second open would otherwise save the already unlocked
            // cursor as the state to return to.
            if (open == value) return;
            open = value;

            if (open)
            {
                previousLockState = Cursor.lockState;
                previousCursorVisible = Cursor.visible;
                PauseGameInput();
            }
            else
            {
                ResumeGameInput();
                Cursor.lockState = previousLockState;
                Cursor.visible = previousCursorVisible;
            }
        }

        private void PauseGameInput()
        {
            pausedActions.Clear();

            try
            {
                // The enabled actions are copied out before any is disabled, so disabling cannot
                // change the set being walked.
                foreach (InputAction action in InputSystem.ListEnabledActions())
                    pausedActions.Add(action);

                foreach (InputAction action in pausedActions)
                    action.Disable();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ChaosMod] Couldn't pause game input: {e.Message}");
            }
        }

        private void ResumeGameInput()
        {
            foreach (InputAction action in pausedActions)
            {
                try
                {
                    // Only actions still off are switched back on.
                    if (action != null && !action.enabled)
                        action.Enable();
                }
                catch
                {
                    // The action may have been switched off for other reasons since. Leave it.
                }
            }

            pausedActions.Clear();
        }

        // The window and the toast share one knob: how large everything appears. Handy up close
        // to the screen, and turned down when playing online and needing to see what's going on.
        private static float UiScale => Mathf.Max(0.5f, Screen.height / 1080f) * (MenuScale != null ? MenuScale.Value : 1f);

        private void OnGUI()
        {
            MenuStyles.Ensure();

            DrawToast();

            if (!open)
                return;

            Matrix4x4 previousMatrix = GUI.matrix;
            // A 2160-pixel-high screen with MenuScale 1 gives 2.0. At 720 pixels the floor of 0.5
            // doesn't apply and it gives 0.667.
            GUI.matrix = Matrix4x4.Scale(new Vector3(UiScale, UiScale, 1f));

            // The fixed id keeps this the same window from frame to frame. The starting height of
            // 10 grows to fit the layout.
            windowRect = GUILayout.Window(6048261, windowRect, DrawWindow, GUIContent.none, MenuStyles.Window, GUILayout.Width(400f));

            GUI.matrix = previousMatrix;
        }

        private void DrawWindow(int id)
        {
            GUILayout.Label("Chaos Mod", MenuStyles.Title);
            GUILayout.Label("Created by TellaVo", MenuStyles.Hint);

            foreach (IMenuSection section in Sections)
            {
                bool visible;

                try
                {
                    visible = section.IsVisible;
                }
                catch
                {
                    visible = false;
                }

                if (!visible)
                    continue;

                GUILayout.Space(12f);

                try
                {
                    section.Draw();
                }
                catch (Exception e)
                {
                    // One broken section shouldn't take the whole window down with it.
                    GUILayout.Label($"This section hit an error: {e.Message}", MenuStyles.Warn);
                }
            }

            GUILayout.Space(14f);

            GUILayout.BeginHorizontal();
            GUILayout.Label($"Press {ToggleKey.Value} to close", MenuStyles.Hint);
            GUILayout.FlexibleSpace();

            if (GUILayout.Button("Close", MenuStyles.Button, GUILayout.Width(90f), GUILayout.Height(28f)))
            {
                SetOpen(false);
            }

            GUILayout.EndHorizontal();

            // Called after the controls so they take clicks before the drag does.
            GUI.DragWindow();
        }

        private void DrawToast()
        {
            if (string.IsNullOrEmpty(LobbySync.ToastText))
                return;

            // Unscaled time keeps the toast's expiry independent of the game's time scale.
            if (Time.unscaledTime > LobbySync.ToastUntil)
                return;

            float scale = UiScale;
            Matrix4x4 previousMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));

            // This works in scaled units. At a width of 1920 and scale 2 it is 960, which puts the
            // toast at x = (960 - 520) / 2 = 220.
            float guiWidth = Screen.width / scale;
            float toastWidth = 520f;
            float x = (guiWidth - toastWidth) * 0.5f;

            GUI.Box(new Rect(x, 24f, toastWidth, 64f), LobbySync.ToastText, MenuStyles.Toast);

            GUI.matrix = previousMatrix;
        }
    }
}
