// Part of a stand-in for the Unity engine (see README): scenes, Resources (files under Resources/),
// PlayerPrefs (a file under persistentDataPath), JsonUtility (handed on to System.Text.Json) and the attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        public string name; public int buildIndex; public bool loaded;
    }

    public struct Scene
    {
        internal SceneData data;
        internal Scene(SceneData d) { data = d; }
        public string name => data?.name;
        public string path => data == null ? null : "Scenes/" + data.name + ".unity";
        public int buildIndex => data?.buildIndex ?? -1;
        public bool isLoaded => data != null && data.loaded;
        public int handle => data?.GetHashCode() ?? 0;
        public bool IsValid() => data != null;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            var d = data;
            return GameObject.All.Where(g => g && g.transform.parent == null && g.sceneRef.data == d).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static readonly List<(string name, Action build)> buildList = new List<(string, Action)>();
        internal static Scene Active = new Scene(new SceneData { name = "", buildIndex = -1, loaded = true });
        internal static Scene? Loading;
        internal static readonly Scene DontDestroyScene = new Scene(new SceneData { name = "DontDestroyOnLoad", buildIndex = -1, loaded = true });
        static (int index, AsyncOperation op)? pending;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        // The player's scene list (Unity's build settings): each scene is made by a builder.
        public static void StandInRegister(string name, Action build) => buildList.Add((name, build));

        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => buildList.Count;
        public static Scene GetActiveScene() => Active;
        /// <summary>
        /// Changes nothing and returns true only for the scene already active. Unity would make any
        /// other loaded scene active, but here only one scene is ever loaded.
        /// </summary>
        public static bool SetActiveScene(Scene s) => s == Active;

        static int IndexOf(string name)
        {
            int i = buildList.FindIndex(b => b.name == name || name.EndsWith("/" + b.name));
            // An unknown name throws here, as an index outside the list does in LoadSceneAsync.
            // Unity instead logs an error, loads nothing, and LoadSceneAsync returns null.
            if (i < 0) throw new ArgumentException($"Scene '{name}' is not in the build");
            return i;
        }
        public static void LoadScene(string name) => LoadScene(IndexOf(name));
        /// <summary>
        /// The mode argument is dropped on these overloads. An Additive load replaces the active
        /// scene just like Single, and sceneLoaded reports Single, where Unity keeps the scenes
        /// already loaded; this is also why sceneCount is fixed at 1.
        /// </summary>
        public static void LoadScene(string name, LoadSceneMode mode) => LoadScene(IndexOf(name));
        public static void LoadScene(int index) => LoadSceneAsync(index);
        public static void LoadScene(int index, LoadSceneMode mode) => LoadSceneAsync(index);
        public static AsyncOperation LoadSceneAsync(string name) => LoadSceneAsync(IndexOf(name));
        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode) => LoadSceneAsync(IndexOf(name));
        public static AsyncOperation LoadSceneAsync(int index, LoadSceneMode mode) => LoadSceneAsync(index);
        public static AsyncOperation LoadSceneAsync(int index)
        {
            if (index < 0 || index >= buildList.Count) throw new ArgumentException($"Scene index {index} is not in the build");
            var op = new AsyncOperation();
            pending = (index, op);
            return op;
        }

        // Runs at the end of a frame: the old scene goes, the new one is built, woken and announced.
        internal static void LoadPending()
        {
            if (pending == null) return;
            var (index, op) = pending.Value;
            pending = null;
            var old = Active;
            foreach (var root in old.GetRootGameObjects()) root.DestroyNow();
            if (old.data.loaded && old.buildIndex >= 0) { old.data.loaded = false; sceneUnloaded?.Invoke(old); }
            var scene = new Scene(new SceneData { name = buildList[index].name, buildIndex = index });
            Loading = scene;
            Engine.deferred = new List<Behaviour>();
            try { buildList[index].build(); }
            finally { Loading = null; }
            Active = scene;
            scene.data.loaded = true;
            Engine.WakeDeferred();
            Time.LevelLoaded();
            activeSceneChanged?.Invoke(old, scene);
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
            op.Finish();
        }
    }
}

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();
        static string root;

        public static string Root
        {
            get
            {
                if (root != null) return root;
                root = Environment.GetEnvironmentVariable("WATERTD_RESOURCES");
                if (root == null)
                    for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null && root == null; dir = dir.Parent)
                        if (Directory.Exists(Path.Combine(dir.FullName, "Resources")) && File.Exists(Path.Combine(dir.FullName, "WaterTD.csproj")))
                            root = Path.Combine(dir.FullName, "Resources");
                return root ??= Path.Combine(AppContext.BaseDirectory, "Resources");
            }
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // The cache is keyed by path and requested type, so loading one file as Object and
            // again as TextAsset gives two separate objects, where Unity returns the one asset.
            if (cache.TryGetValue((path, type), out var hit) && hit) return hit;
            Object found = null;
            string file = Path.Combine(Root, path);
            // Only text files and JSON ScriptableObjects load. Any other type, such as a
            // Texture2D, Sprite, AudioClip or prefab GameObject, gives null, where Unity loads
            // that asset. Load(path) with type Object also finds only the text files.
            if (type == typeof(TextAsset) || type == typeof(Object))
            {
                // A .bytes file is read as text too, so bytes that are not valid text are decoded
                // rather than kept raw as in Unity.
                foreach (var ext in new[] { ".txt", ".csv", ".json", ".bytes" })
                    if (File.Exists(file + ext)) { found = new TextAsset(File.ReadAllText(file + ext)) { name = Path.GetFileName(path) }; break; }
            }
            else if (typeof(ScriptableObject).IsAssignableFrom(type) && File.Exists(file + ".json"))
            {
                var json = JsonNode.Parse(File.ReadAllText(file + ".json"));
                var t = type;
                if (json?["$type"] is JsonNode tn) t = type.Assembly.GetType(tn.GetValue<string>()) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(tn.GetValue<string>())).FirstOrDefault(x => x != null) ?? type;
                var so = ScriptableObject.CreateInstance(t);
                so.name = Path.GetFileName(path);
                cache[(path, type)] = so;
                JsonUtility.Overwrite(json, so);
                JsonUtility.FillNulls(so, 0);
                found = so;
            }
            if (found != null) cache[(path, type)] = found;
            return found;
        }
        public static T[] LoadAll<T>(string path) where T : Object
        {
            var dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir)) return new T[0];
            return Directory.GetFiles(dir).Select(f => Load<T>(Path.Combine(path, Path.GetFileNameWithoutExtension(f)))).Where(x => x != null).Distinct().ToArray();
        }
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var key = (path, typeof(T));
            // Unity hands out its built-in asset. Here the first call for a (path, type) pair
            // makes an empty instance through its non-public constructor, and every later call
            // returns that same instance.
            if (!cache.TryGetValue(key, out var o)) cache[key] = o = (Object)Activator.CreateInstance(typeof(T), true);
            o.name = Path.GetFileNameWithoutExtension(path);
            return (T)o;
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllOfType<T>();
        /// <summary>
        /// Completes at once and frees nothing. Cached assets stay in the cache.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Finish(); return op; }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, JsonElement> values;
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static Dictionary<string, JsonElement> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, JsonElement>();
                try
                {
                    if (File.Exists(FilePath))
                        values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)) ?? values;
                }
                catch (JsonException) { }
                return values;
            }
        }
        internal static void Reload() => values = null;
        static void Set(string key, object v) => Values[key] = JsonSerializer.SerializeToElement(v);

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value);
        public static int GetInt(string key, int defaultValue = 0) =>
            Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) =>
            Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetSingle(out float f) ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") =>
            Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void DeleteAll() => Values.Clear();
        public static void Save()
        {
            if (values == null) return;
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }
    }

    // Unity's JsonUtility writes public fields and [SerializeField] private ones of [Serializable] types.
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = Make(false), pretty = Make(true);

        static JsonSerializerOptions Make(bool indented)
        {
            var o = new JsonSerializerOptions
            {
                WriteIndented = indented,
                IncludeFields = true,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals | JsonNumberHandling.AllowReadingFromString,
                TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } },
            };
            o.Converters.Add(new AssetReferences());
            o.Converters.Add(new ByteList());
            return o;
        }

        internal static IEnumerable<FieldInfo> SerializedFields(Type t)
        {
            var seen = new HashSet<string>();
            for (; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ScriptableObject) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || f.Name.Contains('<')) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!Serializable(f.FieldType)) continue;
                    if (seen.Add(f.Name)) yield return f;
                }
        }

        static bool Serializable(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsGenericType || t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.Namespace == "UnityEngine" || t.IsSerializable;
        }

        static void FieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object || typeof(Object).IsAssignableFrom(info.Type)) return;
            info.Properties.Clear();
            foreach (var f in SerializedFields(info.Type))
            {
                var p = info.CreateJsonPropertyInfo(f.FieldType, f.Name);
                var field = f;
                p.Get = o => field.GetValue(o);
                p.Set = (o, v) => field.SetValue(o, v);
                info.Properties.Add(p);
            }
        }

        // A field that references another asset holds that asset's Resources path.
        sealed class AssetReferences : JsonConverterFactory
        {
            public override bool CanConvert(Type t) => typeof(Object).IsAssignableFrom(t);
            public override JsonConverter CreateConverter(Type t, JsonSerializerOptions o) =>
                (JsonConverter)Activator.CreateInstance(typeof(Reference<>).MakeGenericType(t));
        }
        sealed class Reference<T> : JsonConverter<T> where T : Object
        {
            /// <summary>
            /// A string is read as a Resources path and loaded; any other token, such as Unity's
            /// instanceID object, is skipped and gives null.
            /// </summary>
            public override T Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) =>
                r.TokenType == JsonTokenType.String ? (T)Resources.Load(r.GetString(), t) : SkipNull(ref r);
            static T SkipNull(ref Utf8JsonReader r) { r.Skip(); return null; }
            public override void Write(Utf8JsonWriter w, T v, JsonSerializerOptions o)
            {
                // Writes only the object's name, where Unity's JsonUtility writes an object
                // holding the instance ID.
                if (v) w.WriteStringValue(v.name); else w.WriteNullValue();
            }
        }

        // Unity writes a byte[] as a list of numbers, not base64.
        sealed class ByteList : JsonConverter<byte[]>
        {
            public override byte[] Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
            {
                if (r.TokenType == JsonTokenType.String) return r.GetBytesFromBase64();
                var list = new List<byte>();
                while (r.Read() && r.TokenType != JsonTokenType.EndArray) list.Add(r.GetByte());
                return list.ToArray();
            }
            public override void Write(Utf8JsonWriter w, byte[] v, JsonSerializerOptions o)
            {
                w.WriteStartArray();
                foreach (var b in v) w.WriteNumberValue(b);
                w.WriteEndArray();
            }
        }

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var o = prettyPrint ? pretty : options;
            if (obj is Object)
            {
                var node = new JsonObject();
                foreach (var f in SerializedFields(obj.GetType()))
                    node[f.Name] = JsonSerializer.SerializeToNode(f.GetValue(obj), f.FieldType, o);
                return node.ToJsonString(o);
            }
            return JsonSerializer.Serialize(obj, obj.GetType(), o);
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + "'.");
            if (string.IsNullOrEmpty(json)) return null;
            return JsonSerializer.Deserialize(json, type, options);
        }
        // An asset's serialized fields are never null in Unity: strings load as "", arrays and
        // lists as empty, [Serializable] classes as fresh instances.
        internal static void FillNulls(object target, int depth)
        {
            if (target == null || depth > 8) return;
            foreach (var f in SerializedFields(target.GetType()))
            {
                var t = f.FieldType;
                var v = f.GetValue(target);
                if (v == null)
                {
                    if (t == typeof(string)) v = "";
                    else if (t.IsArray) v = Array.CreateInstance(t.GetElementType(), 0);
                    else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) v = Activator.CreateInstance(t);
                    else if (t.IsClass && !typeof(Object).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null) v = Activator.CreateInstance(t);
                    else continue;
                    f.SetValue(target, v);
                }
                if (typeof(Object).IsAssignableFrom(t) || t.IsPrimitive || t.IsEnum || t == typeof(string)) continue;
                if (v is System.Collections.IList list)
                {
                    var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                    if (typeof(Object).IsAssignableFrom(et) || et.IsPrimitive || et.IsEnum || et == typeof(string) || et.Namespace == "UnityEngine") continue;
                    for (int i = 0; i < list.Count; i++) { var e = list[i]; FillNulls(e, depth + 1); if (et.IsValueType) list[i] = e; }
                }
                else if (t.Namespace != "UnityEngine") { FillNulls(v, depth + 1); if (t.IsValueType) f.SetValue(target, v); }
            }
        }

        public static void FromJsonOverwrite(string json, object target) => Overwrite(JsonNode.Parse(json), target);
        internal static void Overwrite(JsonNode json, object target)
        {
            if (json is not JsonObject obj) return;
            foreach (var f in SerializedFields(target.GetType()))
                if (obj.TryGetPropertyValue(f.Name, out var v))
                    f.SetValue(target, v == null ? null : v.Deserialize(f.FieldType, options));
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public sealed class HideInInspector : Attribute { }
    public abstract class PropertyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class HeaderAttribute : PropertyAttribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public class TooltipAttribute : PropertyAttribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : PropertyAttribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : PropertyAttribute { public readonly float min; public MinAttribute(float min) { this.min = min; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : PropertyAttribute { public TextAreaAttribute() { } public TextAreaAttribute(int minLines, int maxLines) { } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class SpaceAttribute : PropertyAttribute { public SpaceAttribute() { } public SpaceAttribute(float height) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } public int order { get; set; } }
    [AttributeUsage(AttributeTargets.Class)] public class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }
    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4 }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; set; }
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute { public string oldName { get; } public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; } }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All)] public sealed class PreserveAttribute : Attribute { }
}
