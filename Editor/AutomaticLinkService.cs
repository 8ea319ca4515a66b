using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEditor;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxbeTix.BoothLibraryUnity.Editor
{
    internal sealed class AutomaticLinkIssue
    {
        public long productId;
        /// <summary>The product's name; for an unreadable package, the package path on the next line.</summary>
        public string name;
        /// <summary>"review" for a scanned product that needs a person, "unreadable" for a package.</summary>
        public string kind;
        /// <summary>A Japanese message key, shown through L.Message.</summary>
        public string reason;
        public bool Retryable;
    }

    /// <summary>One auto link run: its scan, what it linked and what needs attention.</summary>
    internal sealed class AutomaticLinkExecution
    {
        public string operationId;
        public bool Cancelled;
        public string error;
        public int linkedProducts;
        public int linkedFiles;
        public ExistingAssetsPreview preview;
        public readonly List<AutomaticLinkIssue> issues = new List<AutomaticLinkIssue>();
    }

    /// <summary>
    /// Scans the library locations' unitypackages off the main thread and links every safe match
    /// as one undoable batch. The windows only read its state and listen to Changed.
    /// </summary>
    internal static class AutomaticLinkService
    {
        /// <summary>Package reads per run; the rest is deferred to Continue/Retry, which reuse the cache.</summary>
        private const int ReadLimit = 400;
        private static AutomaticLinkExecution current;
        private static Task<ExistingAssetsPreview> scan;
        private static CancellationTokenSource cancellation;
        private static ExistingAssetsScanCache cache;
        private static string operationId;
        private static int progress;
        private static int shownProgress;
        private static int? undone;

        internal static event Action Changed;

        public static bool Running { get { return scan != null; } }
        public static AutomaticLinkExecution Current { get { return current; } }
        public static int ReviewIssueCount { get { return Running || current == null ? 0 : current.issues.Count; } }

        /// <summary>
        /// retry continues the last run: same cache, remembered failures read again, same
        /// operation id so Undo covers both parts. Otherwise a new run starts.
        /// </summary>
        public static void Start(bool retry)
        {
            CatalogActivation.RequireActive();
            if (Running) return;
            List<ExistingAssetsScanItem> products;
            HashSet<string> present;
            var linked = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            try
            {
                List<string> roots = ExistingAssetsScanRoots.Load().roots ?? new List<string>();
                // Old library locations hold the same b<id> folders as the catalog's.
                products = BoothCatalogReader.Read(BoothCatalogReader.ConfiguredPath).Select(item => new ExistingAssetsScanItem
                {
                    productId = item.id,
                    name = item.name,
                    folder = item.localFolderPath,
                    catalogItem = item,
                    additionalFolders = roots.Where(root => !string.IsNullOrEmpty(root)).Select(root => Path.Combine(root, "b" + item.id)).ToList()
                }).ToList();
                present = new HashSet<string>(AssetDatabase.FindAssets(string.Empty, new[] { "Assets" }).Where(guid =>
                {
                    string path = AssetDatabase.GUIDToAssetPath(guid);
                    return !AssetDatabase.IsValidFolder(path) && !path.StartsWith(ThumbnailCache.AssetFolder + "/", StringComparison.OrdinalIgnoreCase);
                }), StringComparer.OrdinalIgnoreCase);
                foreach (AssetProductLink link in AssetLinkStore.Links) linked[link.assetGuid] = link.productId;
            }
            catch (Exception error)
            {
                // An unreadable catalog or link file ends the run before it starts; Summary says why.
                current = new AutomaticLinkExecution { error = error.Message };
                undone = null;
                RaiseChanged();
                return;
            }
            if (retry && cache != null && operationId != null) cache.RetryFailures();
            else
            {
                cache = ExistingAssetsScanCache.Load();
                operationId = Guid.NewGuid().ToString("N");
            }
            current = new AutomaticLinkExecution { operationId = operationId };
            undone = null;
            progress = shownProgress = 0;
            cancellation = new CancellationTokenSource();
            CancellationToken token = cancellation.Token;
            ExistingAssetsScanCache scanCache = cache;
            scan = Task.Run(() => ExistingAssetsScanner.Scan(products, present, linked, token, count => Volatile.Write(ref progress, count), scanCache, ReadLimit), token);
            EditorApplication.update += Poll;
            RaiseChanged();
        }

        public static void Cancel() { cancellation?.Cancel(); }

        /// <summary>Removes the links the last run added; images and later manual changes stay.</summary>
        public static int Undo()
        {
            int removed = ExistingAssetsBulkStore.Undo();
            undone = removed;
            BoothCatalogWindow.RefreshOpenWindow();
            RaiseChanged();
            return removed;
        }

        public static string Summary
        {
            get
            {
                if (Running) return L.T("保存先を調べています… unitypackage ", "Scanning library locations… unitypackages: ") + Volatile.Read(ref progress);
                if (undone.HasValue) return L.T("前回の自動連携を取り消しました: ", "Undid the last auto link: ") + undone.Value + L.T("件のリンク", " links");
                if (current == null) return "";
                if (current.Cancelled) return L.T("自動連携を中止しました。何も連携していません。", "Auto link stopped. Nothing was linked.");
                if (current.error != null) return L.T("自動連携に失敗しました: ", "Auto link failed: ") + L.Message(current.error);
                string text = L.T("連携しました: ", "Linked: ") + current.linkedProducts + L.T("商品・", " products, ") + current.linkedFiles + L.T("ファイル", " files");
                return current.issues.Count == 0 ? text : text + L.T(" · 要確認 ", " · Needs attention: ") + current.issues.Count;
            }
        }

        public static VisualElement TimeIcon()
        {
            return new Label("⏱")
            {
                name = "auto-link-time",
                tooltip = L.T("大きなライブラリの走査には時間がかかります。残りは「続ける」で調べられます。", "Scanning large libraries takes time. Continue scans what is left.")
            };
        }

        /// <summary>Runs on the editor's update until the scan ends, then applies it on the main thread.</summary>
        private static void Poll()
        {
            if (scan == null) { EditorApplication.update -= Poll; return; }
            if (!scan.IsCompleted)
            {
                int count = Volatile.Read(ref progress);
                if (count != shownProgress) { shownProgress = count; RaiseChanged(); }
                return;
            }
            EditorApplication.update -= Poll;
            Task<ExistingAssetsPreview> finished = scan;
            AutomaticLinkExecution run = current;
            try
            {
                Exception failure = finished.Exception?.GetBaseException();
                // Stop pressed after the scan ended but before it was applied still applies nothing.
                if (finished.IsCanceled || failure is OperationCanceledException || cancellation.IsCancellationRequested) run.Cancelled = true;
                else if (failure != null) run.error = failure.Message;
                else Apply(run, finished.Result);
            }
            catch (Exception error) { run.error = error.Message; }
            finally
            {
                scan = null;
                cancellation.Dispose();
                cancellation = null;
            }
            try { cache.Save(); }
            catch (Exception error) { Debug.LogWarning(L.ProductName + ": " + L.Message(error.Message)); }
            RaiseChanged();
        }

        private static void Apply(AutomaticLinkExecution run, ExistingAssetsPreview preview)
        {
            run.preview = preview;
            foreach (ExistingAssetsPreviewRow row in preview.rows.Where(row => row.status == "review"))
                run.issues.Add(new AutomaticLinkIssue { productId = row.productId, name = row.name, kind = "review", reason = row.reason, Retryable = !preview.complete });
            foreach (ExistingAssetsScanFailure failure in preview.failures)
                run.issues.Add(new AutomaticLinkIssue { productId = failure.productId, name = failure.productName + "\n" + failure.path, kind = "unreadable", reason = failure.reason, Retryable = true });
            // An incomplete scan cannot tell exclusive GUIDs apart, so nothing is linked.
            if (!preview.complete) return;
            ExistingAssetsScanner.ValidateSnapshot(preview);
            List<ExistingAssetsPreviewRow> selected = preview.rows.Where(row => row.selected && row.newGuids.Count > 0).ToList();
            if (selected.Count == 0) return;
            List<AssetProductLink> added = ExistingAssetsBulkStore.ApplyBatch(selected.SelectMany(row => row.newGuids.Select(guid =>
                new AssetProductLink { assetGuid = guid, productId = row.productId, source = "bulk:" + run.operationId })).ToList(), run.operationId);
            var gained = new HashSet<long>(added.Select(link => link.productId));
            run.linkedProducts = gained.Count;
            run.linkedFiles = added.Count;
            foreach (ExistingAssetsPreviewRow row in selected.Where(row => gained.Contains(row.productId))) ImportSetup.Request(row.catalogItem);
            BoothCatalogWindow.RefreshOpenWindow();
        }

        private static void RaiseChanged() { L.Raise(Changed); }
    }
}
