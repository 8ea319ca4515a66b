/*
 * Holds the editor extension's saved state and its two-language messages. L chooses Japanese or
 * English from a stored preference or the OS language, and it translates the fixed message strings
 * in either direction, including those inside exception text. StateFiles reads and writes JSON
 * through a temp file that then replaces the target, and each read or write first calls
 * CatalogActivation.RequireActive. AssetLinkStore lazily loads the per-project map from asset
 * GUIDs to product IDs, plus the pending matches. It edits a deep copy, writes it, and only then
 * swaps it in, clearing its folder caches on every commit or project change. UnityTagStore keeps
 * per-product tags in a single file under the user's application data, rereads it on every call,
 * and serializes writes with a named mutex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEditor;
using UnityEngine;

namespace IxbeTix.BoothLibraryUnity.Editor
{
    internal static class L
    {
        internal const string LanguagePreferenceKey = "IxbeTix.AssetCatalog.Language.v1";
        /// <summary>
        /// Minus two means the preference has not been read yet. Zero means English, one means
        /// Japanese, and any other value, including the default of minus one, means follow the OS
        /// language.
        /// </summary>
        private static int languageChoice = -2;
        /// <summary>
        /// Keys are the Japanese texts the code throws, and values are their English forms. A key
        /// ending in ": " is a prefix that is followed by a variable detail, such as a path or an
        /// inner message, and Message translates that detail separately.
        /// </summary>
        private static readonly Dictionary<string, string> Messages = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["共有GUIDのみ一致しました。"] = "Only shared GUIDs matched.",
            ["アセットノートの有効化情報を読めません: "] = "Could not read Asset Notebook activation: ",
            ["アセットノートは有効化されていません。"] = "Activate Asset Notebook before using this feature.",
            ["BOOTH Library Managerの data.db が見つかりません。"] = "BOOTH Library Manager's data.db was not found. Select the catalog file.",
            ["SQLiteを開けませんでした。"] = "Could not open SQLite. Check the catalog file and its access permissions.",
            ["BOOTH Library ManagerのDB項目を読めません: "] = "Could not read the BOOTH Library Manager catalog fields: ",
            ["BOOTH Library ManagerのDB読み取り中に失敗しました: "] = "Could not read the BOOTH Library Manager catalog: ",
            ["BOOTH画像を保存できません: "] = "Could not save the BOOTH image: ",
            ["保存先がフォルダーではありません。"] = "The library location is not a folder. Check the selected location.",
            ["商品保存先がフォルダーではありません。"] = "The product location is not a folder. Check the library location.",
            ["unitypackageが多すぎます。保存先を確認してください。"] = "Too many unitypackages. Check the specified library locations.",
            ["読取り中にpackageが変わりました。再試行してください。"] = "The package changed while being read. Retry the scan.",
            ["元のunitypackageがありません。"] = "No source unitypackage was found in the specified locations.",
            ["残りのpackageを調べるまで固有GUIDは未確定です。「次の分を調べる」で続けてください。"] = "Exclusive GUIDs are unconfirmed until all remaining packages are checked. Select Scan next batch to continue.",
            ["読めないpackageがあるため固有GUIDは未確定です。失敗したファイルと理由を確認し、修復後に再試行してください。"] = "Exclusive GUIDs are unconfirmed because some locations or packages are unreadable. Check the failed file and reason, restore access or repair it, then retry.",
            ["AssetsとのGUID一致がありません。"] = "No GUIDs match files in Assets.",
            ["既存の商品リンクと競合します。"] = "This conflicts with an existing product link. Check the current link.",
            ["一致するファイルは登録済みです。"] = "Matching files are already linked.",
            ["固有GUIDが2件以上一致しました。"] = "At least two exclusive GUIDs match within the specified locations.",
            ["固有GUIDが1件以下です。商品を確認してください。"] = "At most one exclusive GUID matches. Review the product before selecting it.",
            ["未調査または読めないpackageがあります。"] = "Some packages are unchecked or unreadable. Complete or retry the scan before linking.",
            ["保存先フォルダーが走査後に変わりました。接続を確認して再走査してください。"] = "A library location changed after the scan. Check its connection and rescan.",
            ["保存先を再確認できません。再走査してください。"] = "Could not recheck a library location. Restore access and rescan.",
            ["packageの追加・削除があります。再走査してください。"] = "Packages were added or removed. Rescan before linking.",
            ["unitypackageが走査後に変わりました。再走査してください。"] = "A unitypackage changed after the scan. Rescan before linking.",
            ["一括操作のIDがありません。"] = "The bulk operation ID is missing. Start a new scan.",
            ["選択済み"] = "Selected",
            ["登録済み"] = "Linked",
            ["要確認"] = "Review required",
            ["連携済みです。"] = "Linked.",
            ["BOOTHフォルダリンクを読み込めませんでした: "] = "Could not read BOOTH folder links: ",
            ["BOOTH商品画像を読み込めませんでした: "] = "Could not read the BOOTH product image: ",
            ["保存データを読めません: "] = "Could not read saved data: ",
            ["既存の紐づけと異なる商品です。確認待ちにします。"] = "This differs from an existing product link. Review is required.",
            ["操作IDがありません。"] = "The operation ID is missing. Start a new scan.",
            ["一括連携の対象が不正です。"] = "A bulk-link target is invalid. Rescan before linking.",
            ["同じAssetsが複数の商品候補にあります。"] = "An asset appears in multiple product candidates. Review the candidates before linking.",
            ["一括連携の対象がAssets内にありません。再走査してください。"] = "A bulk-link target is no longer in Assets. Rescan before linking.",
            ["既存の紐づけと異なります。再走査してください。"] = "This conflicts with an existing link. Rescan before linking.",
            ["タグは1～60文字で入力してください。"] = "Enter a tag between 1 and 60 characters long.",
            ["Unityタグの保存が使用中です。少し待ってから再試行してください。"] = "Unity tag storage is busy. Wait briefly and retry.",
            ["unitypackageのtar終端がありません。"] = "The unitypackage tar end marker is missing. Check or download the package again.",
            ["unitypackageのtarサイズが不正です。"] = "The unitypackage tar entry size is invalid. Check or download the package again.",
            ["unitypackageのエントリ数が上限を超えました。"] = "The unitypackage exceeds the tar entry limit. Review the source package.",
            ["tarサイズが8進数ではありません。"] = "The tar size field is invalid. Check or download the package again.",
            ["tarサイズが大きすぎます。"] = "The tar size field is too large. Check the source package.",
            ["unitypackageのtarが途中で終わりました。"] = "The unitypackage tar is truncated. Check or download the package again.",
            ["unitypackageのデータが途中で終わりました。"] = "The unitypackage data is truncated. Check or download the package again.",
            ["取り込み項目のGUIDを取得できませんでした。"] = "Could not obtain GUIDs for the imported files. Review the imported Assets.",
            ["BOOTH Library Manager保存先に同名のunitypackageがありません。"] = "No unitypackage with this name was found in the BOOTH Library Manager location. Check the source package.",
            ["一部のunitypackageを読めませんでした: "] = "Some unitypackages could not be read. Check their files and access: ",
            ["複数の商品にGUIDが一致しました。"] = "GUIDs match multiple products. Select the correct product.",
            ["取り込まれたGUIDとパッケージ内のGUIDが一致しません。"] = "The imported GUIDs do not match the package. Review the source package and imported files.",
            ["照合中です。"] = "Matching is in progress. If interrupted, review the imported files.",
            ["照合に失敗しました: "] = "Matching failed. Review the source package and retry: ",
            ["BOOTH取り込み照合: "] = "BOOTH import matching: ",
            ["差し替え画像を読めません: "] = "Could not read the image override: ",
            ["BOOTH画像キャッシュを読めません: "] = "Could not read the BOOTH image cache: ",
            ["保存先に画像として読めないファイルがあります。ファイルを確認して再試行してください。"] = "An unreadable file already exists at the image destination. Check that file and retry.",
            ["BOOTH Library Managerに商品画像のURLがありません。BOOTH Library Managerの情報を更新して再試行してください。"] = "No HTTPS image URL is recorded. Update the product in BOOTH Library Manager and retry.",
            ["画像サイズを読み取れません。"] = "Invalid image size.",
            ["商品画像を読み取れません。"] = "Unable to decode the product image.",
        };

        /// <summary>
        /// Raised by SetLanguage through Raise, so listeners can redraw with the new language.
        /// </summary>
        internal static event Action Changed;
        internal static string ProductName { get { return T("アセットノート", "Asset Notebook"); } }

        internal static bool Japanese
        {
            get
            {
                // The preference is read at most once per domain load. If EditorPrefs fails, the
                // value falls back to following the OS rather than leaving the sentinel in place,
                // which would retry on every call.
                if (languageChoice == -2)
                {
                    try { languageChoice = EditorPrefs.GetInt(LanguagePreferenceKey, -1); }
                    catch { languageChoice = -1; }
                }
                return UseJapanese(languageChoice, Application.systemLanguage == SystemLanguage.Japanese);
            }
        }

        internal static bool UseJapanese(int choice, bool osJapanese)
        {
            // For example, choice 1 gives Japanese, and choice 0 gives English even on a Japanese
            // OS. Choice -1, or any other value, gives Japanese only when osJapanese is true.
            return choice == 1 || (choice != 0 && choice != 1 && osJapanese);
        }

        internal static void SetLanguage(bool japanese)
        {
            int choice = japanese ? 1 : 0;
            // The preference is stored before the cached choice changes and listeners are
            // notified. If SetInt throws, the in-memory language and the stored one stay in step.
            EditorPrefs.SetInt(LanguagePreferenceKey, choice);
            languageChoice = choice;
            Raise(Changed);
        }

        internal static void Raise(Action listeners)
        {
            if (listeners == null) return;
            // Each listener is called on its own, so one that throws does not stop the rest. Its
            // failure is only logged as a warning.
            foreach (Action listener in listeners.GetInvocationList())
            {
                try { listener(); }
                catch (Exception exception) { Debug.LogWarning(ProductName + ": " + exception.Message); }
            }
        }

        public static string T(string ja, string en)
        {
            return Select(ja, en, Japanese);
        }

        internal static string Select(string ja, string en, bool japanese)
        {
            return japanese ? ja : en;
        }

        internal static string Message(string text)
        {
            return Message(text, Japanese);
        }

        /// <summary>
        /// Translates in both directions so that a stored or thrown message can be shown in either
        /// language. Text that is not recognised is returned unchanged, and null or empty text is
        /// returned as it is.
        /// </summary>
        internal static string Message(string text, bool japanese)
        {
            if (string.IsNullOrEmpty(text)) return text;
            if (japanese)
            {
                // In Japanese mode the English value is matched. An exact match returns its key. A
                // prefix entry returns its key, and the remainder is translated recursively.
                foreach (KeyValuePair<string, string> pair in Messages)
                {
                    if (text == pair.Value) return pair.Key;
                    if (pair.Key.EndsWith(": ", StringComparison.Ordinal) && text.StartsWith(pair.Value, StringComparison.Ordinal))
                        return pair.Key + Message(text.Substring(pair.Value.Length), true);
                }
                return text;
            }

            string value;
            // An exact key match is tried first. Then comes a Japanese prefix key, whose remaining
            // detail is translated recursively.
            if (Messages.TryGetValue(text, out value)) return value;
            foreach (KeyValuePair<string, string> pair in Messages)
            {
                if (pair.Key.EndsWith(": ", StringComparison.Ordinal) && text.StartsWith(pair.Key, StringComparison.Ordinal))
                    return pair.Value + Message(text.Substring(pair.Key.Length), false);
            }
            // Handles text in the form "SomeException: message". Example: "IOException:
            // 保存データを読めません: C:/x" finds the separator at index 11, keeps "IOException: ", and
            // translates the rest through the prefix key into "Could not read saved data: C:/x".
            // The 80-character bound keeps an ordinary sentence containing ": " from being treated
            // as a type name.
            int separator = text.IndexOf(": ", StringComparison.Ordinal);
            if (separator > 0 && separator < 80 && text.Substring(0, separator).EndsWith("Exception", StringComparison.Ordinal))
                return text.Substring(0, separator + 2) + Message(text.Substring(separator + 2), false);
            return text;
        }
    }

    /// <summary>
    /// One asset GUID linked to one product. The code writes the source as "automatic", "manual" or
    /// "bulk:" plus a run ID. Public fields are needed because JsonUtility serializes only those.
    /// </summary>
    [Serializable]
    internal sealed class AssetProductLink
    {
        public string assetGuid;
        public long productId;
        public string source;
    }

    /// <summary>
    /// A match that needs the user to choose. AddPending, Resolve and Dismiss identify it by
    /// packageName together with its assetGuids in order. The reason and candidateIds fields are
    /// only stored.
    /// </summary>
    [Serializable]
    internal sealed class PendingMatch
    {
        public string packageName;
        public string reason;
        public List<string> assetGuids = new List<string>();
        public List<long> candidateIds = new List<long>();
    }

    /// <summary>
    /// Root object of the per-project JSON file. Both lists may be read back as null and are
    /// refilled after loading.
    /// </summary>
    [Serializable]
    internal sealed class ProjectLinkState
    {
        public List<AssetProductLink> links = new List<AssetProductLink>();
        public List<PendingMatch> pending = new List<PendingMatch>();
    }

    [Serializable]
    internal sealed class UnityTagEntry
    {
        public long productId;
        public List<string> tags = new List<string>();
    }

    [Serializable]
    internal sealed class UnityTagState
    {
        public List<UnityTagEntry> products = new List<UnityTagEntry>();
    }

    internal static class StateFiles
    {
        /// <summary>
        /// The parent of Application.dataPath is the project root, so the file sits in that
        /// project's UserSettings folder and each project has its own links.
        /// </summary>
        public static string ProjectPath
        {
            get { return Path.Combine(Directory.GetParent(Application.dataPath).FullName, "UserSettings", "IxbeTixBoothLibrary", "asset-links.json"); }
        }

        public static string GlobalTagPath
        {
            // A single file under the user's roaming application data, so tags are shared by every
            // project and Unity instance of that user.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxbeTix", "BoothLibraryUnity", "unity-tags.json"); }
        }

        public static T Read<T>(string path) where T : new()
        {
            CatalogActivation.RequireActive();
            // A missing file gives a fresh empty object, and so does JSON that deserializes to
            // null. Any parse or read failure is wrapped in an IOException whose message is a
            // prefix key of L's table, so it can be translated.
            if (!File.Exists(path)) return new T();
            try
            {
                T value = JsonUtility.FromJson<T>(File.ReadAllText(path));
                return value == null ? new T() : value;
            }
            catch (Exception exception)
            {
                throw new IOException("保存データを読めません: " + path, exception);
            }
        }

        public static void Write(string path, object data)
        {
            CatalogActivation.RequireActive();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temp file is made in the same folder as the target with a unique name, so
            // concurrent writers do not collide. The target is replaced only after the full text
            // is on disk.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, JsonUtility.ToJson(data, true));
                CommitTemp(temp, path);
            }
            finally
            {
                // Removes a temp file that was left behind because the write or the commit failed.
                // After a successful commit it no longer exists.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        internal static void CommitTemp(string temp, string path)
        {
            // Replace is used when the target exists, and Move when it does not. Up to five
            // attempts are made, with sleeps of 15, 30, 45 and 60 ms between them, so about 150 ms
            // at most before the last error is rethrown.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (File.Exists(path)) File.Replace(temp, path, null);
                    else File.Move(temp, path);
                    return;
                }
                catch (IOException exception)
                {
                    // Only the low 16 bits of HResult are compared. Four specific codes are
                    // retried, and any other IOException, or one raised after the temp file has
                    // vanished, is rethrown at once.
                    int error = exception.HResult & 0xffff;
                    if (attempt >= 4 || (error != 32 && error != 33 && error != 1175 && error != 1176) || !File.Exists(temp)) throw;
                    System.Threading.Thread.Sleep(15 * (attempt + 1));
                }
            }
        }
    }

    [InitializeOnLoad]
    internal static class AssetLinkStore
    {
        /// <summary>
        /// Both folder caches are built from asset paths. Any project change may move or delete
        /// assets, so the caches are dropped and rebuilt on next use, while the link state itself
        /// is kept.
        /// </summary>
        static AssetLinkStore()
        {
            EditorApplication.projectChanged += delegate
            {
                folderProducts = null;
                wholeFolderOwnership = null;
            };
        }

        /// <summary>
        /// Lazily loaded cache of the JSON file. It is replaced only after a successful write, so
        /// it always matches the last committed contents.
        /// </summary>
        private static ProjectLinkState state;
        private static Dictionary<string, HashSet<long>> folderProducts;
        private static Dictionary<string, bool> wholeFolderOwnership;

        private static void Load()
        {
            if (state != null) return;
            state = StateFiles.Read<ProjectLinkState>(StateFiles.ProjectPath);
            if (state.links == null) state.links = new List<AssetProductLink>();
            if (state.pending == null) state.pending = new List<PendingMatch>();
        }

        /// <summary>
        /// Makes a deep copy by JSON round-trip. Edits are made on the copy, so if the write in
        /// Commit fails, the live state is left unchanged.
        /// </summary>
        private static ProjectLinkState CopyState()
        {
            return JsonUtility.FromJson<ProjectLinkState>(JsonUtility.ToJson(state));
        }

        /// <summary>
        /// Writes first and then swaps the in-memory state. A failed write throws before state or
        /// the caches change.
        /// </summary>
        private static void Commit(ProjectLinkState next)
        {
            StateFiles.Write(StateFiles.ProjectPath, next);
            state = next;
            folderProducts = null;
            wholeFolderOwnership = null;
            EditorApplication.RepaintProjectWindow();
        }

        /// <summary>
        /// Returns the live list of the current state. A later Commit replaces the state object, so
        /// a caller holding this list sees the old data.
        /// </summary>
        public static IReadOnlyList<AssetProductLink> Links
        {
            get { CatalogActivation.RequireActive(); Load(); return state.links; }
        }
        public static IReadOnlyList<PendingMatch> Pending
        {
            get { CatalogActivation.RequireActive(); Load(); return state.pending; }
        }

        public static void Assign(IEnumerable<string> guids, long productId, string source)
        {
            CatalogActivation.RequireActive();
            Load();
            // Empty GUIDs and duplicates are dropped before anything is checked.
            List<string> requested = guids.Where(guid => !string.IsNullOrEmpty(guid)).Distinct().ToList();
            // An automatic assignment never overrides a link to a different product. It throws
            // instead, so the caller can record a pending match.
            if (source == "automatic" && state.links.Any(link => requested.Contains(link.assetGuid) && link.productId != productId))
                throw new InvalidOperationException("既存の紐づけと異なる商品です。確認待ちにします。");

            ProjectLinkState next = CopyState();
            foreach (string guid in requested)
            {
                AssetProductLink link = next.links.Find(item => item.assetGuid == guid);
                if (link == null)
                {
                    link = new AssetProductLink { assetGuid = guid };
                    next.links.Add(link);
                }
                else if (source == "automatic" && link.productId == productId) continue;
                link.productId = productId;
                link.source = source;
            }
            Commit(next);
        }

        /// <summary>
        /// All proposals are checked before anything is written, so either every new link is added
        /// in one commit or, on the first invalid one, none are. Links already present with the
        /// same product are skipped. The result holds only the links that were actually added.
        /// </summary>
        public static List<AssetProductLink> AssignBulk(IEnumerable<AssetProductLink> proposals, string runId)
        {
            CatalogActivation.RequireActive();
            Load();
            if (string.IsNullOrEmpty(runId)) throw new ArgumentException("操作IDがありません。", "runId");
            Dictionary<string, AssetProductLink> requestedLinks = new Dictionary<string, AssetProductLink>(StringComparer.OrdinalIgnoreCase);
            foreach (AssetProductLink proposal in proposals)
            {
                // Repeats of a GUID with the same product are merged, with the last one kept. The
                // same GUID with two products throws. GUIDs are compared case-insensitively here.
                if (proposal == null || string.IsNullOrEmpty(proposal.assetGuid) || proposal.productId <= 0) throw new InvalidOperationException("一括連携の対象が不正です。");
                AssetProductLink previous;
                if (requestedLinks.TryGetValue(proposal.assetGuid, out previous) && previous.productId != proposal.productId)
                    throw new InvalidOperationException("同じAssetsが複数の商品候補にあります。");
                requestedLinks[proposal.assetGuid] = proposal;
            }
            List<AssetProductLink> added = new List<AssetProductLink>();
            Dictionary<string, AssetProductLink> current = state.links.ToDictionary(link => link.assetGuid, StringComparer.OrdinalIgnoreCase);
            foreach (AssetProductLink link in requestedLinks.Values)
            {
                string path = AssetDatabase.GUIDToAssetPath(link.assetGuid);
                // Each GUID must still resolve to a file under Assets/ that is not a folder and
                // not inside the thumbnail cache folder. A GUID that no longer resolves gives an
                // empty path and fails the check.
                if (!path.StartsWith("Assets/", StringComparison.OrdinalIgnoreCase) || path.StartsWith(ThumbnailCache.AssetFolder + "/", StringComparison.OrdinalIgnoreCase) || AssetDatabase.IsValidFolder(path))
                    throw new InvalidOperationException("一括連携の対象がAssets内にありません。再走査してください。");
                AssetProductLink existing;
                if (current.TryGetValue(link.assetGuid, out existing))
                {
                    if (existing.productId != link.productId) throw new InvalidOperationException("既存の紐づけと異なります。再走査してください。");
                    continue;
                }
                // The source records the run ID, so RemoveBulk can later undo exactly this run.
                added.Add(new AssetProductLink { assetGuid = link.assetGuid, productId = link.productId, source = "bulk:" + runId });
            }
            // An empty result skips the write entirely.
            if (added.Count == 0) return added;
            ProjectLinkState next = CopyState();
            next.links.AddRange(added);
            Commit(next);
            return added;
        }

        /// <summary>
        /// Undoes a bulk run. A link is removed only if its source is still this run's tag and its
        /// product still matches the plan, so links changed since then, for example by Resolve, are
        /// kept. Returns the count removed, or 0 without writing.
        /// </summary>
        public static int RemoveBulk(string runId, IEnumerable<AssetProductLink> planned)
        {
            CatalogActivation.RequireActive();
            Load();
            string source = "bulk:" + runId;
            // Entries that are null, lack a GUID or have a non-positive product are ignored rather
            // than rejected.
            Dictionary<string, long> selected = planned.Where(link => link != null && !string.IsNullOrEmpty(link.assetGuid) && link.productId > 0)
                .ToDictionary(link => link.assetGuid, link => link.productId, StringComparer.OrdinalIgnoreCase);
            // The count is taken from the live state. The same predicate is then applied to the
            // copy, so it equals the number of links removed there.
            List<AssetProductLink> undone = state.links.Where(link =>
                link.source == source && selected.TryGetValue(link.assetGuid, out long productId) && link.productId == productId).ToList();
            if (undone.Count == 0) return 0;
            ProjectLinkState next = CopyState();
            next.links.RemoveAll(link => link.source == source && selected.TryGetValue(link.assetGuid, out long productId) && link.productId == productId);
            Commit(next);
            return undone.Count;
        }

        public static void AddPending(PendingMatch pending)
        {
            CatalogActivation.RequireActive();
            Load();
            ProjectLinkState next = CopyState();
            // An earlier entry with the same package and the same GUIDs in the same order is
            // replaced, not duplicated. The stored item is a JSON copy, so later changes to the
            // caller's object do not reach the state.
            next.pending.RemoveAll(item => item.packageName == pending.packageName && item.assetGuids.SequenceEqual(pending.assetGuids));
            next.pending.Add(JsonUtility.FromJson<PendingMatch>(JsonUtility.ToJson(pending)));
            Commit(next);
        }

        public static void Resolve(PendingMatch pending, long productId)
        {
            CatalogActivation.RequireActive();
            Load();
            ProjectLinkState next = CopyState();
            // Every GUID of the match is linked to the chosen product as "manual", overriding any
            // existing link to another product. The pending entry is then removed in the same
            // commit.
            foreach (string guid in pending.assetGuids.Where(value => !string.IsNullOrEmpty(value)).Distinct())
            {
                AssetProductLink link = next.links.Find(item => item.assetGuid == guid);
                if (link == null)
                {
                    link = new AssetProductLink { assetGuid = guid };
                    next.links.Add(link);
                }
                link.productId = productId;
                link.source = "manual";
            }
            next.pending.RemoveAll(item => item.packageName == pending.packageName && item.assetGuids.SequenceEqual(pending.assetGuids));
            Commit(next);
        }

        /// <summary>
        /// Removes the pending entry without creating any link.
        /// </summary>
        public static void Dismiss(PendingMatch pending)
        {
            CatalogActivation.RequireActive();
            Load();
            ProjectLinkState next = CopyState();
            next.pending.RemoveAll(item => item.packageName == pending.packageName && item.assetGuids.SequenceEqual(pending.assetGuids));
            Commit(next);
        }

        /// <summary>
        /// Linked GUIDs that no longer resolve to a path are skipped, and a path reached through
        /// several links appears once.
        /// </summary>
        public static List<string> AssetPaths(long productId)
        {
            CatalogActivation.RequireActive();
            Load();
            return state.links.Where(link => link.productId == productId)
                .Select(link => AssetDatabase.GUIDToAssetPath(link.assetGuid)).Where(path => !string.IsNullOrEmpty(path))
                .Distinct().ToList();
        }

        /// <summary>
        /// GUIDs are matched case-sensitively. Two assets linked to one product add one entry.
        /// </summary>
        public static HashSet<long> ExistingProductIds(IEnumerable<string> guids)
        {
            CatalogActivation.RequireActive();
            Load();
            HashSet<string> selected = new HashSet<string>(guids);
            return new HashSet<long>(state.links.Where(link => selected.Contains(link.assetGuid)).Select(link => link.productId));
        }

        /// <summary>
        /// True only if the folder contains at least one non-folder asset and every such asset,
        /// including those in subfolders, is linked to this product. An empty folder gives false.
        /// The result is cached per folder and product until the next commit or project change.
        /// </summary>
        public static bool IsEntireFolderOwnedByProduct(string folderPath, long productId)
        {
            CatalogActivation.RequireActive();
            Load();
            if (!AssetDatabase.IsValidFolder(folderPath)) return false;
            if (wholeFolderOwnership == null) wholeFolderOwnership = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            string cacheKey = folderPath + "|" + productId.ToString();
            if (wholeFolderOwnership.TryGetValue(cacheKey, out bool cached)) return cached;
            bool hasAsset = false;
            bool allOwned = true;
            // An empty filter makes FindAssets return every asset under the folder. The loop stops
            // at the first asset that is unlinked or linked to another product.
            foreach (string guid in AssetDatabase.FindAssets(string.Empty, new[] { folderPath }))
            {
                string path = AssetDatabase.GUIDToAssetPath(guid);
                if (string.IsNullOrEmpty(path) || AssetDatabase.IsValidFolder(path)) continue;
                hasAsset = true;
                AssetProductLink link = state.links.Find(item => string.Equals(item.assetGuid, guid, StringComparison.OrdinalIgnoreCase));
                if (link == null || link.productId != productId)
                {
                    allOwned = false;
                    break;
                }
            }
            wholeFolderOwnership[cacheKey] = hasAsset && allOwned;
            return wholeFolderOwnership[cacheKey];
        }

        /// <summary>
        /// Builds, on first use, a map from each ancestor folder of every linked asset to the
        /// products found below it. Example: Assets/A/B/x.prefab linked to product 7 adds 7 to
        /// "Assets/A/B" and "Assets/A", but not to "Assets". An unknown folder gives an empty
        /// collection.
        /// </summary>
        public static IReadOnlyCollection<long> ProductsForFolder(string folderPath)
        {
            CatalogActivation.RequireActive();
            Load();
            if (folderProducts == null)
            {
                folderProducts = new Dictionary<string, HashSet<long>>(StringComparer.OrdinalIgnoreCase);
                foreach (AssetProductLink link in state.links)
                {
                    string path = AssetDatabase.GUIDToAssetPath(link.assetGuid);
                    if (string.IsNullOrEmpty(path)) continue;
                    // Path.GetDirectoryName may return backslashes, so they are converted to keep
                    // the keys in the AssetDatabase's forward-slash form.
                    string directory = Path.GetDirectoryName(path)?.Replace('\\', '/');
                    while (!string.IsNullOrEmpty(directory) && directory != "Assets")
                    {
                        if (!folderProducts.TryGetValue(directory, out HashSet<long> products))
                        {
                            products = new HashSet<long>();
                            folderProducts[directory] = products;
                        }
                        products.Add(link.productId);
                        directory = Path.GetDirectoryName(directory)?.Replace('\\', '/');
                    }
                }
            }
            // The cached set itself is returned, so it reflects the map until the cache is
            // rebuilt.
            return folderProducts.TryGetValue(folderPath, out HashSet<long> result) ? result : Array.Empty<long>();
        }
    }

    internal static class UnityTagStore
    {
        /// <summary>
        /// A named mutex in the Local namespace, so Unity processes in the same user session take
        /// turns writing the shared tag file. Reads do not take it.
        /// </summary>
        private static readonly System.Threading.Mutex WriteMutex = new System.Threading.Mutex(false, @"Local\IxbeTix.BoothLibraryUnity.Tags");

        private static UnityTagState ReadCurrent()
        {
            UnityTagState current = StateFiles.Read<UnityTagState>(StateFiles.GlobalTagPath);
            if (current.products == null) current.products = new List<UnityTagEntry>();
            return current;
        }

        /// <summary>
        /// Rereads the file on every call, so tags added by another Unity instance appear without a
        /// reload. The returned array is a copy.
        /// </summary>
        public static IReadOnlyList<string> For(long productId)
        {
            CatalogActivation.RequireActive();
            UnityTagEntry entry = ReadCurrent().products.Find(item => item.productId == productId);
            return entry != null && entry.tags != null ? entry.tags.ToArray() : Array.Empty<string>();
        }

        public static Dictionary<long, IReadOnlyList<string>> Snapshot()
        {
            CatalogActivation.RequireActive();
            return ReadCurrent().products.ToDictionary(entry => entry.productId, entry => (IReadOnlyList<string>)(entry.tags ?? new List<string>()).ToArray());
        }

        public static void Add(long productId, string tag)
        {
            CatalogActivation.RequireActive();
            // The tag is trimmed before its length is checked, so one that is blank after
            // trimming, or longer than 60 characters, is rejected. A tag the product already has,
            // compared case-sensitively, is not added again.
            tag = (tag ?? "").Trim();
            if (tag.Length == 0 || tag.Length > 60) throw new ArgumentException("タグは1～60文字で入力してください。");
            Mutate(current =>
            {
                UnityTagEntry entry = current.products.Find(item => item.productId == productId);
                if (entry == null)
                {
                    entry = new UnityTagEntry { productId = productId };
                    current.products.Add(entry);
                }
                if (entry.tags == null) entry.tags = new List<string>();
                if (!entry.tags.Contains(tag)) entry.tags.Add(tag);
            });
        }

        public static void Remove(long productId, string tag)
        {
            CatalogActivation.RequireActive();
            Mutate(current =>
            {
                UnityTagEntry entry = current.products.Find(item => item.productId == productId);
                // Removing a tag that is absent does nothing. An entry left with no tags stays in
                // the file.
                if (entry != null && entry.tags != null) entry.tags.Remove(tag);
            });
        }

        /// <summary>
        /// Reads, changes and writes the file while holding the mutex, so two editors adding tags
        /// at once do not overwrite each other's changes. After 5 seconds of waiting, it throws the
        /// busy message instead.
        /// </summary>
        private static void Mutate(Action<UnityTagState> change)
        {
            bool locked = false;
            try
            {
                try { locked = WriteMutex.WaitOne(TimeSpan.FromSeconds(5)); }
                catch (System.Threading.AbandonedMutexException) { locked = true; }
                if (!locked) throw new IOException("Unityタグの保存が使用中です。少し待ってから再試行してください。");
                UnityTagState current = ReadCurrent();
                change(current);
                StateFiles.Write(StateFiles.GlobalTagPath, current);
            }
            finally
            {
                // Released only when it was acquired, because ReleaseMutex on a mutex this thread
                // does not own throws.
                if (locked) WriteMutex.ReleaseMutex();
            }
        }
    }
}
