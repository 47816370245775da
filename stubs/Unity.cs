// Ersättning (stand-in) för Unity-motorn: UnityEngine och UnityEngine.Rendering, bara det som
// pluginet anropar. Riktig matematik (vänsterhänt, y upp, z fram) och ett riktigt objektträd;
// ingen rendering, fysik eller ljud. Engine, Input.Press och Debug.Log med tid är värdens del.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Unity also has TwoSided and ShadowsOnly; only Off and On exist here.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float sqrMagnitude => Dot(this, this);
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1 / magnitude) : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => a + b * -1;
        public static Vector3 operator -(Vector3 a) => a * -1;
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal) => v - normal * (Dot(v, normal) / Dot(normal, normal));

        // Riktningen vrids med vinkeln, längden interpoleras linjärt.
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            var angle = Math.Acos(Math.Max(-1, Math.Min(1, Dot(a.normalized, b.normalized))));
            if (angle < 1e-4) return Lerp(a, b, t);
            var direction = a.normalized * (float)(Math.Sin((1 - t) * angle) / Math.Sin(angle))
                          + b.normalized * (float)(Math.Sin(t * angle) / Math.Sin(angle));
            return direction * (a.magnitude + (b.magnitude - a.magnitude) * t);
        }

        internal N.Vector3 Numerics => new N.Vector3(x, y, z);
        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
    }

    public struct Quaternion
    {
        private N.Quaternion q;
        private Quaternion(N.Quaternion q) => this.q = N.Quaternion.Normalize(q);
        public static Quaternion identity => new Quaternion(N.Quaternion.Identity);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.q * b.q);
        public static Vector3 operator *(Quaternion r, Vector3 v)
        {
            var p = N.Vector3.Transform(v.Numerics, r.q);
            return new Vector3(p.X, p.Y, p.Z);
        }
        public static Quaternion Inverse(Quaternion r) => new Quaternion(N.Quaternion.Inverse(r.q));

        // Först z, sedan x, sedan y, som i Unity.
        public static Quaternion Euler(float x, float y, float z) =>
            new Quaternion(N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var z = forward.normalized;
            var x = Vector3.Cross(upwards, z).normalized;
            var y = Vector3.Cross(z, x);
            return new Quaternion(N.Quaternion.CreateFromRotationMatrix(
                new N.Matrix4x4(x.x, x.y, x.z, 0, y.x, y.y, y.z, 0, z.x, z.y, z.z, 0, 0, 0, 0, 1)));
        }

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            var a = fromDirection.normalized;
            var w = 1 + Vector3.Dot(a, toDirection.normalized);
            var axis = Vector3.Cross(a, toDirection.normalized);
            // Motsatta riktningar: ett halvt varv kring en axel vinkelrät mot a.
            if (w < 1e-5f) { axis = Vector3.Cross(Math.Abs(a.x) < 0.9f ? Vector3.right : Vector3.up, a); w = 0; }
            return new Quaternion(new N.Quaternion(axis.Numerics, w));
        }
    }

    // Bara TRS och punkttransformen som pluginet använder.
    public struct Matrix4x4
    {
        private Vector3 translation, scale;
        private Quaternion rotation;
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) =>
            new Matrix4x4 { translation = pos, rotation = q, scale = s };
        public Vector3 MultiplyPoint3x4(Vector3 point) => translation + rotation * Vector3.Scale(scale, point);
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 size => extents * 2;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 point)
        {
            var (lo, hi) = (Vector3.Min(min, point), Vector3.Max(max, point));
            extents = (hi - lo) * 0.5f;
            center = lo + extents;
        }
        public void Encapsulate(Bounds bounds) { Encapsulate(bounds.min); Encapsulate(bounds.max); }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180);
        public static float Clamp01(float value) => Math.Max(0, Math.Min(1, value));
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(params float[] values) => values.Max();
        // Inget riktigt Perlin-brus: en mjuk funktion med värden i 0..1.
        public static float PerlinNoise(float x, float y) => 0.5f + 0.5f * (float)Math.Sin(x * 1.7 + y * 2.3);
    }

    public static class Random
    {
        private static readonly System.Random rand = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => rand.Next(minInclusive, maxExclusive);
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do v = new Vector3(Next(), Next(), Next()); while (v.sqrMagnitude > 1);
                return v;
            }
        }
        public static Vector3 onUnitSphere => insideUnitSphere.normalized;
        private static float Next() => (float)rand.NextDouble() * 2 - 1;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Application
    {
        public static Action onBeforeRender;
    }

    public enum KeyCode { None = 0, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        // Värdens del: tangenten är nedtryckt under nästa bildruta.
        public static void Press(KeyCode key) => down.Add(key);
        internal static void Release() => down.Clear();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(FormattableString.Invariant($"[{Time.time,6:0.00}] {message}"));
    }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        // Ett förstört objekt är lika med null, som i Unity.
        private static bool Gone(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || Gone(a) && Gone(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        // Tas bort i slutet av bildrutan.
        public static void Destroy(GameObject obj) => Engine.doomed.Add(obj);

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();

        /// <summary>
        /// Unlike Unity, references between the copied components are not redirected to the copy. A
        /// field that pointed into the original hierarchy, such as a gun's muzzle transform, still
        /// points into the original.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var copy = Copy(original, parent);
            copy.name += "(Clone)";
            copy.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }

        // Kopierar objektet med komponenternas fält och alla barn.
        private static GameObject Copy(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name);
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            copy.SetActive(original.activeSelf);
            foreach (var c in original.components)
                if (!(c is Transform)) copy.Attach((Component)c.MemberwiseClone());
            foreach (var child in original.transform.children) Copy(child.gameObject, copy.transform);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Engine.objects.Add(this);
        }
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Unity runs Awake, OnEnable or OnDisable on the affected components when this changes;
        /// here only the flag changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType);
            Attach(c);
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public static GameObject Find(string name) => Engine.objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        // Awake och OnEnable körs när komponenten läggs till.
        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy) { Engine.Call(c, "Awake"); Engine.Call(c, "OnEnable"); }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Walk(transform, includeInactive).OfType<T>().ToArray();
        private static IEnumerable<Component> Walk(Transform t, bool includeInactive) =>
            includeInactive || t.gameObject.activeSelf
                ? t.gameObject.components.Concat(t.children.SelectMany(c => Walk(c, includeInactive)))
                : Enumerable.Empty<Component>();
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 point)
        {
            var p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent == null ? p : parent.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = Quaternion.Inverse(localRotation) * ((parent == null ? point : parent.InverseTransformPoint(point)) - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }
        // Lokala värden behålls (worldPositionStays = false är det enda som används).
        public void SetParent(Transform p, bool worldPositionStays)
        {
            // With worldPositionStays true, Unity would adjust the local values to keep the world
            // pose; here the argument has no effect.
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class Material : Object { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        // Världslådan runt nätets åtta hörn.
        public Bounds bounds
        {
            get
            {
                var mesh = this is SkinnedMeshRenderer s ? s.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                var b = new Bounds(transform.position, Vector3.zero);
                if (mesh == null) return b;
                var m = mesh.bounds;
                b = new Bounds(transform.TransformPoint(m.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(m.min + Vector3.Scale(m.size, new Vector3(i & 1, i >> 1 & 1, i >> 2 & 1))));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Camera : Component
    {
        /// <summary>
        /// Unity returns the first enabled camera tagged MainCamera; here it is the first camera on
        /// any active object, with no tag check.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault();
    }

    // Bara VelocityChange: hastigheten ändras direkt, utan massa.
    public enum ForceMode { VelocityChange = 2 }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        /// <summary>
        /// The velocity changes at once and the mode is ignored, whereas in Unity a VelocityChange
        /// takes effect at the next physics step. Nothing here moves the body or applies gravity,
        /// so the velocity stays until code changes it.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) => velocity += force;
        public void AddTorque(Vector3 torque, ForceMode mode) => angularVelocity += torque;
    }

    public struct RaycastHit
    {
        public float distance { get; set; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    // Ingen fysikvärld finns här, så ingenting träffas.
    public static class Physics
    {
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }
    }

    // Bara lagret Default (nummer 0) finns.
    public struct LayerMask
    {
        public static int GetMask(params string[] layerNames) => layerNames.Contains("Default") ? 1 : 0;
    }

    // Värdens del, som inte finns i Unity: kör en bildruta i taget som motorn gör.
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<GameObject> doomed = new List<GameObject>();
        private static double clock;

        /// <summary>
        /// Unlike Unity, Start is never called. Every MonoBehaviour on an active object gets Update
        /// and LateUpdate, since no behaviour can be disabled.
        /// </summary>
        public static void Step(float deltaTime)
        {
            clock += deltaTime;
            Time.time = (float)clock;
            Time.deltaTime = deltaTime;
            foreach (var method in new[] { "Update", "LateUpdate" })
                foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>()) Call(behaviour, method);
            Application.onBeforeRender?.Invoke();
            Input.Release();
            for (int i = 0; i < doomed.Count; i++) Remove(doomed[i]);
            doomed.Clear();
        }

        // OnDisable och OnDestroy, sedan är objektet och dess barn lika med null.
        private static void Remove(GameObject g)
        {
            if (g.destroyed) return;
            foreach (var child in g.transform.children.ToArray()) Remove(child.gameObject);
            foreach (var c in g.components)
            {
                if (g.activeInHierarchy) Call(c, "OnDisable");
                Call(c, "OnDestroy");
                c.destroyed = true;
            }
            g.destroyed = true;
            g.transform.SetParent(null, false);
            objects.Remove(g);
        }

        internal static void Call(Component c, string method) =>
            c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(c, null);
    }
}
