// Stand-in for the Unity Editor API (UnityEditor.AssetDatabase) over the project's Assets/ folder on
// disk: GUIDs come from .meta files (a .meta is written for a file or folder that has none), and a
// .unitypackage is imported into the project raising Unity's package-import events.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Tar;
using UnityEngine;

namespace UnityEditor
{
    public sealed class DefaultAsset : UnityEngine.Object { }

    public static class AssetDatabase
    {
        public delegate void ImportPackageCallback(string packageName);
        public static event ImportPackageCallback importPackageStarted;
        public static event ImportPackageCallback importPackageCompleted;
        public static event Action<string[]> onImportPackageItemsCompleted;

        private static readonly Regex MetaGuid = new Regex(@"^guid:\s*([0-9a-fA-F]{32})\s*$", RegexOptions.Multiline);
        private static Dictionary<string, string> pathByGuid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, string> guidByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static string indexedRoot;

        private static string ProjectRoot => Directory.GetParent(Application.dataPath).FullName;
        private static string FullPath(string assetPath) => Path.Combine(ProjectRoot, assetPath);

        /// <summary>Rereads Assets/ and its .meta files; raises projectChanged when anything differs.</summary>
        public static void Refresh()
        {
            Directory.CreateDirectory(Application.dataPath);
            var byGuid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var byPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var full in Directory.EnumerateFileSystemEntries(Application.dataPath, "*", SearchOption.AllDirectories).OrderBy(value => value, StringComparer.Ordinal))
            {
                if (full.EndsWith(".meta", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(full).StartsWith(".")) continue;
                string assetPath = "Assets/" + Path.GetRelativePath(Application.dataPath, full).Replace('\\', '/');
                string guid = ReadOrWriteMeta(full);
                byGuid[guid] = assetPath; byPath[assetPath] = guid;
            }
            bool changed = indexedRoot != Application.dataPath || !byPath.OrderBy(p => p.Key).SequenceEqual(guidByPath.OrderBy(p => p.Key));
            pathByGuid = byGuid; guidByPath = byPath; indexedRoot = Application.dataPath;
            if (changed) EditorApplication.RaiseProjectChanged();
        }

        private static string ReadOrWriteMeta(string full)
        {
            string meta = full + ".meta";
            if (File.Exists(meta))
            {
                var match = MetaGuid.Match(File.ReadAllText(meta));
                if (match.Success) return match.Groups[1].Value.ToLowerInvariant();
            }
            string guid = Guid.NewGuid().ToString("N");
            File.WriteAllText(meta, "fileFormatVersion: 2\nguid: " + guid + "\n" + (Directory.Exists(full) ? "folderAsset: yes\n" : ""));
            return guid;
        }

        private static void EnsureIndexed() { if (indexedRoot != Application.dataPath) Refresh(); }

        public static string GUIDToAssetPath(string guid)
        { EnsureIndexed(); return guid != null && pathByGuid.TryGetValue(guid, out var path) ? path : ""; }
        public static string AssetPathToGUID(string path)
        { EnsureIndexed(); return path != null && guidByPath.TryGetValue(path.TrimEnd('/'), out var guid) ? guid : ""; }
        public static bool IsValidFolder(string path)
        {
            EnsureIndexed();
            if (string.IsNullOrEmpty(path)) return false;
            path = path.TrimEnd('/');
            return (path == "Assets" || guidByPath.ContainsKey(path)) && Directory.Exists(FullPath(path));
        }
        /// <summary>Every asset below the folders, recursively; only the empty filter is served.</summary>
        public static string[] FindAssets(string filter, string[] searchInFolders)
        {
            EnsureIndexed();
            return guidByPath.Where(entry => searchInFolders.Any(folder => entry.Key.StartsWith(folder.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)))
                .OrderBy(entry => entry.Key, StringComparer.Ordinal).Select(entry => entry.Value).ToArray();
        }
        public static string GetAssetPath(UnityEngine.Object asset) { return asset?.assetPath ?? ""; }

        public static T LoadAssetAtPath<T>(string path) where T : UnityEngine.Object
        { return LoadMainAssetAtPath(path) as T; }

        public static UnityEngine.Object LoadMainAssetAtPath(string path)
        {
            EnsureIndexed();
            if (string.IsNullOrEmpty(path) || !guidByPath.ContainsKey(path.TrimEnd('/')) && path != "Assets") return null;
            string full = FullPath(path);
            if (Directory.Exists(full)) return new DefaultAsset { assetPath = path.TrimEnd('/'), name = Path.GetFileName(path.TrimEnd('/')) };
            if (!File.Exists(full)) return null;
            var texture = new Texture2D(2, 2) { assetPath = path, name = Path.GetFileNameWithoutExtension(path) };
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if ((extension == ".png" || extension == ".jpg" || extension == ".jpeg") && texture.LoadImage(File.ReadAllBytes(full))) return texture;
            // Other files load as DefaultAsset here, whereas Unity gives an imported file its own
            // asset type, such as TextAsset for a .txt file.
            return new DefaultAsset { assetPath = path, name = Path.GetFileNameWithoutExtension(path) };
        }

        /// <summary>
        /// The path is ignored and all of Assets/ is reread, whereas Unity imports only the asset
        /// at the given path.
        /// </summary>
        public static void ImportAsset(string path) { Refresh(); }

        /// <summary>
        /// Imports a .unitypackage (gzip tar of &lt;guid&gt;/asset, asset.meta, pathname) into the
        /// project, as Unity does when a user opens one, raising the package-import events.
        /// </summary>
        public static void ImportPackage(string packagePath, bool interactive)
        {
            // interactive is ignored and every item is imported at once, whereas Unity shows its
            // import dialog first when it is true.
            string packageName = Path.GetFileNameWithoutExtension(packagePath);
            importPackageStarted?.Invoke(packageName);
            var entries = new Dictionary<string, Dictionary<string, byte[]>>(StringComparer.OrdinalIgnoreCase);
            using (var file = File.OpenRead(packagePath))
            using (var gzip = new GZipStream(file, CompressionMode.Decompress))
            using (var tar = new TarInputStream(gzip, Encoding.UTF8))
            {
                TarEntry entry;
                while ((entry = tar.GetNextEntry()) != null)
                {
                    if (entry.IsDirectory) continue;
                    var parts = entry.Name.TrimStart('.', '/').Split('/');
                    if (parts.Length != 2) continue;
                    using var data = new MemoryStream();
                    tar.CopyEntryContents(data);
                    if (!entries.TryGetValue(parts[0], out var item)) entries[parts[0]] = item = new Dictionary<string, byte[]>();
                    item[parts[1]] = data.ToArray();
                }
            }
            var imported = new List<string>();
            foreach (var item in entries.Values.Where(value => value.ContainsKey("pathname")))
            {
                string assetPath = Encoding.UTF8.GetString(item["pathname"]).Split('\n')[0].Trim();
                if (!assetPath.StartsWith("Assets/", StringComparison.Ordinal)) continue;
                string full = FullPath(assetPath);
                if (item.TryGetValue("asset", out var bytes))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(full));
                    File.WriteAllBytes(full, bytes);
                }
                else Directory.CreateDirectory(full);
                if (item.TryGetValue("asset.meta", out var meta)) File.WriteAllBytes(full + ".meta", meta);
                imported.Add(assetPath);
            }
            Refresh();
            onImportPackageItemsCompleted?.Invoke(imported.ToArray());
            importPackageCompleted?.Invoke(packageName);
        }
    }
}
