// Stand-in for the Unity player: the frame loop that calls the message methods (Awake, OnEnable,
// Start, FixedUpdate, Update, coroutines, LateUpdate, OnGUI, end-of-frame, OnDestroy), plus Time,
// Application, Debug, PlayerPrefs (a JSON file under persistentDataPath), JsonUtility, Screen,
// Cursor and Resources. A host program calls Player.Frame once per frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public static class Player
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<(Object target, float at)> doomed = new List<(Object, float)>();
        static float fixedClock;

        /// <summary>Set by Application.Quit; the host ends the process with ExitCode.</summary>
        public static bool QuitRequested { get; private set; }
        public static int ExitCode { get; private set; }
        /// <summary>Called after input is read and before scripts run; a host applies its script here.</summary>
        public static event Action BeforeFrame;

        internal static void Register(Behaviour b) => behaviours.Add(b);
        internal static void RequestQuit(int code) { QuitRequested = true; ExitCode = code; }

        internal static IEnumerable<T> Live<T>(bool inactive = false) where T : Object
        {
            if (typeof(T) == typeof(GameObject))
                return objects.Where(g => g && (inactive || g.activeInHierarchy)).Cast<T>();
            return objects.Where(g => g && (inactive || g.activeInHierarchy)).SelectMany(g => g.components)
                .Where(c => !c.destroyed && (inactive || !(c is Behaviour b) || b.enabled)).OfType<T>();
        }

        static IEnumerable<MonoBehaviour> Running() =>
            behaviours.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList();

        static void Call(string message)
        {
            foreach (var b in Running())
                if (b.isActiveAndEnabled && b.Has(message)) b.Message(message);
        }

        static void StartPending()
        {
            foreach (var b in Running())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Message("Start"); }
        }

        /// <summary>Runs one frame of dt seconds of real time.</summary>
        public static void Frame(float dt)
        {
            Time.Advance(dt);
            UnityEngine.InputSystem.InputSystem.BeginFrame();
            BeforeFrame?.Invoke();
            StartPending();
            while (fixedClock + Time.fixedDeltaTime <= Time.time)
            {
                fixedClock += Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                // Time.deltaTime and Time.time keep their frame values during these FixedUpdate
                // calls, where Unity gives fixedDeltaTime and the fixed-step clock inside
                // FixedUpdate.
                Call("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
                Time.inFixedTimeStep = false;
            }
            Call("Update");
            Resume(false);
            Call("LateUpdate");
            GUI.RunPasses(Running().Where(b => b.Has("OnGUI")).ToList());
            Resume(true);
            Sweep();
        }

        static void Resume(bool endOfFrame)
        {
            foreach (var b in Running())
                foreach (var c in b.routines.ToList())
                {
                    if (c.done || c.atEndOfFrame != endOfFrame || c.stepped == Time.frameCount && !endOfFrame || c.Waiting) continue;
                    if (b.isActiveAndEnabled) c.Step();
                }
        }

        static void Sweep()
        {
            foreach (var d in doomed.Where(d => d.at <= Time.time).ToList())
            {
                doomed.Remove(d);
                DestroyNow(d.target);
            }
            behaviours.RemoveAll(b => b.destroyed);
        }

        internal static void Destroy(Object o, float delay) => doomed.Add((o, Time.time + delay));

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            o.OnDestroyed();
            o.destroyed = true;
        }

        /// <summary>Ends the session as the player does on quit: OnApplicationQuit, then every object is destroyed.</summary>
        public static void Shutdown()
        {
            Call("OnApplicationQuit");
            foreach (var g in objects.ToList()) if (g && g.transform.parent == null) DestroyNow(g);
            PlayerPrefs.Save();
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3;
        /// <summary>
        /// No smoothing is done: this is the plain deltaTime, where Unity averages it over recent
        /// frames.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static bool inFixedTimeStep { get; internal set; }
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            // This clock advances only by the dt the host passes to Frame, not by the wall clock
            // as in Unity.
            realtimeSinceStartup += dt;
            deltaTime = Math.Min(dt, maximumDeltaTime) * timeScale;
            time += deltaTime;
        }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, OSXPlayer = 1, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, WindowsEditor = 7, WebGLPlayer = 17 }
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static string dataPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "Regatta_Data");
        public static string persistentDataPath { get; set; } = Path.Combine(Environment.CurrentDirectory, ".data");
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused { get; internal set; } = true;
        public static bool runInBackground { get; set; }
        /// <summary>
        /// Only stored; frame pacing comes from the host's calls to Frame, where Unity limits the
        /// frame rate to this value.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// A fixed string, where Unity reports the version set in the project.
        /// </summary>
        public static string version => "1.0";
        public static string buildGUID => "00000000000000000000000000000000";
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => Player.RequestQuit(exitCode);
        /// <summary>
        /// Only prints the address to standard output; Unity opens it with the system's handler.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);
        internal static void Log(string condition, string stack, LogType type)
        {
            logMessageReceived?.Invoke(condition, stack, type);
            logMessageReceivedThreaded?.Invoke(condition, stack, type);
        }
    }

    public static class Debug
    {
        static readonly object gate = new object();
        static void Write(LogType type, object message, string stack = "")
        {
            string text = message?.ToString() ?? "Null";
            lock (gate)
            {
                (type == LogType.Log ? Console.Out : Console.Error).WriteLine(type == LogType.Log ? text : type + ": " + text + (stack.Length > 0 ? "\n" + stack : ""));
                Application.Log(text, stack, type);
            }
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception e) => Write(LogType.Exception, e.GetType().Name + ": " + e.Message, e.StackTrace ?? "");
        public static void LogException(Exception e, Object context) => LogException(e);
        public static void Assert(bool condition, string message = "") { if (!condition) Write(LogType.Assert, message); }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, JsonNode> values;
        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static Dictionary<string, JsonNode> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, JsonNode>();
                if (System.IO.File.Exists(File) && JsonNode.Parse(System.IO.File.ReadAllText(File)) is JsonObject o)
                    foreach (var kv in o) values[kv.Key] = kv.Value?.DeepClone();
                return values;
            }
        }
        /// <summary>
        /// Each set rewrites the whole file at once, where Unity keeps changes in memory until Save
        /// or quit.
        /// </summary>
        static void Set(string key, JsonNode value) { Values[key] = value; Save(); }
        public static void SetInt(string key, int value) => Set(key, JsonValue.Create(value));
        public static void SetFloat(string key, float value) => Set(key, JsonValue.Create(value));
        public static void SetString(string key, string value) => Set(key, JsonValue.Create(value));
        public static int GetInt(string key, int fallback = 0) =>
            Values.TryGetValue(key, out var v) && v is JsonValue j && j.TryGetValue(out int i) ? i : fallback;
        public static float GetFloat(string key, float fallback = 0) =>
            Values.TryGetValue(key, out var v) && v is JsonValue j && j.TryGetValue(out float f) ? f : fallback;
        public static string GetString(string key, string fallback = "") =>
            Values.TryGetValue(key, out var v) && v is JsonValue j && j.TryGetValue(out string s) ? s : fallback;
        public static void Save()
        {
            if (values == null) return;
            Directory.CreateDirectory(Application.persistentDataPath);
            var o = new JsonObject();
            foreach (var kv in values) o[kv.Key] = kv.Value?.DeepClone();
            System.IO.File.WriteAllText(File, o.ToJsonString());
        }
    }

    /// <summary>JSON over public and [SerializeField] fields, as Unity's serializer sees them.</summary>
    public static class JsonUtility
    {
        public static string ToJson(object value) => ToJson(value, false);
        public static string ToJson(object value, bool pretty) =>
            value == null ? "" : Write(value).ToJsonString(new JsonSerializerOptions { WriteIndented = pretty });
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            object target = type.IsValueType ? Activator.CreateInstance(type) : Activator.CreateInstance(type, true);
            Read(Parse(json), ref target, type);
            return target;
        }
        public static void FromJsonOverwrite(string json, object target)
        {
            object t = target;
            Read(Parse(json), ref t, target.GetType());
        }
        static JsonObject Parse(string json)
        {
            if (string.IsNullOrEmpty(json)) throw new ArgumentException("JSON parse error: The document is empty.");
            try { return JsonNode.Parse(json) as JsonObject ?? throw new ArgumentException("JSON must represent an object type."); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            foreach (Type t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.Name.Contains('<'))
                        yield return f;
        }

        static JsonNode Write(object value)
        {
            switch (value)
            {
                case null: return null;
                case string s: return JsonValue.Create(s);
                case bool b: return JsonValue.Create(b);
                case Enum e: return JsonValue.Create(global::System.Convert.ToInt64(e));
                case float f: return JsonValue.Create(f);
                case double d: return JsonValue.Create(d);
                case IConvertible c when value.GetType().IsPrimitive: return JsonValue.Create(c.ToInt64(CultureInfo.InvariantCulture));
                case IList list:
                    var a = new JsonArray();
                    foreach (var item in list) a.Add(Write(item));
                    return a;
            }
            var o = new JsonObject();
            foreach (var f in Fields(value.GetType())) o[f.Name] = Write(f.GetValue(value));
            return o;
        }

        static void Read(JsonObject o, ref object target, Type type)
        {
            foreach (var f in Fields(type))
                if (o.TryGetPropertyValue(f.Name, out var node))
                    f.SetValue(target, Convert(node, f.FieldType, f.GetValue(target)));
        }

        static object Convert(JsonNode node, Type type, object existing)
        {
            if (node == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string)) return node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();
            if (type == typeof(bool)) return node.GetValueKind() == JsonValueKind.True || node.GetValueKind() == JsonValueKind.Number && node.GetValue<double>() != 0;
            if (type.IsEnum) return Enum.ToObject(type, (long)node.GetValue<double>());
            if (type.IsPrimitive) return global::System.Convert.ChangeType(node.GetValue<double>(), type, CultureInfo.InvariantCulture);
            if (type.IsArray)
            {
                var items = node.AsArray();
                var array = Array.CreateInstance(type.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(Convert(items[i], type.GetElementType(), null), i);
                return array;
            }
            if (typeof(IList).IsAssignableFrom(type) && type.IsGenericType)
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in node.AsArray()) list.Add(Convert(item, type.GetGenericArguments()[0], null));
                return list;
            }
            object target = existing ?? Activator.CreateInstance(type, true);
            Read(node.AsObject(), ref target, type);
            return target;
        }
    }

    public struct RefreshRate { public uint numerator, denominator; public double value => denominator == 0 ? 0 : (double)numerator / denominator; }
    public struct Resolution { public int width, height; public RefreshRate refreshRateRatio; }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public static class SleepTimeout { public const int SystemSetting = -2; }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static Rect safeArea => new Rect(0, 0, width, height);
        /// <summary>
        /// The refresh rate is always 60 Hz and the size is whatever was last set, not read from a
        /// display as in Unity.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        /// <summary>No asset files ship with the stand-in; a load gives a blank asset of the asked type (a texture 512 × 512).</summary>
        public static T Load<T>(string path) where T : Object
        {
            // Unity gives null for a path with no asset; here every path yields an object, kept
            // per path so later loads of it return the same one.
            if (!loaded.TryGetValue(path, out var o))
            {
                o = typeof(T) == typeof(Texture2D) ? new Texture2D(512, 512) : typeof(T) == typeof(Font) ? new Font(path) : (Object)Activator.CreateInstance(typeof(T), true);
                o.name = Path.GetFileName(path);
                loaded[path] = o;
            }
            return o as T;
        }
        public static Object Load(string path) => Load<Object>(path);
    }
}
