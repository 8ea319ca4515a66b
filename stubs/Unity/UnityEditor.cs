// Stand-in for the Unity Editor API (UnityEditor): windows, menus, preferences, dialogs and the
// editor's events. Dialogs, file and folder panels, menus and the clipboard are answered or recorded
// through UnityStandIn.Host, which the editor host (example/EditorHost) drives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UIElements;
using UnityStandIn;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Class)] public sealed class InitializeOnLoadAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class MenuItem : Attribute
    {
        public readonly string menuItem; public readonly bool validate; public readonly int priority;
        public MenuItem(string itemName) : this(itemName, false, 1000) { }
        public MenuItem(string itemName, bool isValidateFunction) : this(itemName, isValidateFunction, 1000) { }
        public MenuItem(string itemName, bool isValidateFunction, int priority) { menuItem = itemName; validate = isValidateFunction; this.priority = priority; }
    }

    public interface IHasCustomMenu { void AddItemsToMenu(GenericMenu menu); }

    public sealed class GenericMenu
    {
        public delegate void MenuFunction();
        public readonly List<(string text, MenuFunction action)> Items = new List<(string, MenuFunction)>();
        /// <summary>
        /// The on flag is dropped here, unlike Unity, which shows a check mark beside items passed
        /// true. Only the text and the function are kept for the host to pick from.
        /// </summary>
        public void AddItem(GUIContent content, bool on, MenuFunction func) { Items.Add((content.text, func)); }
        /// <summary>The host lists the shown menu and picks from it.</summary>
        public void ShowAsContext() { Host.Menu = this; }
    }

    /// <summary>Per-user preferences, kept in a JSON file under the user's application-data folder.</summary>
    public static class EditorPrefs
    {
        private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "UnityStandIn", "EditorPrefs.json");
        private static Dictionary<string, object> Read()
        {
            return File.Exists(FilePath) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, object>() : new Dictionary<string, object>();
        }
        private static void Write(string key, object value)
        {
            var values = Read();
            if (value == null) values.Remove(key); else values[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(values, Formatting.Indented));
        }
        public static string GetString(string key, string defaultValue = "") { return Read().TryGetValue(key, out var value) && value is string text ? text : defaultValue; }
        public static int GetInt(string key, int defaultValue = 0) { return Read().TryGetValue(key, out var value) && value is long number ? (int)number : defaultValue; }
        public static void SetString(string key, string value) { Write(key, value); }
        public static void SetInt(string key, int value) { Write(key, (long)value); }
        public static bool HasKey(string key) { return Read().ContainsKey(key); }
        public static void DeleteKey(string key) { Write(key, null); }
    }

    public static class EditorApplication
    {
        public delegate void CallbackFunction();
        public delegate void ProjectWindowItemCallback(string guid, Rect selectionRect);
        public static CallbackFunction delayCall;
        public static CallbackFunction update;
        public static ProjectWindowItemCallback projectWindowItemOnGUI;
        public static event Action projectChanged;
        public static event Action quitting;
        /// <summary>
        /// No-op in this stub, unlike Unity, which repaints the Project window and so calls
        /// projectWindowItemOnGUI for its rows again.
        /// </summary>
        public static void RepaintProjectWindow() { }
        internal static void RaiseProjectChanged() { projectChanged?.Invoke(); }
        /// <summary>
        /// Only raises quitting here, unlike Unity, which also closes the Editor; the process and
        /// the open windows carry on.
        /// </summary>
        public static void Quit() { quitting?.Invoke(); }
    }

    public static class AssemblyReloadEvents
    {
        public delegate void AssemblyReloadCallback();
        public static event AssemblyReloadCallback beforeAssemblyReload;
        internal static void RaiseBeforeAssemblyReload() { beforeAssemblyReload?.Invoke(); }
    }

    public static class Selection
    {
        private static UnityEngine.Object active;
        public static event Action selectionChanged;
        public static UnityEngine.Object activeObject
        {
            get => active;
            set { active = value; selectionChanged?.Invoke(); }
        }
    }

    public static class EditorUtility
    {
        public static bool DisplayDialog(string title, string message, string ok, string cancel = "")
        {
            bool answer = Host.NextAnswer();
            Console.WriteLine("dialog: " + title + " — " + message + " [" + ok + (string.IsNullOrEmpty(cancel) ? "" : " / " + cancel) + "] -> " + (answer ? ok : cancel));
            return answer;
        }
        public static string OpenFilePanel(string title, string directory, string extension) { return Host.NextPath(title); }
        public static string OpenFilePanelWithFilters(string title, string directory, string[] filters) { return Host.NextPath(title); }
        public static string OpenFolderPanel(string title, string folder, string defaultName) { return Host.NextPath(title); }
        public static void FocusProjectWindow() { }
        /// <summary>The stand-in cannot unload the package: it tells it, as the Editor does before a reload, and no more.</summary>
        public static void RequestScriptReload() { AssemblyReloadEvents.RaiseBeforeAssemblyReload(); }
    }

    public static class EditorGUIUtility
    {
        public static string systemCopyBuffer { get => Host.Clipboard; set => Host.Clipboard = value ?? ""; }
        /// <summary>
        /// Always false in this stub, so callers always take their light-skin branch. Unity returns
        /// true while the dark skin is in use.
        /// </summary>
        public static bool isProSkin => false;
        /// <summary>Editor icons are art the stand-in lacks: a blank 16×16 placeholder.</summary>
        public static GUIContent IconContent(string name) { return new GUIContent(new Texture2D(16, 16) { name = name }); }
        /// <summary>
        /// Prints the path instead of highlighting the object in the Project window, as Unity does.
        /// </summary>
        public static void PingObject(UnityEngine.Object target) { Console.WriteLine("pinged: " + AssetDatabase.GetAssetPath(target)); }
    }

    public static class EditorStyles { public static readonly GUIStyle miniBoldLabel = new GUIStyle(); }

    public class EditorWindow : ScriptableObject
    {
        internal static readonly List<EditorWindow> Open = new List<EditorWindow>();
        public static EditorWindow focusedWindow { get; private set; }
        private VisualElement root;
        public GUIContent titleContent { get; set; } = new GUIContent("");
        public Vector2 minSize { get; set; }
        public VisualElement rootVisualElement => root ??= new VisualElement { ownPanel = new Panel() };

        /// <summary>Creates the window (OnEnable, then CreateGUI) or focuses the open one.</summary>
        public static T GetWindow<T>(string title) where T : EditorWindow, new()
        {
            var window = Open.OfType<T>().FirstOrDefault();
            if (window == null)
            {
                window = new T { titleContent = new GUIContent(title) };
                Open.Add(window);
                focusedWindow = window;
                window.Call("OnEnable");
                window.Call("CreateGUI");
            }
            window.Focus();
            return window;
        }
        public void Focus() { focusedWindow = this; }
        public void Repaint() { }
        public void Close()
        {
            if (!Open.Remove(this)) return;
            // Only OnDisable is called here, unlike Unity, whose Close also destroys the window
            // and calls OnDestroy. The closed window is not marked Destroyed.
            Call("OnDisable");
            if (focusedWindow == this) focusedWindow = Open.LastOrDefault();
        }
        private void Call(string method)
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        }
    }
}

