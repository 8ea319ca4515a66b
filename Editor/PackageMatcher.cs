/*
 * Links the files of an imported .unitypackage to one catalog product, or saves why it could not.
 * The static constructor keeps the name from the import-start event and passes it, with the
 * imported paths, to Match. Match saves a pending entry, then scans each catalog item's local
 * folder with EnumeratePackages for same-named packages and reads their GUIDs. It assigns only
 * when exactly one product holds a GUID that no other candidate holds. Other outcomes go through
 * Review, and the open catalog window is refreshed however Match ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEditor;
using UnityEngine;

namespace IxbeTix.BoothLibraryUnity.Editor
{
    /// <summary>
    /// Matches an imported .unitypackage to the catalog product whose download folder holds the
    /// same-named package with the imported GUIDs. A sure match is linked and its image saved;
    /// anything else waits in "Review product links" with the reason.
    /// </summary>
    [InitializeOnLoad]
    internal static class PackageMatcher
    {
        private static string importing;

        static PackageMatcher()
        {
            // Unity names the package when the import starts and lists the imported assets after;
            // the two are joined here.
            AssetDatabase.importPackageStarted += name => importing = name;
            // Reads importing when the event fires, so the items are paired with the most recently
            // started package name.
            AssetDatabase.onImportPackageItemsCompleted += paths => Match(importing, paths);
        }

        /// <summary>
        /// Every *.unitypackage below the folder. An unreadable directory goes to onError and the
        /// rest is still listed, so a scan can report it instead of looking complete.
        /// </summary>
        internal static IEnumerable<string> EnumeratePackages(string folder, CancellationToken cancellation, Action<string, Exception> onError)
        {
            var directories = new Stack<string>();
            directories.Push(folder);
            while (directories.Count > 0)
            {
                cancellation.ThrowIfCancellationRequested();
                string directory = directories.Pop();
                string[] files, children;
                try
                {
                    // Both listings share one try, so when the subfolders cannot be read, the
                    // folder's files are dropped too.
                    files = Directory.GetFiles(directory, "*.unitypackage", SearchOption.TopDirectoryOnly);
                    children = Directory.GetDirectories(directory);
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
                {
                    onError(directory, error);
                    continue;
                }
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (string file in files) yield return file;
                Array.Sort(children, StringComparer.OrdinalIgnoreCase);
                // Children are pushed in reverse so they pop in sorted order: a, B, c are pushed
                // as c, B, a, and a is walked first. A folder's own files always come before its
                // subfolders.
                for (int index = children.Length - 1; index >= 0; index--) directories.Push(children[index]);
            }
        }

        private static void Match(string packageName, string[] importedPaths)
        {
            if (!CatalogActivation.IsActive || string.IsNullOrEmpty(packageName)) return;
            // Folders are not linked; their files are.
            List<string> guids = importedPaths.Where(path => !AssetDatabase.IsValidFolder(path))
                .Select(AssetDatabase.AssetPathToGUID).Where(guid => !string.IsNullOrEmpty(guid)).Distinct().ToList();
            var pending = new PendingMatch { packageName = packageName, reason = "照合中です。", assetGuids = guids };
            // Updates and resaves the PendingMatch saved at the start; every call is followed by
            // return.
            void Review(string reason, IEnumerable<long> candidates)
            {
                pending.reason = reason;
                pending.candidateIds = candidates.Distinct().ToList();
                AssetLinkStore.AddPending(pending);
            }
            try
            {
                // This case is saved before the early save below: every path was a folder or had
                // no GUID.
                if (guids.Count == 0) { Review("取り込み項目のGUIDを取得できませんでした。", Array.Empty<long>()); return; }
                // Recorded first, so a match interrupted by a crash or reload stays visible.
                AssetLinkStore.AddPending(pending);
                var items = BoothCatalogReader.Read(BoothCatalogReader.ConfiguredPath);
                // Maps a product id to the union of GUIDs of all its same-named packages, for
                // example two copies in different subfolders.
                var packageGuids = new Dictionary<long, HashSet<string>>();
                var failures = new List<string>();
                foreach (BoothCatalogItem item in items)
                {
                    if (string.IsNullOrEmpty(item.localFolderPath) || !Directory.Exists(item.localFolderPath)) continue;
                    foreach (string path in EnumeratePackages(item.localFolderPath, CancellationToken.None, (directory, error) => failures.Add(directory + " (" + error.Message + ")")))
                    {
                        // Packages are compared by file name only, ignoring case, so differently
                        // named packages are never opened.
                        if (!string.Equals(Path.GetFileNameWithoutExtension(path), packageName, StringComparison.OrdinalIgnoreCase)) continue;
                        try
                        {
                            HashSet<string> read = UnityPackageManifest.ReadGuids(path, CancellationToken.None);
                            if (packageGuids.TryGetValue(item.id, out var known)) known.UnionWith(read); else packageGuids[item.id] = read;
                        }
                        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is InvalidDataException)
                        { failures.Add(path + " (" + L.Message(error.Message) + ")"); }
                    }
                }
                // Any unread folder or package stops the match, since it could hold the same GUIDs
                // and change which ones are exclusive.
                if (failures.Count > 0) { Review("一部のunitypackageを読めませんでした: " + string.Join(", ", failures), packageGuids.Keys); return; }
                if (packageGuids.Count == 0)
                {
                    // No same-named package exists anywhere: the entry is dropped and only a
                    // warning is logged.
                    AssetLinkStore.Dismiss(pending);
                    Debug.LogWarning(L.Message("BOOTH取り込み照合: " + "BOOTH Library Manager保存先に同名のunitypackageがありません。") + " (" + packageName + ")");
                    return;
                }
                var matching = packageGuids.Where(entry => guids.Any(entry.Value.Contains)).Select(entry => entry.Key).ToList();
                if (matching.Count == 0) { Review("取り込まれたGUIDとパッケージ内のGUIDが一致しません。", packageGuids.Keys); return; }
                // A GUID is exclusive when no other product's same-named package holds it.
                var exclusive = matching.Where(id => guids.Any(guid => packageGuids[id].Contains(guid) &&
                    packageGuids.All(other => other.Key == id || !other.Value.Contains(guid)))).ToList();
                // Example: product 1 holds {a, b} and product 2 holds {b, c}. Importing {a, b}
                // makes both match, but only product 1 has an exclusive GUID (a), so product 1 is
                // assigned. Importing {b} alone leaves no exclusive GUID and is saved for review.
                if (exclusive.Count == 0) { Review("共有GUIDのみ一致しました。", matching); return; }
                if (exclusive.Count > 1) { Review("複数の商品にGUIDが一致しました。", matching); return; }
                long productId = exclusive[0];
                // Only imported GUIDs found in that product's packages are assigned; a failed
                // Assign is reviewed with that product as the only candidate.
                try { AssetLinkStore.Assign(guids.Where(packageGuids[productId].Contains), productId, "automatic"); }
                catch (InvalidOperationException error) { Review(error.Message, new[] { productId }); return; }
                AssetLinkStore.Dismiss(pending);
                ImportSetup.Request(items.Find(item => item.id == productId));
            }
            catch (Exception error)
            {
                // If saving the review also throws, the failure is only logged.
                try { Review("照合に失敗しました: " + error.Message, Array.Empty<long>()); }
                catch (Exception saveError) { Debug.LogWarning(L.Message("BOOTH取り込み照合: " + saveError.Message)); }
            }
            finally { BoothCatalogWindow.RefreshOpenWindow(); }
        }
    }
}
