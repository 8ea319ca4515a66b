/*
 * Draws BOOTH product thumbnails over folders in the Unity Project window, offers a window and
 * Assets menu items for linking a folder to a numeric product ID and image, and fetches product
 * images in the background. The overlay draws only while CatalogActivation is active. It takes the
 * product from an explicit FolderLinkStore entry, or else from the single product that
 * AssetLinkStore says owns the whole folder, and it caches decoded textures per file path.
 * ImportSetup keeps image jobs in a JSON file under UserSettings and runs one job at a time,
 * moving each from queued to saving and then to saved or failed. Every state change is written to
 * disk before the in-memory state is replaced. When a job finishes, ImportSetup clears the
 * overlay's texture cache and repaints the Project window so the new image shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEditor;
using UnityEngine;

namespace IxbeTix.BoothLibraryUnity.Editor
{
    /// <summary>
    /// The static constructor runs when the editor loads scripts, so the Project-window hook is set
    /// up without any window being opened.
    /// </summary>
    [InitializeOnLoad]
    internal static class BoothFolderOverlay
    {
        /// <summary>
        /// Decoded textures keyed by full file path; a null value marks a path that failed to
        /// decode, so it is not retried until the cache is cleared.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Images = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Message of the last read error Draw logged; an identical error on later repaints is not
        /// logged again, and a successful read resets it.
        /// </summary>
        private static string lastReadWarning;
        /// <summary>
        /// Whether Draw is currently attached to projectWindowItemOnGUI, so the handler is added or
        /// removed at most once per real change.
        /// </summary>
        private static bool subscribed;

        static BoothFolderOverlay()
        {
            // Turning activation on or off attaches or detaches the Project-window hook.
            CatalogActivation.Changed += UpdateSubscription;
            // Hidden textures outlive a script reload, which resets Images; they are destroyed first.
            AssemblyReloadEvents.beforeAssemblyReload += ClearImageCache;
            // Applies the activation state already in effect at load time instead of waiting for
            // Changed.
            UpdateSubscription();
        }

        private static void UpdateSubscription()
        {
            // Returning early when nothing changed keeps Draw from being added twice if Changed
            // fires without a real transition.
            if (CatalogActivation.IsActive == subscribed) return;
            subscribed = CatalogActivation.IsActive;
            if (subscribed) EditorApplication.projectWindowItemOnGUI += Draw; else
            {
                EditorApplication.projectWindowItemOnGUI -= Draw;
                // Turning activation off also frees the cached textures, since nothing draws them
                // until activation returns.
                ClearImageCache();
            }
            // Repaints so overlays appear or disappear at once rather than on the next hover.
            EditorApplication.RepaintProjectWindow();
        }

        /// <summary>
        /// Public so ImportSetup.Complete can drop stale entries after a new image is saved; each
        /// texture is destroyed before the dictionary is emptied.
        /// </summary>
        public static void ClearImageCache()
        {
            foreach (var image in Images.Values)
            {
                if (image != null) UnityEngine.Object.DestroyImmediate(image);
            }
            Images.Clear();
        }

        /// <summary>
        /// The Project window calls this for every visible item on each GUI pass, and non-folders
        /// are skipped. A folder gets a thumbnail when it has a FolderLinkStore entry, or when
        /// exactly one product is linked and that product owns the entire folder. A folder with
        /// several linked products shows only their count at the right edge.
        /// </summary>
        private static void Draw(string guid, Rect selectionRect)
        {
            if (!CatalogActivation.IsActive) return;
            string folderPath = AssetDatabase.GUIDToAssetPath(guid);
            if (!AssetDatabase.IsValidFolder(folderPath)) return;
            FolderLink folderLink;
            try
            {
                // A read failure skips drawing this item instead of letting the exception escape
                // the GUI callback.
                folderLink = FolderLinkStore.Find(guid);
                lastReadWarning = null;
            }
            catch (IOException error)
            {
                // Draw runs for many items per repaint, so without this check the same message
                // would flood the console.
                if (lastReadWarning != error.Message)
                {
                    lastReadWarning = error.Message;
                    UnityEngine.Debug.LogWarning(error.Message);
                }
                return;
            }
            var linkedProducts = AssetLinkStore.ProductsForFolder(folderPath);
            // For example, two linked products, or one product that owns only part of the folder,
            // leave no single product to show, and no link exists to name one.
            if (folderLink == null && (linkedProducts.Count != 1 || !AssetLinkStore.IsEntireFolderOwnedByProduct(folderPath, linkedProducts.First())))
            {
                if (linkedProducts.Count > 1)
                {
                    // A 20 by 18 label placed 22 px in from the right edge of the row.
                    GUI.Label(new Rect(selectionRect.xMax - 22, selectionRect.y + 1, 20, 18),
                        linkedProducts.Count.ToString(), EditorStyles.miniBoldLabel);
                }
                return;
            }

            long productId = 0;
            // An explicit link takes priority over asset ownership; a non-numeric boothItemId
            // leaves productId at 0, which skips the override lookup.
            if (folderLink != null) long.TryParse(folderLink.boothItemId, out productId);
            else if (linkedProducts.Count == 1) productId = linkedProducts.First();
            // A per-product override image, when present and loadable, takes precedence over every
            // thumbnail source below.
            var overridePath = productId > 0 && ProductImageOverride.Has(productId)
                ? ProductImageOverride.PathFor(productId) : null;
            var texture = string.IsNullOrEmpty(overridePath) ? null : LoadImage(overridePath);
            string thumbnailPath;
            if (folderLink != null)
            {
                thumbnailPath = folderLink.thumbnailPath;
                // Relative thumbnail paths are resolved against the project root, the parent of
                // the Assets folder.
                if (!string.IsNullOrEmpty(thumbnailPath) && !Path.IsPathRooted(thumbnailPath))
                    thumbnailPath = Path.Combine(Directory.GetParent(Application.dataPath).FullName, thumbnailPath);
                // When the linked image is unset or missing, this falls back to the downloaded
                // cache file for the link's product ID.
                if ((string.IsNullOrEmpty(thumbnailPath) || !File.Exists(thumbnailPath))
                    && long.TryParse(folderLink.boothItemId, out long id))
                {
                    thumbnailPath = ThumbnailCache.PathFor(id);
                }
            }
            else
            {
                // Without a link, the image exported into the project assets is preferred, made
                // absolute from the project root, then the cache file; productId 0 gives no path.
                thumbnailPath = productId != 0 ? ThumbnailCache.HasAsset(productId)
                    ? Path.Combine(Directory.GetParent(Application.dataPath).FullName, ThumbnailCache.AssetPathFor(productId))
                    : ThumbnailCache.PathFor(productId) : null;
            }
            // The override texture is kept if it loaded; LoadImage returns null for a null or
            // missing path, which ends drawing below.
            if (texture == null) texture = LoadImage(thumbnailPath);
            if (texture == null) return;
            // A rect at most 24 px high is treated as a single-line row, and a taller one as an
            // icon tile.
            bool inline = selectionRect.height <= 24f;
            // In a 16 px row the image is 14 px square at the left edge; in a 100 by 110 tile it
            // is min(92, 92) = 92 px, centred and leaving room below for the name; both cases are
            // at least 12 px.
            float size = inline ? Mathf.Max(12f, selectionRect.height - 2f)
                : Mathf.Max(12f, Mathf.Min(selectionRect.width - 8f, selectionRect.height - 18f));
            float x = inline ? selectionRect.x + 1f : selectionRect.center.x - (size / 2f);
            var thumbnailRect = new Rect(x, selectionRect.y + 1f, size, size);
            GUI.DrawTexture(thumbnailRect, texture, ScaleMode.ScaleAndCrop);
            // A built-in folder icon, at most 16 px or a third of the thumbnail, is placed in the
            // thumbnail's bottom-right corner so the item still reads as a folder.
            var icon = EditorGUIUtility.IconContent("Folder Icon").image;
            if (icon != null)
            {
                float iconSize = Mathf.Min(16f, size * 0.33f);
                GUI.DrawTexture(new Rect(thumbnailRect.xMax - iconSize,
                    thumbnailRect.yMax - iconSize, iconSize, iconSize), icon, ScaleMode.ScaleToFit);
            }
        }

        // 表示更新で毎回画像を展開すると
        // Projectビューが重くなるため、
        // パスごとに1回だけ読み込んで再利用する。
        private static Texture2D LoadImage(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // A cached null counts as a hit, so a path that failed before returns null without
            // touching the disk again.
            if (Images.TryGetValue(path, out Texture2D cached)) return cached;
            // A missing file is not cached, so a file that appears later is loaded on a later
            // repaint.
            if (!File.Exists(path)) return null;
            // LoadImage resizes the texture to the decoded image, so the initial 2 by 2 size has
            // no effect on the result.
            var image = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                { hideFlags = HideFlags.HideAndDontSave };
            try
            {
                // LoadImage returns false when the bytes are not a decodable PNG or JPG; the
                // unused texture is destroyed so it does not linger hidden.
                if (!image.LoadImage(File.ReadAllBytes(path)))
                {
                    UnityEngine.Object.DestroyImmediate(image);
                    image = null;
                }
            }
            catch (Exception error)
            {
                UnityEngine.Object.DestroyImmediate(image);
                image = null;
                UnityEngine.Debug.LogWarning(L.Message("BOOTH商品画像を読み込めませんでした: " + error.Message));
            }
            Images[path] = image; // 失敗もキャッシュする
            return image;
        }
    }

    /// <summary>
    /// Editor window for editing the FolderLinkStore entry of the folder selected in the Project
    /// window; it follows selection changes, rebuilds its controls when the language changes, and
    /// opens only while activation is on.
    /// </summary>
    internal sealed class BoothFolderLinkWindow : EditorWindow
    {
        /// <summary>
        /// GUID of the selected folder, or null when the active selection is not a folder; Save and
        /// Remove act on it.
        /// </summary>
        private string selectedGuid;
        private UnityEngine.UIElements.TextField idField;
        private UnityEngine.UIElements.TextField imageField;
        private UnityEngine.UIElements.Label feedback;
        private UnityEngine.UIElements.Label folderLabel;
        private UnityEngine.UIElements.Button saveButton;
        private UnityEngine.UIElements.Button removeButton;

        /// <summary>
        /// Paired with the unsubscribe in OnDisable, so each enabled window listens exactly once.
        /// </summary>
        private void OnEnable() { L.Changed += OnLanguageChanged; }
        /// <summary>
        /// Rebuilds every control with labels in the new language, then restores unsaved field text
        /// if the same folder is still selected, because the RefreshSelection call in CreateGUI
        /// reloads the fields from the stored link.
        /// </summary>
        private void OnLanguageChanged()
        {
            string currentGuid = selectedGuid;
            string currentId = idField?.value;
            string currentImage = imageField?.value;
            CreateGUI();
            if (!string.IsNullOrEmpty(currentGuid) && selectedGuid == currentGuid)
            {
                if (currentId != null) idField.SetValueWithoutNotify(currentId);
                if (currentImage != null) imageField.SetValueWithoutNotify(currentImage);
            }
        }

        [MenuItem("Window/IxbeTix/Asset Notebook フォルダー設定")]
        internal static void Open()
        {
            // While inactive, the activation screen is shown instead of this window.
            if (!CatalogActivation.IsActive) { BoothCatalogWindow.OpenActivation(); return; }
            GetWindow<BoothFolderLinkWindow>(L.T("フォルダー設定", "Folder links"));
        }

        [MenuItem("Assets/IxbeTix/BOOTH商品を紐づける", false, 2000)]
        private static void OpenForSelectedFolder()
        {
            if (!CatalogActivation.IsActive) { BoothCatalogWindow.OpenActivation(); return; }
            Open();
        }

        /// <summary>
        /// Validation for the entry above: the menu item is disabled unless activation is on and
        /// the active selection is a folder.
        /// </summary>
        [MenuItem("Assets/IxbeTix/BOOTH商品を紐づける", true)]
        private static bool CanOpenForSelectedFolder()
        {
            if (!CatalogActivation.IsActive) return false;
            return TryGetSelectedFolderGuid(out _);
        }

        [MenuItem("Assets/IxbeTix/商品ページを開く", false, 2001)]
        private static void OpenItemPage()
        {
            if (!CatalogActivation.IsActive) { BoothCatalogWindow.OpenActivation(); return; }
            if (!TryGetSelectedFolderGuid(out string guid)) return;
            try
            {
                var link = FolderLinkStore.Find(guid);
                var folderPath = AssetDatabase.GUIDToAssetPath(guid);
                var products = AssetLinkStore.ProductsForFolder(folderPath);
                // Uses the same product resolution as the overlay: an explicit link, or else the
                // single product that owns the whole folder.
                var id = link != null ? link.boothItemId
                    : products.Count == 1 && AssetLinkStore.IsEntireFolderOwnedByProduct(folderPath, products.First())
                        ? products.First().ToString() : null;
                // Only an all-digit ID is put into the product URL, so a missing or malformed ID
                // opens nothing.
                if (System.Text.RegularExpressions.Regex.IsMatch(id ?? "", "^[0-9]+$"))
                    UnityEngine.Application.OpenURL("https://booth.pm/ja/items/" + id);
            }
            catch (IOException error)
            {
                EditorUtility.DisplayDialog(L.T("フォルダー登録を確認", "Check folder registrations"),
                    L.Message(error.Message), L.T("閉じる", "Close"));
            }
        }

        [MenuItem("Assets/IxbeTix/商品ページを開く", true)]
        private static bool CanOpenItemPage()
        {
            if (!CatalogActivation.IsActive) return false;
            if (!TryGetSelectedFolderGuid(out string guid)) return false;
            try
            {
                if (FolderLinkStore.Find(guid) != null) return true;
                var folderPath = AssetDatabase.GUIDToAssetPath(guid);
                var products = AssetLinkStore.ProductsForFolder(folderPath);
                // Any store read error below disables the item rather than escaping from a menu
                // validation pass.
                return products.Count == 1 && AssetLinkStore.IsEntireFolderOwnedByProduct(folderPath, products.First());
            }
            catch (IOException) { return false; }
        }

        /// <summary>
        /// English-titled duplicates of the menu entries, each forwarding to the matching handler
        /// above.
        /// </summary>
        [MenuItem("Window/IxbeTix/Asset Notebook Folder links")]
        private static void OpenEnglish() { Open(); }
        [MenuItem("Assets/IxbeTix/Link BOOTH product", false, 2000)]
        private static void OpenSelectedEnglish() { OpenForSelectedFolder(); }
        [MenuItem("Assets/IxbeTix/Link BOOTH product", true)]
        private static bool CanOpenSelectedEnglish() { return CanOpenForSelectedFolder(); }
        [MenuItem("Assets/IxbeTix/Open product page", false, 2001)]
        private static void OpenPageEnglish() { OpenItemPage(); }
        [MenuItem("Assets/IxbeTix/Open product page", true)]
        private static bool CanOpenPageEnglish() { return CanOpenItemPage(); }

        private static bool TryGetSelectedFolderGuid(out string guid)
        {
            // Only Selection.activeObject is checked, so with several items selected only the
            // active one counts; an empty or non-folder selection gives null and false.
            string path = AssetDatabase.GetAssetPath(Selection.activeObject);
            guid = AssetDatabase.IsValidFolder(path) ? AssetDatabase.AssetPathToGUID(path) : null;
            return !string.IsNullOrEmpty(guid);
        }

        /// <summary>
        /// Builds the whole UI from scratch and runs again on language change, so the root is
        /// cleared first and the selection handler is removed before being added, keeping a single
        /// subscription.
        /// </summary>
        public void CreateGUI()
        {
            titleContent = new GUIContent(L.ProductName + " · " + L.T("フォルダー設定", "Folder links"));
            rootVisualElement.Clear();
            // If activation was turned off while the window stayed open, the window closes itself
            // and shows the activation screen.
            if (!CatalogActivation.IsActive)
            {
                BoothCatalogWindow.OpenActivation();
                Close();
                return;
            }
            rootVisualElement.style.paddingLeft = 12;
            rootVisualElement.style.paddingRight = 12;
            rootVisualElement.style.paddingTop = 12;

            folderLabel = new UnityEngine.UIElements.Label();
            rootVisualElement.Add(folderLabel);

            idField = new UnityEngine.UIElements.TextField(L.T("商品ID", "Product ID"));
            rootVisualElement.Add(idField);
            imageField = new UnityEngine.UIElements.TextField(L.T("商品画像", "Product image"));
            rootVisualElement.Add(imageField);

            var chooseButton = new UnityEngine.UIElements.Button(ChooseImage) { text = L.T("画像を選ぶ", "Choose image") };
            rootVisualElement.Add(chooseButton);

            saveButton = new UnityEngine.UIElements.Button(SaveLink) { text = L.T("登録", "Save") };
            rootVisualElement.Add(saveButton);
            removeButton = new UnityEngine.UIElements.Button(RemoveLink) { text = L.T("登録を解除", "Remove") };
            rootVisualElement.Add(removeButton);

            // Rereads the registration file and refreshes the fields; errors go to the feedback
            // label, which exists by the time the button can be clicked.
            var reloadButton = new UnityEngine.UIElements.Button(() =>
            {
                try { FolderLinkStore.Reload(); RefreshSelection(); }
                catch (Exception error) { feedback.text = L.Message(error.Message); }
            }) { text = L.T("登録データを再読込", "Reload registrations") };
            rootVisualElement.Add(reloadButton);

            feedback = new UnityEngine.UIElements.Label();
            feedback.style.whiteSpace = UnityEngine.UIElements.WhiteSpace.Normal;
            rootVisualElement.Add(feedback);

            Selection.selectionChanged -= RefreshSelection;
            Selection.selectionChanged += RefreshSelection;
            RefreshSelection();
        }

        private void OnDisable()
        {
            L.Changed -= OnLanguageChanged;
            Selection.selectionChanged -= RefreshSelection;
        }

        private void RefreshSelection()
        {
            // Selection events can arrive before CreateGUI has built the controls.
            if (folderLabel == null) return;
            if (!TryGetSelectedFolderGuid(out selectedGuid))
            {
                folderLabel.text = L.T("Projectでフォルダを選択してください。", "Select a folder in Project.");
                saveButton.SetEnabled(false);
                removeButton.SetEnabled(false);
                idField.value = "";
                imageField.value = "";
                return;
            }
            folderLabel.text = AssetDatabase.GUIDToAssetPath(selectedGuid);
            saveButton.SetEnabled(true);
            removeButton.SetEnabled(true);
            FolderLink link;
            // A failed read disables both buttons so nothing is saved or removed against an
            // unknown stored state.
            try { link = FolderLinkStore.Find(selectedGuid); }
            catch (Exception error)
            {
                saveButton.SetEnabled(false);
                removeButton.SetEnabled(false);
                idField.value = ""; imageField.value = ""; feedback.text = L.Message(error.Message);
                return;
            }
            idField.value = link == null ? "" : link.boothItemId;
            imageField.value = link == null ? "" : link.thumbnailPath;
            feedback.text = "";
        }

        private void ChooseImage()
        {
            // Any file type can be picked; on save the path is only checked for existence, and
            // decoding happens when the overlay draws.
            string path = EditorUtility.OpenFilePanel(L.T("商品画像を選択", "Select product image"), "", "");
            if (!string.IsNullOrEmpty(path)) imageField.value = path;
        }

        private void SaveLink()
        {
            // Values are trimmed before validation, so " 1234 " is saved as "1234"; an empty or
            // non-digit ID is rejected.
            string id = idField.value == null ? "" : idField.value.Trim();
            string image = imageField.value == null ? "" : imageField.value.Trim();
            if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^[0-9]+$"))
            {
                feedback.text = L.T("商品IDは数字で入力してください。", "Enter a numeric product ID."); return;
            }
            // An empty image path is allowed and saves a link without a custom image, leaving the
            // overlay to use the cached thumbnail.
            if (!string.IsNullOrEmpty(image) && !File.Exists(image))
            {
                feedback.text = L.T("画像ファイルが見つかりません。", "Image file not found."); return;
            }
            try { FolderLinkStore.Set(selectedGuid, id, image); feedback.text = L.T("登録しました。", "Saved."); }
            catch (Exception error) { feedback.text = L.Message(error.Message); }
        }

        private void RemoveLink()
        {
            try { FolderLinkStore.Remove(selectedGuid); }
            catch (Exception error) { feedback.text = L.Message(error.Message); return; }
            // Fields are cleared only after the removal succeeded; on failure they keep the old
            // values.
            idField.value = ""; imageField.value = ""; feedback.text = L.T("登録を解除しました。", "Removed.");
        }
    }
    /// <summary>
    /// One product's image job as stored in the JSON state; error holds the failure message while
    /// status is failed, and null otherwise.
    /// </summary>
    [Serializable]
    internal sealed class ProductImageSetup
    {
        public long productId;
        public string thumbnailUrl;
        public string status; // queued / saving / saved / failed
        public string error;
    }

    /// <summary>
    /// Root object for JsonUtility, which needs a class around the list to serialize it.
    /// </summary>
    [Serializable]
    internal sealed class ImportSetupState
    {
        public List<ProductImageSetup> images = new List<ProductImageSetup>();
    }

    /// <summary>
    /// Background queue that puts each requested product's image into the project assets, one job
    /// at a time, and keeps its progress in a file so an interrupted job can resume.
    /// </summary>
    [InitializeOnLoad]
    internal static class ImportSetup
    {
        /// <summary>
        /// Raised with the product ID and either null on success or an error message; each handler
        /// is called separately by NotifyCompleted.
        /// </summary>
        internal static event Action<long, string> Completed;
        /// <summary>
        /// Loaded on first use; it is replaced only by Commit after a successful write, and all
        /// edits are made on a copy from CopyState.
        /// </summary>
        private static ImportSetupState state;
        /// <summary>
        /// True from the moment a job is marked saving until Complete runs; Pump will not start a
        /// second job while it is set.
        /// </summary>
        private static bool busy;
        /// <summary>
        /// Set by Stop; blocks Resume and Pump until activation is turned on again.
        /// </summary>
        private static bool stopping;
        private static long activeProductId;
        private static UnityEngine.Networking.UnityWebRequest activeRequest;
        /// <summary>
        /// Incremented by Stop so a download callback started earlier can tell its result is stale
        /// and discard it.
        /// </summary>
        private static int generation;

        private static string StorePath
        {
            get
            {
                // Stored in the project's UserSettings folder, next to Assets.
                return Path.Combine(Directory.GetParent(Application.dataPath).FullName,
                    "UserSettings", "IxbeTixBoothLibrary", "import-setup.json");
            }
        }

        static ImportSetup()
        {
            // A script reload or editor exit cancels the request in flight and disarms its pending
            // callback.
            AssemblyReloadEvents.beforeAssemblyReload += Stop;
            EditorApplication.quitting += Stop;
            CatalogActivation.Changed += OnActivationChanged;
            // Resume is deferred with delayCall so it runs after the editor finishes loading, not
            // inside the static constructor.
            if (CatalogActivation.IsActive) EditorApplication.delayCall += Resume;
        }

        private static void OnActivationChanged()
        {
            // Turning activation back on clears the stop flag, which Resume and Pump need before
            // they will run.
            if (!CatalogActivation.IsActive) Stop();
            else { stopping = false; EditorApplication.delayCall += Resume; }
        }

        private static void Load()
        {
            // Only the first call reads the file; later changes reach state through Commit.
            if (state != null) return;
            state = StateFiles.Read<ImportSetupState>(StorePath);
            // A file with no images entry deserializes with a null list, which is replaced by an
            // empty one.
            if (state.images == null) state.images = new List<ProductImageSetup>();
        }

        public static ProductImageSetup Find(long productId)
        {
            CatalogActivation.RequireActive();
            Load(); return state.images.Find(image => image.productId == productId);
        }

        public static void Request(BoothCatalogItem item)
        {
            CatalogActivation.RequireActive();
            if (item == null) return;
            Load(); var existing = Find(item.id);
            // A product that is already queued is not queued again; the pump is only nudged.
            if (existing != null && existing.status == "queued") { EditorApplication.delayCall += Pump; return; }
            // A product that is downloading right now is left alone; a saving entry with no active
            // job falls through and is queued again.
            if (existing != null && existing.status == "saving" && busy && activeProductId == item.id) return;
            // Saved and failed entries are reset to queued with the newest URL, so calling Request
            // again also retries a failure.
            var next = CopyState();
            var image = next.images.Find(value => value.productId == item.id);
            if (image == null) { image = new ProductImageSetup { productId = item.id }; next.images.Add(image); }
            image.thumbnailUrl = item.thumbnailUrl;
            image.status = "queued"; image.error = null;
            Commit(next); EditorApplication.delayCall += Pump;
        }

        public static void Confirm(PendingMatch pending, BoothCatalogItem item)
        {
            CatalogActivation.RequireActive();
            // The pending match is resolved to the chosen product before its image is queued.
            AssetLinkStore.Resolve(pending, item.id);
            Request(item);
        }

        /// <summary>
        /// A saving entry found here belongs to a job that was cut off, for example by a script
        /// reload, so it is put back to queued before pumping.
        /// </summary>
        private static void Resume()
        {
            if (!CatalogActivation.IsActive || stopping) return;
            try
            {
                Load(); var next = CopyState(); bool changed = false;
                foreach (var image in next.images)
                    if (image.status == "saving") { image.status = "queued"; changed = true; }
                if (changed) Commit(next);
                Pump();
            }
            catch (Exception error) { UnityEngine.Debug.LogWarning(L.ProductName + ": " + error.Message); }
        }

        /// <summary>
        /// Disposing the request aborts it; the new generation and the stopping flag make its
        /// completed callback, if it still runs, exit without touching state.
        /// </summary>
        private static void Stop()
        {
            stopping = true;
            generation++;
            activeRequest?.Dispose();
            activeRequest = null;
            busy = false;
            activeProductId = 0;
        }

        /// <summary>
        /// Takes the first queued entry in list order, marks it saving on disk, then tries three
        /// sources in turn: an image already in the project assets, which is reimported and
        /// checked; the local thumbnail cache, which is exported into assets; and finally an HTTPS
        /// download, which is decoded, cached and exported. Each path ends in Complete, which
        /// schedules the next Pump.
        /// </summary>
        private static void Pump()
        {
            if (!CatalogActivation.IsActive || busy || stopping) return;
            ProductImageSetup image = null;
            try
            {
                Load(); image = state.images.FirstOrDefault(value => value.status == "queued");
                if (image == null) return;
                busy = true;
                var next = CopyState();
                next.images.Find(value => value.productId == image.productId).status = "saving";
                // If the commit fails, busy is cleared and the entry stays queued on disk, and
                // listeners receive the write error.
                try { Commit(next); }
                catch (Exception error) { busy = false; NotifyCompleted(image.productId, error.Message); return; }
                // Looks the entry up again so image refers to the object now held in the committed
                // state.
                image = state.images.Find(value => value.productId == image.productId);
                activeProductId = image.productId;
                if (ThumbnailCache.HasAsset(image.productId))
                {
                    string assetPath = ThumbnailCache.AssetPathFor(image.productId);
                    AssetDatabase.ImportAsset(assetPath);
                    // A file that exists but does not import as a texture fails the job instead of
                    // being overwritten.
                    if (AssetDatabase.LoadAssetAtPath<Texture2D>(assetPath) == null)
                        throw new IOException(L.T(
                            "保存先に画像として読めないファイルがあります。ファイルを確認して再試行してください。",
                            "An unreadable file already exists at the image destination. Check that file and retry."));
                    Complete(image, null); return;
                }
                var cached = ThumbnailCache.Load(image.productId);
                if (cached != null)
                {
                    // The cached texture is destroyed even if the export throws.
                    try { ThumbnailCache.ExportToAssets(image.productId, cached); }
                    finally { UnityEngine.Object.DestroyImmediate(cached); }
                    Complete(image, null); return;
                }
                // Only absolute https URLs are downloaded; a missing URL, or one using any other
                // scheme, fails the job with a message asking for an update.
                if (!Uri.TryCreate(image.thumbnailUrl, UriKind.Absolute, out Uri imageUri) || imageUri.Scheme != "https")
                    throw new IOException(L.T(
                        "BOOTH Library Managerに商品画像のURLがありません。BOOTH Library Managerの情報を更新して再試行してください。",
                        "No HTTPS image URL is recorded. Update the product in BOOTH Library Manager and retry."));
                // Holds on to the entry for the completion callback, which runs later on the main
                // thread.
                var captured = image;
                var request = UnityEngine.Networking.UnityWebRequest.Get(image.thumbnailUrl);
                // UnityWebRequest.timeout is in seconds.
                request.timeout = 25;
                activeRequest = request;
                int requestGeneration = generation;
                // The callback discards the response if Stop ran, activation ended, or another
                // request replaced this one after it was sent.
                request.SendWebRequest().completed += _ =>
                {
                    if (stopping || !CatalogActivation.IsActive
                        || requestGeneration != generation || !ReferenceEquals(activeRequest, request))
                    { request.Dispose(); return; }
                    string error = null;
                    try
                    {
                        if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                            throw new IOException(request.error);
                        byte[] bytes = request.downloadHandler.data;
                        // An empty body or a body over 20971520 bytes is rejected before decoding.
                        if (bytes == null || bytes.Length == 0 || bytes.Length > 20971520)
                            throw new IOException(L.T("画像サイズを読み取れません。", "Invalid image size."));
                        var decoded = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false);
                        try
                        {
                            // Decoding first means only a real image reaches the cache; the raw
                            // bytes are cached and the decoded texture is exported to assets.
                            if (!decoded.LoadImage(bytes))
                                throw new IOException(L.T("商品画像を読み取れません。", "Unable to decode the product image."));
                            ThumbnailCache.Save(captured.productId, bytes);
                            ThumbnailCache.ExportToAssets(captured.productId, decoded);
                        }
                        finally { UnityEngine.Object.DestroyImmediate(decoded); }
                    }
                    catch (Exception exception) { error = exception.Message; }
                    finally { activeRequest = null; request.Dispose(); }
                    // Reached after the request is disposed, on success and on every failure
                    // inside the callback.
                    Complete(captured, error);
                };
            }
            catch (Exception error)
            {
                // An exception before or during sending disposes any request and fails the chosen
                // entry; if no entry was chosen, busy is cleared and the error is logged.
                activeRequest?.Dispose(); activeRequest = null;
                if (image != null) Complete(image, error.Message);
                else { busy = false; UnityEngine.Debug.LogWarning(L.ProductName + ": " + error.Message); }
            }
        }

        private static void Complete(ProductImageSetup image, string error)
        {
            // Once activation is off, no result is recorded; the entry stays saving on disk, and
            // Resume turns it back into queued later.
            if (!CatalogActivation.IsActive) return;
            // busy is cleared before the commit so that a failed write still lets the queue move
            // on.
            busy = false; activeProductId = 0;
            try
            {
                var next = CopyState();
                var value = next.images.Find(candidate => candidate.productId == image.productId);
                value.status = error == null ? "saved" : "failed"; value.error = error;
                Commit(next);
            }
            catch (Exception commitError) { error = commitError.Message; }
            NotifyCompleted(image.productId, error);
            // Drops cached textures, including cached load failures, so the overlay picks up the
            // new image.
            BoothFolderOverlay.ClearImageCache();
            EditorApplication.RepaintProjectWindow();
            // Moves to the next queued job on a later editor tick rather than recursing.
            EditorApplication.delayCall += Pump;
        }

        private static ImportSetupState CopyState()
        {
            // A deep copy through a JSON round trip, so edits to the copy cannot reach state if
            // the write fails.
            return UnityEngine.JsonUtility.FromJson<ImportSetupState>(UnityEngine.JsonUtility.ToJson(state));
        }

        private static void Commit(ImportSetupState next)
        {
            // The write happens first and state is swapped only if it succeeds, keeping memory
            // equal to the file.
            StateFiles.Write(StorePath, next);
            state = next;
            // Deferred so the catalog window refreshes outside the current call.
            EditorApplication.delayCall += BoothCatalogWindow.RefreshSetupDisplay;
        }

        private static void NotifyCompleted(long productId, string error)
        {
            if (Completed == null) return;
            // Each handler runs inside its own try, so one that throws neither stops the others
            // nor breaks the queue.
            foreach (var callback in Completed.GetInvocationList())
            {
                try { ((Action<long, string>)callback)(productId, error); }
                catch (Exception callbackError) { UnityEngine.Debug.LogWarning(L.ProductName + ": " + L.Message(callbackError.Message)); }
            }
        }
    }
}
