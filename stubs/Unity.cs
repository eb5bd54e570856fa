// Stand-in for the UnityEngine engine (core, Audio, SceneManagement): plain types with only the
// members this add-on calls. Frames.Step is the stand-in's own driver that plays the engine's
// frame loop (time and coroutines) for the host example and the tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool Destroyed;
        public string name { get; set; }
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, Vector3.zero, Quaternion.identity);
        /// <summary>A copy of a game object and its components, placed and awake, as the engine spawns it.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Anything other than a game object comes back as the same instance, where Unity makes
            // a copy.
            if (original is not GameObject source) return original;
            var copy = new GameObject(source.name + "(Clone)");
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            // Components are shallow copies and child objects are not copied, unlike Unity, which
            // clones the whole hierarchy and remaps references inside it.
            foreach (var c in source.Components.Where(c => c is not Transform))
            {
                var made = (Component)c.MemberwiseClone();
                made.gameObject = copy;
                copy.Components.Add(made);
            }
            foreach (var c in copy.Components.ToList()) GameObject.Wake(c);
            return copy as T;
        }
        /// <summary>Marks the object gone; a game object takes its components with it, and each gets its OnDestroy.</summary>
        public static void Destroy(Object target)
        {
            // Destruction happens at once here, whereas Unity defers it to the end of the current
            // frame.
            if (target is null || target.Destroyed) return;
            target.Destroyed = true;
            if (target is GameObject g)
            {
                GameObject.All.Remove(g);
                foreach (var c in g.Components) Destroy(c);
                foreach (var child in GameObject.All.Where(o => o.transform.parent == g.transform).ToList()) Destroy(child);
            }
            else target.GetType().GetMethod("OnDestroy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(target, null);
        }
        /// <summary>
        /// Does nothing, where Unity keeps the object through scene loads; loading a scene in this
        /// stub removes nothing anyway.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.SelectMany(g => g.Components).OfType<T>().ToArray();
        public static bool operator true(Object o) => o is not null && !o.Destroyed;
        public static bool operator false(Object o) => o is null || o.Destroyed;
        public static implicit operator bool(Object o) => o is not null && !o.Destroyed;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        public GameObject() : this("GameObject") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            All.Add(this);
        }
        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf { get; private set; } = true;
        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable runs and the object's coroutines keep
        /// going, whereas Unity stops them when it deactivates the object.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            if (!IsPrefab) Wake(c);
            return c;
        }
        /// <summary>A prefab is kept out of the scene: FindObjectsOfType skips it and its
        /// components are not woken until it is instantiated.</summary>
        public bool IsPrefab { get; private set; }
        public static GameObject Prefab(string name) { var go = new GameObject(name) { IsPrefab = true }; All.Remove(go); return go; }
        /// <summary>Runs the component's Awake, the nearest one up its class chain.</summary>
        internal static void Wake(Component c)
        {
            for (var type = c.GetType(); type != null; type = type.BaseType)
            {
                var awake = type.GetMethod("Awake", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                if (awake != null) { awake.Invoke(c, null); return; }
            }
        }
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// This and GetComponentInParent look only at this object's own components, unlike Unity,
        /// which also searches children or parents.
        /// </summary>
        public T GetComponentInChildren<T>() => GetComponent<T>();
        public T GetComponentInParent<T>() => GetComponent<T>();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public new string name { get => gameObject?.name; set { if (gameObject != null) gameObject.name = value; } }
        public T GetComponent<T>() => gameObject != null ? gameObject.GetComponent<T>() : default;
        /// <summary>
        /// As on GameObject, only the object's own components are searched, not its children or
        /// parents.
        /// </summary>
        public T GetComponentInChildren<T>() => GetComponent<T>();
        public T GetComponentInParent<T>() => GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Frames.Start(routine, this);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stopped = true; }
        public void StopAllCoroutines() => Frames.StopAll(this);
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;
        public Transform parent { get; private set; }
        /// <summary>
        /// worldPositionStays is ignored and neither position is recomputed, unlike Unity.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays = true) { this.parent = parent; }
        public void LookAt(Vector3 target) { rotation = Quaternion.LookRotation(target - position); }
    }

    public class RectTransform : Transform { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> Frames = new Stack<IEnumerator>();
        internal object Owner;
        internal bool Stopped, Done;
        internal object Waiting;
    }

    public class YieldInstruction { }
    public class CustomYieldInstruction : IEnumerator
    {
        public virtual bool keepWaiting => false;
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Until;
        public WaitForSeconds(float seconds) { Until = Time.time + seconds; }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float seconds) { until = Time.realtimeSinceStartup + seconds; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; protected set; }
    }

    /// <summary>The stand-in's frame loop: one Step is one engine frame.</summary>
    public static class Frames
    {
        static readonly List<Coroutine> Running = new List<Coroutine>();

        internal static Coroutine Start(IEnumerator routine, object owner)
        {
            var c = new Coroutine { Owner = owner };
            c.Frames.Push(routine);
            Advance(c);
            if (!c.Done) Running.Add(c);
            return c;
        }

        internal static void StopAll(object owner) { foreach (var c in Running) if (c.Owner == owner) c.Stopped = true; }

        /// <summary>Moves time on by dt seconds and runs every coroutine that is ready.</summary>
        public static void Step(float dt)
        {
            Time.Advance(dt);
            foreach (var c in Running.ToArray())
            {
                if (c.Stopped || c.Owner is Object o && !o) { Running.Remove(c); continue; }
                if (!Ready(c.Waiting)) continue;
                Advance(c);
                if (c.Done) Running.Remove(c);
            }
        }

        static bool Ready(object waiting)
        {
            switch (waiting)
            {
                case WaitForSeconds w: return Time.time >= w.Until;
                case AsyncOperation a: return a.isDone;
                case Coroutine c: return c.Done || c.Stopped;
                default: return true;
            }
        }

        static void Advance(Coroutine c)
        {
            c.Waiting = null;
            while (c.Frames.Count > 0)
            {
                var top = c.Frames.Peek();
                if (!top.MoveNext()) { c.Frames.Pop(); continue; }
                object current = top.Current;
                if (current is IEnumerator nested && current is not CustomYieldInstruction) { c.Frames.Push(nested); continue; }
                if (current is CustomYieldInstruction custom) { c.Frames.Push(custom); return; }
                c.Waiting = current;
                return;
            }
            c.Done = true;
        }
    }

    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        internal static void Advance(float dt) { deltaTime = dt * timeScale; time += deltaTime; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => ToString("F1");
        public string ToString(string format) => "(" + x.ToString(format) + ", " + y.ToString(format) + ", " + z.ToString(format) + ")";
    }

    /// <summary>Only yaw is kept: the add-on turns folk about the up axis.</summary>
    public struct Quaternion
    {
        public float yaw;
        public static Quaternion identity => new Quaternion();
        /// <summary>
        /// The x and z angles are dropped, so pitch and roll never take effect, unlike Unity.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { yaw = y };
        public static Quaternion LookRotation(Vector3 forward) =>
            new Quaternion { yaw = (float)(Math.Atan2(forward.x, forward.z) * 180.0 / Math.PI) };
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            double r = q.yaw * Math.PI / 180.0, c = Math.Cos(r), s = Math.Sin(r);
            return new Vector3((float)(v.x * c + v.z * s), v.y, (float)(-v.x * s + v.z * c));
        }
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static int Abs(int v) => Math.Abs(v);
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
    }

    public static class Random
    {
        static readonly System.Random Source = new System.Random();
        public static float Range(float min, float max) => min + (float)Source.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : Source.Next(min, max);
        public static float value => (float)Source.NextDouble();
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0, 0, 0);
        public static Color white => new Color(1, 1, 1);
    }

    public enum KeyCode { None, Return, Escape, T, K, LeftAlt, KeypadEnter }
    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum HorizontalWrapMode { Wrap, Overflow }

    /// <summary>Keys pressed this frame; the host example or a test may press one.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        /// <summary>
        /// Reads the same set as GetKeyDown, so a held key and a fresh press look alike, unlike
        /// Unity; nothing here empties the set between frames.
        /// </summary>
        public static bool GetKey(KeyCode key) => Down.Contains(key);
    }

    public class Collider : Component { }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
    }

    public static class Physics
    {
        /// <summary>
        /// Tests each collider's transform position against the radius, ignoring collider shape and
        /// size, unlike Unity.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Object.FindObjectsOfType<Collider>().Where(c => Vector3.Distance(c.transform.position, position) <= radius).ToArray();
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// Writes an empty file at once, where Unity writes a PNG image of the rendered frame.
        /// </summary>
        public static void CaptureScreenshot(string filename) { System.IO.File.WriteAllBytes(filename, Array.Empty<byte>()); }
    }

    public static class Application
    {
        /// <summary>
        /// Gives the system temp folder, not a per-application folder as Unity does.
        /// </summary>
        public static string persistentDataPath => System.IO.Path.GetTempPath();
    }

    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offset) { Array.Copy(values, 0, data, offset, Math.Min(values.Length, data.Length - offset)); return true; }
        public bool GetData(float[] values, int offset) { Array.Copy(data, offset, values, 0, Math.Min(values.Length, data.Length - offset)); return true; }
    }

    /// <summary>Plays nothing aloud; a clip counts as playing for its own length of frame time.</summary>
    public sealed class AudioSource : Behaviour
    {
        float until;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public bool playOnAwake { get; set; }
        public float pitch { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public bool loop { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>
        /// loop is ignored, so a looping clip stops counting as playing after one length, while in
        /// Unity it plays until stopped; pitch does not change the length either.
        /// </summary>
        public bool isPlaying => clip != null && Time.time < until;
        public void Play() { until = Time.time + (clip != null ? clip.length : 0f); }
        public void Stop() { until = 0f; }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
    public sealed class AudioMixer : Object
    {
        /// <summary>
        /// Always gives one new group named after the path, where Unity returns only groups that
        /// match, possibly none.
        /// </summary>
        public AudioMixerGroup[] FindMatchingGroups(string path) => new[] { new AudioMixerGroup { name = path } };
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name; }
    public enum LoadSceneMode { Single, Additive }
    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static void Load(string name) => sceneLoaded?.Invoke(new Scene { name = name }, LoadSceneMode.Single);
    }
}
