// Stand-in for Unity (namespace UnityEngine): not the engine, only the members that the plug-in and
// the game stand-in call. Objects, components and the transform hierarchy are kept for real, the
// vector maths hands on to System.Numerics, and Engine.Frame plays the engine's loop (Awake when a
// behaviour is added, Update each frame, OnDestroy when it is destroyed). Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public enum KeyCode { None = 0, G = 103, I = 105, LeftAlt = 308 }
    public enum Space { World, Self }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        internal N.Vector3 Num => new N.Vector3(x, y, z);
        internal static Vector3 From(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
        public float magnitude => Num.Length();
        public float sqrMagnitude => Num.LengthSquared();
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => From(N.Vector3.Cross(a.Num, b.Num));
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Reflect(Vector3 v, Vector3 n) => v - 2f * Dot(v, n) * n;
        public static Vector3 Min(Vector3 a, Vector3 b) => From(N.Vector3.Min(a.Num, b.Num));
        public static Vector3 Max(Vector3 a, Vector3 b) => From(N.Vector3.Max(a.Num, b.Num));
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        internal N.Quaternion q;
        internal Quaternion(N.Quaternion q) { this.q = q; }
        public static Quaternion identity => new Quaternion(N.Quaternion.Identity);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.q * b.q);
        public static Vector3 operator *(Quaternion a, Vector3 v) => Vector3.From(N.Vector3.Transform(v.Num, a.q));
        public static Quaternion AngleAxis(float angle, Vector3 axis) =>
            new Quaternion(N.Quaternion.CreateFromAxisAngle(axis.normalized.Num, angle * MathF.PI / 180f));
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            var z = forward.normalized;
            var x = Vector3.Cross(up, z).normalized;
            var y = Vector3.Cross(z, x);
            var m = new N.Matrix4x4(x.x, x.y, x.z, 0, y.x, y.y, y.z, 0, z.x, z.y, z.z, 0, 0, 0, 0, 1);
            return new Quaternion(N.Quaternion.Normalize(N.Quaternion.CreateFromRotationMatrix(m)));
        }
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            from = from.normalized; to = to.normalized;
            var axis = Vector3.Cross(from, to);
            float angle = MathF.Atan2(axis.magnitude, Vector3.Dot(from, to)) * 180f / MathF.PI;
            if (axis.sqrMagnitude < 1e-10f)
                axis = Vector3.Cross(from, Mathf.Abs(from.x) < 0.9f ? Vector3.right : Vector3.up);
            return AngleAxis(angle, axis);
        }
        public Quaternion inverse => new Quaternion(N.Quaternion.Inverse(q));
        public override string ToString() => $"({q.X:0.00}, {q.Y:0.00}, {q.Z:0.00}, {q.W:0.00})";
    }

    /// <summary>Unity's column-vector convention over System.Numerics' row vectors.</summary>
    public struct Matrix4x4
    {
        internal N.Matrix4x4 m;
        internal Matrix4x4(N.Matrix4x4 m) { this.m = m; }
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4(b.m * a.m);
        public Vector3 MultiplyPoint3x4(Vector3 p) => Vector3.From(N.Vector3.Transform(p.Num, m));
        public Vector3 MultiplyVector(Vector3 v) => Vector3.From(N.Vector3.TransformNormal(v.Num, m));
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size / 2f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        private void SetMinMax(Vector3 lo, Vector3 hi) { extents = (hi - lo) / 2f; center = lo + extents; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float a) => Math.Abs(a);
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public static class Time
    {
        public static float time;
    }

    public class Object
    {
        public string name;
        internal bool destroyed;
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static void Destroy(Object o)
        {
            // Given a component, this stub destroys its whole GameObject together with the
            // children, at once, and OnDestroy runs right away. Unity's Destroy removes only the
            // component when given one, and it waits until the end of the frame.
            if (o is Component component) o = component.gameObject;
            if (o is not GameObject go || go.destroyed) return;
            foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
            go.transform.SetParent(null, false);
            foreach (var b in go.components.OfType<MonoBehaviour>()) { Engine.Call(b, "OnDestroy"); Engine.Live.Remove(b); }
            foreach (var c in go.components) c.destroyed = true;
            go.destroyed = true;
        }

        /// <summary>A deep copy of the object and its children, put under parent.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name);
            var t = copy.transform;
            t.localPosition = original.transform.localPosition;
            t.localRotation = original.transform.localRotation;
            t.localScale = original.transform.localScale;
            t.SetParent(parent, false);
            foreach (var c in original.components.Where(c => c is not Transform))
                copy.Attach(c.CopyFor(copy));
            foreach (var child in original.transform.children) Instantiate(child.gameObject, t);
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform();
            components.Add(transform);
            transform.gameObject = this;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type, true));

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) { Engine.Live.Add(b); Engine.Call(b, "Awake"); }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// includeInactive is ignored and every object counts, since objects here have no active
        /// state; Unity leaves inactive objects out unless the argument is true.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.Subtree().SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        internal virtual Component CopyFor(GameObject owner) => (Component)MemberwiseClone();
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1, 1, 1);
        public Transform parent { get; private set; }
        internal readonly List<Transform> children = new List<Transform>();
        public new string name => gameObject.name;

        internal IEnumerable<Transform> Subtree() => new[] { this }.Concat(children.SelectMany(c => c.Subtree()));

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        /// <summary>
        /// Only a direct child with exactly that name matches here; Unity's Find also takes
        /// slash-separated paths such as "a/b".
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = N.Matrix4x4.CreateScale(localScale.Num) * N.Matrix4x4.CreateFromQuaternion(localRotation.q)
                            * N.Matrix4x4.CreateTranslation(localPosition.Num);
                return new Matrix4x4(parent == null ? local : local * parent.localToWorldMatrix.m);
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { N.Matrix4x4.Invert(localToWorldMatrix.m, out var inv); return new Matrix4x4(inv); } }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : parent.rotation.inverse * value;
        }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => rotation.inverse * d;
        /// <summary>About an axis in the transform's own space, or the world's.</summary>
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.World) rotation = Quaternion.AngleAxis(angle, axis) * rotation;
            else localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public bool isReadable = true;
        public Bounds bounds
        {
            get
            {
                var b = new Bounds(vertices.FirstOrDefault(), Vector3.zero);
                foreach (var v in vertices) b.Encapsulate(v);
                return b;
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshRenderer : Component
    {
        /// <summary>The world box around the mesh of the MeshFilter beside it.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var m = transform.localToWorldMatrix;
                var box = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                var b = new Bounds(m.MultiplyPoint3x4(box.center), Vector3.zero);
                for (int c = 0; c < 8; c++)
                    b.Encapsulate(m.MultiplyPoint3x4(box.center + Vector3.Scale(box.extents,
                        new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    /// <summary>The engine's loop: the host calls Frame once a frame.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        public static void Frame(float deltaTime)
        {
            Time.time += deltaTime;
            foreach (var b in Live.ToArray())
                if (b) Call(b, "Update");
        }

        internal static void Call(object target, string method)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try { m.Invoke(target, null); }
                    catch (TargetInvocationException e) { throw e.InnerException; }
                    return;
                }
            }
        }
    }
}
