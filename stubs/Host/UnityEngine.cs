// Stand-in for the Unity engine: a plain object tree with only the members the plug-in calls.
// It renders nothing; components keep the values the code writes, so a run can read them back.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool _destroyed;
        public virtual string name { get; set; }
        public int GetInstanceID() => _id;

        /// <summary>Like the engine, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a._destroyed;
            bool bNull = ReferenceEquals(b, null) || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;
        public override int GetHashCode() => _id;

        /// <summary>
        /// Marks the object destroyed at once and detaches it, where Unity destroys at the end of
        /// the frame; child objects are not marked destroyed.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (ReferenceEquals(obj, null)) return;
            obj._destroyed = true;
            if (obj is GameObject go)
            {
                go.transform.SetParent(null);
                foreach (var c in go.Components) c._destroyed = true;
            }
        }

        /// <summary>Copies a GameObject with its components and children, named "(Clone)".</summary>
        public static GameObject Instantiate(GameObject original)
        {
            var copy = Clone(original, null);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static GameObject Clone(GameObject source, Transform parent)
        {
            var copy = new GameObject(source.name) { activeSelf = source.activeSelf };
            copy.transform.localScale = source.transform.localScale;
            copy.transform.position = source.transform.position;
            copy.transform.SetParent(parent);
            foreach (var c in source.Components)
            {
                if (c is Transform) continue;
                // A shallow copy: fields that point at other objects in the original hierarchy
                // still point there, where Unity redirects them to the copy, and the copy keeps
                // the source's instance id and hash code.
                var cc = (Component)c.MemberwiseCloneComponent();
                cc.gameObject = copy;
                copy.Components.Add(cc);
            }
            foreach (var child in source.transform.Children) Clone(child.gameObject, copy.transform);
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public GameObject gameObject => this;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
        }

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in Components)
                if (!c._destroyed && c is T t) return t;
            return null;
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) where T : class
        {
            if (!includeInactive && !activeSelf) return;
            foreach (var c in Components)
                if (!c._destroyed && c is T t) results.Add(t);
            foreach (var child in transform.Children) child.gameObject.GetComponentsInChildren(includeInactive, results);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name; set { if (gameObject != null) gameObject.name = value; } }
        public T GetComponent<T>() where T : class => gameObject?.GetComponent<T>();
        internal object MemberwiseCloneComponent() => MemberwiseClone();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        /// <summary>
        /// A plain stored value: moving a parent does not move its children, unlike Unity's world
        /// position, which follows the parent.
        /// </summary>
        public Vector3 position;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Transform parent { get; private set; }
        public int childCount => Children.Count;

        public void SetParent(Transform newParent)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }

        /// <summary>Finds a direct child by name.</summary>
        public Transform Find(string n)
        {
            foreach (var child in Children)
                if (child.gameObject.name == n && !child.gameObject._destroyed) return child;
            return null;
        }
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        /// <summary>
        /// Exact comparison, where Unity's operator treats vectors closer than a tiny distance as
        /// equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 other) => this == other;
        public override bool Equals(object obj) => obj is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();
        /// <summary>
        /// NextDouble never returns 1, while Unity's Random.value can return both 0 and 1.
        /// </summary>
        public static float value => (float)Source.NextDouble();
    }

    public class AudioSource : Behaviour
    {
        public float volume = 1f;
        public float minDistance = 1f;
        public float maxDistance = 500f;
    }

    public class Light : Behaviour
    {
        public float intensity = 1f;
        public float range = 10f;
    }

    public class TrailRenderer : Behaviour { }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    /// <summary>The modules are handles: setting a property writes straight into the system.</summary>
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MainModule
        {
            internal ParticleSystem System;
            public int maxParticles { get => System._maxParticles; set => System._maxParticles = value; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem System;
            public bool enabled { get => System._emissionEnabled; set => System._emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => System._rateOverTime; set => System._rateOverTime = value; }
        }

        public struct TrailModule
        {
            internal ParticleSystem System;
            public bool enabled { get => System._trailsEnabled; set => System._trailsEnabled = value; }
        }

        public struct LightsModule
        {
            internal ParticleSystem System;
            public bool enabled { get => System._lightsEnabled; set => System._lightsEnabled = value; }
        }

        internal int _maxParticles = 1000;
        internal bool _emissionEnabled = true;
        internal MinMaxCurve _rateOverTime = 10f;
        internal bool _trailsEnabled;
        internal bool _lightsEnabled;
        public bool isPlaying { get; private set; } = true;
        /// <summary>
        /// Nothing emits or ages particles: the count starts at 1 and only drops to 0 when Stop is
        /// called with StopEmittingAndClear.
        /// </summary>
        public int particleCount { get; private set; } = 1;

        public MainModule main => new MainModule { System = this };
        public EmissionModule emission => new EmissionModule { System = this };
        public TrailModule trails => new TrailModule { System = this };
        public LightsModule lights => new LightsModule { System = this };

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }
    }
}
