/*
 * Maps Unity folder GUIDs to Booth item IDs and thumbnail paths, stored in folder-links.json under
 * the project's UserSettings folder. The list is loaded lazily into a static field, and every
 * public method first requires activation. Set and Remove edit a deep copy and replace the cached
 * list only after the file write succeeds, so a failed write leaves the in-memory data unchanged.
 * Each commit or reload clears the overlay image cache and repaints the Project window.
 */
namespace IxbeTix.BoothLibraryUnity.Editor
{
#nullable enable
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using UnityEditor;
    using UnityEngine;

    // A registered File or Folder stays linked after import, move, or rename.
    [Serializable]
    internal sealed class FolderLink
    {
        /// <summary>
        /// The folder GUID is the key; Set keeps at most one link per GUID.
        /// </summary>
        public string? folderGuid;
        public string? boothItemId;
        public string? thumbnailPath;
    }
    [Serializable]
    internal sealed class FolderLinks
    {
        public List<FolderLink> links = new List<FolderLink>();
    }
    internal static class FolderLinkStore
    {
        /// <summary>
        /// Null means not yet loaded, or that the last load attempt failed.
        /// </summary>
        private static FolderLinks? current;
        private static string StorePath => Path.Combine(Directory.GetParent(Application.dataPath)!.FullName, "UserSettings", "IxbeTixBoothLibrary", "folder-links.json");

        // Missing file means no registrations. A damaged existing file
        // is reported with a specific recovery action below, so this
        // caller does not discard it by rewriting an empty cache.
        public static FolderLink? Find(string folderGuid)
        {
            CatalogActivation.RequireActive();
            EnsureLoaded();
            // Returns the first matching link, or null when the folder is not registered.
            return current!.links.Find(link => link.folderGuid == folderGuid);
        }
        // Commit only after loading and validating the whole file.
        public static void Set(string folderGuid, string boothItemId, string thumbnailPath)
        {
            CatalogActivation.RequireActive();
            EnsureLoaded();
            var next = CopyCurrent();
            var link = next.links.Find(item => item.folderGuid == folderGuid);
            if (link == null)
            {
                link = new FolderLink { folderGuid = folderGuid };
                next.links.Add(link);
            }
            link.boothItemId = boothItemId; link.thumbnailPath = thumbnailPath;
            Commit(next);
        }
        public static List<string> FoldersFor(long productId)
        {
            CatalogActivation.RequireActive();
            EnsureLoaded();
            // Item IDs are stored as strings, so 42 matches "42" but not "042". GUIDs whose asset
            // path is no longer a valid folder are left out.
            return current!.links.Where(link => link.boothItemId == productId.ToString())
                .Select(link => AssetDatabase.GUIDToAssetPath(link.folderGuid!))
                .Where(AssetDatabase.IsValidFolder).ToList();
        }
        // Commit only a nonempty change; current data remains usable.
        public static void Remove(string folderGuid)
        {
            CatalogActivation.RequireActive();
            EnsureLoaded();
            var next = CopyCurrent();
            if (next.links.RemoveAll(link => link.folderGuid == folderGuid) > 0) Commit(next);
        }
        // File IO and JSON parsing happen only on first use; cached GUID
        // lookups stay fast enough to run for every visible asset row.
        private static void EnsureLoaded()
        {
            if (current != null) return;
            try
            {
                var text = File.ReadAllText(StorePath);
                SavedJson.ValidateFolderLinks(text);
                var loaded = JsonUtility.FromJson<FolderLinks>(text);
                // A null list, or a null entry inside it, is treated as damaged data.
                if (loaded == null || loaded.links == null || loaded.links.Any(link => link == null)) throw new FormatException("Invalid folder registration data.");
                current = loaded;
            }
            catch (FileNotFoundException)
            {
                current = new FolderLinks();
            }
            catch (DirectoryNotFoundException)
            {
                current = new FolderLinks();
            }
            catch (Exception e)
            {
                // The original exception is kept as the inner exception. The cached list stays
                // null, so the next call tries to read the file again.
                throw new IOException(L.T("フォルダー登録を読めません（folder-links.json）。形式やアクセス状態を確認してください。元ファイルは変更していません。復元する場合はUnityを終了してから行い、再起動または「登録データを再読込」を押してください。", "Cannot read folder registrations (folder-links.json). Check the file format and access. The original file is unchanged. Close Unity before restoring a backup, then restart or select Reload registrations."), e);
            }
        }
        internal static void Reload()
        {
            // If the file is damaged, this throws before the overlay cache is cleared, and the
            // cached list stays null.
            current = null; EnsureLoaded(); BoothFolderOverlay.ClearImageCache(); EditorApplication.RepaintProjectWindow();
        }
        /// <summary>
        /// The JSON round trip gives a deep copy, so editing a link in the copy cannot change the
        /// cached list before the commit.
        /// </summary>
        private static FolderLinks CopyCurrent() { return JsonUtility.FromJson<FolderLinks>(JsonUtility.ToJson(current!))!; }
        private static void Commit(FolderLinks next)
        {
            var path = StorePath;
            // The settings folder is created on the first write, because it may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            StateFiles.Write(path, next);
            // The cache is replaced only after the write returns, so a throwing write keeps the
            // earlier list.
            current = next;
            BoothFolderOverlay.ClearImageCache();
            EditorApplication.RepaintProjectWindow();
        }
    }
}
