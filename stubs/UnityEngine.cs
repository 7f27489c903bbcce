// Stand-in for Unity (UnityEngine, UnityEngine.AI, UnityEngine.Rendering), which no registry serves.
// A plain scene of objects and components run by a simulated frame loop (Frame), math with Unity's
// conventions, sight lines against box colliders, and a navmesh that is the whole world. Rendering and
// sound are kept as data: nothing is drawn or heard.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static float Distance(Vector2 a, Vector2 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        /// <summary>
        /// In this stub any index other than 0 or 1 reads z; Unity throws IndexOutOfRangeException
        /// for an index outside 0 to 2.
        /// </summary>
        public float this[int i] => i == 0 ? x : i == 1 ? y : z;
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        /// <summary>
        /// A zero vector gives 90 degrees here, since its normalized form is zero and Acos(0) is
        /// 90; Unity returns 0 when either vector is about zero.
        /// </summary>
        public static float Angle(Vector3 a, Vector3 b)
            => MathF.Acos(Math.Clamp(Dot(a.normalized, b.normalized), -1f, 1f)) * 180f / MathF.PI;
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
            => Angle(from, to) * (Dot(axis, Cross(from, to)) < 0f ? -1f : 1f);

        /// <summary>Turns current toward target by at most maxRadians; the length moves by at most maxMagnitudeDelta.</summary>
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadians, float maxMagnitudeDelta)
        {
            float from = current.magnitude, to = target.magnitude;
            float length = from + Math.Clamp(to - from, -maxMagnitudeDelta, maxMagnitudeDelta);
            float angle = Angle(current, target) * MathF.PI / 180f;
            if (from < 1e-5f || to < 1e-5f || angle <= maxRadians) return target.normalized * length;
            Vector3 axis = Cross(current, target);
            // Opposite vectors: any axis at right angles to current will do.
            if (axis.sqrMagnitude < 1e-10f) axis = Cross(current, MathF.Abs(current.y) < 0.9f * from ? up : forward);
            var turn = new Quaternion(N.Quaternion.CreateFromAxisAngle(axis.normalized.Num, maxRadians));
            return (turn * current).normalized * length;
        }

        internal N.Vector3 Num => new N.Vector3(x, y, z);
        internal static Vector3 From(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    /// <summary>Unity's rotations handed on to System.Numerics, whose math is the same (see shared/DESIGN.md).</summary>
    public struct Quaternion
    {
        internal N.Quaternion q;
        internal Quaternion(N.Quaternion q) { this.q = q; }
        const float Deg = MathF.PI / 180f;
        public static Quaternion identity => new Quaternion(N.Quaternion.Identity);
        /// <summary>Turns about Z, then X, then Y.</summary>
        public static Quaternion Euler(float x, float y, float z) => new Quaternion(N.Quaternion.CreateFromYawPitchRoll(y * Deg, x * Deg, z * Deg));
        public static Quaternion Inverse(Quaternion r) => new Quaternion(N.Quaternion.Inverse(r.q));
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        /// <summary>Maps Z onto forward and Y as near upwards as it can go.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized, r = Vector3.Cross(upwards, f).normalized;
            if (f == Vector3.zero) return identity;
            if (r == Vector3.zero) r = Vector3.Cross(Vector3.forward, f).normalized;
            Vector3 u = Vector3.Cross(f, r);
            var m = new N.Matrix4x4(r.x, r.y, r.z, 0f, u.x, u.y, u.z, 0f, f.x, f.y, f.z, 0f, 0f, 0f, 0f, 1f);
            return new Quaternion(N.Quaternion.Normalize(N.Quaternion.CreateFromRotationMatrix(m)));
        }

        /// <summary>Degrees in [0, 360), undoing Euler's order (Z, then X, then Y).</summary>
        public Vector3 eulerAngles
        {
            get
            {
                Vector3 f = this * Vector3.forward, r = this * new Vector3(1f, 0f, 0f), u = this * Vector3.up;
                float x = MathF.Asin(Math.Clamp(-f.y, -1f, 1f)), y = MathF.Atan2(f.x, f.z), z = MathF.Atan2(r.y, u.y);
                static float Wrap(float rad) { float d = rad / Deg % 360f; return d < 0f ? d + 360f : d; }
                return new Vector3(Wrap(x), Wrap(y), Wrap(z));
            }
        }

        /// <summary>a * b turns by b first, then by a.</summary>
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.q * b.q);
        public static Vector3 operator *(Quaternion r, Vector3 v) => Vector3.From(N.Vector3.Transform(v.Num, r.q));
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Abs(float f) => MathF.Abs(f);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Exp(float f) => MathF.Exp(f);
        /// <summary>Passes NaN through, as Unity's does.</summary>
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static bool Approximately(float a, float b)
            => MathF.Abs(b - a) < MathF.Max(1e-6f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), float.Epsilon * 8f);
    }

    /// <summary>Seeded with InitState so that a run repeats.</summary>
    public static class Random
    {
        /// <summary>
        /// A seed gives different numbers here than Unity's generator gives for the same seed, so
        /// only runs of this code repeat one another.
        /// </summary>
        static System.Random rng = new System.Random(0);
        public static void InitState(int seed) => rng = new System.Random(seed);
        /// <summary>0 to 1, both included.</summary>
        public static float value => rng.Next(0x1000001) / (float)0x1000000;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) => minInclusive < maxExclusive ? rng.Next(minInclusive, maxExclusive) : minInclusive;
    }

    /// <summary>Simulated: only Frame moves it.</summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class JsonUtility
    {
        /// <summary>Public fields; keys that are missing keep the object's values; broken JSON throws.</summary>
        public static void FromJsonOverwrite(string json, object objectToOverwrite) => Newtonsoft.Json.JsonConvert.PopulateObject(json, objectToOverwrite);
    }

    // ------------------------------------------------------------------ objects

    public class Object
    {
        string objectName;
        internal bool destroyed;

        public string name
        {
            get => this is Component c ? c.gameObject.objectName : objectName;
            set { if (this is Component c) c.gameObject.objectName = value; else objectName = value; }
        }

        /// <summary>A destroyed object equals null.</summary>
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        static bool Alive(Object o) => o is not null && !o.destroyed;
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Destroys at once, so the object equals null on the very next line; Unity defers
        /// destruction to the end of the frame. This stub also removes a Transform like any other
        /// component, which Unity refuses to do.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.Remove(c);
            else if (obj is not null) obj.destroyed = true;
        }

        /// <summary>Only live objects in an active hierarchy.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        /// <summary>Copies the whole tree with its components; a field of a copied component that pointed into
        /// the original tree points into the copy.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // Components are copied with MemberwiseClone, so private fields come along and lists
            // and arrays stay shared with the original; Unity copies only serialized fields and
            // gives the copy its own lists and arrays.
            var map = new Dictionary<Object, Object>();
            GameObject copy = Copy(original, null, map);
            foreach (var c in map.Values.OfType<Component>())
                for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.AwakeTree();
            return copy;
        }

        static GameObject Copy(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { layer = original.layer, tag = original.tag, activeSelf = original.activeSelf };
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (var c in original.components.Where(c => c is not Transform))
                map[c] = copy.Attach(c.Clone());
            foreach (var child in original.transform.children.ToArray())
                Copy(child.gameObject, copy.transform, map);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public int layer;
        public string tag = "Untagged";
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = Attach(new Transform());
            all.Add(this);
        }

        internal T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        /// <summary>On an active object the component's Awake runs at once; otherwise when it becomes active.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            // Only Awake is sent in this stub; OnEnable and OnDisable, which Unity sends on
            // activation, are never called.
            T c = Attach(new T());
            if (activeInHierarchy && c is MonoBehaviour b) Frame.Awake(b);
            return c;
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            AwakeTree();
        }

        internal void AwakeTree()
        {
            foreach (var b in GetComponentsInChildren<MonoBehaviour>()) Frame.Awake(b);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.children.SelectMany(c => c.gameObject.Tree()));

        /// <summary>
        /// An undefined tag simply gives an empty array here; Unity throws UnityException for a tag
        /// that is not defined.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => all.Where(g => g.tag == tag && g.activeInHierarchy).ToArray();

        internal void Remove(Component c)
        {
            components.Remove(c);
            c.destroyed = true;
            if (c is MonoBehaviour b && b.awoken) Frame.Send(b, "OnDestroy");
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in components.ToArray()) Remove(c);
            destroyed = true;
            transform.SetParent(null, false);
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        internal Component Clone()
        {
            var c = (Component)MemberwiseClone();
            if (c is MonoBehaviour b) b.awoken = b.started = false;
            return c;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        /// <summary>Runs to the first yield at once; the rest comes from Frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Frame.Start(this, routine);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity also calls Awake and OnEnable on a new ScriptableObject; nothing is called here.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }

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

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
        }

        /// <summary>
        /// Matches direct children by name only; Unity's Find also takes a path such as "a/b".
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(l.x / s.x, l.y / s.y, l.z / s.z);
        }
    }

    // ------------------------------------------------------------------ the frame loop

    public sealed class Coroutine { }

    public class WaitForSecondsRealtime
    {
        public float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    /// <summary>The stand-in's frame loop: advances time, then Start, Update, agents, coroutines and
    /// LateUpdate on every live, active, enabled behaviour. Messages are found by name, public or not.</summary>
    public static class Frame
    {
        public const float DeltaTime = 0.05f;
        public static int count { get; private set; }

        sealed class Routine { public MonoBehaviour Owner; public IEnumerator It; public int Frame; public float Until; }
        static readonly List<Routine> routines = new List<Routine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Run(float seconds)
        {
            for (int i = (int)MathF.Round(seconds / DeltaTime); i > 0; i--) Step();
        }

        public static void Step()
        {
            count++;
            Time.deltaTime = DeltaTime;
            Time.time = Time.realtimeSinceStartup = (float)(count * (double)DeltaTime);
            var live = GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
            foreach (var b in live.Where(Runs))
            {
                if (!b.started) { b.started = true; Send(b, "Start"); }
                if (Runs(b)) Send(b, "Update");
            }
            foreach (var agent in Object.FindObjectsOfType<AI.NavMeshAgent>()) if (agent.enabled) agent.Move(DeltaTime);
            foreach (var r in routines.ToArray())
                if (r.Owner == null || !r.Owner.gameObject.activeInHierarchy) routines.Remove(r);
                else if (r.Frame < count && Time.realtimeSinceStartup >= r.Until && !Advance(r)) routines.Remove(r);
            foreach (var b in live.Where(Runs)) Send(b, "LateUpdate");
        }

        static bool Runs(MonoBehaviour b) => b != null && b.enabled && b.gameObject.activeInHierarchy;

        /// <summary>
        /// Starts even when the owner is inactive, running to the first yield, and the next Step
        /// drops it; Unity refuses to start a coroutine on an inactive object.
        /// </summary>
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator it)
        {
            var r = new Routine { Owner = owner, It = it };
            if (Advance(r)) routines.Add(r);
            return new Coroutine();
        }

        static bool Advance(Routine r)
        {
            try
            {
                if (!r.It.MoveNext()) return false;
            }
            catch (Exception e) { Console.WriteLine($"[Exception] coroutine of {r.Owner.GetType().Name}: {e}"); return false; }
            r.Frame = count;
            r.Until = r.It.Current is WaitForSecondsRealtime w ? Time.realtimeSinceStartup + w.waitTime : 0f;
            return true;
        }

        internal static void Awake(MonoBehaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            Send(b, "Awake");
        }

        /// <summary>Calls the message if the behaviour has it; an exception is printed and the loop goes on.</summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!messages.TryGetValue(key, out var m))
            {
                for (Type t = key.Item1; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            try { m?.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Console.WriteLine($"[Exception] {key.Item1.Name}.{message}: {e}"); }
        }
    }

    // ------------------------------------------------------------------ rendering, kept as data

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public bool Contains(Vector3 p)
            => MathF.Abs(p.x - center.x) <= size.x / 2f && MathF.Abs(p.y - center.y) <= size.y / 2f && MathF.Abs(p.z - center.z) <= size.z / 2f;
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices, normals;
        public Vector2[] uv;
        public int[] triangles;
        public Bounds bounds;

        public void RecalculateBounds()
        {
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices)
            {
                min = new Vector3(MathF.Min(min.x, v.x), MathF.Min(min.y, v.y), MathF.Min(min.z, v.z));
                max = new Vector3(MathF.Max(max.x, v.x), MathF.Max(max.y, v.y), MathF.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) / 2f, max - min);
        }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public sealed class MeshRenderer : Behaviour
    {
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
        /// <summary>No camera draws here: true while it would be drawn.</summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy && sharedMaterial != null;
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader with the given name; Unity returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public sealed class Texture2D : Texture
    {
        internal byte[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG (or another format stb_image reads) into the texture; false for data that is no image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                (tex.width, tex.height, tex.pixels) = (image.Width, image.Height, image.Data);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public sealed class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; }
        public void SetFloat(string name, float value) => floats[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public sealed class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }

    // ------------------------------------------------------------------ sound, kept as data

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] values, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }

        internal float Sample(int index, int channel) => index >= 0 && index < samples ? data[index * channels + channel] : 0f;
    }

    /// <summary>Plays on the simulated clock; no sound comes out.</summary>
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        /// <summary>
        /// playOnAwake is kept but never acted on: a clip does not start when the source wakes, as
        /// it would in Unity.
        /// </summary>
        public bool mute, playOnAwake = true, loop;
        public AudioRolloffMode rolloffMode;
        bool playing;
        float startedAt;

        /// <summary>
        /// Stops counting as playing after clip.length even when loop is set; in Unity a looping
        /// source plays until it is stopped.
        /// </summary>
        public bool isPlaying => playing && clip != null && Time.time - startedAt < clip.length;
        public void Play() { playing = true; startedAt = Time.time; }
        public void Stop() => playing = false;
        /// <summary>
        /// Does nothing here; Unity plays the clip once through the source.
        /// </summary>
        public void PlayOneShot(AudioClip oneShot) { }

        /// <summary>The playing clip's samples from the play position on; zeros when nothing plays.</summary>
        public void GetOutputData(float[] samples, int channel)
        {
            bool on = isPlaying;
            int at = on ? (int)((Time.time - startedAt) * clip.frequency) : 0;
            for (int i = 0; i < samples.Length; i++) samples[i] = on ? clip.Sample(at + i, channel) : 0f;
        }
    }

    public sealed class AudioLowPassFilter : Behaviour { }

    // ------------------------------------------------------------------ sight lines

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Behaviour
    {
        public bool isTrigger;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));

        /// <summary>Whether the segment crosses the box (a slab test in the box's own space).</summary>
        internal bool Crosses(Vector3 start, Vector3 end)
        {
            Vector3 a = transform.InverseTransformPoint(start) - center, d = transform.InverseTransformPoint(end) - center - a;
            float t0 = 0f, t1 = 1f;
            for (int i = 0; i < 3; i++)
            {
                float half = size[i] / 2f;
                if (MathF.Abs(d[i]) < 1e-9f) { if (MathF.Abs(a[i]) > half) return false; continue; }
                float u = (-half - a[i]) / d[i], w = (half - a[i]) / d[i];
                t0 = MathF.Max(t0, MathF.Min(u, w));
                t1 = MathF.Min(t1, MathF.Max(u, w));
                if (t0 > t1) return false;
            }
            return true;
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        public Vector3 center;
    }

    public sealed class CharacterController : Collider
    {
        public bool isGrounded;
        public Vector3 velocity;
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true;
    }

    /// <summary>
    /// Only box colliders block a line here; Unity tests every collider, capsules and character
    /// controllers included. UseGlobal counts as Ignore here, whereas Unity follows
    /// Physics.queriesHitTriggers, which is true by default.
    /// </summary>
    public static class Physics
    {
        /// <summary>True when the segment crosses an active, enabled box collider on a layer in the mask;
        /// triggers count only when asked to collide with them.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Object.FindObjectsOfType<BoxCollider>().Any(b => b.enabled && (!b.isTrigger || queryTriggerInteraction == QueryTriggerInteraction.Collide)
                && (layerMask & 1 << b.gameObject.layer) != 0 && b.Crosses(start, end));
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }

    public struct NavMeshHit
    {
        public Vector3 position;
    }

    /// <summary>The stand-in navmesh is the whole world.</summary>
    public static class NavMesh
    {
        /// <summary>
        /// maxDistance and areaMask are ignored and every point is a hit at itself; Unity returns
        /// false when no navmesh lies within maxDistance.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }
    }

    /// <summary>Every path is complete: each frame the agent walks straight toward its destination at its speed and
    /// stops within stoppingDistance.</summary>
    public sealed class NavMeshAgent : Behaviour
    {
        /// <summary>
        /// Move ignores angularSpeed, acceleration, radius and avoidance: the agent is at full
        /// speed at once, passes through other agents and never turns its transform, which Unity's
        /// agent does by default.
        /// </summary>
        public float speed = 3.5f, angularSpeed = 120f, acceleration = 8f, stoppingDistance, radius = 0.5f, height = 2f;
        public ObstacleAvoidanceType obstacleAvoidanceType;
        public int avoidancePriority = 50, areaMask = -1;
        public bool updatePosition = true;
        public Vector3 nextPosition;
        public Vector3 destination { get; private set; }
        public Vector3 velocity { get; private set; }
        public bool hasPath { get; private set; }
        public bool pathPending => false;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;
        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, destination) : 0f;

        /// <summary>
        /// Always succeeds here, even for a disabled agent; Unity returns false for an agent that
        /// is not on a navmesh.
        /// </summary>
        public bool SetDestination(Vector3 target)
        {
            destination = target;
            hasPath = true;
            return true;
        }

        public void ResetPath()
        {
            hasPath = false;
            velocity = Vector3.zero;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = nextPosition = newPosition;
            ResetPath();
            return true;
        }

        internal void Move(float dt)
        {
            Vector3 to = destination - transform.position;
            float d = to.magnitude;
            if (!hasPath || !updatePosition || d <= stoppingDistance) { velocity = Vector3.zero; return; }
            Vector3 step = to * (MathF.Min(speed * dt, d) / d);
            transform.position = nextPosition = transform.position + step;
            velocity = step / dt;
        }
    }
}