namespace UnityEditor.PackageManager
{
    public sealed class PackageInfo
    {
        public string name; public string version; public string resolvedPath;
        /// <summary>The package the host loaded, with its package.json read by the host.</summary>
        public static readonly Dictionary<Assembly, PackageInfo> Loaded = new Dictionary<Assembly, PackageInfo>();
        public static PackageInfo FindForAssembly(Assembly assembly) { return Loaded.TryGetValue(assembly, out var info) ? info : null; }
    }
}

namespace UnityStandIn
{
    /// <summary>What the Editor's user would answer: the host queues answers and reads what was shown.</summary>
    public static class Host
    {
        public static readonly Queue<bool> Answers = new Queue<bool>();
        public static readonly Queue<string> Paths = new Queue<string>();
        public static string Clipboard = "";
        public static UnityEditor.GenericMenu Menu;
        /// <summary>A dialog with no queued answer is accepted.</summary>
        internal static bool NextAnswer() { return Answers.Count == 0 || Answers.Dequeue(); }
        /// <summary>A panel with no queued path is cancelled (empty path).</summary>
        internal static string NextPath(string title)
        {
            string path = Paths.Count == 0 ? "" : Paths.Dequeue();
            Console.WriteLine("panel: " + title + " -> " + (path == "" ? "(cancelled)" : path));
            return path;
        }
    }
}
