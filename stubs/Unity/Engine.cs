// Stand-in for Unity's player loop: keeps the live GameObjects, sends the MonoBehaviour messages
// in Unity's order (Awake and OnEnable at AddComponent, Start before the first Update, then
// FixedUpdate, Update, coroutines, LateUpdate, OnGUI; OnDisable/OnDestroy), runs coroutines and
// advances Time. A host (the example or a test) calls Engine.Step or Engine.Run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Step advances Time, then starts any behaviour that has not started yet and sends
    /// FixedUpdate, Update, LateUpdate and OnGUI in that order. Between these phases it resumes
    /// coroutines according to what each one is waiting on. Message methods are found by
    /// reflection, searching up the base types, and the result is cached per type, misses included.
    /// Delayed destroys and end-of-frame input are settled at the end of each Step, and Reset
    /// clears every list and the clock.
    /// </summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// This follows only the simulated clock that Engine.Step advances, unlike Unity, where it
        /// reads wall-clock time since launch.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal object Waiting;
        internal bool Done;
    }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.unscaledTime + time; }
        public override bool keepWaiting => Time.unscaledTime < until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public static class Engine
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static IEnumerable<GameObject> Objects => objects.Where(o => !o.destroyed).ToList();
        internal static void Register(GameObject go) => objects.Add(go);
        internal static void Unregister(GameObject go) => objects.Remove(go);

        /// <summary>Every live object (including inactive ones) of the given type.</summary>
        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (var go in Objects)
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) { yield return go; continue; }
                foreach (var c in go.components.ToList())
                    if (!c.destroyed && type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled)) yield return c;
            }
        }

        internal static object Send(Behaviour b, string message)
        {
            var type = b.GetType();
            if (!messages.TryGetValue((type, message), out var m))
            {
                for (var t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            if (m == null) return null;
            try
            {
                var result = m.Invoke(b, null);
                if (result is IEnumerator routine && b is MonoBehaviour mb) mb.StartCoroutine(routine);
                return result;
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        internal static void Awaken(Behaviour b)
        {
            if (b.awoken || b.destroyed) return;
            b.awoken = true;
            Send(b, "Awake");
        }

        internal static void Enable(Behaviour b)
        {
            if (b.destroyed || b.enabledCalled) return;
            b.enabledCalled = true;
            Send(b, "OnEnable");
        }

        internal static void Disable(Behaviour b, bool inactive)
        {
            if (b.enabledCalled)
            {
                b.enabledCalled = false;
                Send(b, "OnDisable");
            }
            if (inactive && b is MonoBehaviour mb) StopCoroutines(mb);
        }

        static IEnumerable<Behaviour> Live()
            => Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<Behaviour>().ToList())
                .Where(b => b.enabled && b.awoken && !b.destroyed).ToList();

        static void Each(string message)
        {
            foreach (var b in Live())
                if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy) Send(b, message);
        }

        /// <summary>One frame of dt unscaled seconds.</summary>
        public static void Step(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.fixedTime = Time.time;

            foreach (var b in Live())
                if (!b.started && !b.destroyed) { b.started = true; Send(b, "Start"); }
            // FixedUpdate runs exactly once per Step whatever dt and fixedDeltaTime are, and
            // fixedTime simply equals time. Unity runs FixedUpdate zero or more times per frame so
            // that fixedTime advances in fixedDeltaTime steps.
            Each("FixedUpdate");
            RunCoroutines(typeof(WaitForFixedUpdate));
            Each("Update");
            RunCoroutines(null);
            Each("LateUpdate");
            var main = Camera.main;
            if (main != null) Rendering.RenderPipelineManager.RenderCamera(main);
            GUI.BeginPass();
            // OnGUI is sent once per Step with no separate Layout or input events; Unity calls
            // OnGUI several times per frame, once for each GUI event.
            Each("OnGUI");
            GUI.EndPass();
            RunCoroutines(typeof(WaitForEndOfFrame));
            FlushDestroy();
            UnityEngine.InputSystem.InputSystem.EndFrame();
        }

        /// <summary>Runs frames of 1/fps seconds until the given seconds have passed.</summary>
        public static void Run(float seconds, int fps = 30)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds * fps));
            for (int i = 0; i < frames; i++) Step(1f / fps);
        }

        /// <summary>Destroys every object and sets the clock back to zero.</summary>
        public static void Reset()
        {
            foreach (var go in objects.ToList()) go.DestroyNow();
            objects.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            Time.time = Time.unscaledTime = Time.fixedTime = 0f;
            Time.timeScale = 1f;
        }

        internal static void ScheduleDestroy(Object obj, float delay) => pendingDestroy.Add((obj, Time.time + delay));

        static void FlushDestroy()
        {
            foreach (var p in pendingDestroy.ToList())
            {
                if (p.at > Time.time) continue;
                pendingDestroy.Remove(p);
                if (p.obj) p.obj.DestroyNow();
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { Owner = owner, Routine = routine };
            if (routine == null) { co.Done = true; return co; }
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co) { if (co != null) { co.Done = true; coroutines.Remove(co); } }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in coroutines.Where(c => c.Owner == (object)owner && c.Routine == routine).ToList()) StopCoroutine(co);
        }
        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var co in coroutines.Where(c => ReferenceEquals(c.Owner, owner)).ToList()) StopCoroutine(co);
        }

        static bool Ready(object waiting, Type phase)
        {
            switch (waiting)
            {
                case null: return phase == null;
                case WaitForEndOfFrame _: return phase == typeof(WaitForEndOfFrame);
                case WaitForFixedUpdate _: return phase == typeof(WaitForFixedUpdate);
                case Coroutine inner: return inner.Done && phase == null;
                case IEnumerator e: return phase == null && !e.MoveNext();
                default: return phase == null;
            }
        }

        static void RunCoroutines(Type phase)
        {
            foreach (var co in coroutines.ToList())
            {
                if (co.Done) continue;
                if (!co.Owner || co.Owner.gameObject == null || !co.Owner.gameObject.activeInHierarchy) { StopCoroutine(co); continue; }
                if (co.Waiting is TimedWait tw) { if (phase == null && Time.time >= tw.Until) Advance(co); continue; }
                if (Ready(co.Waiting, phase)) Advance(co);
            }
        }

        sealed class TimedWait { public float Until; }

        static void Advance(Coroutine co)
        {
            bool more;
            try { more = co.Routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more) { co.Done = true; coroutines.Remove(co); return; }
            var current = co.Routine.Current;
            if (current is WaitForSeconds w) current = new TimedWait { Until = Time.time + w.Seconds };
            if (current is IEnumerator nested && !(current is CustomYieldInstruction)) current = StartCoroutine(co.Owner, nested);
            co.Waiting = current;
        }

        internal static IEnumerator InvokeLater(MonoBehaviour owner, string method, float delay)
        {
            yield return new WaitForSeconds(delay);
            owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(owner, null);
        }

        /// <summary>Object.Instantiate: a deep copy of a GameObject's hierarchy (references inside
        /// the copied hierarchy point at the copies), or a memberwise copy of any other Object.</summary>
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (original is Component comp && !(original is Transform))
                return ((GameObject)Clone(comp.gameObject, parent, worldPositionStays)).GetComponent(comp.GetType());
            if (original is Transform tr) return ((GameObject)Clone(tr.gameObject, parent, worldPositionStays)).transform;
            if (!(original is GameObject source)) return CopyObject(original);

            var map = new Dictionary<Object, Object>();
            var copy = CopyHierarchy(source, map);
            copy.name = source.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            foreach (var t in copy.transform.SelfAndDescendants().ToList())
                if (t.gameObject.activeInHierarchy)
                    foreach (var b in t.gameObject.components.OfType<Behaviour>().ToList()) { Awaken(b); if (b.enabled) Enable(b); }
            return copy;
        }

        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Instantiating an Object that is not a GameObject gives a memberwise copy that shares its
        /// reference-type fields with the original, whereas Unity copies the object's serialized
        /// fields.
        /// </summary>
        static Object CopyObject(Object original)
        {
            var copy = (Object)memberwise.Invoke(original, null);
            copy.Renew();
            return copy;
        }

        static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.SetActive(false);
            go.layer = source.layer; go.tag = source.tag;
            map[source] = go; map[source.transform] = go.transform;
            source.transform.CopyTo(go.transform);
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var cc = (Component)memberwise.Invoke(c, null);
                cc.Renew();
                cc.Attach(go);
                if (cc is Behaviour b) { b.awoken = b.started = b.enabledCalled = false; }
                go.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.Children.ToList())
            {
                var cc = CopyHierarchy(child.gameObject, map);
                cc.transform.SetParent(go.transform, false);
                child.CopyTo(cc.transform);
            }
            if (source.activeSelf) go.SetActiveSilently();
            return go;
        }

        /// <summary>
        /// Only fields typed as Object, and values implementing ICloneableForCopy, are pointed at
        /// the copies. Lists or arrays of Objects stay shared with the original, whereas Unity's
        /// Instantiate copies serialized collections and remaps the references inside them.
        /// </summary>
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Object).IsAssignableFrom(f.FieldType))
                    {
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
                    }
                    else if (f.FieldType.IsValueType || f.FieldType == typeof(string)) continue;
                    else if (f.GetValue(c) is ICloneableForCopy cl) f.SetValue(c, cl.CloneFor(mapped => map.TryGetValue(mapped, out var m) ? m : mapped));
                }
        }
    }

    /// <summary>A field value that a copied hierarchy must not share with its original (event lists).</summary>
    internal interface ICloneableForCopy
    {
        object CloneFor(Func<Object, Object> map);
    }
}
