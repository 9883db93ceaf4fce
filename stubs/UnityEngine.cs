// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement), not the engine itself:
// GameObjects with a Transform and components, Awake/OnEnable/Start/Update and coroutines run by a
// frame loop, Instantiate's deep copy, Destroy, property blocks, the key state and asset bundles read
// from the placeholder text file. No rendering, physics or sound. One process holds every client:
// each has its own World (its scene), and Find, FindObjectsOfType and Input see only the current one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // ---------------- Worlds and the frame ----------------
    internal sealed class World
    {
        internal const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        internal static World Current;
        internal static double Now;
        internal readonly List<GameObject> Roots = new List<GameObject>();
        internal readonly List<(MonoBehaviour owner, IEnumerator routine, double due)> Routines = new List<(MonoBehaviour, IEnumerator, double)>();
        internal HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal HashSet<KeyCode> WasDown = new HashSet<KeyCode>();
        internal Action<Scene, LoadSceneMode> SceneLoaded;

        internal IEnumerable<GameObject> Objects => Roots.ToList().SelectMany(root => root.Tree());

        internal static void Within(World world, Action action)
        {
            World previous = Current;
            Current = world;
            try
            {
                action();
            }
            finally
            {
                Current = previous;
            }
        }

        // Script code (messages, coroutines, RPCs) runs in its object's client; as in the engine, an
        // exception it throws is logged and the frame goes on.
        internal static void Run(World world, Action action)
        {
            try
            {
                Within(world ?? Current, action);
            }
            catch (Exception e)
            {
                Console.WriteLine((e as TargetInvocationException)?.InnerException ?? e);
            }
        }

        internal static void Frame(IEnumerable<World> worlds, float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Now += deltaTime;
            foreach (World world in worlds.ToList())
            {
                Within(world, () =>
                {
                    world.WasDown = world.Down;
                    world.Down = new HashSet<KeyCode>(world.Held);
                    List<MonoBehaviour> behaviours = world.Objects.SelectMany(o => o.Components).OfType<MonoBehaviour>().ToList();
                    foreach (MonoBehaviour behaviour in behaviours.Where(b => b.Live && !b.Started))
                    {
                        behaviour.Started = true;
                        behaviour.Send("Start");
                    }

                    foreach (MonoBehaviour behaviour in behaviours.Where(b => b.Live))
                    {
                        // Only Start and Update are sent; the engine also sends LateUpdate and
                        // FixedUpdate, which behaviours here never get.
                        behaviour.Send("Update");
                    }

                    foreach (var routine in world.Routines.Where(r => r.due <= Now + 1e-6).ToList())
                    {
                        world.Routines.Remove(routine);
                        // A routine whose behaviour is not live is dropped for good; Unity keeps
                        // running a disabled behaviour's coroutines and stops them only when its
                        // object is deactivated or destroyed.
                        if (routine.owner.Live)
                        {
                            routine.owner.Step(routine.routine);
                        }
                    }
                });
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => World.Current != null && World.Current.Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => World.Current != null && World.Current.WasDown.Contains(key) && !World.Current.Down.Contains(key);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    // ---------------- Objects ----------------
    public class Object
    {
        internal bool Destroyed;

        public virtual string name { get; set; }

        internal virtual bool IsDead => Destroyed;

        // Destroyed objects compare equal to null, as in the engine.
        public static implicit operator bool(Object target) => !(target is null) && !target.IsDead;
        public static bool operator ==(Object a, Object b) => a ? b && ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object target && this == target;
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only a GameObject is copied here; Unity also takes a component, copies its whole
            // GameObject and returns the copy's matching component.
            GameObject copy = Copy(original as GameObject, parent ? parent.gameObject.World : World.Current);
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent);
            copy.Wake();
            return copy as T;
        }

        private static GameObject Copy(GameObject source, World world)
        {
            var copy = new GameObject(source.name, world) { ActiveSelf = source.activeSelf };
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.Components.Skip(1))
            {
                // A shallow MemberwiseClone: a field pointing into the original hierarchy still
                // points there, whereas Unity's Instantiate points such references at the matching
                // copies.
                Component clone = component.Clone();
                if (clone is MonoBehaviour behaviour)
                {
                    behaviour.Awoken = behaviour.Enabled = behaviour.Started = false;
                }
                copy.Attach(clone);
            }

            foreach (Transform child in source.transform.Children)
            {
                Copy(child.gameObject, world).transform.SetParent(copy.transform);
            }

            return copy;
        }

        /// <summary>
        /// Takes effect at once: the object leaves its parent or scene, compares equal to null and
        /// gets OnDisable now, and OnDestroy is never sent; Unity destroys at the end of the
        /// current frame and sends OnDestroy.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is Component component)
            {
                component.gameObject.Components.Remove(component);
                component.Destroyed = true;
                (component as MonoBehaviour)?.Sync();
            }
            else if (target is GameObject gameObject)
            {
                Transform parent = gameObject.transform.parent;
                if (parent != null) parent.Children.Remove(gameObject.transform);
                else gameObject.World?.Roots.Remove(gameObject);
                List<GameObject> tree = gameObject.Tree().ToList();
                tree.ForEach(o => o.Destroyed = true);
                tree.SelectMany(o => o.Components).OfType<MonoBehaviour>().ToList().ForEach(b => b.Sync());
            }
        }

        public static void DestroyImmediate(Object target) => Destroy(target);

        public static T[] FindObjectsOfType<T>() where T : Object =>
            World.Current?.Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.Components.OfType<T>()).ToArray() ?? new T[0];
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal readonly World World;
        internal bool ActiveSelf = true;

        public GameObject(string name) : this(name, World.Current)
        {
        }

        // An object made while no client is current (a prefab, the loader's) lives outside every scene.
        internal GameObject(string name, World world)
        {
            this.name = name;
            World = world;
            world?.Roots.Add(this);
            Attach(new Transform());
        }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => ActiveSelf;
        public bool activeInHierarchy => ActiveSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            ActiveSelf = value;
            Wake();
        }

        internal void Wake() => Tree().SelectMany(o => o.Components).OfType<MonoBehaviour>().ToList().ForEach(b => b.Sync());

        internal IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.Children.ToList().SelectMany(child => child.gameObject.Tree()));

        internal T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            T component = Attach((T)Activator.CreateInstance(typeof(T), true));
            (component as MonoBehaviour)?.Sync();
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree().Where(o => includeInactive || o.activeInHierarchy).SelectMany(o => o.Components.OfType<T>()).ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>
        /// Matches the whole name against active objects only; Unity also reads a name containing
        /// '/' as a path down the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => World.Current?.Objects.FirstOrDefault(o => o.activeInHierarchy && o.name == name);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        internal override bool IsDead => Destroyed || gameObject.IsDead;

        internal Component Clone() => (Component)MemberwiseClone();

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this sends no OnEnable or OnDisable; Update stops or resumes at once, but those
        /// messages wait for the next Sync (AddComponent, SetActive, Destroy), whereas Unity sends
        /// them as the flag changes.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken;
        internal bool Enabled;
        internal bool Started;

        internal bool Live => !IsDead && enabled && gameObject.activeInHierarchy;

        internal void Send(string message)
        {
            MethodInfo method = GetType().GetMethod(message, World.Members, null, Type.EmptyTypes, null);
            if (method != null)
            {
                World.Run(gameObject.World, () => method.Invoke(this, null));
            }
        }

        // Awake on first becoming active, then OnEnable or OnDisable as the behaviour turns on or off.
        internal void Sync()
        {
            if (!IsDead && gameObject.activeInHierarchy && !Awoken)
            {
                Awoken = true;
                Send("Awake");
            }

            if (Live != Enabled)
            {
                Enabled = Live;
                Send(Enabled ? "OnEnable" : "OnDisable");
            }
        }

        public void StartCoroutine(IEnumerator routine) => Step(routine);

        internal void Step(IEnumerator routine)
        {
            bool more = false;
            World.Run(gameObject.World, () => more = routine.MoveNext());
            if (more)
            {
                float wait = (routine.Current as WaitForSeconds)?.Seconds ?? 0f;
                (gameObject.World ?? World.Current).Routines.Add((this, routine, World.Now + Math.Max(wait, 1e-5)));
            }
        }
    }

    public class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        /// <summary>
        /// Local position, rotation and scale are kept, so the world position moves with the new
        /// parent; Unity's one-argument SetParent and its parent setter keep the world position and
        /// change the local values instead.
        /// </summary>
        public void SetParent(Transform parent)
        {
            if (_parent != null) _parent.Children.Remove(this);
            else gameObject.World?.Roots.Remove(gameObject);
            _parent = parent;
            if (parent != null) parent.Children.Add(this);
            else gameObject.World?.Roots.Add(gameObject);
        }

        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public Transform Find(string path) => path.Split('/').Aggregate(this, (t, step) => t?.Children.FirstOrDefault(c => c.name == step));

        public Quaternion rotation => _parent == null ? localRotation : _parent.rotation * localRotation;
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 position => _parent == null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.lossyScale, localPosition);
    }

    // ---------------- Values ----------------
    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);

        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float value) => Math.Abs(value);
        public static float Ceil(float value) => (float)Math.Ceiling(value);
        public static int RoundToInt(float value) => (int)Math.Round(value);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            double half = angle * Mathf.Deg2Rad * 0.5, length = Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
            float s = (float)(Math.Sin(half) / length);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        // The engine turns about z first, then x, then y.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, new Vector3(1f, 0f, 0f)) * AngleAxis(z, Vector3.forward);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion turned = q * new Quaternion(v.x, v.y, v.z, 0f) * new Quaternion(-q.x, -q.y, -q.z, q.w);
            return new Vector3(turned.x, turned.y, turned.z);
        }

        private static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static Quaternion Lerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float sign = Dot(a, b) < 0f ? -1f : 1f;
            var q = new Quaternion(a.x + (sign * b.x - a.x) * t, a.y + (sign * b.y - a.y) * t, a.z + (sign * b.z - a.z) * t, a.w + (sign * b.w - a.w) * t);
            float length = (float)Math.Sqrt(Dot(q, q));
            return new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
        }

        public static float Angle(Quaternion a, Quaternion b) => (float)(Math.Acos(Math.Min(Math.Abs(Dot(a, b)), 1f)) * 2.0 * 180.0 / Math.PI);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color) => Channel(color.r) + Channel(color.g) + Channel(color.b);

        private static string Channel(float value) => Mathf.RoundToInt(Mathf.Clamp01(value) * 255f).ToString("X2");

        // "#RGB", "#RGBA", "#RRGGBB" or "#RRGGBBAA"; the engine's colour names are not stood in.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            string hex = htmlString != null && htmlString.StartsWith("#") ? htmlString.Substring(1) : string.Empty;
            if (!new[] { 3, 4, 6, 8 }.Contains(hex.Length) || !hex.All(Uri.IsHexDigit))
            {
                return false;
            }

            int width = hex.Length > 4 ? 2 : 1;
            float[] channels = Enumerable.Range(0, 4).Select(i => i * width < hex.Length
                ? Convert.ToInt32(hex.Substring(i * width, width), 16) * (width == 1 ? 17 : 1) / 255f
                : 1f).ToArray();
            color = new Color(channels[0], channels[1], channels[2], channels[3]);
            return true;
        }
    }

    // ---------------- Rendering, sound and bundles ----------------
    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id))
            {
                Ids[name] = id = Ids.Count + 1;
            }
            return id;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<int, Color> Colors = new Dictionary<int, Color>();

        public bool isEmpty => Colors.Count == 0;
        public void SetColor(int nameID, Color value) => Colors[nameID] = value;
        public Color GetColor(int nameID) => Colors.TryGetValue(nameID, out Color value) ? value : default;
    }

    public class Renderer : Component
    {
        private Dictionary<int, Color> _block;

        public bool HasPropertyBlock() => _block != null;
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.Colors = new Dictionary<int, Color>(_block ?? new Dictionary<int, Color>());
        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block = properties == null ? null : new Dictionary<int, Color>(properties.Colors);
    }

    public class AudioSource : Behaviour
    {
        public float maxDistance { get; set; } = 500f;
        public float volume { get; set; } = 1f;
    }

    public class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    // A bundle here is a text file of "Path/To/Object: Component, Component" lines ('#' starts a
    // comment); LoadAsset builds the named prefab, outside every scene, from the lines under it.
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        private readonly string[] _lines;

        private AssetBundle(string[] lines)
        {
            _lines = lines;
        }

        public static AssetBundle LoadFromFile(string path)
        {
            // A missing file throws from File.ReadAllLines here; Unity's LoadFromFile returns null
            // and logs an error.
            var bundle = new AssetBundle(File.ReadAllLines(path).Where(l => l.Contains(":") && !l.TrimStart().StartsWith("#")).ToArray());
            Loaded.Add(bundle);
            return bundle;
        }

        public static void UnloadAllAssetBundles(bool unloadAllObjects) => Loaded.ToList().ForEach(b => b.Unload(unloadAllObjects));

        /// <summary>
        /// The argument is ignored, so prefabs built from this bundle stay usable; Unity's
        /// Unload(true) also destroys every object loaded from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            Destroyed = true;
            Loaded.Remove(this);
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            GameObject root = null;
            foreach (string[] line in _lines.Select(l => l.Split(':')))
            {
                string[] path = line[0].Trim().Split('/');
                if (path[0] != name) continue;
                root = root ?? new GameObject(name, null);
                Transform node = root.transform;
                foreach (string step in path.Skip(1))
                {
                    Transform child = node.Find(step);
                    if (child == null)
                    {
                        child = new GameObject(step, null).transform;
                        child.SetParent(node);
                    }
                    node = child;
                }

                foreach (string type in line[1].Split(',').Select(t => t.Trim()).Where(t => t.Length > 0))
                {
                    node.gameObject.Attach((Component)Activator.CreateInstance(Type.GetType("UnityEngine." + type, true)));
                }
            }

            return root as T;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public static class SceneManager
    {
        // Each client loads its own scenes, so a handler added while a client is current is called
        // when that client loads one.
        public static event Action<Scene, LoadSceneMode> sceneLoaded
        {
            // A handler added while no client is current is dropped without notice; Unity always
            // registers it.
            add { if (World.Current != null) World.Current.SceneLoaded += value; }
            remove { if (World.Current != null) World.Current.SceneLoaded -= value; }
        }

        internal static void Loaded(string name) => World.Current.SceneLoaded?.Invoke(new Scene { name = name }, LoadSceneMode.Single);
    }
}
