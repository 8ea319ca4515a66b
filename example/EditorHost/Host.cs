// The editor host: does the Unity Editor's part and no more. It loads the package, runs its
// [InitializeOnLoad] static constructors, and turns each command into what a user's action in
// the Editor would do: menus, clicks, fields, Project selection, package import, dialogs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using UnityEditor;
using UnityEngine;
using UnityEngine.UIElements;
using UnityStandIn;

namespace EditorHost
{
    /// <summary>
    /// Apart from what the constructor sets, all state used here is static, so a second Host in one
    /// process repoints Application.dataPath and the current directory for both.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Loaded by name when Host is first used; if the assembly cannot be found, the type
        /// initializer fails and no Host can be made.
        /// </summary>
        public static readonly Assembly Package = Assembly.Load("IxbeTix.BoothLibraryUnity.Editor");
        private static bool loaded;

        /// <summary>Opens the Unity project at projectDir (Assets/ is created if missing).</summary>
        public Host(string projectDir)
        {
            // Set before Refresh, which indexes the folder under dataPath.
            Application.dataPath = Path.Combine(projectDir, "Assets");
            AssetDatabase.Refresh();
            // The Editor runs in the project folder; the package reads project-relative paths from it.
            Directory.SetCurrentDirectory(projectDir);
            // Runs last, so the package's static constructors already see the project's paths.
            Load();
        }

