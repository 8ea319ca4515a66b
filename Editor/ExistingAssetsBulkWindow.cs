/*
 * An editor window drives the automatic link service: its buttons start, retry, cancel and undo a
 * run, and it shows a list of scan root folders that the user can add to or remove, stored as JSON
 * under the project's UserSettings folder. While the window is enabled it listens to three events.
 * Activation and language changes rebuild the whole UI through CreateGUI. Service changes call
 * RefreshStatus, which updates button states, the status line and the issue list. The scan cache
 * stores, for each package file path, either the GUIDs read from it or the error it failed with.
 * Each record is tied to the file's size and modification ticks, so a changed file is read again.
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
    using UnityEngine.UIElements;

    internal sealed class ExistingAssetsBulkWindow : EditorWindow
    {
        private Label? status;
        private Label? error;
        private VisualElement? details;
        private Button? start, cancel, retry, undo;
        private VisualElement? locations;
        /// <summary>
        /// These three fields record which run, issue count and issue signature the details list
        /// last showed. The values -1 and null never match a real run, so the next refresh always
        /// rebuilds.
        /// </summary>
        private AutomaticLinkExecution? shownRun;
        private int shownIssues = -1;
        private string? shownIssueSignature;

        [MenuItem("Window/IxbeTix/Asset Notebook Auto link")]
        internal static void Open()
        {
            // While the catalog is inactive, the user is sent to the activation window and this
            // window is not opened.
            if (!CatalogActivation.IsActive)
            {
                BoothCatalogWindow.OpenActivation();
                return;
            }
            GetWindow<ExistingAssetsBulkWindow>(L.T("自動連携", "Auto link"));
        }
        /// <summary>
        /// OnDisable removes these same three handlers, so a closed window no longer receives
        /// rebuild or refresh calls.
        /// </summary>
        private void OnEnable()
        {
            AutomaticLinkService.Changed += RefreshStatus;
            CatalogActivation.Changed += CreateGUI;
            L.Changed += CreateGUI;
        }
        private void OnDisable()
        {
            AutomaticLinkService.Changed -= RefreshStatus;
            CatalogActivation.Changed -= CreateGUI;
            L.Changed -= CreateGUI;
        }
        /// <summary>
        /// Unity calls this method, and so do the activation and language events, so it must build
        /// the UI from an empty root every time.
        /// </summary>
        public void CreateGUI()
        {
            titleContent = new GUIContent(L.ProductName + " · " + L.T("自動連携", "Auto link"));
            var r = rootVisualElement; r.Clear();
            r.style.paddingLeft = r.style.paddingRight = 12; r.style.paddingTop = 10;
            // When inactive, only an Activate button is built. RefreshStatus also checks
            // activation, because the status field may still hold a label from an earlier build.
            if (!CatalogActivation.IsActive)
            {
                r.Add(new Button(BoothCatalogWindow.OpenActivation) { text = L.T("有効化", "Activate") });
                return;
            }
            var buttons = new VisualElement { style = { flexDirection = FlexDirection.Row, flexWrap = Wrap.Wrap } };
            start = new Button(() => AutomaticLinkService.Start(false)) { text = L.T("自動連携", "Auto link"), tooltip = L.T("指定済みの保存先を調べ、安全な対象をすべて連携します。", "Scan configured locations and link all safe matches.") };
            buttons.Add(start); buttons.Add(AutomaticLinkService.TimeIcon());
            cancel = new Button(AutomaticLinkService.Cancel) { text = L.T("中止", "Stop") };
            retry = new Button(() => AutomaticLinkService.Start(true)) { text = L.T("再試行", "Retry") };
            // A failed undo shows its message in the error label instead of throwing. A successful
            // undo rebuilds the UI so that button visibility matches the new stored state.
            undo = new Button(() => { try { AutomaticLinkService.Undo(); CreateGUI(); } catch (Exception e) { error!.text = L.Message(e.Message); } }) { text = L.T("取り消す", "Undo"), tooltip = L.T("前回の実行で追加したリンクだけを取り消します。画像と手動変更は残ります。", "Undo links added by the last operation. Images and later manual changes remain.") };
            buttons.Add(cancel); buttons.Add(retry); buttons.Add(undo);
            r.Add(buttons);
            status = new Label { style = { whiteSpace = WhiteSpace.Normal, marginTop = 6 } };
            error = new Label { style = { whiteSpace = WhiteSpace.Normal } };
            r.Add(status); r.Add(error);
            locations = new VisualElement();
            var management = new Foldout { text = L.T("保存先", "Library locations"), value = false };
            management.Add(locations); r.Add(management);
            BuildLocations();
            details = new ScrollView { style = { flexGrow = 1, marginTop = 8 } }; r.Add(details);
            // The shown-run markers are reset so that RefreshStatus fills the newly created
            // ScrollView rather than skipping it as unchanged.
            shownRun = null; shownIssues = -1; shownIssueSignature = null; RefreshStatus();
        }
        /// <summary>
        /// Builds three parts in order: read-only "Current" rows for the catalog's folders, one row
        /// per saved root with a remove button, and an Add button. Any read failure goes to the
        /// error label, which CreateGUI creates before calling this.
        /// </summary>
        private void BuildLocations()
        {
            locations!.Clear();
            try
            {
                // Each row shows the parent of a local product folder; for example, a local folder
                // D:\Lib\b123 gives D:\Lib. The Distinct call here compares case-sensitively.
                foreach (var folder in BoothCatalogReader.Read(BoothCatalogReader.ConfiguredPath).Where(item => !string.IsNullOrEmpty(item.localFolderPath)).Select(item => Path.GetDirectoryName(item.localFolderPath)).Distinct())
                    locations.Add(new TextField(L.T("現在", "Current")) { value = folder, isReadOnly = true });
                // A null list from the file is replaced with an empty one so that the remove and
                // add closures below can enumerate it.
                var roots = ExistingAssetsScanRoots.Load(); roots.roots ??= new List<string>();
                foreach (var root in roots.roots)
                {
                    var row = new VisualElement { style = { flexDirection = FlexDirection.Row } };
                    row.Add(new TextField { value = root, isReadOnly = true, style = { flexGrow = 1 } });
                    // The closure captures the list as loaded when the rows were built. Removing a
                    // root drops every entry equal to it, compared case-sensitively, and saves the
                    // rest.
                    row.Add(new Button(() => SaveLocations(roots.roots.Where(value => value != root).ToList())) { text = "×", tooltip = L.T("保存先を外す", "Remove location") });
                    locations.Add(row);
                }
                // An empty path means the folder dialog was cancelled. Duplicates are compared
                // case-insensitively, so adding c:\a when C:\A is already saved keeps only the
                // first.
                locations.Add(new Button(() => { var path = EditorUtility.OpenFolderPanel(L.T("b商品IDフォルダーの保存先", "Location containing b<ProductID> folders"), "", ""); if (!string.IsNullOrEmpty(path)) SaveLocations(roots.roots.Concat(new[] { path }).Distinct(StringComparer.OrdinalIgnoreCase).ToList()); }) { text = L.T("保存先を追加", "Add location"), tooltip = L.T("旧保存先もここに追加できます。", "Add old library locations here too.") });
            }
            catch (Exception e) { error!.text = L.Message(e.Message); }
        }
        /// <summary>
        /// Changes are ignored while a run is in progress. The whole list is written and the rows
        /// are rebuilt from the saved file.
        /// </summary>
        private void SaveLocations(List<string> roots)
        {
            if (AutomaticLinkService.Running) return;
            try { new ExistingAssetsScanRoots { roots = roots }.Save(); BuildLocations(); }
            catch (Exception x) { error!.text = L.Message(x.Message); }
        }
        private void RefreshStatus()
        {
            if (status == null || !CatalogActivation.IsActive) return;
            var running = AutomaticLinkService.Running; var run = AutomaticLinkService.Current;
            start!.SetEnabled(!running); cancel!.style.display = running ? DisplayStyle.Flex : DisplayStyle.None;
            // Retry is shown only while idle, and only when the last run was cancelled or has at
            // least one retryable issue. For a cancelled run the label reads Continue.
            retry!.style.display = !running && run != null && (run.Cancelled || run.issues.Any(issue => issue.Retryable)) ? DisplayStyle.Flex : DisplayStyle.None;
            retry!.text = run != null && run.Cancelled ? L.T("続ける", "Continue") : L.T("再試行", "Retry");
            locations!.SetEnabled(!running); undo!.SetEnabled(!running);
            // Undo is shown only when the stored bulk record has a run ID. If that record cannot
            // be read, the button is hidden instead.
            try { undo!.style.display = string.IsNullOrEmpty(ExistingAssetsBulkStore.Read().runId) ? DisplayStyle.None : DisplayStyle.Flex; }
            catch { undo!.style.display = DisplayStyle.None; }
            status.text = AutomaticLinkService.Summary;
            // Rebuilding this result list on each live-message poll
            // collapses user-opened details. It is revisioned instead.
            var signature = run == null ? "" : string.Join("\n", run.issues.Select(issue => issue.productId + "|" + issue.kind + "|" + issue.reason));
            // Example: after a run ends with two issues, the first refresh stores the run, the
            // count 2 and the signature, then rebuilds. Later refreshes for the same run return
            // here, so foldouts the user opened stay open.
            if (running || (ReferenceEquals(shownRun, run) && shownIssues == (run != null ? run.issues.Count : 0) && shownIssueSignature == signature)) return;
            shownRun = run; shownIssues = run != null ? run.issues.Count : 0; shownIssueSignature = signature;
            details!.Clear();
            // A run with no issues leaves the details list empty.
            if (run == null || run.issues.Count == 0) return;
            var foldout = new Foldout { text = L.T("要確認 ", "Needs attention: ") + run.issues.Count, value = true };
            if (run.preview is { complete: false }) foldout.Add(new Label(L.T("未読のpackageがあるため、自動確定を保留しました。", "Automatic linking was held because some packages could not be read.")) { style = { whiteSpace = WhiteSpace.Normal } });
            HashSet<long> catalogIds;
            // If the catalog cannot be read, an empty ID set is used, so every Open button is
            // disabled and the window still builds.
            try { catalogIds = new HashSet<long>(BoothCatalogReader.Read(BoothCatalogReader.ConfiguredPath).Select(item => item.id)); }
            catch { catalogIds = new HashSet<long>(); }
            foreach (var issue in run.issues)
            {
                var identity = string.IsNullOrEmpty(issue.name) ? "" : issue.name + "\n";
                foldout.Add(new Label(identity + L.Message(issue.reason)) { style = { whiteSpace = WhiteSpace.Normal, marginBottom = 8 } });
                var productId = issue.productId;
                var feedback = new Label { style = { whiteSpace = WhiteSpace.Normal } };
                // The button name contains the product ID, for example open-review-product-42. The
                // feedback label under it receives messages from the review call.
                var open = new Button(() => BoothCatalogWindow.OpenReviewProduct(productId, feedback)) { text = L.T("商品を開く", "Open product"), name = "open-review-product-" + productId };
                // IDs of zero or less, and IDs missing from the current catalog, disable the
                // button.
                var available = productId > 0 && catalogIds.Contains(productId); open.SetEnabled(available);
                open.tooltip = available
                    ? L.T("商品詳細を表示します。要確認の項目は解決しません。", "Show product details without resolving this issue.")
                    : L.T("現在の商品一覧に対応する商品がありません。理由を確認してください。", "No corresponding product is available in the current catalog. Review the reason.");
                foldout.Add(open); foldout.Add(feedback);
            }
            // The manual-link hint is added once, after all issues, when at least one issue is not
            // retryable.
            if (run.issues.Any(issue => !issue.Retryable)) foldout.Add(new Label(L.T("商品詳細から手動で登録できます。", "Use the product detail to link a folder manually.")) { style = { whiteSpace = WhiteSpace.Normal } });
            details.Add(foldout);
        }
    }

    [Serializable]
    internal sealed class ExistingAssetsScanRoots
    {
        /// <summary>
        /// The project folder is the parent of Application.dataPath, which is the Assets folder.
        /// </summary>
        private static string PathOnDisk => Path.Combine(Directory.GetParent(Application.dataPath)!.FullName, "UserSettings", "IxbeTixBoothLibrary", "bulk-scan-roots.json");
        internal static ExistingAssetsScanRoots Load() => StateFiles.Read<ExistingAssetsScanRoots>(PathOnDisk);
        internal void Save() => StateFiles.Write(PathOnDisk, this);
        public List<string> roots = new List<string>();
    }

    // One entry is one reusable scan. A change of path, size or
    // timestamp invalidates it.
    [Serializable]
    internal sealed class ExistingAssetsManifestCacheEntry
    {
        public string? path;
        public long size, modifiedTicks;
        public List<string> guids = new List<string>();
    }
    [Serializable]
    internal sealed class ExistingAssetsManifestCacheData
    {
        /// <summary>
        /// Load ignores any file whose version is not 1 and returns an empty cache.
        /// </summary>
        public int version = 1;
        public List<ExistingAssetsManifestCacheEntry> entries = new List<ExistingAssetsManifestCacheEntry>();
    }
    internal sealed class ExistingAssetsScanCache
    {
        // The cache is metadata and becomes large on big Projects. Keep
        // the Asset register small, but keep this valid rebuildable
        // cache beside other Unity user local state.
        private static string StorePath => Path.Combine(Directory.GetParent(Application.dataPath)!.FullName, "UserSettings", "IxbeTixBoothLibrary", "package-guid-cache.json");

        /// <summary>
        /// Only entries with a path and with GUIDs that all pass Viewer.IsGuid are kept. Keys
        /// ignore case, so a later entry for the same path overwrites an earlier one. Only
        /// IOException is caught; any other exception propagates.
        /// </summary>
        internal static ExistingAssetsScanCache Load()
        {
            var cache = new ExistingAssetsScanCache();
            try
            {
                var data = StateFiles.Read<ExistingAssetsManifestCacheData>(StorePath);
                if (data.version != 1 || data.entries == null) return cache;
                foreach (var entry in data.entries)
                    if (entry != null && !string.IsNullOrEmpty(entry.path) && entry.guids != null && entry.guids.All(Viewer.IsGuid))
                        cache.entries[entry.path!] = entry;
            }
            // A locked or damaged optional cache must not abort startup.
            catch (IOException) { }
            return cache;
        }
        /// <summary>
        /// Only successful scans are written to disk; remembered failures last only as long as this
        /// object.
        /// </summary>
        internal void Save() => StateFiles.Write(StorePath, new ExistingAssetsManifestCacheData
        { entries = entries.Values.ToList() });
        /// <summary>
        /// Returns true when a cached result applies: either guids is set for a cached success, or
        /// error is set for a cached failure. Returns false when the file must be scanned.
        /// </summary>
        internal bool TryGet(ExistingAssetsPackageFile file, out HashSet<string>? guids, out string? error)
        {
            guids = null; error = null;
            if (entries.TryGetValue(file.path, out var entry) && entry.size == file.size && entry.modifiedTicks == file.modifiedTicks)
            {
                // The file is opened to confirm it is still readable. If opening throws, the entry
                // is dropped and the exception reaches the caller.
                try { using var stream = File.OpenRead(file.path); }
                catch { entries.Remove(file.path); throw; }
                guids = new HashSet<string>(entry.guids, StringComparer.OrdinalIgnoreCase);
                return true;
            }
            else if (entry != null) entries.Remove(file.path);
            if (failures.TryGetValue(file.path, out var failure) && failure.Item1 == file.size && failure.Item2 == file.modifiedTicks)
            { error = failure.Item3; return true; }
            if (failure != null) failures.Remove(file.path);
            return false;
        }
        /// <summary>
        /// Success and Failure each clear the other dictionary's record for the path, so a path
        /// appears in at most one of them.
        /// </summary>
        internal void Success(ExistingAssetsPackageFile file, HashSet<string> guids)
        {
            entries[file.path] = new ExistingAssetsManifestCacheEntry
            { path = file.path, size = file.size, modifiedTicks = file.modifiedTicks, guids = guids.ToList() };
            failures.Remove(file.path);
        }
        internal void Failure(ExistingAssetsPackageFile file, string error)
        {
            entries.Remove(file.path);
            failures[file.path] = Tuple.Create(file.size, file.modifiedTicks, error);
        }
        // A retryable failure is memoised to avoid an entire rescan;
        // this deliberately forces metadata files to be opened again.
        internal void RetryFailures() => failures.Clear();

        /// <summary>
        /// Keys ignore case, so paths that differ only in letter case share one entry.
        /// </summary>
        private readonly Dictionary<string, ExistingAssetsManifestCacheEntry> entries = new Dictionary<string, ExistingAssetsManifestCacheEntry>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Tuple<long, long, string>> failures = new Dictionary<string, Tuple<long, long, string>>(StringComparer.OrdinalIgnoreCase);
    }
}
