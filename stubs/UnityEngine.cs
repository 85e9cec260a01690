// Stand-in for the Unity engine: objects, components and transforms with real hierarchy
// math, Instantiate as a deep copy, and the host's frame loop. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine.UI { internal class Namespace { } }

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var go = Instantiate(original, null, false);
            go.transform.position = position;
            go.transform.rotation = rotation;
            return go;
        }

        // A deep copy of the hierarchy: references into it are pointed at the copies, then each copy wakes.
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            var copy = Copy(original, map);
            foreach (var c in map.Values.OfType<Component>())
                for (var type = c.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
                        else if (f.GetValue(c) is Object[] items)
                        {
                            var a = (Object[])items.Clone();
                            for (int i = 0; i < a.Length; i++) if (a[i] is not null && map.TryGetValue(a[i], out var m)) a[i] = m;
                            f.SetValue(c, a);
                        }
            copy.transform.parent = null;
            copy.transform.SetParent(parent, worldPositionStays);
            foreach (var c in copy.GetComponentsInChildren<Component>(true)) MonoBehaviour.Send(c, "Awake");
            return copy;
        }

        static GameObject Copy(GameObject src, Dictionary<Object, Object> map)
        {
            var go = (GameObject)src.MemberwiseClone();
            map[src] = go;
            // Each copy is a memberwise clone, so fields holding lists or other references that
            // are not Objects stay shared with the original, whereas Unity copies serialized
            // fields by value.
            go.components = src.components.Select(c => { var k = (Component)c.MemberwiseClone(); k.gameObject = go; map[c] = k; return k; }).ToList();
            go.transform.children = src.transform.children.Select(t => Copy(t.gameObject, map).transform).ToList();
            return go;
        }

        // A game object leaves its parent; a component leaves its game object.
        public static void DestroyImmediate(Object obj)
        {
            // Only this object is marked destroyed: its components and children stay alive and no
            // OnDestroy is sent, whereas Unity destroys the whole hierarchy and calls OnDestroy.
            obj.destroyed = true;
            if (obj is GameObject go) go.transform.SetParent(null, false);
            else if (obj is Component c) c.gameObject.components.Remove(c);
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        public int layer;
        public override string name { get; set; }
        public Transform transform => (Transform)components[0];
        public GameObject(string name = "GameObject", params Type[] types)
        {
            this.name = name;
            // RectTransform is the only one of the given types that counts here, and only as the
            // first component; the others are ignored, whereas Unity adds each one.
            components.Add(types.Contains(typeof(RectTransform)) ? new RectTransform { gameObject = this } : new Transform { gameObject = this });
        }
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            return MonoBehaviour.Send(c, "Awake");
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = gameObject.components.OfType<T>().ToList();
            foreach (var child in transform.children) found.AddRange(child.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is T found) return found;
            return default;
        }
    }

    public class MonoBehaviour : Component
    {
        // Calls a message method (Awake, Update, OnDestroy) as the engine does.
        internal static T Send<T>(T c, string message) where T : Component
        {
            c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(c, null);
            return c;
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        public Transform parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            get => parent != null ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent != null ? parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parent != null ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent != null ? Quaternion.Inverse(parent.rotation) * value : value;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var (pos, rot) = (position, rotation);
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays) (position, rotation) = (pos, rot);
        }
        public Vector3 TransformPoint(Vector3 p)
        {
            var v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent != null ? parent.TransformPoint(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 p) =>
            Vector3.Scale(Quaternion.Inverse(localRotation) * ((parent != null ? parent.InverseTransformPoint(p) : p) - localPosition), localScale.Inverse());
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta, anchorMin, anchorMax, pivot, anchoredPosition;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) => (this.x, this.y) = (x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public float this[int i] => i == 0 ? x : i == 1 ? y : z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => From(a.N + b.N);
        public static Vector3 operator -(Vector3 a, Vector3 b) => From(a.N - b.N);
        public static Vector3 operator *(Vector3 a, float d) => From(a.N * d);
        public static Vector3 Scale(Vector3 a, Vector3 b) => From(a.N * b.N);
        internal Vector3 Inverse() => new Vector3(1f / x, 1f / y, 1f / z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).N.Length();
        internal N.Vector3 N => new N.Vector3(x, y, z);
        internal static Vector3 From(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Vector4 { public static Vector4 zero => default; }

    public struct Quaternion
    {
        N.Quaternion q;
        Quaternion(N.Quaternion q) { this.q = q; }
        public static Quaternion identity => new Quaternion(N.Quaternion.Identity);
        public static Quaternion Inverse(Quaternion r) => new Quaternion(N.Quaternion.Inverse(r.q));
        public static Quaternion AngleAxis(float angle, Vector3 axis) => new Quaternion(N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis.N), angle * Mathf.Deg2Rad));
        // Rotated about z, then x, then y, as Unity does.
        public static Quaternion Euler(float x, float y, float z) => new Quaternion(N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            var (f, t) = (N.Vector3.Normalize(from.N), N.Vector3.Normalize(to.N));
            var axis = N.Vector3.Cross(f, t);
            // When the two directions are opposite, the cross product is also near zero, so this
            // stub returns identity where Unity returns a half turn.
            return axis.Length() < 1e-6f ? identity
                : new Quaternion(N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis), MathF.Acos(Math.Clamp(N.Vector3.Dot(f, t), -1f, 1f))));
        }
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var z = N.Vector3.Normalize(forward.N);
            var x = N.Vector3.Normalize(N.Vector3.Cross(upwards.N, z));
            var y = N.Vector3.Cross(z, x);
            return new Quaternion(N.Quaternion.CreateFromRotationMatrix(new N.Matrix4x4(x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1)));
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.q * b.q);
        public static Vector3 operator *(Quaternion r, Vector3 v) => Vector3.From(N.Vector3.Transform(v.N, r.q));
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
    }

    public struct Color32
    {
        readonly Color color;
        public Color32(byte r, byte g, byte b, byte a) => color = new Color(r / 255f, g / 255f, b / 255f, a / 255f);
        public static implicit operator Color(Color32 c) => c.color;
    }

    public static class ColorUtility
    {
        static int Byte(float v) => Math.Clamp((int)MathF.Round(v * 255f), 0, 255);
        public static string ToHtmlStringRGB(Color c) => $"{Byte(c.r):X2}{Byte(c.g):X2}{Byte(c.b):X2}";
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static float Round(float v) => MathF.Round(v);
    }

    public static class Time
    {
        public static float time;

        // The host's frame: time moves on, then the given behaviours' Update runs.
        public static void Step(float seconds, params Component[] behaviours)
        {
            time += seconds;
            // Only the behaviours passed in get Update, whereas Unity calls it on every enabled
            // behaviour each frame.
            foreach (var b in behaviours) MonoBehaviour.Send(b, "Update");
        }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) => (this.center, extents) = (center, size * 0.5f);
        public Vector3 size => extents * 2f;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 p)
        {
            var (lo, hi) = (N.Vector3.Min((center - extents).N, p.N), N.Vector3.Max(max.N, p.N));
            (center, extents) = (Vector3.From((lo + hi) / 2f), Vector3.From((hi - lo) / 2f));
        }
    }

    public class Mesh : Object { public Bounds bounds; }
    public class Material : Object { public Shader shader; public int renderQueue; }
    public class Shader : Object { }
    public class Sprite : Object { }
    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        // Seen while it lies in front of the main camera.
        public bool isVisible => Camera.main != null && N.Vector3.Dot((Camera.main.transform.rotation * Vector3.forward).N, (transform.position - Camera.main.transform.position).N) > 0f;
    }
    public class MeshRenderer : Renderer { }
    public class Collider : Component { }
    public class BoxCollider : Collider { public Vector3 center, size; }
    public class LODGroup : Component { }
    public class Canvas : Component { }
    public class Camera : Component
    {
        public static Camera main;
        /// <summary>
        /// In this stub Camera.main is whichever camera woke last; Unity returns the first enabled
        /// camera tagged MainCamera.
        /// </summary>
        void Awake() => main = this;
    }
}
