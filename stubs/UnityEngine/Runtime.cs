// Stands for Unity's runtime services (UnityEngine.Application, Screen, DisplayInfo, Time, PlayerPrefs, Resources, TextAsset,
// Font, AudioClip, AudioSource, JsonUtility, QualitySettings, SystemInfo): only the members part 003 calls.
// Files: Resources and StreamingAssets are WorldEvolutionUnity/Resources and /StreamingAssets (found from the
// UNITY_PROJECT_DIR variable, else by walking up from the program's folder); PlayerPrefs live in one JSON file;
// Application.platform is the UNITY_PLATFORM variable when set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's runtime services in one process: time comes from a stopwatch, the screen is
    /// a window of fixed size unless something sets it, preferences and resources are plain files,
    /// and audio keeps only play state.
    /// </summary>
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13 }
    public enum FullScreenMode { FullScreenWindow = 1, Windowed = 3 }
    public enum ColorSpace { Linear = 1 }

    public static class Application
    {
        public static event Action quitting;
        /// <summary>
        /// Fixed values, where Unity reports whether the code runs in the editor and in play mode.
        /// </summary>
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused { get; internal set; } = true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>The UNITY_PLATFORM variable (a RuntimePlatform name) when set, else the player of this OS.</summary>
        public static RuntimePlatform platform =>
            Enum.TryParse(Environment.GetEnvironmentVariable("UNITY_PLATFORM"), out RuntimePlatform configured) ? configured
            : OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static string streamingAssetsPath => Path.Combine(UnityProject.Directory, "StreamingAssets");

        /// <summary>Set once Quit was called; the player stand-in then ends its loop after the frame and calls Close.</summary>
        internal static bool QuitRequested { get; private set; }

        /// <summary>
        /// Prints the address instead of opening it in a browser as Unity does.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("[OpenURL] " + url);

        public static void Quit() => QuitRequested = true;

        internal static void Close()
        {
            quitting?.Invoke();
            PlayerPrefs.Save();
        }
    }

    static class UnityProject
    {
        static string _directory;
        internal static string Directory => _directory ??= Locate();

        static string Locate()
        {
            string configured = Environment.GetEnvironmentVariable("UNITY_PROJECT_DIR");
            if (!string.IsNullOrEmpty(configured)) return Path.GetFullPath(configured);
            for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
            {
                string candidate = Path.Combine(folder.FullName, "WorldEvolutionUnity");
                if (System.IO.Directory.Exists(candidate)) return candidate;
            }
            return Path.Combine(AppContext.BaseDirectory, "WorldEvolutionUnity");
        }
    }

    public struct DisplayInfo
    {
        public int width, height;
        public RectInt workArea;
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1600;
        public static int height { get; internal set; } = 900;
        public static bool fullScreen => fullScreenMode != FullScreenMode.Windowed;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        /// <summary>The monitor the window is on; the player stand-in's screen is one monitor of its own size.</summary>
        public static DisplayInfo mainWindowDisplayInfo { get; internal set; } = new DisplayInfo { width = 1600, height = 900, workArea = new RectInt(0, 0, 1600, 900) };
        /// <summary>
        /// Takes effect at once, where Unity applies the new resolution when the current frame
        /// ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        /// <summary>The player stand-in calls this at the start of every frame.</summary>
        internal static void BeginFrame()
        {
            float now = realtimeSinceStartup;
            unscaledDeltaTime = now - unscaledTime;
            unscaledTime = now;
        }
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Fixed at Linear, where Unity reports the project's color space setting.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed, where Unity reports the graphics device's limit.
        /// </summary>
        public static int maxTextureSize => 16384;
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, JsonElement> _values;

        static string FilePath
        {
            get
            {
                string configured = Environment.GetEnvironmentVariable("UNITY_PLAYERPREFS");
                if (!string.IsNullOrEmpty(configured)) return configured;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WorldEvolutionUnityPlayer", "PlayerPrefs.json");
            }
        }

        static Dictionary<string, JsonElement> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, JsonElement>();
                try { if (File.Exists(FilePath)) _values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)) ?? _values; }
                catch (Exception e) when (e is IOException || e is JsonException) { Debug.LogWarning("PlayerPrefs unreadable: " + e.Message); }
                return _values;
            }
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) =>
            Values.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetSingle() : defaultValue;
        public static int GetInt(string key, int defaultValue) =>
            Values.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int result) ? result : defaultValue;
        public static string GetString(string key, string defaultValue) =>
            Values.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : defaultValue;
        public static void SetFloat(string key, float value) => Values[key] = JsonSerializer.SerializeToElement(value);
        public static void SetInt(string key, int value) => Values[key] = JsonSerializer.SerializeToElement(value);
        public static void SetString(string key, string value) => Values[key] = JsonSerializer.SerializeToElement(value);

        public static void Save()
        {
            if (_values == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_values));
        }
    }

    public class TextAsset : Object
    {
        public string text { get; }
        internal TextAsset(byte[] bytes) { text = System.Text.Encoding.UTF8.GetString(bytes); }
    }

    public class Font : Object
    {
        internal int size { get; private set; }
        /// <summary>No OS font is opened: the font carries its size, which text measuring uses.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size) =>
            new Font { size = size, name = fontNames != null && fontNames.Length > 0 ? fontNames[0] : "Font" };
        /// <summary>
        /// The font file is not read: every loaded font has size 16 and takes its file name.
        /// </summary>
        internal static Font FromFile(string path) => new Font { size = 16, name = Path.GetFileNameWithoutExtension(path) };
    }

    public sealed class AudioClip : Object { }

    /// <summary>Keeps the playing state; no sound is played.</summary>
    public sealed class AudioSource : Behaviour
    {
        bool _paused;
        public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public void Play() { isPlaying = clip != null; _paused = false; }
        public void Stop() { isPlaying = false; _paused = false; }
        public void Pause() { if (isPlaying) { isPlaying = false; _paused = true; } }
        public void UnPause() { if (_paused) { isPlaying = true; _paused = false; } }
    }

    public static class Resources
    {
        static string Root => Path.Combine(UnityProject.Directory, "Resources");

        static string Find(string path, params string[] extensions)
        {
            foreach (string extension in extensions)
            {
                string file = Path.Combine(Root, path + extension);
                if (File.Exists(file)) return file;
            }
            return null;
        }

        /// <summary>Null where no file of a kind T can be made from lies at the path, as in Unity.</summary>
        public static T Load<T>(string path) where T : Object
        {
            Object loaded = null;
            string name = Path.GetFileName(path);
            if (typeof(T) == typeof(Texture2D) || typeof(T) == typeof(Texture))
            {
                string file = Find(path, ".png", ".jpg", ".jpeg", ".tga", ".bmp");
                if (file != null)
                {
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (ImageConversion.LoadImage(texture, File.ReadAllBytes(file))) loaded = texture;
                }
            }
            else if (typeof(T) == typeof(TextAsset))
            {
                string file = Find(path, ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".fnt");
                if (file != null) loaded = new TextAsset(File.ReadAllBytes(file));
            }
            else if (typeof(T) == typeof(Font))
            {
                string file = Find(path, ".ttf", ".otf");
                if (file != null) loaded = Font.FromFile(file);
            }
            else if (typeof(T) == typeof(Shader))
            {
                // A shader source file stands for the compiled shader; nothing runs it (Material.SetPass reports no pass).
                if (Find(path, ".shader") != null) loaded = new Shader();
            }
            else if (typeof(T) == typeof(AudioClip))
            {
                string file = Find(path, ".wav", ".ogg", ".mp3");
                if (file != null) loaded = new AudioClip();
            }
            if (loaded != null) loaded.name = name;
            return loaded as T;
        }
    }

    /// <summary>Unity's rules on System.Text.Json: public fields and [SerializeField] fields only, [NonSerialized] skipped,
    /// fields missing from the text keep the defaults the constructor gave them.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } },
        };

        static void FieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            info.Properties.Clear();
            for (Type type = info.Type; type != null && type != typeof(object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute)) || field.IsInitOnly) continue;
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
                    JsonPropertyInfo property = info.CreateJsonPropertyInfo(field.FieldType, field.Name);
                    property.Get = field.GetValue;
                    property.Set = field.SetValue;
                    info.Properties.Add(property);
                }
        }

        public static string ToJson(object obj) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), Options);
        public static T FromJson<T>(string json) => string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json, Options);
    }
}
