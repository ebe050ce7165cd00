// Stand-in for the Universal Render Pipeline's post-processing volumes as data (Volume,
// VolumeProfile, the overrides the mod sets), the render pipeline's camera callbacks, and the
// Unity.Collections / Unity.Mathematics containers the mod reaches.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        /// <summary>The stand-in's way to render one camera: runs both callbacks around nothing.</summary>
        public static void RenderCamera(Camera cam)
        {
            beginCameraRendering?.Invoke(default, cam);
            endCameraRendering?.Invoke(default, cam);
        }
    }

    public class VolumeParameter<T>
    {
        public T value { get; set; }
        public bool overrideState { get; set; }
        public VolumeParameter(T value = default, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
    }
    /// <summary>
    /// These keep any value: URP's ClampedFloatParameter and MinFloatParameter take bounds and
    /// clamp what is set, while here no bounds exist and nothing is clamped.
    /// </summary>
    public class ClampedFloatParameter : VolumeParameter<float> { public ClampedFloatParameter(float v = 0f) : base(v) { } }
    public class MinFloatParameter : VolumeParameter<float> { public MinFloatParameter(float v = 0f) : base(v) { } }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float v = 0f) : base(v) { } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color v) : base(v) { } }
    public class Vector2Parameter : VolumeParameter<Vector2> { public Vector2Parameter(Vector2 v) : base(v) { } }
    public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool v = false) : base(v) { } }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new List<VolumeComponent>();
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            // The overrides argument is ignored and a second component of the same type is simply
            // added; in Unity, true turns on every parameter's override, and adding a type already
            // present throws.
            var c = new T();
            components.Add(c);
            return c;
        }
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }
    }

    public class Volume : Behaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
        /// <summary>
        /// Both names reach the same profile. Unity's profile getter makes and keeps a copy of the
        /// shared profile, so changes through it leave the shared asset alone; here they change it.
        /// </summary>
        public VolumeProfile profile { get => sharedProfile; set => sharedProfile = value; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum DepthOfFieldMode { Off, Gaussian, Bokeh }
    public class DepthOfFieldModeParameter : VolumeParameter<DepthOfFieldMode> { }

    public class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure { get; } = new FloatParameter();
        public ClampedFloatParameter contrast { get; } = new ClampedFloatParameter();
        public ColorParameter colorFilter { get; } = new ColorParameter(Color.white);
        public ClampedFloatParameter hueShift { get; } = new ClampedFloatParameter();
        public ClampedFloatParameter saturation { get; } = new ClampedFloatParameter();
    }
    public class LensDistortion : VolumeComponent
    {
        public ClampedFloatParameter intensity { get; } = new ClampedFloatParameter();
        public ClampedFloatParameter xMultiplier { get; } = new ClampedFloatParameter(1f);
        public ClampedFloatParameter yMultiplier { get; } = new ClampedFloatParameter(1f);
        public Vector2Parameter center { get; } = new Vector2Parameter(new Vector2(0.5f, 0.5f));
        public ClampedFloatParameter scale { get; } = new ClampedFloatParameter(1f);
    }
    public class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity { get; } = new ClampedFloatParameter();
    }
    public class PaniniProjection : VolumeComponent
    {
        public ClampedFloatParameter distance { get; } = new ClampedFloatParameter();
        public ClampedFloatParameter cropToFit { get; } = new ClampedFloatParameter(1f);
    }
    public class DepthOfField : VolumeComponent
    {
        public DepthOfFieldModeParameter mode { get; } = new DepthOfFieldModeParameter();
        public MinFloatParameter gaussianStart { get; } = new MinFloatParameter(10f);
        public MinFloatParameter gaussianEnd { get; } = new MinFloatParameter(30f);
        public ClampedFloatParameter gaussianMaxRadius { get; } = new ClampedFloatParameter(1f);
        public BoolParameter highQualitySampling { get; } = new BoolParameter();
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    /// <summary>A handle: copies share the same list, as the native container does.</summary>
    public struct NativeList<T> : IDisposable where T : unmanaged
    {
        List<T> items;
        public NativeList(int initialCapacity, Allocator allocator) { items = new List<T>(initialCapacity); }
        public bool IsCreated => items != null;
        public int Length => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(in T value) => items.Add(value);
        public void RemoveAtSwapBack(int index) { items[index] = items[items.Count - 1]; items.RemoveAt(items.Count - 1); }
        public void Clear() => items.Clear();
        public void Dispose() { items = null; }
    }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] items;
        public NativeArray(int length, Allocator allocator) { items = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { items = (T[])array.Clone(); }
        public bool IsCreated => items != null;
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Dispose() { items = null; }
    }

    public struct NativeHashMap<TKey, TValue> : IDisposable where TKey : unmanaged, IEquatable<TKey> where TValue : unmanaged
    {
        Dictionary<TKey, TValue> items;
        public NativeHashMap(int capacity, Allocator allocator) { items = new Dictionary<TKey, TValue>(capacity); }
        public bool IsCreated => items != null;
        public bool TryGetValue(TKey key, out TValue value) => items.TryGetValue(key, out value);
        public bool TryAdd(TKey key, TValue value) => items.TryAdd(key, value);
        public void Dispose() { items = null; }
    }
}

namespace Unity.Mathematics
{
    public struct float2 { public float x, y; public float2(float x, float y) { this.x = x; this.y = y; } }
    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public override string ToString() => "float3(" + x + ", " + y + ", " + z + ")";
    }
    public struct int2 : IEquatable<int2>
    {
        public int x, y;
        public int2(int x, int y) { this.x = x; this.y = y; }
        public bool Equals(int2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is int2 i && Equals(i);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => "int2(" + x + ", " + y + ")";
    }
}
