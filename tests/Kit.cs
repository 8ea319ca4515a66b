/*
 * Builds a separate user, library folder and Unity project under a new random folder for each
 * test, then drives the editor host with text commands. The constructor uses reflection to reset
 * the static fields of the stores, import and link services and activation, so nothing loaded,
 * running or cached by an earlier test carries over. Catalog writes the SQLite catalog through the
 * sqlite3 command-line tool, starting from a schema file found from the repository root. Asset and
 * UnityPackage create project files and packages with fixed GUIDs. Because all of this state is
 * static, the assembly turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using IxbeTix.BoothLibraryUnity.Editor;
using UnityEditor;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxbeTix.BoothLibraryUnity.Tests
{
    /// <summary>
    /// One catalog row to be written by Catalog. parent and sub are category names and lists names
    /// the lists the item belongs to; when a field is left null, Catalog writes NULL or no relation
    /// row.
    /// </summary>
    internal sealed class Product
    {
        public long id; public string name; public string shop; public string parent; public string sub; public bool adult;
        /// <summary>
        /// tags and lists start as empty arrays, so Catalog's SelectMany and foreach loops need no
        /// null checks.
        /// </summary>
        public string[] tags = Array.Empty<string>(); public string[] lists = Array.Empty<string>(); public string thumb;
        public Product(long id, string name) { this.id = id; this.name = name; }
    }

    /// <summary>
    /// One fresh user (application data) and Unity project per test, driven through the editor
    /// host's commands as a user would.
    /// </summary>
    internal sealed class Kit
    {
        /// <summary>
        /// Every Kit's Root lies under this one folder, so deleting it removes all users and
        /// projects of the previous run at once.
        /// </summary>
        private static readonly string RunFolder = Path.Combine(Path.GetTempPath(), "asset-notebook-tests");
        /// <summary>
        /// A new GUID per instance keeps two Kits in one test apart; the "N" format gives 32 hex
        /// digits without hyphens.
        /// </summary>
        public readonly string Root = Path.Combine(RunFolder, Guid.NewGuid().ToString("N"));

        /// <summary>The last run's users and projects go when a new run starts.</summary>
        static Kit() { if (Directory.Exists(RunFolder)) Directory.Delete(RunFolder, true); }
        public string Project => Path.Combine(Root, "project");
        public string Library => Path.Combine(Root, "library");
        /// <summary>
        /// Follows the reader's own default, so the one-argument Catalog writes exactly where the
        /// code under test reads.
        /// </summary>
        public string DatabasePath => BoothCatalogReader.DefaultPath;
        public readonly EditorHost.Host Host;

        /// <summary>Another Unity project of the same user, as the Editor opens it.</summary>
        public EditorHost.Host OpenProject(string directory)
        {
            // Closing first drops the windows and loaded store files of the previous project, so
            // the new Host starts from the other directory. The user folder and activation are
            // left alone, so the same user carries over.
            CloseProject();
            return new EditorHost.Host(directory);
        }

        /// <summary>The Editor closing a project: its windows and the stores' loaded files.</summary>
        private static void CloseProject()
        {
            // FindObjectsOfTypeAll also returns windows that are not visible, so every editor
            // window is closed.
            foreach (var window in Resources.FindObjectsOfTypeAll<EditorWindow>()) window.Close();
            // Sets the stores' static fields back to their defaults, so data loaded for one
            // project cannot show up in the next.
            Reset(typeof(AssetLinkStore), "state", "folderProducts", "wholeFolderOwnership");
            Reset(typeof(FolderLinkStore), "current");
            Reset(typeof(ImportSetup), "state");
        }

        public Kit(bool active = true)
        {
            // Waits on the main loop, for at most five seconds, before any of the resets below
            // run.
            UnityStandIn.MainLoop.Wait(TimeSpan.FromSeconds(5));
            CloseProject();
            // The user's configuration lives under Root/user; the licence tests find
            // EditorPrefs.json there. Each test therefore starts with no saved activation or
            // preferences.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "user"));
            Directory.CreateDirectory(Path.Combine(Root, "user"));
            Directory.CreateDirectory(Library);
            // These busy, stopping, scan and cancellation fields are static, so an import or scan
            // from an earlier test would otherwise look unfinished here; value types become false
            // or zero.
            Reset(typeof(ImportSetup), "busy", "stopping", "activeProductId", "activeRequest");
            Reset(typeof(AutomaticLinkService), "current", "scan", "cancellation", "cache", "operationId", "undone");
            Reset(typeof(CatalogActivation), "active", "configuredHash");
            // Puts the language choice back to the same starting value every time, so a language
            // picked in one test (a licence test picks Japanese) does not carry over.
            typeof(L).GetField("languageChoice", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, -2);
            BoothFolderOverlay.ClearImageCache();
            // Clearing both delegates drops callbacks queued by earlier windows, so they cannot
            // run against this Kit's project.
            EditorApplication.delayCall = null;
            EditorApplication.update = null;
            // Queued answers would otherwise be used by a later test's dialogs, and a leftover
            // clipboard could feed a later paste.
            UnityStandIn.Host.Answers.Clear(); UnityStandIn.Host.Paths.Clear(); UnityStandIn.Host.Menu = null; UnityStandIn.Host.Clipboard = "";
            Application.OpenedUrls.Clear();
            Selection.activeObject = null;
            // The Host is created only after every reset and points at this Kit's project. Because
            // active defaults to true, most tests start unlocked.
            Host = new EditorHost.Host(Project);
            if (active) Activate(true);
        }

        /// <summary>
        /// Looks up each static non-public field by name. Value-type fields get a fresh default
        /// instance (false, 0 or an empty struct) and reference fields get null. A wrong name gives
        /// a null FieldInfo, so SetValue throws NullReferenceException.
        /// </summary>
        private static void Reset(Type type, params string[] fields)
        {
            foreach (string name in fields)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic);
                field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            }
        }

        /// <summary>The test's own way behind the licence check: the check's cached answer, set here only.</summary>
        public static void Activate(bool value)
        {
            typeof(CatalogActivation).GetField("active", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
            // Raising the change event after the field is set lets whatever follows activation
            // react to the new value straight away.
            typeof(CatalogActivation).GetMethod("RaiseChanged", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        }

        /// <summary>
        /// Runs the commands in order through Host.Run, drops empty outputs and joins the rest with
        /// newlines. For example, "select Assets/Other" returns "" and the menu command returns
        /// "disabled: …", so the result is that one line alone.
        /// </summary>
        public string Run(params string[] commands) => string.Join("\n", commands.Select(Host.Run).Where(text => text.Length > 0));
        public string Show() => Host.Run("show");
        public string Wait() => Host.Run("wait");

        /// <summary>Writes data.db at the default place from BOOTH Library Manager's schema.</summary>
        public void Catalog(params Product[] products) => Catalog(DatabasePath, true, products);

        /// <summary>
        /// Rebuilds the file from scratch: the old database is deleted, then the schema and inserts
        /// are sent in one batch. With optionalTables false, the shops, overwritten_booth_items and
        /// sub_categories tables are dropped, and sub-category ids and shop rows are skipped.
        /// </summary>
        public void Catalog(string path, bool optionalTables, params Product[] products)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (File.Exists(path)) File.Delete(path);
            var sql = new StringBuilder(File.ReadAllText(Path.Combine(RepoRoot, "stubs", "BoothLibraryManager", "schema.sql")));
            if (!optionalTables) sql.AppendLine("DROP TABLE shops; DROP TABLE overwritten_booth_items; DROP TABLE sub_categories;");
            // Turns a value into a SQL literal by doubling single quotes, so O'Neil becomes
            // 'O''Neil'; null becomes NULL.
            string Text(string value) => value == null ? "NULL" : "'" + value.Replace("'", "''") + "'";
            // The library path is stored as a blob of UTF-16 little-endian bytes in hex, so "a"
            // would be X'6100'.
            sql.AppendLine("INSERT INTO preferences VALUES (X'" + Convert.ToHexString(Encoding.Unicode.GetBytes(Library)) + "');");
            // Ids are positions in these distinct lists plus one, so parents "A" and "B" get 1 and
            // 2. Sub-categories are keyed by the (parent, sub) pair, so the same sub name under
            // two parents gives two rows.
            var parents = products.Select(p => p.parent).Where(p => p != null).Distinct().ToList();
            var subs = products.Where(p => p.sub != null).Select(p => (p.parent, p.sub)).Distinct().ToList();
            var lists = products.SelectMany(p => p.lists).Distinct().ToList();
            foreach (var parent in parents) sql.AppendLine($"INSERT INTO parent_categories VALUES ({parents.IndexOf(parent) + 1}, {Text(parent)});");
            if (optionalTables) foreach (var sub in subs) sql.AppendLine($"INSERT INTO sub_categories VALUES ({subs.IndexOf(sub) + 1}, {Text(sub.sub)}, {parents.IndexOf(sub.parent) + 1});");
            foreach (var list in lists) sql.AppendLine($"INSERT INTO lists VALUES ({lists.IndexOf(list) + 1}, {Text(list)});");
            foreach (var p in products)
            {
                // IndexOf returns -1 when the pair is absent, for example when sub is null, so sub
                // becomes 0. Without the optional tables it is always 0. Both cases write NULL.
                int sub = optionalTables ? subs.IndexOf((p.parent, p.sub)) + 1 : 0;
                sql.AppendLine($"INSERT INTO booth_items VALUES ({p.id}, {Text(p.name)}, {Text(p.thumb)}, {Text(p.shop)}, {(sub == 0 ? "NULL" : sub.ToString())}, {(p.adult ? 1 : 0)});");
                // OR IGNORE lets several products share one shop row; the shop's display name is
                // the shop text plus " shop".
                if (p.shop != null && optionalTables) sql.AppendLine($"INSERT OR IGNORE INTO shops VALUES ({Text(p.shop)}, {Text(p.shop + " shop")});");
                foreach (var tag in p.tags) sql.AppendLine($"INSERT INTO booth_item_tag_relations VALUES ({p.id}, {Text(tag)});");
                // List items refer to products as 'b' plus the id, for example 'b101'.
                foreach (var list in p.lists) sql.AppendLine($"INSERT INTO list_items VALUES ({lists.IndexOf(list) + 1}, 'b{p.id}');");
            }
            // Needs sqlite3 on the PATH. The whole script goes in through standard input, and
            // closing that input ends the session. Standard error becomes the assertion message
            // when the exit code is not zero.
            var process = Process.Start(new ProcessStartInfo("sqlite3", "\"" + path + "\"") { RedirectStandardInput = true, RedirectStandardError = true });
            process.StandardInput.Write(sql.ToString());
            process.StandardInput.Close();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, process.StandardError.ReadToEnd());
        }

        public static string RepoRoot
        {
            get
            {
                // Climbs from the test binaries' folder to the first folder that holds
                // package.json; the loop has no stop at the filesystem root.
                var directory = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(directory.FullName, "package.json"))) directory = directory.Parent;
                return directory.FullName;
            }
        }

        /// <summary>A file in the project with a fixed GUID, as an earlier import would leave it.</summary>
        public string Asset(string assetPath, string guid, byte[] bytes = null)
        {
            string full = Path.Combine(Project, assetPath);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            // By default the file's content is its own path, so each file differs. The meta file
            // holds only the format version and the fixed GUID, and Refresh lets AssetDatabase
            // resolve the path immediately afterwards.
            File.WriteAllBytes(full, bytes ?? Encoding.UTF8.GetBytes(assetPath));
            File.WriteAllText(full + ".meta", "fileFormatVersion: 2\nguid: " + guid + "\n");
            AssetDatabase.Refresh();
            return assetPath;
        }

        /// <summary>A real .unitypackage: a gzip tar of &lt;guid&gt;/asset, asset.meta and pathname.</summary>
        public static string UnityPackage(string path, params (string guid, string assetPath)[] assets)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var file = File.Create(path))
            using (var gzip = new GZipStream(file, CompressionLevel.Fastest))
            using (var tar = new TarWriter(gzip, TarEntryFormat.Ustar))
            {
                void Entry(string name, string text)
                {
                    // Each entry is a regular file holding UTF-8 text; the asset's content is just
                    // its path text.
                    var entry = new UstarTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) };
                    tar.WriteEntry(entry);
                }
                foreach (var (guid, assetPath) in assets)
                {
                    Entry(guid + "/asset", assetPath);
                    Entry(guid + "/asset.meta", "fileFormatVersion: 2\nguid: " + guid + "\n");
                    Entry(guid + "/pathname", assetPath);
                }
            }
            return path;
        }

        /// <summary>
        /// Formats the number as 32 zero-padded lowercase hex digits, so 1 gives 31 zeros followed
        /// by "1" and 10 ends in "0a".
        /// </summary>
        public static string Guid32(int n) => n.ToString("x32");

        /// <summary>
        /// Defaults to a 4x3 image; the overlay test passes 5x5 and then checks that size.
        /// </summary>
        public static byte[] Png(int width = 4, int height = 3) => new Texture2D(width, height).EncodeToPNG();

        /// <summary>
        /// Single throws unless exactly one window of type T is open.
        /// </summary>
        public static T Window<T>() where T : EditorWindow => Resources.FindObjectsOfTypeAll<T>().Single();
    }
}
