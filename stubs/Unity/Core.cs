// Stand-in for Unity's small engine services: Random (seeded), Debug (console plus a list a test
// reads), Application (OpenURL recorded), Screen, Cursor, LayerMask, scenes and Resources.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Seeded engine services and scene state for tests: every log line is appended to Debug.Lines,
    /// OpenURL only records its argument, and the active scene changes only through
    /// SetActiveSceneName.
    /// </summary>
    public static class Random
    {
        /// <summary>
        /// The generator starts from a fixed seed, so every run gives the same sequence unless
        /// InitState is called; Unity seeds it differently on each launch.
        /// </summary>
        static System.Random rng = new System.Random(12345);
        public static void InitState(int seed) => rng = new System.Random(seed);
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = value * Mathf.PI * 2f, r = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
            }
        }
        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), a = value * Mathf.PI * 2f, r = Mathf.Sqrt(1f - z * z);
                return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
            }
        }
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }

    public static class Debug
    {
        /// <summary>Every line logged, in order (Debug.Log*, BepInEx loggers).</summary>
        public static readonly List<string> Lines = new List<string>();
        public static bool Echo = true;
        internal static void Record(string line)
        {
            lock (Lines) Lines.Add(line);
            if (Echo) Console.WriteLine(line);
        }
        public static void Log(object message) => Record(message?.ToString());
        public static void LogWarning(object message) => Record("[Warning] " + message);
        public static void LogError(object message) => Record("[Error] " + message);
        public static void LogException(Exception e) => Record("[Exception] " + e);
    }

    public static class Application
    {
        /// <summary>The URLs the mod asked to open.</summary>
        public static readonly List<string> OpenedUrls = new List<string>();
        public static void OpenURL(string url) => OpenedUrls.Add(url);
        /// <summary>
        /// Always "1.0", unlike Unity, which returns the project's version setting.
        /// </summary>
        public static string version => "1.0";
    }

    public static class Screen
    {
        /// <summary>
        /// Screen width and height are settable here; in Unity both are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        int mask;
        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int i) => new LayerMask { mask = i };
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public class Font : Object
    {
    }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        internal static Scene DontDestroyOnLoadScene => new Scene { name = "DontDestroyOnLoad" };
        static Scene active = new Scene { name = "Menu" };
        public static Scene GetActiveScene() => active;
        /// <summary>The stand-in's way to change the active scene (a new level was loaded).</summary>
        public static void SetActiveSceneName(string name) => active = new Scene { name = name };
    }
}
