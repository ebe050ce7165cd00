// Stand-in for the Unity engine's object model: Object (destroyed instances compare equal to
// null), GameObject, Component, Behaviour, MonoBehaviour and Transform, with a plain hierarchy.
// The player loop that drives them is in Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Mimics Unity's object model in memory. Object keeps a destroyed flag, so a dead object
    /// compares equal to null. GameObject owns a component list with its Transform first. Changes
    /// to activation or parent run Behaviour callbacks through Engine.
    /// </summary>
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum HideFlags { None = 0, HideAndDontSave = 61, DontSave = 52 }

    public class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        internal void Renew() { id = ++nextId; destroyed = false; }
        string nameValue = "";
        public virtual string name { get => nameValue; set => nameValue = value; }
        public HideFlags hideFlags { get; set; }

        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override string ToString() => name + " (" + GetType().Name + ")";

        static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aa = Alive(a), bb = Alive(b);
            if (!aa || !bb) return aa == bb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            Engine.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) obj.DestroyNow(); }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.scene = SceneManager.DontDestroyOnLoadScene;
        }

        internal virtual void DestroyNow() { destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)Engine.Clone(original, null, false);
            var tr = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            tr?.SetPositionAndRotation(position, rotation);
            return copy;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        /// <summary>
        /// sortMode is ignored here, so results come in whatever order Engine.FindAll gives. Unity
        /// sorts them by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
            => Engine.FindAll(typeof(T), inactive == FindObjectsInactive.Include).Cast<T>().ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfValue = true;
        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Scene scene { get; internal set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            transform = components.Any(t => typeof(RectTransform).IsAssignableFrom(t)) ? new RectTransform() : new Transform();
            transform.Attach(this);
            this.components.Add(transform);
            Engine.Register(this);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public GameObject gameObject => this;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;
        internal void SetActiveSilently() => activeSelfValue = true;

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            var before = AllBelow().Where(g => g.activeInHierarchy).ToList();
            activeSelfValue = value;
            foreach (var g in AllBelow()) g.ActiveChanged(before.Contains(g));
        }

        IEnumerable<GameObject> AllBelow() => transform.SelfAndDescendants().Select(t => t.gameObject);

        void ActiveChanged(bool wasActive)
        {
            bool now = activeInHierarchy;
            if (wasActive == now) return;
            foreach (var b in components.OfType<Behaviour>().ToList())
            {
                if (now) { Engine.Awaken(b); if (b.enabled) Engine.Enable(b); }
                else if (b.enabled && b.awoken) Engine.Disable(b, true);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return null;
            // UI components live on a RectTransform, as Unity's RequireComponent makes it.
            if (!(transform is RectTransform) && (typeof(Canvas).IsAssignableFrom(type) || typeof(UI.UIBehaviour).IsAssignableFrom(type)))
            {
                var rect = new RectTransform();
                rect.Attach(this);
                transform.ReplaceWith(rect);
                components[components.IndexOf(transform)] = rect;
                transform = rect;
            }
            // Only the UI case above adds a required component. RequireComponent attributes on
            // other types are not read here, while Unity adds the components they name.
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            if (c is Behaviour b && activeInHierarchy) { Engine.Awaken(b); if (b.enabled && !b.destroyed) Engine.Enable(b); }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && !o); }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => transform.SelfAndDescendants().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
            => transform.SelfAndDescendants().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components.Where(c => !c.destroyed && type.IsInstanceOfType(c))).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            // includeInactive is ignored here, so every ancestor is searched whatever its active
            // state. Unity by default skips components on inactive GameObjects.
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// Only exact names match here, while Unity also reads a name containing '/' as a hierarchy
        /// path.
        /// </summary>
        public static GameObject Find(string name) => Engine.Objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // A Cylinder falls to the default and gets a BoxCollider here, unlike Unity, which
            // gives its cylinder primitive a CapsuleCollider.
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane: case PrimitiveType.Quad: go.AddComponent<MeshCollider>().sharedMesh = filter.sharedMesh; break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            destroyed = true;
            foreach (var c in components.ToList()) if (!(c is Transform)) c.DestroyNow();
            transform.SetParent(null);
            transform.destroyed = true;
            Engine.Unregister(this);
        }
    }

    public class Component : Object
    {
        GameObject owner;
        internal void Attach(GameObject go) { owner = go; }
        public override string name { get => owner?.name ?? ""; set { if (owner != null) owner.name = value; } }
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string t) => owner.tag == t;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => owner.GetComponentInChildren(type, includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => owner.GetComponentsInChildren(type, includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform) { owner.DestroyNow(); return; }
            if (this is Behaviour b) Engine.Disable(b, true);
            if (this is MonoBehaviour mb && mb.awoken) Engine.Send(mb, "OnDestroy");
            destroyed = true;
            owner.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        internal bool awoken, started, enabledCalled;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (destroyed || gameObject == null || !gameObject.activeInHierarchy) return;
                if (value) Engine.Enable(this); else Engine.Disable(this, false);
            }
        }
        public bool isActiveAndEnabled => enabledValue && !destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);
        public void StopCoroutine(IEnumerator routine) => Engine.StopCoroutine(this, routine);
        public void Invoke(string methodName, float time) => StartCoroutine(Engine.InvokeLater(this, methodName, time));
    }

    public class Transform : Component, IEnumerable
    {
        Transform parentValue;
        readonly List<Transform> children = new List<Transform>();
        Vector3 localPositionValue;
        Quaternion localRotationValue = Quaternion.identity;
        Vector3 localScaleValue = Vector3.one;

        internal IReadOnlyList<Transform> Children => children;
        internal virtual void CopyTo(Transform other)
        {
            other.localPositionValue = localPositionValue; other.localRotationValue = localRotationValue; other.localScaleValue = localScaleValue;
        }
        internal IEnumerable<Transform> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in children.ToList())
                foreach (var d in c.SelfAndDescendants()) yield return d;
        }

        public Transform parent { get => parentValue; set => SetParent(value); }
        internal void ReplaceWith(Transform other)
        {
            CopyTo(other);
            other.parentValue = parentValue;
            if (parentValue != null) parentValue.children[parentValue.children.IndexOf(this)] = other;
            foreach (var c in children) { c.parentValue = other; other.children.Add(c); }
            children.Clear();
            parentValue = null;
            destroyed = true;
        }
        public Transform root => parentValue == null ? this : parentValue.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public Transform Find(string n)
        {
            var parts = n.Split('/');
            var t = this;
            foreach (var p in parts)
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == p);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentValue) if (t == p) return true;
            return false;
        }
        public int GetSiblingIndex() => parentValue == null ? 0 : parentValue.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (parentValue == null) return;
            var list = parentValue.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentValue) return;
            bool wasActive = gameObject != null && gameObject.activeInHierarchy;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            parentValue?.children.Remove(this);
            parentValue = p;
            p?.children.Add(this);
            if (p != null && gameObject != null) gameObject.scene = p.gameObject.scene;
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScaleValue = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (gameObject != null && wasActive != gameObject.activeInHierarchy)
            {
                // the same path as SetActive: toggle twice to run OnEnable/OnDisable
                bool self = gameObject.activeSelf;
                gameObject.SetActive(!self); gameObject.SetActive(self);
            }
        }
        static float Div(float a, float b) => Mathf.Approximately(b, 0f) ? a : a / b;

        public Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
        public Quaternion localRotation { get => localRotationValue; set => localRotationValue = value.normalized; }
        public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }

        public Matrix4x4 localToWorldMatrix
            => (parentValue == null ? Matrix4x4.identity : parentValue.localToWorldMatrix) * Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentValue == null ? localPositionValue : parentValue.TransformPoint(localPositionValue);
            set => localPositionValue = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentValue == null ? localRotationValue : parentValue.rotation * localRotationValue;
            set => localRotationValue = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale
        {
            get
            {
                // Scale is multiplied per axis and rotation between parent and child is ignored.
                // Under a rotated parent with non-uniform scale, the result therefore differs from
                // Unity's lossyScale.
                var ps = parentValue == null ? Vector3.one : parentValue.lossyScale;
                return Vector3.Scale(ps, localScaleValue);
            }
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public void Translate(Vector3 t) => position += rotation * t;
        public void Rotate(Vector3 euler) => localRotation = localRotationValue * Quaternion.Euler(euler);
        public void Rotate(Vector3 axis, float angle) => localRotation = localRotationValue * Quaternion.AngleAxis(angle, axis);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 up)
        {
            var d = target - position;
            if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, up);
        }
        public void LookAt(Transform target) => LookAt(target.position);
    }
}
