// Stand-in for Unity's immediate-mode GUI: nothing is drawn. Each OnGUI pass records the labels,
// buttons and boxes shown (GUI.Shown); a caller can click a button by its label, or set the next
// slider, for the next pass (GUI.Click, GUI.Slide).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Nothing is drawn: GUI and GUILayout calls only append "Kind: text" entries for the current
    /// pass, and EndPass copies them into Shown. A click or slider value set in advance is matched
    /// against the label text gathered so far in that pass and is used at most once. A matched
    /// request is dropped at the end of the pass, while an unmatched one waits for a later pass.
    /// Styles, skins and layout options are stored but never change the result.
    /// </summary>
    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextAnchor alignment { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; richText = other.richText; alignment = other.alignment;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth;
            padding = other.padding; margin = other.margin; border = other.border;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            hover = new GUIStyleState { background = other.hover.background, textColor = other.hover.textColor };
            active = new GUIStyleState { background = other.active.background, textColor = other.active.textColor };
            onNormal = new GUIStyleState { background = other.onNormal.background, textColor = other.onNormal.textColor };
        }
        public static GUIStyle none => new GUIStyle();
    }

    public class GUISkin : Object
    {
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
    }

    public class GUIContent
    {
        public string text { get; set; }
        public string tooltip { get; set; }
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public static GUIContent none => new GUIContent("");
    }

    public sealed class GUILayoutOption
    {
        internal readonly string Kind; internal readonly float Value;
        internal GUILayoutOption(string kind, float value) { Kind = kind; Value = value; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>What the last OnGUI pass showed, in order, e.g. "Label: text", "Button: text".</summary>
        public static readonly List<string> Shown = new List<string>();
        static readonly List<string> building = new List<string>();
        static (string label, string after)? pendingClick;
        static bool clickDone;
        static (string after, float value)? pendingSlide;
        static bool slideDone;
        static string lastLabel = "";

        public static GUISkin skin { get; set; } = new GUISkin();
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static int depth { get; set; }

        /// <summary>Clicks, in the next OnGUI pass, the first button with this label that comes after
        /// a label containing <paramref name="after"/> (or the first one at all); a disabled one takes no click.</summary>
        public static void Click(string label, string after = null) { pendingClick = (label, after); clickDone = false; }
        /// <summary>Sets the first slider drawn after a label containing <paramref name="after"/>, unless it is disabled.</summary>
        public static void Slide(string after, float value) { pendingSlide = (after, value); slideDone = false; }

        internal static void BeginPass() { building.Clear(); lastLabel = ""; enabled = true; }
        internal static void EndPass()
        {
            lock (Shown) { Shown.Clear(); Shown.AddRange(building); }
            if (clickDone) pendingClick = null;
            if (slideDone) pendingSlide = null;
        }

        internal static void Record(string kind, string text)
        {
            building.Add(kind + ": " + text);
            if (kind == "Label") lastLabel += "\n" + text;
        }

        internal static bool Button(string text)
        {
            Record("Button", text);
            if (pendingClick is var (label, after) && !clickDone && text == label
                && (after == null || lastLabel.Contains(after)))
            {
                clickDone = true;
                return enabled;
            }
            return false;
        }

        internal static float Slider(float value)
        {
            Record("Slider", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (pendingSlide is var (after, v) && !slideDone && lastLabel.Contains(after)) { slideDone = true; if (enabled) return v; }
            return value;
        }

        public static void Label(Rect r, string text) => Record("Label", text);
        public static void Label(Rect r, string text, GUIStyle style) => Record("Label", text);
        public static void Box(Rect r, string text) => Record("Box", text);
        public static void Box(Rect r, string text, GUIStyle style) => Record("Box", text);
        /// <summary>
        /// Both overloads do nothing, unlike Unity, where DragWindow lets the user move the window
        /// by dragging it.
        /// </summary>
        public static void DragWindow() { }
        public static void DragWindow(Rect r) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) => new GUILayoutOption("Width", w);
        public static GUILayoutOption Height(float h) => new GUILayoutOption("Height", h);
        public static GUILayoutOption MinWidth(float w) => new GUILayoutOption("MinWidth", w);
        public static GUILayoutOption MaxWidth(float w) => new GUILayoutOption("MaxWidth", w);
        public static GUILayoutOption ExpandWidth(bool e) => new GUILayoutOption("ExpandWidth", e ? 1 : 0);

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record("Label", text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("Label", text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Button(text) ? !value : value;
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(text) ? !value : value;
        public static float HorizontalSlider(float value, float left, float right, params GUILayoutOption[] options)
            => Mathf.Clamp(GUI.Slider(value), Mathf.Min(left, right), Mathf.Max(left, right));
        public static float HorizontalSlider(float value, float left, float right, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
            => HorizontalSlider(value, left, right, options);
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Record("Box", text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("Box", text);
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }

        /// <summary>
        /// The rect comes back exactly as passed, and the layout options are ignored; Unity's
        /// GUILayout.Window returns a rect resized to fit its contents.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            func(id);
            return screenRect;
        }
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            func(id);
            return screenRect;
        }
    }

    public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, KeyUp, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        /// <summary>
        /// Event.current is a single shared event that always reports Repaint, and Use leaves it
        /// unchanged. In Unity it holds the event currently being processed, and Use sets its type
        /// to Used.
        /// </summary>
        public static Event current { get; } = new Event();
        public EventType type { get; set; } = EventType.Repaint;
        public void Use() { }
    }

}