        /// <summary>Once a process, as the Editor loads a package once a domain.</summary>
        private static void Load()
        {
            if (loaded) return;
            loaded = true;
            // Chosen once per process from the UI culture: ja gives Japanese, and anything else
            // gives English.
            Application.systemLanguage = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja" ? SystemLanguage.Japanese : SystemLanguage.English;
            // winsqlite3 is Windows' own SQLite; elsewhere the machine's library serves it.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                NativeLibrary.SetDllImportResolver(Package, (name, assembly, path) =>
                    name == "winsqlite3" ? NativeLibrary.Load("libsqlite3.so.0") : IntPtr.Zero);
            // Without a package root, no PackageInfo is registered for the package assembly.
            string root = PackageRoot();
            if (root != null)
            {
                // GetProperty throws when name or version is missing. The strings are copied out
                // before the document is disposed at the end of this block.
                using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "package.json")));
                UnityEditor.PackageManager.PackageInfo.Loaded[Package] = new UnityEditor.PackageManager.PackageInfo
                { name = manifest.RootElement.GetProperty("name").GetString(), version = manifest.RootElement.GetProperty("version").GetString(), resolvedPath = root };
            }
            // RunClassConstructor runs each static constructor at most once, so the event handlers
            // they add are added only once.
            foreach (Type type in Package.GetTypes().Where(type => type.IsDefined(typeof(InitializeOnLoadAttribute))))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }

        /// <summary>The folder above the host holding the package's package.json.</summary>
        private static string PackageRoot()
        {
            // Walks up from the host's binary folder; the nearest folder holding both package.json
            // and an Editor folder wins.
            for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
                if (File.Exists(Path.Combine(directory.FullName, "package.json")) && Directory.Exists(Path.Combine(directory.FullName, "Editor")))
                    return directory.FullName;
            return null;
        }

        /// <summary>Runs one command line and returns what it prints; a package exception is printed too.</summary>
        public string Run(string line)
        {
            line = line.Trim();
            // Blank lines and lines starting with # print nothing.
            if (line.Length == 0 || line.StartsWith("#")) return "";
            // Splits at the first space: set Shop name abc gives the command set and the argument
            // Shop name abc.
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string argument = space < 0 ? "" : line.Substring(space + 1).Trim();
            try
            {
                // The Editor notices changed files when it regains focus.
                AssetDatabase.Refresh();
                // Kept so that only a menu opened by this command is listed.
                var menu = UnityStandIn.Host.Menu;
                // When the command printed nothing, the menu listing's leading newline is trimmed
                // so the listing starts the output.
                string output = Dispatch(command, argument);
                // A menu the command opened (GenericMenu.ShowAsContext) is listed for pick.
                if (UnityStandIn.Host.Menu != null && UnityStandIn.Host.Menu != menu && command != "windowmenu")
                    output += string.Join("", UnityStandIn.Host.Menu.Items.Select(item => "\nmenu item: " + item.text)).TrimStart(output.Length == 0 ? '\n' : ' ');
                return output;
            }
            catch (Exception exception)
            {
                // Menu items run through reflection, which wraps their exception once. Every
                // exception is printed rather than thrown, so the input loop keeps going.
                if (exception is TargetInvocationException && exception.InnerException != null) exception = exception.InnerException;
                return "exception: " + exception.GetType().Name + ": " + exception.Message;
            }
        }

        private string Dispatch(string command, string argument)
        {
                switch (command)
                {
                    case "menu": return Menu(argument);
                    case "show": return Show();
                    case "click": return Click(argument);
                    case "set": return Set(argument);
                    // Prints no asset when the path does not load, leaving the selection null.
                    case "select": Selection.activeObject = AssetDatabase.LoadMainAssetAtPath(argument); return Selection.activeObject == null ? "no asset: " + argument : "";
                    // Imports without a dialog; the package's import events fire within this call.
                    case "import": AssetDatabase.ImportPackage(Path.GetFullPath(argument), false); return "";
                    case "project": return Project();
                    // Any argument other than yes queues a no.
                    case "answer": UnityStandIn.Host.Answers.Enqueue(argument == "yes"); return "";
                    case "choose": UnityStandIn.Host.Paths.Enqueue(argument); return "";
                    case "clipboard": return UnityStandIn.Host.Clipboard;
                    case "paste": UnityStandIn.Host.Clipboard = argument; return "";
                    case "windowmenu": return WindowMenu();
                    case "pick": return Pick(argument);
                    case "focus": return Focus(argument);
                    case "recompile": EditorUtility.RequestScriptReload(); return "";
                    // Prints still busy when MainLoop.Wait gives false within 60 seconds.
                    case "wait": return MainLoop.Wait(TimeSpan.FromSeconds(60)) ? "" : "still busy";
                    default: return "unknown command: " + command;
                }
        }

        private static IEnumerable<(MethodInfo method, MenuItem item)> MenuItems()
        {
            // Yields every static method, public or not, of every package type, once per MenuItem
            // attribute it carries.
            return Package.GetTypes().SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .SelectMany(method => method.GetCustomAttributes<MenuItem>().Select(item => (method, item)));
        }

        /// <summary>A menu item whose validate function says no is disabled, as in the Editor.</summary>
        private static string Menu(string path)
        {
            var items = MenuItems().Where(entry => entry.item.menuItem == path).ToList();
            // Paths must match exactly; the first non-validate method is the one that runs.
            var run = items.FirstOrDefault(entry => !entry.item.validate);
            if (run.method == null) return "no menu item: " + path;
            var validate = items.FirstOrDefault(entry => entry.item.validate);
            if (validate.method != null && !(bool)validate.method.Invoke(null, null)) return "disabled: " + path;
            // Invoked with no arguments, so a menu method that takes parameters throws, and Run
            // prints the exception.
            run.method.Invoke(null, null);
            return "";
        }

        private static EditorWindow Focused => EditorWindow.focusedWindow;

        /// <summary>What the user sees: hidden elements and collapsed foldouts are left out.</summary>
        private static IEnumerable<(VisualElement element, int depth, bool enabled)> Visible(VisualElement root, int depth = 0, bool enabled = true)
        {
            foreach (VisualElement child in root.Children())
            {
                // A hidden element hides its whole subtree.
                if (child.style.display == DisplayStyle.None) continue;
                // Enabled is inherited: a child of a disabled element is reported disabled
                // whatever its own flag.
                bool on = enabled && child.enabledSelf;
                yield return (child, depth, on);
                // A closed foldout is listed, but its children are not.
                if (child is Foldout foldout && !foldout.value) continue;
                foreach (var inner in Visible(child, depth + 1, on)) yield return inner;
            }
        }

        /// <summary>
        /// Builds a one-line description, for example Button #save "Save" or TextField #key [Key] =
        /// abc. Password fields show one bullet per character instead of their value.
        /// </summary>
        public static string Describe(VisualElement element)
        {
            var text = new StringBuilder(element.GetType().Name);
            if (!string.IsNullOrEmpty(element.name)) text.Append(" #").Append(element.name);
            string shown = element switch { TextElement t => t.text, HelpBox h => h.text, Foldout f => f.text, _ => null };
            if (!string.IsNullOrEmpty(shown)) text.Append(" \"").Append(shown).Append('"');
            switch (element)
            {
                case TextField field:
                    if (!string.IsNullOrEmpty(field.label)) text.Append(" [").Append(field.label).Append(']');
                    text.Append(" = ").Append(field.isPasswordField ? new string('•', field.value?.Length ?? 0) : field.value);
                    break;
                case PopupField<string> popup:
                    if (!string.IsNullOrEmpty(popup.label)) text.Append(" [").Append(popup.label).Append(']');
                    // Popups list all their choices, for example = B {A | B | C}.
                    text.Append(" = ").Append(popup.value).Append(" {").Append(string.Join(" | ", popup.choices)).Append('}');
                    break;
                case Foldout foldout: text.Append(foldout.value ? " (open)" : " (closed)"); break;
                case Image image: text.Append(image.image == null ? " (no image)" : " (" + image.image.width + "x" + image.image.height + ")"); break;
            }
            return text.ToString();
        }

        private static string Show()
        {
            // Lists the visible tree two spaces deeper per level, marking elements that are
            // disabled directly or through a parent.
            if (Focused == null) return "no window";
            var text = new StringBuilder("window: " + Focused.titleContent.text);
            foreach (var (element, depth, enabled) in Visible(Focused.rootVisualElement))
                text.Append('\n').Append(new string(' ', depth * 2)).Append(Describe(element)).Append(enabled ? "" : " (disabled)");
            return text.ToString();
        }

        private static (VisualElement element, bool enabled) Find(string target, Func<VisualElement, string[]> keys)
        {
            if (Focused == null) return (null, false);
            var visible = Visible(Focused.rootVisualElement).ToList();
            // An exact key match over all visible elements is tried first, then a prefix match.
            // The first element in display order wins, and disabled elements still match so the
            // caller can report them.
            var match = visible.FirstOrDefault(entry => keys(entry.element).Contains(target));
            if (match.element == null) match = visible.FirstOrDefault(entry => keys(entry.element).Any(key => key != null && key.StartsWith(target, StringComparison.Ordinal)));
            return (match.element, match.enabled);
        }

        /// <summary>A button by its text or name; a foldout toggles; any other element gets the mouse click.</summary>
        private static string Click(string target)
        {
            // Buttons match by trimmed text or name; an element of no listed type matches by name
            // only.
            var (element, enabled) = Find(target, element => element switch
            {
                Button button => new[] { button.text?.Trim(), button.name },
                Foldout foldout => new[] { foldout.text, foldout.name },
                TextElement label => new[] { label.text, label.name },
                _ => new[] { element.name },
            });
            if (element == null) return "not found: " + target;
            if (!enabled) return "disabled: " + target;
            // A button's clicked delegate is invoked directly, without event dispatch.
            if (element is Button clicked) clicked.clicked?.Invoke();
            else if (element is Foldout foldout) foldout.value = !foldout.value;
            else
            {
                // Other elements get a MouseUpEvent and then a ClickEvent.
                element.SendEvent(new MouseUpEvent());
                element.SendEvent(new ClickEvent());
            }
            return "";
        }

        /// <summary>A field by its label, name or type; a popup takes one of its choices.</summary>
        private static string Set(string argument)
        {
            // A label or name may hold spaces: try the longest label first.
            for (int cut = argument.Length; cut > 0; cut = argument.LastIndexOf(' ', cut - 1))
            {
                // Example: Shop name My shop is first tried as the label Shop name My shop with
                // empty text. Then it tries Shop name My with shop, Shop name with My shop, and
                // Shop with name My shop.
                string label = argument.Substring(0, cut), text = cut >= argument.Length ? "" : argument.Substring(cut + 1);
                var (element, enabled) = Find(label, element => element switch
                {
                    TextField field => new[] { field.label, field.name, Heading(field), nameof(TextField) },
                    PopupField<string> popup => new[] { popup.label, popup.name, Heading(popup), nameof(DropdownField) },
                    Foldout foldout => new[] { foldout.text, foldout.name },
                    _ => Array.Empty<string>(),
                });
                // Nothing matched this label, so the next shorter split is tried.
                if (element == null) continue;
                if (!enabled) return "disabled: " + label;
                switch (element)
                {
                    case TextField field: field.value = text; return "";
                    case PopupField<string> popup:
                        // An exact choice is tried first, then a prefix; empty text therefore
                        // picks the first choice.
                        string choice = popup.choices.FirstOrDefault(option => option == text) ?? popup.choices.FirstOrDefault(option => option.StartsWith(text, StringComparison.Ordinal));
                        if (choice == null) return "no choice: " + text;
                        popup.value = choice; return "";
                    // Only true or open opens the foldout; any other text closes it.
                    case Foldout foldout: foldout.value = text == "true" || text == "open"; return "";
                }
            }
            return "not found: " + argument;
        }

        /// <summary>The heading label just above a field, which reads as its label on screen.</summary>
        private static string Heading(VisualElement field)
        {
            var siblings = field.parent?.Children().ToList();
            int index = siblings?.IndexOf(field) ?? -1;
            // Only a sibling whose type is exactly Label counts. A field with no parent, or one
            // first among its siblings, has no heading.
            return index > 0 && siblings[index - 1].GetType() == typeof(Label) ? ((Label)siblings[index - 1]).text : null;
        }

        /// <summary>Calls the Project window's item callback for every folder and prints what it draws.</summary>
        private static string Project()
        {
            var text = new List<string>();
            // FindAssets lists every asset below Assets, so non-folders are skipped here.
            foreach (string guid in AssetDatabase.FindAssets("", new[] { "Assets" }))
            {
                string path = AssetDatabase.GUIDToAssetPath(guid);
                if (!AssetDatabase.IsValidFolder(path)) continue;
                // Cleared per folder so each line shows only what the callback drew for that
                // folder; folders that draw nothing are left out.
                GUI.Drawn.Clear();
                // Every folder gets the same 80 by 96 rect.
                EditorApplication.projectWindowItemOnGUI?.Invoke(guid, new Rect(0, 0, 80, 96));
                if (GUI.Drawn.Count > 0) text.Add(path + ": " + string.Join(", ", GUI.Drawn));
            }
            return string.Join("\n", text);
        }

        private static string WindowMenu()
        {
            if (!(Focused is IHasCustomMenu custom)) return "no window menu";
            var menu = new GenericMenu();
            custom.AddItemsToMenu(menu);
            menu.ShowAsContext();
            // The items are printed here, which is why Run skips its own menu listing for this
            // command.
            return string.Join("\n", menu.Items.Select(item => "menu item: " + item.text));
        }

        private static string Pick(string item)
        {
            var menu = UnityStandIn.Host.Menu;
            // An item also matches when its ∕ characters are written as /.
            var entry = menu?.Items.FirstOrDefault(value => value.text == item || value.text.Replace('∕', '/') == item) ?? default;
            if (entry.action == null) return "no menu item: " + item;
            // Cleared before the action runs, so a menu the action opens differs from the saved
            // one and Run lists it.
            UnityStandIn.Host.Menu = null;
            entry.action();
            return "";
        }

        private static string Focus(string title)
        {
            // Picks the first window whose title contains the text, compared case-sensitively.
            var window = Resources.FindObjectsOfTypeAll<EditorWindow>().FirstOrDefault(value => value.titleContent.text.Contains(title));
            if (window == null) return "no window: " + title;
            window.Focus();
            return "";
        }
    }
}
