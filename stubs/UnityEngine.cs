// Stand-in for the Unity engine: objects, components, transforms, scenes, frames, coroutines and
// the math types, with only the members that the plug-in calls. Not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string objectName;

        public virtual string name { get => objectName; set => objectName = value; }

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // The clone's components get no Awake, unlike Unity, which runs Awake on active
            // copies. Components are shallow field copies, so any references they hold still point
            // into the source hierarchy; Unity remaps them to the copy.
            GameObject copy = Engine.Clone(AsGameObject(original), null);
            copy.transform.SetPositionAndRotation(position, rotation);
            return Pick<T>(copy);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject copy = Engine.Clone(AsGameObject(original), null);
            copy.transform.SetParent(parent, worldPositionStays);
            return Pick<T>(copy);
        }

        private static GameObject AsGameObject(Object o) => o as GameObject ?? ((Component)o).gameObject;
        private static T Pick<T>(GameObject copy) where T : Object => copy as T ?? (T)(Object)copy.GetComponent(typeof(T));

        /// <summary>
        /// Destruction happens at once, with OnDestroy run inside this call, whereas Unity defers
        /// it to the end of the current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is GameObject go) Engine.DestroyObject(go);
            else if (o is Component c && c) Engine.DestroyComponent(c);
            else if (o != null) o.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object o) => AsGameObject(o).Keep();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Engine.Live.Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isAsset;

        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            transform = new Transform();
            Attach(transform);
            Engine.Live.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public Scene scene { get; internal set; }
        public bool activeInHierarchy => activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool activeSelf { get; private set; } = true;
        /// <summary>
        /// No OnEnable or OnDisable is sent here, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // Awake runs even when the object is inactive, unlike Unity, which waits until the
            // object is activated; OnEnable and Start are never called.
            if (!isAsset) Engine.Call(c, "Awake");
            return c;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => (c as Object));
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.InChildren<T>(includeInactive);

        internal void Keep()
        {
            scene = new Scene("DontDestroyOnLoad");
            foreach (Transform child in transform.children) child.gameObject.Keep();
        }

        // Marks a built object as an asset (a prefab): it stays out of the scene and its frames.
        internal GameObject AsAsset()
        {
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.isAsset = true;
                Engine.Live.Remove(t.gameObject);
            }
            scene = default;
            return this;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal Component Copy() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine { owner = this };
            c.stack.Push(routine);
            if (c.Advance()) Engine.Coroutines.Add(c);
            return c;
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal float wakeTime;

        // Runs until the next yield; false once the routine has ended.
        internal bool Advance()
        {
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                    continue;
                }
                // Only a nested IEnumerator is waited on. A Coroutine returned by StartCoroutine
                // is not, so yielding one waits a single frame, whereas Unity resumes only when
                // that coroutine ends; null and WaitForFixedUpdate also wait one frame.
                if (top.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                wakeTime = top.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
                return true;
            }
            return false;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random source = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => minInclusive >= maxExclusive ? minInclusive : source.Next(minInclusive, maxExclusive);
    }

    // The stand-in's own controls: frames, and a fresh process state for tests.
    public static class Engine
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// A frame here only calls Update and resumes coroutines; unlike Unity's frame loop, no
        /// Start, FixedUpdate or LateUpdate is ever called.
        /// </summary>
        public static void Step(float deltaTime = 0.02f)
        {
            List<Coroutine> waiting = Coroutines.ToList();
            Time.time += deltaTime;
            foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>().ToList())
            {
                if (b && b.enabled && b.gameObject.activeInHierarchy) Call(b, "Update");
            }
            foreach (Coroutine c in waiting)
            {
                if (!c.owner || !c.owner.gameObject.activeInHierarchy || (Time.time >= c.wakeTime && !c.Advance()))
                {
                    Coroutines.Remove(c);
                }
            }
        }

        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            for (float t = 0f; t < seconds - deltaTime / 2f; t += deltaTime) Step(deltaTime);
        }

        public static void Reset()
        {
            foreach (GameObject g in Live.ToList()) DestroyObject(g);
            Coroutines.Clear();
            Time.time = 0f;
            SceneManager.Reset();
        }

        internal static void Call(Component c, string message)
        {
            Type type = c.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            method?.Invoke(c, null);
        }

        internal static void DestroyObject(GameObject go)
        {
            if (go.destroyed) return;
            foreach (Transform child in go.transform.children.ToList()) DestroyObject(child.gameObject);
            foreach (Component c in go.components.ToList()) DestroyComponent(c);
            go.destroyed = true;
            go.transform.SetParent(null, false);
            Live.Remove(go);
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (!c.gameObject.isAsset) Call(c, "OnDestroy");
            c.destroyed = true;
            c.gameObject.components.Remove(c);
        }

        // Copies a hierarchy with its components (fields copied) into the active scene.
        internal static GameObject Clone(GameObject source, Transform parent)
        {
            GameObject copy = new GameObject(source.name) { layer = source.layer };
            copy.SetActive(source.activeSelf);
            Transform t = copy.transform;
            t.SetParent(parent, false);
            t.localPosition = source.transform.localPosition;
            t.localRotation = source.transform.localRotation;
            t.localScale = source.transform.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                copy.Attach(c.Copy());
            }
            foreach (Transform child in source.transform.children) Clone(child.gameObject, t);
            return copy;
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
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

        public Vector3 TransformPoint(Vector3 local) => position + rotation * Vector3.Scale(lossyScale, local);

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (world - position);
            Vector3 s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            Vector3 s = lossyScale;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
                Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
            }
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }

        /// <summary>
        /// Looks only at direct children with exactly this name; Unity's Find also accepts a
        /// slash-separated path to reach deeper descendants.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parent)
            {
                if (t == ancestor) return true;
            }
            return false;
        }

        internal T[] InChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            found.AddRange(gameObject.components.OfType<T>());
            foreach (Transform child in children) child.Collect(found, includeInactive);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public void Normalize() => this = normalized;

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float SqrMagnitude(Vector3 v) => v.sqrMagnitude;
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        public static float Angle(Vector3 from, Vector3 to)
        {
            float d = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            return d < 1e-15f ? 0f : (float)(Math.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * 180.0 / Math.PI);
        }

        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis) =>
            Angle(from, to) * (Dot(axis, Cross(from, to)) < 0f ? -1f : 1f);

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        private N.Quaternion Q => new N.Quaternion(x, y, z, w);
        private static Quaternion From(N.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
        private const float Rad = (float)(Math.PI / 180.0);

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis) =>
            From(N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(new N.Vector3(axis.x, axis.y, axis.z)), angle * Rad));

        // Unity applies Z, then X, then Y.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion Inverse(Quaternion q) => From(N.Quaternion.Inverse(q.Q));
        public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.Q * b.Q);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            N.Vector3 r = N.Vector3.Transform(new N.Vector3(v.x, v.y, v.z), q.Q);
            return new Vector3(r.X, r.Y, r.Z);
        }

        public Vector3 eulerAngles
        {
            get
            {
                Vector3 f = this * Vector3.forward, u = this * Vector3.up, r = this * Vector3.right;
                float pitch = (float)Math.Asin(Mathf.Clamp(-f.y, -1f, 1f));
                if (Math.Abs(f.y) > 0.9999f)
                {
                    // Looking straight up or down: yaw and roll turn about one axis, so roll is 0.
                    return new Vector3(Wrap(pitch), Wrap((float)Math.Atan2(-r.z, r.x)), 0f);
                }
                return new Vector3(Wrap(pitch), Wrap((float)Math.Atan2(f.x, f.z)), Wrap((float)Math.Atan2(r.y, u.y)));
            }
        }

        private static float Wrap(float radians) => ((radians / Rad) % 360f + 360f) % 360f;
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Bounds other)
        {
            Vector3 lo = Vector3.Min(min, other.min), hi = Vector3.Max(max, other.max);
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }

        // The axis-aligned world box of local bounds carried through a transform.
        internal Bounds Through(Transform t)
        {
            Bounds world = default;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = center + Vector3.Scale(extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 p = t.TransformPoint(corner);
                if (i == 0) world = new Bounds(p, Vector3.zero);
                else world.Encapsulate(new Bounds(p, Vector3.zero));
            }
            return world;
        }

        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public static class Mathf
    {
        public const float Infinity = float.PositiveInfinity;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public Scene(string name) { this.name = name; }
        public string name { get; }
        /// <summary>
        /// Scenes compare by name, so two scenes with the same name are equal; Unity compares scene
        /// handles.
        /// </summary>
        public static bool operator ==(Scene a, Scene b) => a.name == b.name;
        public static bool operator !=(Scene a, Scene b) => a.name != b.name;
    }

    public static class SceneManager
    {
        private static Scene active = new Scene("");

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        // Stand-in call: destroys the old scene's objects (not those kept across loads), lets the
        // game build the new scene's content, then raises sceneLoaded.
        public static void LoadScene(string sceneName)
        {
            // The whole load finishes within this call, unlike Unity, where LoadScene completes in
            // the following frame.
            foreach (GameObject g in Engine.Live.Where(g => g.scene.name != "DontDestroyOnLoad").ToList())
            {
                Engine.DestroyObject(g);
            }
            active = new Scene(sceneName);
            RoR2.GameContent.BuildScene(sceneName);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }

        internal static void Reset() => active = new Scene("");
    }
}
