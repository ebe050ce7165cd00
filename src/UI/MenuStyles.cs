using UnityEngine;

namespace SuperBattleGolfChaosMod.UI
{
    /// <summary>
    /// One place to keep the styling of the menu. Sections and the host window all draw through
    /// these helpers, so the whole thing stays the same width and looks consistent.
    /// </summary>
    public static class MenuStyles
    {
        public static GUIStyle Window;
        public static GUIStyle Title;
        public static GUIStyle Section;
        public static GUIStyle Label;
        public static GUIStyle Hint;
        public static GUIStyle Warn;
        public static GUIStyle Ok;
        public static GUIStyle Button;
        public static GUIStyle SwitchOn;
        public static GUIStyle SwitchOff;
        public static GUIStyle Toast;

        private static Texture2D windowBackground;
        private static bool ready;

        /// <summary>
        /// Builds the styles once, the first time OnGUI runs. Doing it inside OnGUI is the only
        /// place it's safe to call GUI styles from.
        /// </summary>
        public static void Ensure()
        {
            // The flag is set before building, so the styles are built at most once per session.
            if (ready)
                return;

            ready = true;

            windowBackground = MakeTexture(new Color(0.09f, 0.10f, 0.14f, 0.96f));
            Texture2D accent = MakeTexture(new Color(0.40f, 0.20f, 0.60f, 1f));
            Texture2D accentHover = MakeTexture(new Color(0.50f, 0.28f, 0.72f, 1f));
            Texture2D off = MakeTexture(new Color(0.24f, 0.25f, 0.30f, 1f));
            Texture2D offHover = MakeTexture(new Color(0.32f, 0.33f, 0.40f, 1f));

            // Each style is a copy, so the game's own skin styles stay as they were.
            Window = new GUIStyle(GUI.skin.window);
            Window.normal.background = windowBackground;
            Window.onNormal.background = windowBackground;
            Window.padding = new RectOffset(18, 18, 14, 14);
            // A zero border stretches the 1x1 texture over the whole window with no slicing.
            Window.border = new RectOffset(0, 0, 0, 0);

            Title = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold };
            Title.normal.textColor = new Color(0.74f, 0.55f, 1f);

            Section = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Bold };
            Section.normal.textColor = new Color(0.80f, 0.70f, 1f);

            Label = new GUIStyle(GUI.skin.label) { fontSize = 14 };
            Label.normal.textColor = Color.white;

            Hint = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true };
            Hint.normal.textColor = new Color(0.78f, 0.80f, 0.88f);

            Warn = new GUIStyle(Hint) { fontStyle = FontStyle.Bold };
            Warn.normal.textColor = new Color(1f, 0.72f, 0.35f);

            // A green counterpart to Warn, kept on one line instead of wrapping like a hint.
            Ok = new GUIStyle(Hint) { fontStyle = FontStyle.Bold, wordWrap = false };
            Ok.normal.textColor = new Color(0.55f, 0.95f, 0.60f);

            Button = new GUIStyle(GUI.skin.button) { fontSize = 14, fontStyle = FontStyle.Bold };
            Button.normal.background = accent;
            Button.hover.background = accentHover;
            Button.active.background = accentHover;
            Button.normal.textColor = Color.white;
            Button.hover.textColor = Color.white;
            Button.active.textColor = Color.white;

            // SwitchOn differs from Button only in font size.
            SwitchOn = new GUIStyle(Button) { fontSize = 13 };

            SwitchOff = new GUIStyle(Button) { fontSize = 13 };
            SwitchOff.normal.background = off;
            SwitchOff.hover.background = offHover;
            SwitchOff.active.background = offHover;
            SwitchOff.normal.textColor = new Color(0.75f, 0.77f, 0.85f);
            SwitchOff.hover.textColor = Color.white;

            Toast = new GUIStyle(GUI.skin.box) { fontSize = 15, wordWrap = true, alignment = TextAnchor.MiddleCenter };
            Toast.normal.background = windowBackground;
            Toast.normal.textColor = new Color(1f, 0.82f, 0.5f);
            Toast.padding = new RectOffset(16, 16, 10, 10);
        }

        public static void Header(string text)
        {
            // Invariant casing avoids culture rules such as the Turkish dotted i.
            GUILayout.Label(text.ToUpperInvariant(), Section);
        }

        /// <summary>
        /// A row with a label and an ON/OFF button. Returns the new value.
        /// </summary>
        public static bool Switch(string label, bool value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, Label);
            GUILayout.FlexibleSpace();

            // Nothing is stored here. The caller keeps the returned value.
            if (GUILayout.Button(value ? "ON" : "OFF", value ? SwitchOn : SwitchOff, GUILayout.Width(64f), GUILayout.Height(26f)))
            {
                value = !value;
            }

            GUILayout.EndHorizontal();

            return value;
        }

        /// <summary>
        /// A row with a label and a button per option. Returns the index of the option now picked.
        /// </summary>
        public static int Choice(string label, int value, string[] options)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, Label);
            GUILayout.FlexibleSpace();

            for (int i = 0; i < options.Length; i++)
            {
                // An index outside the options highlights nothing until a button is clicked.
                if (GUILayout.Button(options[i], i == value ? SwitchOn : SwitchOff, GUILayout.Width(78f), GUILayout.Height(26f)))
                {
                    value = i;
                }
            }

            GUILayout.EndHorizontal();

            return value;
        }

        /// <summary>
        /// A label on the left with the value on the right, without the label growing to fill the
        /// row. Used where the line needs its value in a specific place.
        /// </summary>
        public static void ValueRow(string label, string value, GUIStyle valueStyle = null)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, Label);
            GUILayout.FlexibleSpace();
            GUILayout.Label(value, valueStyle ?? Label);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// A label with its current value, a slider under it, and the range spelled out on either
        /// end. Returns the new value, snapped to the step size.
        /// </summary>
        public static float Slider(string label, float value, float min, float max, float step, string format, string minLabel, string maxLabel)
        {
            return Slider(label, value, min, max, step, v => v.ToString(format), minLabel, maxLabel);
        }

        /// <summary>
        /// Same as the above, but with a formatter for values that aren't a plain number.
        /// </summary>
        public static float Slider(string label, float value, float min, float max, float step, System.Func<float, string> format, string minLabel, string maxLabel)
        {
            // Clamped before display so the label never shows an out-of-range value.
            value = Mathf.Clamp(value, min, max);

            ValueRow(label, format(value));

            float raw = GUILayout.HorizontalSlider(value, min, max);
            // With a step of 0.5, a raw value of 1.26 becomes 1.26 / 0.5 = 2.52, which rounds to 3
            // and gives 1.5.
            float snapped = Mathf.Round(raw / step) * step;

            GUILayout.BeginHorizontal();
            GUILayout.Label(minLabel, Hint);
            GUILayout.FlexibleSpace();
            GUILayout.Label(maxLabel, Hint);
            GUILayout.EndHorizontal();

            // Snapping can overshoot. With a max of 1 and a step of 0.6, 1 / 0.6 = 1.67 rounds to
            // 2 and gives 1.2, which is clamped back to 1.
            return Mathf.Clamp(snapped, min, max);
        }

        private static Texture2D MakeTexture(Color color)
        {
            Texture2D tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, color);
            tex.Apply();
            // The texture stays alive across scene loads and is skipped by unused-asset cleanup.
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }
    }
}
