/*
 * Scans product folders for unitypackage files, reads the asset GUIDs each package lists, and
 * compares them with the GUIDs present in the project and the GUIDs already linked to products, so
 * each product row gets a status. Scan first builds one GUID set per product, then an index from
 * GUID to products, so a GUID found in more than one product's packages counts as shared. Results
 * are looked up in and stored to a cache by a record of path, size and modification time.
 * ValidateSnapshot is meant to run on a complete preview before applying, and refuses if folders
 * or packages changed. ExistingAssetsBulkStore journals a batch under UserSettings before linking,
 * so Undo can remove the links of the last run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace IxbeTix.BoothLibraryUnity.Editor
{
    /// <summary>
    /// Input for one product; null or empty folder entries are skipped, and folders that normalize
    /// to the same full path are scanned once.
    /// </summary>
    internal sealed class ExistingAssetsScanItem
    {
        public long productId;
        public string name;
        public string folder;
        public BoothCatalogItem catalogItem;
        public List<string> additionalFolders;
    }

    /// <summary>
    /// Identity of a package at scan time; ValidateSnapshot compares against the same path, size
    /// and UTC write ticks.
    /// </summary>
    internal sealed class ExistingAssetsPackageFile
    {
        public string path;
        public long size;
        public long modifiedTicks;
    }

    /// <summary>
    /// Counts relate as matched = shared + exclusive, and every exclusive GUID is a conflict, a new
    /// GUID, or already linked to this same product.
    /// </summary>
    internal sealed class ExistingAssetsPreviewRow
    {
        public long productId;
        public string name;
        public BoothCatalogItem catalogItem;
        public string status;
        public string folder;
        public bool folderExisted;
        public string reason;
        public int packageCount;
        public int packageGuids;
        public int matched;
        public int exclusive;
        public int shared;
        public int conflicts;
        public bool partial;
        public bool selected;
        public readonly List<ExistingAssetsScanFolder> folders = new List<ExistingAssetsScanFolder>();
        public readonly List<string> newGuids = new List<string>();
        public readonly List<ExistingAssetsPackageFile> packages = new List<ExistingAssetsPackageFile>();
    }

    internal sealed class ExistingAssetsPreview
    {
        public int assetCount;
        public int packageCount;
        public int unreadablePackages;
        public int deferredPackages;
        public int readPackages;
        public int cachedPackages;
        /// <summary>
        /// False if any package failed or was deferred by readLimit; every row that has packages
        /// then gets review status, and ValidateSnapshot refuses the preview.
        /// </summary>
        public bool complete => unreadablePackages == 0 && deferredPackages == 0;
        public readonly List<ExistingAssetsPreviewRow> rows = new List<ExistingAssetsPreviewRow>();
        public readonly List<ExistingAssetsScanFailure> failures = new List<ExistingAssetsScanFailure>();
    }

    internal sealed class ExistingAssetsScanFailure
    {
        public long productId;
        public string productName;
        public string path;
        public string reason;
    }

    internal sealed class ExistingAssetsScanFolder
    {
        public string path;
        public bool existed;
    }

    internal static class ExistingAssetsScanner
    {
        /// <summary>
        /// present holds project GUIDs, linked maps GUID to product id, and progress receives the
        /// running package total. readLimit caps only packages actually opened, since cache hits
        /// are not counted. Example: 80 uncached packages with readLimit 50 give 50 reads, 30
        /// deferred and complete false.
        /// </summary>
        internal static ExistingAssetsPreview Scan(
            List<ExistingAssetsScanItem> products, HashSet<string> present,
            Dictionary<string, long> linked, CancellationToken cancellation, Action<int> progress,
            ExistingAssetsScanCache cache = null, int readLimit = int.MaxValue)
        {
            // With no cache given, a fresh one is used for this call only.
            cache = cache ?? new ExistingAssetsScanCache();
            var preview = new ExistingAssetsPreview { assetCount = present.Count };
            var packageGuidsByProduct = new Dictionary<long, HashSet<string>>();
            // A package may be present through both a registered product folder and a child
            // folder. Deduplicate after normalization so the same folder is not scanned twice.
            foreach (var product in products)
            {
                cancellation.ThrowIfCancellationRequested();
                var row = new ExistingAssetsPreviewRow
                {
                    productId = product.productId,
                    name = product.name,
                    catalogItem = product.catalogItem,
                    folder = product.folder,
                    folderExisted = !string.IsNullOrEmpty(product.folder) && Directory.Exists(product.folder)
                };
                preview.rows.Add(row);
                // Case-insensitive, so GUIDs differing only in letter case collapse into one.
                var productGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Example: "C:\A\" and "C:\A" both become "C:\A" after full-path normalization and
                // trimming, so the folder is scanned once.
                var folders = new[] { product.folder }.Concat(product.additionalFolders ?? new List<string>())
                    .Where(path => !string.IsNullOrEmpty(path))
                    .Select(path => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                    .Distinct(StringComparer.OrdinalIgnoreCase);
                foreach (var folder in folders)
                {
                    // Also passed to EnumeratePackages as its error callback. Folder-level
                    // failures count in unreadablePackages too, so they make the preview
                    // incomplete.
                    void RecordFailure(string path, Exception exception)
                    {
                        preview.unreadablePackages++;
                        preview.failures.Add(new ExistingAssetsScanFailure
                        {
                            productId = product.productId,
                            productName = product.name,
                            path = path,
                            reason = exception.GetType().Name + ": " + exception.Message
                        });
                    }
                    var scanFolder = new ExistingAssetsScanFolder { path = folder, existed = Directory.Exists(folder) };
                    row.folders.Add(scanFolder);
                    var folderParent = Path.GetDirectoryName(folder);
                    // The parent must be reachable and a directory, and the folder must not be a
                    // plain file. Breaking either rule is recorded against the parent path. A
                    // folder that is merely absent under a reachable parent is skipped with no
                    // failure, and its existed flag stays false for ValidateSnapshot.
                    try
                    {
                        if ((File.GetAttributes(folderParent) & FileAttributes.Directory) == 0) throw new IOException("保存先がフォルダーではありません。");
                        if (!scanFolder.existed && File.Exists(folder)) throw new IOException("商品保存先がフォルダーではありません。");
                        if (!scanFolder.existed)
                        {
                            try { File.GetAttributes(folder); } catch (DirectoryNotFoundException) { continue; } catch (FileNotFoundException) { continue; }
                        }
                    }
                    catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { RecordFailure(folderParent, error); continue; }
                    foreach (var path in PackageMatcher.EnumeratePackages(folder, cancellation, RecordFailure))
                    {
                        cancellation.ThrowIfCancellationRequested();
                        // The 20000 cap spans all products together. It sits outside the inner
                        // try, so exceeding it aborts the whole scan instead of recording a
                        // failure.
                        if (++preview.packageCount > 20000) throw new InvalidDataException("unitypackageが多すぎます。保存先を確認してください。");
                        row.packageCount++;
                        ExistingAssetsPackageFile file = null;
                        try
                        {
                            // Bind the cached result to the exact package bytes before opening it.
                            var info = new FileInfo(path);
                            // If reading the file info throws, file stays null, so the failure is
                            // recorded but nothing is cached. Otherwise the package joins
                            // row.packages even if later deferred or failed, so ValidateSnapshot
                            // checks it as well.
                            file = new ExistingAssetsPackageFile
                            {
                                path = Path.GetFullPath(path),
                                size = info.Length,
                                modifiedTicks = info.LastWriteTimeUtc.Ticks
                            };
                            row.packages.Add(file);
                            // A cached error counts as unreadable again without reopening the
                            // file. A cached success adds its GUIDs and counts in cachedPackages,
                            // not readPackages.
                            if (cache.TryGet(file, out var cachedGuids, out var cachedError))
                            {
                                if (cachedError != null) RecordFailure(path, new IOException(cachedError));
                                else { productGuids.UnionWith(cachedGuids); preview.cachedPackages++; }
                            }
                            else if (preview.readPackages >= readLimit) preview.deferredPackages++;
                            else
                            {
                                preview.readPackages++;
                                var packageGuids = UnityPackageManifest.ReadGuids(path, cancellation);
                                cancellation.ThrowIfCancellationRequested();
                                // Never publish a result for a file replaced while it was read.
                                info.Refresh();
                                // A size or timestamp change during the read throws here. The
                                // catch below records it and caches the failure under the pre-read
                                // identity.
                                if (!info.Exists || info.Length != file.size || info.LastWriteTimeUtc.Ticks != file.modifiedTicks)
                                    throw new IOException("読取り中にpackageが変わりました。再試行してください。");
                                cache.Success(file, packageGuids);
                                productGuids.UnionWith(packageGuids);
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is InvalidDataException)
                        {
                            RecordFailure(path, error);
                            if (file != null) cache.Failure(file, error.GetType().Name + ": " + error.Message);
                        }
                        // Reported after every package, including deferred and failed ones.
                        progress.Invoke(preview.packageCount);
                    }
                }
                // The second pass finds each row's GUID set here by product id.
                packageGuidsByProduct[product.productId] = productGuids;
            }
            // Count the same GUID in the same target case-insensitively exactly once.
            var productsByGuid = new Dictionary<string, HashSet<long>>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in packageGuidsByProduct)
                foreach (var guid in entry.Value)
                {
                    if (!productsByGuid.TryGetValue(guid, out var ids)) productsByGuid[guid] = ids = new HashSet<long>();
                    ids.Add(entry.Key);
                }
            foreach (var row in preview.rows)
            {
                cancellation.ThrowIfCancellationRequested();
                var packageGuids = packageGuidsByProduct[row.productId];
                row.packageGuids = packageGuids.Count;
                foreach (var guid in packageGuids)
                {
                    // GUIDs absent from the project count only toward packageGuids.
                    if (present.Contains(guid))
                    {
                        row.matched++;
                        if (productsByGuid[guid].Count > 1) { row.shared++; continue; }
                        row.exclusive++;
                        if (linked.TryGetValue(guid, out var linkedProductId))
                        {
                            if (linkedProductId != row.productId) row.conflicts++;
                        }
                        else row.newGuids.Add(guid);
                    }
                }
                // Example: 3 of 10 package GUIDs present gives partial true.
                row.partial = row.matched > 0 && row.matched < row.packageGuids;
                // The first rule that matches wins. A row with no packages is always excluded, and
                // an incomplete preview puts every other row in review, with the reason chosen by
                // whether any packages were deferred. With a complete preview: no match gives
                // excluded, any conflict gives review, and no new GUID gives linked, even when all
                // matches are shared. Example: 5 exclusive with 3 new gives selected, while 1
                // exclusive and new gives review.
                if (row.packageCount == 0) { row.status = "excluded"; row.reason = "元のunitypackageがありません。"; }
                else if (!preview.complete) { row.status = "review"; row.reason = preview.deferredPackages > 0 ? "残りのpackageを調べるまで固有GUIDは未確定です。「次の分を調べる」で続けてください。" : "読めないpackageがあるため固有GUIDは未確定です。失敗したファイルと理由を確認し、修復後に再試行してください。"; }
                else if (row.matched == 0) { row.status = "excluded"; row.reason = "AssetsとのGUID一致がありません。"; }
                else if (row.conflicts > 0) { row.status = "review"; row.reason = "既存の商品リンクと競合します。"; }
                else if (row.newGuids.Count == 0) { row.status = "linked"; row.reason = "一致するファイルは登録済みです。"; }
                else if (row.exclusive >= 2) { row.status = "selected"; row.selected = true; row.reason = "固有GUIDが2件以上一致しました。"; }
                else { row.status = "review"; row.reason = "固有GUIDが1件以下です。商品を確認してください。"; }
            }
            return preview;
        }
        // Match package path, size and modification time recorded at scan time.
        // Re-enumerate the folders at preflight so packages added or removed after the preview are refused.
        internal static void ValidateSnapshot(ExistingAssetsPreview preview)
        {
            if (!preview.complete) throw new InvalidOperationException("未調査または読めないpackageがあります。");
            foreach (var row in preview.rows)
            {
                var current = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var folder in row.folders)
                {
                    var existsNow = Directory.Exists(folder.path);
                    if (existsNow != folder.existed || !Directory.Exists(Path.GetDirectoryName(folder.path))) throw new IOException("保存先フォルダーが走査後に変わりました。接続を確認して再走査してください。");
                    if (!existsNow) continue;
                    current.UnionWith(PackageMatcher.EnumeratePackages(folder.path, CancellationToken.None, (path, error) => throw new IOException("保存先を再確認できません。再走査してください。", error)).Select(Path.GetFullPath));
                }
                if (!current.SetEquals(row.packages.Select(file => file.path))) throw new IOException("packageの追加・削除があります。再走査してください。");
                foreach (var file in row.packages)
                {
                    var info = new FileInfo(file.path);
                    if (!info.Exists || info.Length != file.size || info.LastWriteTimeUtc.Ticks != file.modifiedTicks) throw new IOException("unitypackageが走査後に変わりました。再走査してください。");
                }
            }
        }
    }

    /// <summary>
    /// A default instance has a null runId, which Undo treats as nothing to undo.
    /// </summary>
    [Serializable]
    internal sealed class ExistingAssetsBulkJournal
    {
        public string runId;
        public List<AssetProductLink> planned = new List<AssetProductLink>();
    }

    internal static class ExistingAssetsBulkStore
    {
        /// <summary>
        /// Placed in UserSettings beside the project's Assets folder, the parent of dataPath.
        /// </summary>
        private static string JournalPath => Path.Combine(Directory.GetParent(UnityEngine.Application.dataPath).FullName, "UserSettings", "IxbeTixBoothLibrary", "bulk-link-last-run.json");

        internal static ExistingAssetsBulkJournal Read() => StateFiles.Read<ExistingAssetsBulkJournal>(JournalPath);
        internal static void Write(ExistingAssetsBulkJournal journal) => StateFiles.Write(JournalPath, journal);

        // Save the whole batch as one resumable, undoable unit before applying it.
        internal static List<AssetProductLink> ApplyBatch(List<AssetProductLink> planned, string operationId)
        {
            // Checked before any journal read or write.
            CatalogActivation.RequireActive();
            if (string.IsNullOrEmpty(operationId)) throw new ArgumentException("一括操作のIDがありません。", nameof(operationId));
            var previous = Read();
            // With the same operationId, earlier planned links are merged with the new ones, one
            // per asset GUID with the later entry winning. Example: A→1 then a→2 keeps a→2. Any
            // other id replaces the journal, so only the latest run can be undone.
            var previousPlanned = previous.runId == operationId ? previous.planned : new List<AssetProductLink>();
            var combinedPlan = (previousPlanned ?? new List<AssetProductLink>()).Concat(planned)
                .GroupBy(link => link.assetGuid, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Last())
                .ToList();
            // The journal is written before links are assigned. Only the new planned list goes to
            // AssignBulk, and if that throws, the previous journal is restored before the
            // exception is rethrown.
            Write(new ExistingAssetsBulkJournal { runId = operationId, planned = combinedPlan });
            try { return AssetLinkStore.AssignBulk(planned, operationId); }
            catch { Write(previous); throw; }
        }

        // Undo only the journal's operationId.
        internal static int Undo()
        {
            CatalogActivation.RequireActive();
            var journal = Read();
            if (string.IsNullOrEmpty(journal.runId)) return 0;
            var removed = AssetLinkStore.RemoveBulk(journal.runId, journal.planned);
            Write(new ExistingAssetsBulkJournal());
            return removed;
        }
    }
}
