// Stand-in for Unity UI (uGUI), UnityEvents, EventSystems and TextMeshPro as plain data: rect
// transforms, canvases, graphics and layout groups hold what is set on them; a Button's onClick
// can be invoked by a caller. Nothing is laid out or drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase : ICloneableForCopy
    {
        /// <summary>Listeners set up in the editor: target object and method name.</summary>
        protected internal List<(Object target, string method)> persistent = new List<(Object, string)>();
        public int GetPersistentEventCount() => persistent.Count;
        public string GetPersistentMethodName(int index) => persistent[index].method;
        /// <summary>The stand-in's way to give an event an editor-made listener.</summary>
        public void AddPersistentListener(Object target, string method) => persistent.Add((target, method));
        protected void InvokePersistent(object[] args)
        {
            foreach (var (target, method) in persistent.ToList())
            {
                if (!target) continue;
                var m = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
                m?.Invoke(target, args);
            }
        }
        public abstract void RemoveAllListeners();
        object ICloneableForCopy.CloneFor(Func<Object, Object> map)
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy.Reinit();
            copy.persistent = persistent.Select(p => (map(p.target), p.method)).ToList();
            return copy;
        }
        internal abstract void Reinit();
    }

    public class UnityEvent : UnityEventBase
    {
        List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public override void RemoveAllListeners() => listeners.Clear();
        public void Invoke()
        {
            InvokePersistent(Array.Empty<object>());
            foreach (var l in listeners.ToList()) l();
        }
        internal override void Reinit() { listeners = new List<UnityAction>(listeners); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public override void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T0 arg)
        {
            InvokePersistent(new object[] { arg });
            foreach (var l in listeners.ToList()) l(arg);
        }
        internal override void Reinit() { listeners = new List<UnityAction<T0>>(listeners); }
    }
}

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        /// <summary>
        /// offsetMin and offsetMax are plain stored values here; in Unity they are worked out from
        /// the anchors, anchoredPosition, sizeDelta and pivot, and setting them moves those, so
        /// here they stay independent of the other fields.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// Always sizeDelta placed about the pivot, e.g. sizeDelta 100×100 with pivot 0.5 gives
        /// (-50, -50, 100, 100); Unity also adds the parent's size times the anchor spread, so a
        /// stretched RectTransform gets a larger rect there than here.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
        public void SetSizeWithCurrentAnchors(RectTransform.Axis axis, float size)
        {
            // Writes the size straight into sizeDelta; Unity subtracts the parent's size times the
            // anchor spread first, so the two agree only when anchorMin equals anchorMax.
            var s = sizeDelta; if (axis == Axis.Horizontal) s.x = size; else s.y = size; sizeDelta = s;
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
        public enum Axis { Horizontal, Vertical }

        internal override void CopyTo(Transform other)
        {
            base.CopyTo(other);
            if (other is RectTransform r)
            {
                r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot;
                r.anchoredPosition = anchoredPosition; r.sizeDelta = sizeDelta; r.offsetMin = offsetMin; r.offsetMax = offsetMax;
            }
        }

        /// <summary>Where the rect sits on screen: anchors and pivot laid out inside the parent's
        /// rect (the screen for a root under a canvas), scaled by the canvas scaler.</summary>
        internal Rect ScreenRect()
        {
            Rect parentRect;
            var canvas = GetComponentInParent<Canvas>();
            float scale = canvas != null ? canvas.ScaleFactor : 1f;
            if (parent is RectTransform p && p.GetComponent<Canvas>() == null) parentRect = p.ScreenRect();
            else parentRect = new Rect(0f, 0f, Screen.width, Screen.height);
            var anchorPoint = new Vector2(parentRect.x + parentRect.width * anchorMin.x, parentRect.y + parentRect.height * anchorMin.y);
            var size = sizeDelta * scale;
            var s = localScale;
            size = new Vector2(size.x * s.x, size.y * s.y);
            var center = anchorPoint + anchoredPosition * scale - new Vector2(size.x * (pivot.x - 0.5f), size.y * (pivot.y - 0.5f));
            return new Rect(center.x - size.x / 2f, center.y - size.y / 2f, size.x, size.y);
        }
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and the test goes through ScreenRect, which reads only anchorMin;
        /// in Unity the camera maps the screen point into camera and world space canvases, where
        /// the answer can differ.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => rect != null && rect.ScreenRect().Contains(screenPoint);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam != null ? (Vector2)cam.WorldToScreenPoint(worldPoint) : (Vector2)worldPoint;
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Camera worldCamera { get; set; }
        public Canvas rootCanvas { get { Canvas c = this; for (var t = transform.parent; t != null; t = t.parent) { var p = t.GetComponent<Canvas>(); if (p != null) c = p; } return c; } }
        /// <summary>
        /// An empty body: Unity runs pending layout and canvas updates here, while in the stub
        /// nothing is ever laid out.
        /// </summary>
        public static void ForceUpdateCanvases() { }
        internal float ScaleFactor
        {
            get
            {
                var s = rootCanvas.GetComponent<UI.CanvasScaler>();
                if (s == null || s.uiScaleMode != UI.CanvasScaler.ScaleMode.ScaleWithScreenSize) return rootCanvas.scaleFactor;
                // Only the match-width-or-height blend is done, whatever screenMatchMode says;
                // Unity's Expand and Shrink rules are not. E.g. a 1600×1200 screen with the
                // 800×600 default gives exp(ln 2) = 2 for any match value.
                float w = Mathf.Log(Screen.width / s.referenceResolution.x), h = Mathf.Log(Screen.height / s.referenceResolution.y);
                return Mathf.Exp(Mathf.LerpUnclamped(w, h, s.matchWidthOrHeight));
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
    }

}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }

    public class GraphicRaycaster : Behaviour
    {
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;
        /// <summary>
        /// The preferred sizes are estimates with no font metrics, wrapping or rich text, unlike
        /// Unity: half the font size per character and 1.2 font sizes per line. E.g. "ab" at size
        /// 14 gives width 14 and height 16.8.
        /// </summary>
        public float preferredWidth => text.Length * fontSize * 0.5f;
        public float preferredHeight => fontSize * 1.2f * (text.Count(ch => ch == '\n') + 1);
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f,
        };
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public virtual void Select() { if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject); }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : Events.UnityEvent<bool> { }
        bool on;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public bool isOn { get => on; set { if (on == value) return; on = value; onValueChanged.Invoke(value); } }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : Events.UnityEvent<float> { }
        float v;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public float value
        {
            get => v;
            set
            {
                var nv = Mathf.Clamp(wholeNumbers ? Mathf.Round(value) : value, minValue, maxValue);
                if (nv == v) return;
                v = nv; onValueChanged.Invoke(nv);
            }
        }
        public void SetValueWithoutNotify(float value) => v = Mathf.Clamp(wholeNumbers ? Mathf.Round(value) : value, minValue, maxValue);
    }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public float verticalNormalizedPosition { get; set; } = 1f;
        public bool vertical { get; set; } = true;
        public bool horizontal { get; set; } = true;
    }

    public class LayoutElement : UIBehaviour
    {
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
    }
    public class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// An empty body: Unity queues a layout rebuild, here nothing is rebuilt.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector3 normal;
        public Vector4 tangent;
    }

    public class VertexHelper
    {
        readonly List<UIVertex> verts = new List<UIVertex>();
        readonly List<int> indices = new List<int>();
        public void GetUIVertexStream(List<UIVertex> stream) { stream.Clear(); stream.AddRange(indices.Select(i => verts[i])); }
        public void AddUIVertexTriangleStream(List<UIVertex> stream)
        {
            foreach (var v in stream) { indices.Add(verts.Count); verts.Add(v); }
        }
        public void Clear() { verts.Clear(); indices.Clear(); }
    }

    public interface IMeshModifier
    {
        void ModifyMesh(VertexHelper verts);
    }

    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        protected Graphic graphic => GetComponent<Graphic>();
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
        /// <summary>
        /// An empty body, so neither Shadow nor Outline adds the offset copies of the vertices that
        /// Unity's versions add.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }
    public class Outline : Shadow { }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
    }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public Vector2 position { get; set; }
        public InputButton button { get; set; }
        public PointerEventData(EventSystem eventSystem) { }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }

    public class EventSystem : UI.UIBehaviour
    {
        public static EventSystem current => Object.FindFirstObjectByType<EventSystem>();
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left = 513, Center = 514, Right = 516, TopLeft = 257, Top = 258, Midline = 4098, MidlineLeft = 4097, Capline = 8194 }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, UpperCase = 16 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Truncate = 3 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public TMP_FontAsset font { get; set; }
        public UnityEngine.Material fontSharedMaterial { get; set; }
        public float lineSpacing { get; set; }
        public UnityEngine.Vector4 margin { get; set; }
        public float preferredWidth => text.Length * fontSize * 0.5f;
        public float preferredHeight => fontSize * 1.2f * (text.Count(ch => ch == '\n') + 1);
    }

    public class TMP_Dropdown : UnityEngine.UI.Selectable
    {
        public class OptionData { public string text { get; set; } public OptionData(string text) { this.text = text; } }
        public class DropdownEvent : UnityEngine.Events.UnityEvent<int> { }
        int v;
        // a fresh list on ClearOptions, so a copied dropdown doesn't clear its original's options
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public TMP_Text captionText { get; set; }
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        /// <summary>
        /// Any int is kept and raises the event on a change; TMP_Dropdown clamps the value into the
        /// options' range, while here an out-of-range index only leaves the caption empty.
        /// </summary>
        public int value { get => v; set { if (v == value) return; v = value; RefreshShownValue(); onValueChanged.Invoke(value); } }
        public void SetValueWithoutNotify(int value) { v = value; RefreshShownValue(); }
        public void ClearOptions() { options = new List<OptionData>(); RefreshShownValue(); }
        public void AddOptions(List<string> texts) { foreach (var t in texts) options.Add(new OptionData(t)); RefreshShownValue(); }
        public void RefreshShownValue() { if (captionText != null) captionText.text = v >= 0 && v < options.Count ? options[v].text : ""; }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
