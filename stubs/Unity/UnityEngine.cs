// Stand-in for the Unity Editor API (UnityEngine): the plain types the package calls. Unity itself
// does not run here; drawing is recorded, images are decoded for real, and the editor host
// (example/EditorHost) sets what the Editor would (data path, language, opened URLs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public enum SystemLanguage { English, Japanese, Unknown }
    public enum OperatingSystemFamily { Other, MacOSX, Windows, Linux }
    public enum TextureFormat { RGBA32 }
    [Flags] public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum KeyCode { None, Escape = 27 }

    public class Object
    {
        /// <summary>Hidden, unsaved objects stay loaded until destroyed, across script reloads too.</summary>
        internal static readonly HashSet<Object> Kept = new HashSet<Object>();
        private HideFlags flags;
        public string name;
        public HideFlags hideFlags { get => flags; set { flags = value; if (value == HideFlags.HideAndDontSave && !Destroyed) Kept.Add(this); } }
        /// <summary>The asset this object was loaded from; AssetDatabase.GetAssetPath reads it.</summary>
        internal string assetPath;
        public bool Destroyed { get; private set; }
        /// <summary>
        /// Destroying only sets Destroyed and drops the object from Kept. Object here has no ==
        /// overload, so unlike in Unity a destroyed object does not compare equal to null, and code
        /// must read Destroyed instead.
        /// </summary>
        public static void DestroyImmediate(Object value) { if (value != null) { value.Destroyed = true; Kept.Remove(value); } }
    }

    public class ScriptableObject : Object { }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private byte[] rgba;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        { this.width = width; this.height = height; rgba = new byte[width * height * 4]; }

        /// <summary>Decodes PNG or JPEG bytes for real; bytes that are no image give false.</summary>
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length == 0) return false;
            try
            {
                var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                width = image.Width; height = image.Height; rgba = image.Data;
                return true;
            }
            catch (Exception) { return false; }
        }

        public byte[] EncodeToPNG()
        {
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(rgba, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0, 0, 0, 0);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        /// <summary>
        /// When min is greater than max this always gives min: Clamp(5, 3, 1) is 3. Unity's Clamp
        /// gives max for values above min, which is 1 there.
        /// </summary>
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
    }

    public class GUIContent
    {
        public string text;
        public Texture image;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(Texture image) { this.image = image; }
    }

    public class GUIStyle { }

    /// <summary>Immediate-mode drawing is recorded, so the host can say what a Project row shows.</summary>
    public static class GUI
    {
        public static readonly List<string> Drawn = new List<string>();
        public static void Label(Rect position, string text, GUIStyle style) { Drawn.Add("label " + text); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        { Drawn.Add("image " + (image?.name ?? "") + " " + image?.width + "x" + image?.height + " at " + position.width + "px"); }
    }

    public static class Debug
    {
        public static readonly List<string> Messages = new List<string>();
        public static void Log(object message) { Write("log", message); }
        public static void LogWarning(object message) { Write("warning", message); }
        public static void LogError(object message) { Write("error", message); }
        private static void Write(string kind, object message)
        {
            lock (Messages) Messages.Add(kind + ": " + message);
            Console.Error.WriteLine(kind + ": " + message);
        }
    }

    public static class Application
    {
        /// <summary>The project's Assets folder; the host sets it from --project.</summary>
        public static string dataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "Assets");
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static string unityVersion { get; set; } = "2022.3.21f1";
        public static readonly List<string> OpenedUrls = new List<string>();
        public static void OpenURL(string url) { OpenedUrls.Add(url); Console.WriteLine("opened: " + url); }
    }

    public static class SystemInfo
    {
        public static OperatingSystemFamily operatingSystemFamily =>
            System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) ? OperatingSystemFamily.Windows :
            System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX) ? OperatingSystemFamily.MacOSX : OperatingSystemFamily.Linux;
    }

    public static class Resources
    {
        /// <summary>The open editor windows and the hidden objects not yet destroyed, the live objects the package asks for.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        { return UnityEditor.EditorWindow.Open.OfType<T>().Concat(Object.Kept.OfType<T>()).ToArray(); }
    }

    /// <summary>
    /// Unity's JsonUtility: public instance fields of [Serializable] classes, nested lists.
    /// FromJson starts from a new object, so field initializers stay, and lists are replaced.
    /// Malformed JSON throws ArgumentException. Handed on to Newtonsoft.Json.
    /// </summary>
    public static class JsonUtility
    {
        private sealed class FieldsOnly : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                // Only public fields that are neither readonly nor [NonSerialized] are picked,
                // unlike Unity's JsonUtility, which also writes private fields marked
                // [SerializeField].
                return objectType.GetFields(BindingFlags.Instance | BindingFlags.Public)
                    .Where(field => !field.IsInitOnly && !field.IsDefined(typeof(NonSerializedAttribute))).Cast<MemberInfo>().ToList();
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, MemberSerialization.Fields);
                property.Readable = property.Writable = true;
                // Unity writes a null string field as "".
                if (property.PropertyType == typeof(string)) property.ValueProvider = new EmptyForNull(property.ValueProvider);
                return property;
            }
        }
        private sealed class EmptyForNull : IValueProvider
        {
            private readonly IValueProvider inner;
            public EmptyForNull(IValueProvider inner) { this.inner = inner; }
            public object GetValue(object target) { return inner.GetValue(target) ?? ""; }
            public void SetValue(object target, object value) { inner.SetValue(target, value); }
        }
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsOnly(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        public static string ToJson(object value) { return ToJson(value, false); }
        public static string ToJson(object value, bool prettyPrint)
        {
            if (value == null) return "";
            return JsonConvert.SerializeObject(value, prettyPrint ? Formatting.Indented : Formatting.None, Settings);
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            try { return JsonConvert.DeserializeObject<T>(json, Settings); }
            catch (JsonException exception) { throw new ArgumentException("JSON parse error: " + exception.Message, exception); }
        }
    }

    public class AsyncOperation
    {
        private Action<AsyncOperation> completedHandlers;
        public bool isDone { get; internal set; }
        public event Action<AsyncOperation> completed { add { completedHandlers += value; } remove { completedHandlers -= value; } }
        /// <summary>
        /// Handlers run only if they were added before Finish. In Unity, a handler added to
        /// completed after the operation is done is called at once.
        /// </summary>
        internal void Finish() { isDone = true; completedHandlers?.Invoke(this); }
    }
}
