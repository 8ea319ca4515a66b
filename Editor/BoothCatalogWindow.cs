/*
 * Implements a Unity editor window that lists products from a local catalog database, filters
 * them, and shows a detail panel for the selected product, with a licence activation screen in
 * front of it. CreateGUI discards and rebuilds the whole visual tree; it runs again after
 * activation changes, language switches and licence-screen transitions, so view state lives in
 * fields and the widgets are recreated each time. Reload reads the catalog into items, then
 * BuildFilters, RefreshList and ShowDetail redraw the filter overlay, the product list and the
 * right-hand panel from those fields. The showingPending, showingDatabaseSetup and showingSettings
 * flags choose which panel ShowDetail draws. Thumbnails come from memory, a local override, a disk
 * cache or a download queue limited to four concurrent requests. Static entry points let other
 * editor code refresh open windows or jump to a product.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEditor;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace IxbeTix.BoothLibraryUnity.Editor
{
    internal sealed class BoothCatalogWindow : EditorWindow, IHasCustomMenu
    {
        /// <summary>
        /// Working catalog for this window, replaced by Reload and DisplayReviewProduct and read by
        /// every filter, list and pending-review pass. Rows compare against selected by reference,
        /// so Reload also clears selected.
        /// </summary>
        readonly List<BoothCatalogItem> items = new List<BoothCatalogItem>();
        /// <summary>
        /// Substring filter applied to catalog tags plus local Unity tags, trimmed when matched. It
        /// lives outside the overlay so it survives BuildFilters recreating the tag field.
        /// </summary>
        string tagSearchTerm = "";
        /// <summary>
        /// Textures loaded or downloaded per product id and owned by this window. OnDisable,
        /// OnActivationChanged and RefreshProductImage destroy them with DestroyImmediate.
        /// </summary>
        readonly Dictionary<long, Texture2D> thumbnails = new Dictionary<long, Texture2D>();
        /// <summary>
        /// Ids whose download is queued or in flight, so repeated LoadThumbnail calls for one
        /// product queue a single request. An id stays here after a failed download, so it is not
        /// fetched again until RefreshProductImage or a teardown clears the set.
        /// </summary>
        readonly HashSet<long> requested = new HashSet<long>();
        /// <summary>
        /// Image elements waiting for a download, by product id. RefreshList clears it before
        /// rebuilding rows, so a completed request only fills images registered since the last list
        /// rebuild.
        /// </summary>
        readonly Dictionary<long, List<Image>> receivers = new Dictionary<long, List<Image>>();
        /// <summary>
        /// Products waiting for a download slot; PumpThumbnails drains it while fewer than four
        /// requests are active.
        /// </summary>
        readonly Queue<BoothCatalogItem> thumbnailQueue = new Queue<BoothCatalogItem>();
        /// <summary>
        /// In-flight requests, kept so teardown can dispose them and so PumpThumbnails can count
        /// the active slots.
        /// </summary>
        readonly List<UnityWebRequest> requests = new List<UnityWebRequest>();
        /// <summary>
        /// These widget fields are reassigned by every CreateGUI call. Handlers reach the live
        /// instances only through them, so code that can run before the catalog UI exists, or while
        /// the licence screen is shown, checks them for null.
        /// </summary>
        ScrollView itemList;
        VisualElement detail;
        TextField search;
        Label status;
        Button pendingButton;
        Button settingsButton;
        Button pendingSettingsButton;
        Button automaticSettingsButton;
        /// <summary>
        /// Row of removable chips, one per active filter, rebuilt by RefreshList.
        /// </summary>
        VisualElement activeFilter;
        /// <summary>
        /// Catalog file that Reload reads. It is taken from BoothCatalogReader.ConfiguredPath while
        /// activated and overwritten by ApplyDatabase and DisplayReviewProduct.
        /// </summary>
        string databasePath;
        /// <summary>
        /// Filter selections, where null means no filter. The subcategory depends on the category,
        /// so changing or clearing the category also clears it.
        /// </summary>
        string categoryFilter;
        string subCategoryFilter;
        string shopFilter;
        string listFilter;
        /// <summary>
        /// 0 shows every product, 1 only products linked in this project, 2 only unlinked ones. The
        /// values follow the order of the project dropdown options.
        /// </summary>
        int importFilter;
        /// <summary>
        /// 0 means no age filter, 1 all-ages only, 2 adult only. SetAgeFilter returns it to 0 when
        /// the active value is pressed again.
        /// </summary>
        int ageFilter;
        VisualElement filterPanel;
        Button filterButton;
        TextField filterTagSearch;
        Label filterSummary;
        DropdownField projectFilterChoice;
        /// <summary>
        /// Product shown in the detail panel; null shows the help text. Reload clears it, so
        /// callers that want to keep the selection save its id first and look it up again in the
        /// new items.
        /// </summary>
        BoothCatalogItem selected;
        /// <summary>
        /// Set while the window is disabled. Download completions and status refreshes check it so
        /// they do not use torn-down state.
        /// </summary>
        bool closing;
        /// <summary>
        /// Message from the last failed catalog read. While it is set, ShowDetail shows the
        /// database setup panel and the status line shows this message instead of counts.
        /// </summary>
        string loadError;
        /// <summary>
        /// The three showing flags pick the panel ShowDetail draws. Each entry point that sets one
        /// clears the other two.
        /// </summary>
        bool showingPending;
        bool showingDatabaseSetup;
        bool showingSettings;
        /// <summary>
        /// Error kept so that ShowDetail can redraw the setup panel with the same message.
        /// </summary>
        string databaseSetupError;
        /// <summary>
        /// True while the licence screen is open even though activation is active; CreateGUI then
        /// draws that screen instead of the catalog.
        /// </summary>
        bool showingActivationScreen;
        /// <summary>
        /// Lets OnActivationChanged ignore events raised during TryActivate, so the welcome dialog
        /// flow decides what is drawn next.
        /// </summary>
        bool activationAttemptInProgress;
        string activationError;
        /// <summary>
        /// Remembers whether the manual-entry foldout was open across rebuilds of the activation
        /// screen.
        /// </summary>
        bool manualKeyFoldout;
        /// <summary>
        /// Selected product id and search text captured when the licence screen opens, restored by
        /// CloseActivationScreen.
        /// </summary>
        long activationReturnProductId;
        string activationReturnSearch;
        /// <summary>
        /// Version info read on each CreateGUI and reused by the version label and the copied
        /// support text.
        /// </summary>
        CatalogPackageVersion supportVersion;
        /// <summary>
        /// Auto-link controls, updated by RefreshAutomaticLinkStatus whenever the service raises
        /// Changed.
        /// </summary>
        Button autoLinkButton;
        Button autoCancelButton;
        Button autoRetryButton;
        Button autoDetailsButton;
        Label autoLinkStatus;
        VisualElement autoLinkFeedback;
        /// <summary>
        /// Notice area that is visible only while folderReadError is set.
        /// </summary>
        VisualElement folderReadNotice;
        /// <summary>
        /// Message from the last failed folder-registration read. Null means registrations were
        /// readable, so RegistrationState reports unlinked products as unlinked rather than
        /// unknown.
        /// </summary>
        string folderReadError;
        /// <summary>
        /// detailHost is the right-hand column; detailHeader is the non-scrolling product header
        /// inside it and exists only for product views.
        /// </summary>
        VisualElement detailHost;
        VisualElement detailHeader;
        /// <summary>
        /// Header row and image resized by FitThumbnailHeader. PrepareDetail clears them so a
        /// resize callback never touches elements from a previous view.
        /// </summary>
        VisualElement thumbnailFrame;
        Image thumbnailImage;
        /// <summary>
        /// Overlay that dims the window and hosts the filter panel. It is null until the catalog UI
        /// is built, and SetFilterOpen does nothing while it is null.
        /// </summary>
        VisualElement filterBackdrop;
        /// <summary>
        /// True during a language rebuild; it tells CreateGUI to keep the loaded items, filters and
        /// search text instead of calling Reload.
        /// </summary>
        bool rebuildingLanguage;
        bool filterOpen;
        /// <summary>
        /// Search text carried across a language rebuild, because CreateGUI replaces the search
        /// field.
        /// </summary>
        string languageSearch;
        Label languageFeedback;
        /// <summary>
        /// Element that had focus when the overlay opened. It gets focus back on close only if it
        /// is still in this window's panel.
        /// </summary>
        Focusable filterReturnFocus;
        /// <summary>
        /// Product the current detail scroll view belongs to, or 0 for other views. PrepareDetail
        /// uses it to keep the scroll offset only when the same product is redrawn.
        /// </summary>
        long detailProductId;

        /// <summary>
        /// Both menu paths open the same window.
        /// </summary>
        [MenuItem("IxbeTix/Asset Notebook")]
        static void OpenFromIxbeTix() { Open(); }

        [MenuItem("Window/IxbeTix/Asset Notebook")]
        static void Open()
        {
            // GetWindow focuses an existing instance or creates one. The minimum size leaves room
            // for the list and detail columns side by side.
            GetWindow<BoothCatalogWindow>(L.ProductName).minSize = new Vector2(740f, 480f);
        }

        /// <summary>
        /// Only opens or focuses the window. It does not switch an already open, activated window
        /// to the licence screen; CreateGUI shows that screen only when activation is missing.
        /// </summary>
        internal static void OpenActivation() { Open(); }

        /// <summary>
        /// IHasCustomMenu hook that adds the licence entry to the window's tab context menu.
        /// </summary>
        public void AddItemsToMenu(GenericMenu menu)
        {
            menu.AddItem(new GUIContent(L.T("ライセンス情報", "License information")), false, OpenActivationScreen);
        }

        /// <summary>
        /// Saves the current selection and search before CreateGUI replaces the catalog with the
        /// licence screen, so CloseActivationScreen can put them back.
        /// </summary>
        void OpenActivationScreen()
        {
            activationReturnProductId = selected == null ? 0 : selected.id;
            activationReturnSearch = search?.value;
            activationError = null;
            manualKeyFoldout = false;
            showingActivationScreen = true;
            CreateGUI();
        }

        /// <summary>
        /// Order matters here. CreateGUI runs Reload, which clears the selection and creates an
        /// empty search field. The saved search is therefore written back afterwards, and the
        /// product is looked up by id in the freshly loaded items. Setting search.value fires its
        /// change callback, which refreshes the list.
        /// </summary>
        void CloseActivationScreen()
        {
            showingActivationScreen = false;
            CreateGUI();
            // If activation was removed in the meantime, CreateGUI drew the activation screen and
            // there is no catalog to restore.
            if (!CatalogActivation.IsActive) return;
            if (search != null && !string.IsNullOrEmpty(activationReturnSearch)) search.value = activationReturnSearch;
            var returnItem = items.Find(value => value.id == activationReturnProductId);
            if (returnItem != null) Select(returnItem);
        }

        /// <summary>
        /// Reload resets showingPending and selected, so each window's state is captured first. A
        /// pending-review view is restored in preference to the selection. Windows showing the
        /// licence screen are skipped.
        /// </summary>
        public static void RefreshOpenWindow()
        {
            if (!CatalogActivation.IsActive) return;
            foreach (var window in Resources.FindObjectsOfTypeAll<BoothCatalogWindow>())
            {
                if (window.showingActivationScreen) continue;
                long selectedId = window.selected == null ? 0 : window.selected.id;
                bool showingPending = window.showingPending;
                window.Reload();
                if (showingPending)
                {
                    window.showingPending = true;
                    window.ShowPending();
                }
                else if (selectedId != 0)
                {
                    var item = window.items.Find(value => value.id == selectedId);
                    if (item != null) window.Select(item);
                }
            }
        }

        /// <summary>
        /// Redraws the detail panel of every window that is not closing and not showing pending
        /// review or database setup.
        /// </summary>
        public static void RefreshSetupDisplay()
        {
            if (!CatalogActivation.IsActive) return;
            foreach (var window in Resources.FindObjectsOfTypeAll<BoothCatalogWindow>())
            {
                if (window.closing || window.showingPending || window.showingDatabaseSetup) continue;
                window.ShowDetail();
            }
        }

        /// <summary>
        /// Drops the cached texture and all download bookkeeping for one product, so the next
        /// LoadThumbnail call resolves it again from the override, the disk cache or a download.
        /// The list is redrawn, and so is the detail panel when that product is selected; both
        /// redraws trigger that call.
        /// </summary>
        internal static void RefreshProductImage(long productId)
        {
            if (!CatalogActivation.IsActive) return;
            foreach (var window in Resources.FindObjectsOfTypeAll<BoothCatalogWindow>())
            {
                // The texture belongs to the window, so it is destroyed before its dictionary
                // entry is removed.
                if (window.thumbnails.TryGetValue(productId, out var cached) && cached != null)
                    DestroyImmediate(cached);
                window.thumbnails.Remove(productId);
                window.receivers.Remove(productId);
                window.requested.Remove(productId);
                if (window.itemList != null) window.RefreshList();
                if (window.selected != null && window.selected.id == productId && window.detail != null)
                    window.ShowDetail();
            }
        }

        /// <summary>
        /// Subscriptions here are paired one for one with OnDisable, so each enable adds each
        /// handler once.
        /// </summary>
        void OnEnable()
        {
            closing = false;
            CatalogActivation.Changed += OnActivationChanged;
            AutomaticLinkService.Changed += RefreshAutomaticLinkStatus;
            L.Changed += OnLanguageChanged;
            // The configured path is only read while activated; otherwise databasePath keeps its
            // previous value.
            if (CatalogActivation.IsActive) databasePath = BoothCatalogReader.ConfiguredPath;
            // Empty filter strings are normalised to null, so a restored window uses the same
            // representation of no filter that ClearFilters and the chips write.
            if (string.IsNullOrEmpty(categoryFilter)) categoryFilter = null;
            if (string.IsNullOrEmpty(subCategoryFilter)) subCategoryFilter = null;
            if (string.IsNullOrEmpty(shopFilter)) shopFilter = null;
            if (string.IsNullOrEmpty(listFilter)) listFilter = null;
            Selection.selectionChanged += SelectionChanged;
        }

        /// <summary>
        /// The product detail shows the Project selection in its link-folder row, so it is redrawn
        /// when that selection changes. Pending review and setup panels do not show it.
        /// </summary>
        void SelectionChanged()
        {
            if (selected != null && !showingPending && !showingDatabaseSetup) ShowDetail();
        }

        /// <summary>
        /// Teardown order: closing stops pending completions from using the window, in-flight
        /// requests are disposed, and owned textures are destroyed before the caches are emptied.
        /// </summary>
        void OnDisable()
        {
            closing = true;
            CatalogActivation.Changed -= OnActivationChanged;
            AutomaticLinkService.Changed -= RefreshAutomaticLinkStatus;
            L.Changed -= OnLanguageChanged;
            Selection.selectionChanged -= SelectionChanged;
            foreach (var request in requests) request.Dispose();
            requests.Clear();
            foreach (var texture in thumbnails.Values) if (texture != null) DestroyImmediate(texture);
            thumbnails.Clear();
            requested.Clear();
            receivers.Clear();
            thumbnailQueue.Clear();
        }

        /// <summary>
        /// Everything under rootVisualElement is discarded, so every widget field is reassigned
        /// here. filterBackdrop is nulled first so overlay calls made while the activation screen
        /// is shown do nothing. The version and language row appears on both the activation screen
        /// and the catalog.
        /// </summary>
        public void CreateGUI()
        {
            titleContent = new GUIContent(L.ProductName);
            var root = rootVisualElement;
            root.Clear();
            filterBackdrop = null;
            filterOpen = false;
            root.style.flexDirection = FlexDirection.Column;
            root.style.paddingLeft = 12f;
            root.style.paddingRight = 12f;
            root.style.paddingTop = 10f;
            supportVersion = CatalogSupportInfo.ReadVersion();
            root.style.position = Position.Relative;

            var utility = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    flexWrap = Wrap.Wrap,
                    justifyContent = Justify.FlexEnd
                }
            };
            var versionLabel = SupportVersionLabel();
            versionLabel.style.flexGrow = 1f;
            utility.Add(versionLabel);
            utility.Add(BuildLanguageControls());
            root.Add(utility);
            languageFeedback = new Label
            {
                style = { display = DisplayStyle.None, whiteSpace = WhiteSpace.Normal }
            };
            root.Add(languageFeedback);

            // The licence screen replaces the catalog when activation is missing, and also when it
            // was opened from the menu while activated.
            if (!CatalogActivation.IsActive || showingActivationScreen)
            {
                ShowActivation(root);
                return;
            }

            var utilityRow = new VisualElement
            {
                style = { flexDirection = FlexDirection.Row, marginBottom = 8f }
            };
            utilityRow.style.justifyContent = Justify.FlexEnd;
            utilityRow.style.flexWrap = Wrap.Wrap;
            autoLinkButton = new Button(() => AutomaticLinkService.Start(false))
            {
                text = L.T("自動連携", "Auto link"),
                tooltip = L.T("保存先を調べ、安全に特定できる対象をすべて連携します。", "Scan configured locations and link all safe matches.")
            };
            utilityRow.Add(autoLinkButton);
            utilityRow.Add(AutomaticLinkService.TimeIcon());
            autoCancelButton = new Button(AutomaticLinkService.Cancel) { text = L.T("中止", "Stop") };
            utilityRow.Add(autoCancelButton);
            filterButton = new Button(() => SetFilterOpen(!filterOpen)) { text = L.T("フィルタ", "Filters") };
            utilityRow.Add(filterButton);
            utilityRow.Add(new Button(Reload) { text = L.T("更新", "Refresh") });
            settingsButton = new Button(ShowSettings) { name = "settings-button" };
            settingsButton.style.marginLeft = 6f;
            utilityRow.Add(settingsButton);
            root.Add(utilityRow);

            autoLinkFeedback = new VisualElement
            {
                style = { flexDirection = FlexDirection.Row, flexWrap = Wrap.Wrap, marginBottom = 4f }
            };
            autoLinkStatus = new Label { style = { whiteSpace = WhiteSpace.Normal, flexGrow = 1f } };
            autoRetryButton = new Button(() => AutomaticLinkService.Start(true));
            autoDetailsButton = new Button(ExistingAssetsBulkWindow.Open) { text = L.T("詳細", "Details") };
            autoLinkFeedback.Add(autoLinkStatus);
            autoLinkFeedback.Add(autoRetryButton);
            autoLinkFeedback.Add(autoDetailsButton);
            root.Add(autoLinkFeedback);
            // The feedback row is filled in right after it is built, so its visibility matches the
            // current auto-link run.
            RefreshAutomaticLinkStatus();

            status = new Label();
            status.style.marginBottom = 8f;
            root.Add(status);
            folderReadNotice = new VisualElement { name = "folder-read-notice" };
            root.Add(folderReadNotice);

            // During a language rebuild the previous search text is restored. Otherwise the field
            // starts empty and Reload fills the list.
            search = new TextField { value = rebuildingLanguage ? (languageSearch ?? "") : "" };
            search.label = L.T("検索", "Search");
            // Each keystroke reruns RefreshList, which rebuilds every row.
            search.RegisterValueChangedCallback(_ => RefreshList());
            var projectFilterRow = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    marginTop = 6f,
                    marginBottom = 4f
                }
            };
            var importOptions = new List<string>
            {
                L.T("すべての商品", "All products"),
                L.T("このプロジェクトに登録済み", "Linked in this project"),
                L.T("このプロジェクトに未登録", "Not linked in this project")
            };
            // The clamp keeps an out-of-range importFilter within the three options: 5 shows index
            // 2 and -1 shows index 0.
            var projectFilter = new DropdownField(importOptions, Math.Max(0, Math.Min(importFilter, 2)));
            projectFilterChoice = projectFilter;
            projectFilter.style.flexGrow = 1f;
            // The chosen text is mapped back to its index, so importFilter follows the option
            // order 0, 1, 2.
            projectFilter.RegisterValueChangedCallback(evt => { importFilter = importOptions.IndexOf(evt.newValue); RefreshList(); });
            projectFilterRow.Add(projectFilter);
            activeFilter = new VisualElement();
            activeFilter.style.flexDirection = FlexDirection.Row;
            activeFilter.style.flexWrap = Wrap.Wrap;
            var bodyRow = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    flexGrow = 1f,
                    // Row heights are derived from this width. Keep them independent from
                    // the replaceable child so compacting the window cannot allocate stale
                    // full-size list height to the column during the same layout pass.
                    minHeight = 0f
                }
            };
            var listColumn = new VisualElement
            {
                style =
                {
                    flexGrow = 1f,
                    flexBasis = 0f,
                    minWidth = 220f
                }
            };
            listColumn.Add(search);
            var reviewButton = new Button(OpenPendingReview) { text = L.T("商品との紐づけを確認", "Review product links") };
            pendingButton = reviewButton;
            reviewButton.style.marginTop = 5f;
            reviewButton.style.marginBottom = 5f;
            listColumn.Add(reviewButton);
            listColumn.Add(projectFilterRow);
            listColumn.Add(activeFilter);
            bodyRow.Add(listColumn);
            itemList = new ScrollView { style = { minWidth = 220f, flexGrow = 1f, minHeight = 80f } };
            listColumn.Add(itemList);
            detailHost = new VisualElement
            {
                style =
                {
                    flexGrow = 1f,
                    flexBasis = 0f,
                    minWidth = 280f,
                    minHeight = 0f,
                    paddingLeft = 12f
                }
            };
            // Compacting the window can squeeze the detail column before its parent
            // switches from row to column. Revalidate the dynamic subtree on its own
            // resize as well; it does not rescan catalogs or Folder Links.
            detailHost.RegisterCallback<GeometryChangedEvent>(_ => FitThumbnailHeader(), TrickleDown.NoTrickleDown);
            bodyRow.Add(detailHost);
            // An empty non-product detail area is created before Reload, so ShowDetail has a
            // scroll view to fill.
            PrepareDetail(false);
            root.Add(bodyRow);
            // The overlay is added last, so when shown it draws above the list and detail columns.
            BuildFilterOverlay(root);
            if (rebuildingLanguage)
            {
                // Preserve search and filter state across the language rebuild.
                BuildFilters();
                RefreshList();
                ShowDetail();
            }
            else Reload();
        }

        /// <summary>
        /// Full reset after an activation change. Downloads, thumbnails, items and selection
        /// produced under the previous licence state are dropped. The window is then rebuilt, which
        /// shows the activation screen or reloads the catalog.
        /// </summary>
        void OnActivationChanged()
        {
            // ShowActivation reports the successful licence result and can trigger the normal
            // Editor rebuild. Do not run a second activation pass while that success is pending.
            if (activationAttemptInProgress) return;
            foreach (var request in requests) request.Dispose();
            requests.Clear();
            thumbnailQueue.Clear();
            requested.Clear();
            receivers.Clear();
            foreach (var texture in thumbnails.Values) if (texture != null) DestroyImmediate(texture);
            thumbnails.Clear();
            items.Clear();
            selected = null;
            if (CatalogActivation.IsActive) databasePath = BoothCatalogReader.ConfiguredPath;
            CreateGUI();
        }

        /// <summary>
        /// Builds one button per language; the current language is bold with a thicker bottom
        /// border. When L raises Changed, OnLanguageChanged rebuilds the window and these buttons
        /// get the new highlight.
        /// </summary>
        VisualElement BuildLanguageControls()
        {
            VisualElement controls = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center,
                    marginBottom = 4f
                }
            };
            controls.Add(new Label("Language"));
            foreach (bool isJapanese in new[] { true, false })
            {
                Button choice = new Button(() =>
                {
                    // A failed save shows a message in the feedback label under the language row.
                    try { L.SetLanguage(isJapanese); }
                    catch
                    {
                        languageFeedback.text = L.T(
                            "言語設定を保存できません。",
                            "Could not save the language setting.");
                        languageFeedback.style.display = DisplayStyle.Flex;
                    }
                })
                { text = isJapanese ? "日本語" : "English" };
                choice.style.unityFontStyleAndWeight =
                    L.Japanese == isJapanese ? FontStyle.Bold : FontStyle.Normal;
                choice.style.borderBottomWidth = L.Japanese == isJapanese ? 3 : 1;
                controls.Add(choice);
            }
            return controls;
        }

        /// <summary>
        /// The search field and the overlay state are lost with the old tree, so both are captured
        /// first. rebuildingLanguage is reset in finally, so a throwing CreateGUI cannot leave
        /// later rebuilds skipping Reload.
        /// </summary>
        void OnLanguageChanged()
        {
            languageSearch = search?.value ?? activationReturnSearch ?? "";
            bool returnToFilters = filterOpen;
            rebuildingLanguage = true;
            try
            {
                CreateGUI();
                // BuildFilterOverlay always starts closed, so the overlay is reopened explicitly.
                // filterBackdrop is null when the rebuild landed on the activation screen.
                if (returnToFilters && filterBackdrop != null) SetFilterOpen(true);
            }
            finally { rebuildingLanguage = false; }
        }

        /// <summary>
        /// Replaces the detail column with a fresh scroll view and, for a product view, a fixed
        /// header above it. Example: redrawing product 42 after adding a tag keeps the scroll
        /// position because detailProductId is still 42, while selecting product 43 or opening
        /// settings starts at the top.
        /// </summary>
        void PrepareDetail(bool product)
        {
            if (detailHost == null) return;
            Vector2 offset = product && selected != null && detailProductId == selected.id &&
                detail is ScrollView previousScroll
                ? previousScroll.scrollOffset
                : Vector2.zero;
            detailProductId = product && selected != null ? selected.id : 0;
            thumbnailFrame = null;
            thumbnailImage = null;
            detailHost.Clear();
            // Keep product image and title outside the scroll range. Any remaining
            // vertical overflow is limited to the expandable content below them.
            detailHeader = product ? new VisualElement { name = "product-header", style = { flexShrink = 0f } } : null;
            if (detailHeader != null) detailHost.Add(detailHeader);
            var scroll = new ScrollView
            {
                name = "product-scroll",
                style =
                {
                    flexGrow = 1f,
                    flexBasis = 0f,
                    minHeight = product ? 72f : 0f
                }
            };
            detail = scroll;
            detailHost.Add(detail);
            // The offset is applied on a later scheduler tick, after the new content has been laid
            // out; a fresh ScrollView has no content to scroll yet.
            scroll.schedule.Execute(() => scroll.scrollOffset = offset);
        }

        // Compute the header size from the final detail-column rectangle. A zero height
        // inside a flex child is ambiguous: the main-axis value can be consumed by flex
        // layout, while the cross-axis size still renders as a blank image.
        void FitThumbnailHeader()
        {
            if (thumbnailFrame == null || thumbnailImage == null || detailHost == null)
                return;
            // 224 px is reserved for the title, buttons and status below the image. Example: a 400
            // px column gives 176, a 250 px column gives 26 which is raised to the 80 minimum, and
            // 600 px gives 376 which is capped at 204.
            var imageSide = Mathf.Clamp(detailHost.layout.height - 224f, 80f, 204f);
            thumbnailFrame.style.height = imageSide;
            thumbnailImage.style.width = imageSide;
            thumbnailImage.style.height = imageSide;
        }

        /// <summary>
        /// Creates the hidden overlay: a full-size translucent backdrop with a 340 px panel docked
        /// on the right. Only events whose target is the backdrop itself count as outside clicks,
        /// so clicks inside the panel pass through to its controls.
        /// </summary>
        void BuildFilterOverlay(VisualElement root)
        {
            filterOpen = false;
            filterBackdrop = new VisualElement
            {
                name = "filter-backdrop",
                style =
                {
                    position = Position.Absolute,
                    left = 0f, right = 0f, top = 0f, bottom = 0f,
                    display = DisplayStyle.None,
                    backgroundColor = new Color(0f, 0f, 0f, 0.15f)
                }
            };
            filterPanel = new ScrollView
            {
                name = "filter-panel",
                style =
                {
                    position = Position.Absolute,
                    right = 0f, top = 0f, bottom = 0f,
                    width = 340f,
                    maxWidth = Length.Percent(100f),
                    paddingLeft = 12f, paddingRight = 12f, paddingBottom = 12f,
                    backgroundColor = EditorGUIUtility.isProSkin
                        ? new Color(0.190f, 0.190f, 0.190f)
                        : new Color(0.880f, 0.880f, 0.880f)
                }
            };
            filterBackdrop.Add(filterPanel);
            // Keep probes and clicks inside the panel from becoming outside-dismissals.
            filterBackdrop.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.target != filterBackdrop) return;
                evt.StopPropagation();
                evt.PreventDefault();
            }, TrickleDown.NoTrickleDown);
            filterBackdrop.RegisterCallback<ClickEvent>(evt =>
            {
                if (evt.target != filterBackdrop) return;
                SetFilterOpen(false);
                evt.StopPropagation();
                evt.PreventDefault();
            }, TrickleDown.NoTrickleDown);
            // Wheel events stop at the backdrop, so scrolling over the overlay does not scroll the
            // list behind it.
            filterBackdrop.RegisterCallback<WheelEvent>(evt => evt.StopPropagation(),
                TrickleDown.NoTrickleDown);
            filterPanel.RegisterCallback<KeyDownEvent>(evt =>
            {
                // An Escape key already consumed by a child control is ignored.
                if (evt.keyCode != KeyCode.Escape || evt.isPropagationStopped) return;
                SetFilterOpen(false);
                evt.StopPropagation();
                evt.PreventDefault();
            }, TrickleDown.NoTrickleDown);
            root.Add(filterBackdrop);
        }

        void SetFilterOpen(bool open)
        {
            if (filterBackdrop == null) return;
            if (open)
            {
                // Focus is recorded before the overlay is shown, so closing can return it.
                filterReturnFocus = rootVisualElement.panel?.focusController.focusedElement;
                filterBackdrop.style.display = DisplayStyle.Flex;
                filterBackdrop.BringToFront();
                // Focusing is deferred to a later tick, after the display change has been applied.
                filterTagSearch?.schedule.Execute(() => filterTagSearch.Focus());
            }
            else
            {
                filterBackdrop.style.display = DisplayStyle.None;
                // The saved element may belong to a tree that has since been rebuilt. Only an
                // element still attached to this window's panel gets focus back; otherwise the
                // filter button does.
                if (filterReturnFocus is VisualElement element && element.panel == rootVisualElement.panel)
                    filterReturnFocus.Focus();
                else filterButton?.Focus();
            }
            filterOpen = open;
        }

        /// <summary>
        /// Empty or whitespace text matches everything. Otherwise a match is any catalog or local
        /// tag that contains the trimmed text, ignoring case: text " ai " matches the tag "Hair".
        /// ownTags may be null, and null tags are skipped.
        /// </summary>
        internal static bool MatchesTagText(IEnumerable<string> tags, IEnumerable<string> ownTags, string text)
        {
            string term = text?.Trim() ?? "";
            return term.Length == 0 || tags
                .Concat(ownTags ?? Array.Empty<string>())
                .Any(tag => tag != null && tag.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Draws one of three states into a scroll view: no key configured (only a close button),
        /// active (with a removal control), or inactive (paste and manual entry). The bottom button
        /// leaves the licence screen when activation is active and closes the window otherwise.
        /// </summary>
        void ShowActivation(VisualElement root)
        {
            var header = new Label(L.T("製品版の有効化", "Full-version activation"));
            header.style.fontSize = 19f;
            header.style.marginBottom = 12f;
            root.Add(header);

            // Keep the full activation body reachable even when the Unity window is shorter
            // than its HelpBox/label/actions content.
            var scroll = new ScrollView
            {
                style =
                {
                    flexGrow = 1f,
                    minHeight = 0f
                }
            };
            root.Add(scroll);
            if (!CatalogActivation.IsConfigured)
            {
                scroll.Add(new HelpBox(L.T(
                    "このビルドには解除キーの設定がありません。配布元へお問い合わせください。",
                    "This build has no activation key configured. Contact the distributor."),
                    HelpBoxMessageType.Error));
                AddSupportInfo(scroll, false);
                root.Add(new Button(Close) { text = L.T("画面を閉じる", "Close window") });
                return;
            }

            if (CatalogActivation.IsActive)
            {
                scroll.Add(new Label(L.T(
                    "有効化済み（同じPC・OSユーザーに保存）",
                    "Active (saved for this PC and OS user)")));
                var removalNotice = new Label(L.T(
                    "このOSユーザーの有効化を解除すると、同じPC・OSユーザーのほかのUnityプロジェクトでも利用できなくなります。商品との紐づけ・タグ・保存済み画像は残ります。",
                    "Removing activation affects other Unity projects for this OS user on this PC. Product links, tags and saved images remain."));
                removalNotice.style.whiteSpace = WhiteSpace.Normal;
                removalNotice.style.marginTop = 8f;
                scroll.Add(removalNotice);
                scroll.Add(new Button(() =>
                {
                    if (!EditorUtility.DisplayDialog(
                        L.T("有効化を解除", "Remove activation"),
                        L.T(
                            "このOSユーザーの有効化情報を削除しますか？同じPC・OSユーザーのほかのプロジェクトでも利用できなくなります。利用データは残ります。",
                            "Remove activation for this OS user? Other projects for the same OS user on this PC will also be locked. Your data remains."),
                        L.T("解除する", "Remove"), L.T("キャンセル", "Cancel")))
                        return;
                    // Only the failure path redraws here, so the stored error appears in the
                    // warning box below.
                    try
                    {
                        CatalogActivation.Forget();
                        activationError = null;
                    }
                    catch
                    {
                        activationError = L.T(
                            "有効化情報を削除できませんでした。",
                            "Could not remove activation data.");
                        CreateGUI();
                    }
                }) { text = L.T(
                    "このOSユーザーの有効化を解除",
                    "Remove activation for this OS user") });
            }
            else
            {
                if (CatalogActivation.HasStaleSavedHash)
                    scroll.Add(new HelpBox(L.T(
                        "保存されている解除情報は現在利用できません。購入時に受け取った解除キーで再認証してください。",
                        "The saved activation is no longer accepted. Verify again with your purchase key."),
                        HelpBoxMessageType.Warning));
                var guide = new Label(L.T(
                    "1. BOOTHの購入ページから解除キーのZIPをダウンロード。\n2. ZIPを展開してSTART_HERE.htmlを開く。\n3. HTMLの「解除キーをコピー」を押す。\n4. 下の「解除キーを貼り付け」で認証する。",
                    "1. Download the key ZIP from your BOOTH purchase page.\n2. Extract it and open START_HERE.html.\n3. Select Copy unlock key in the HTML.\n4. Select Paste unlock key below to verify."));
                guide.style.whiteSpace = WhiteSpace.Normal;
                guide.style.marginBottom = 12f;
                scroll.Add(guide);
                scroll.Add(new Button(() => TryActivateFromInput(EditorGUIUtility.systemCopyBuffer))
                {
                    text = L.T("解除キーを貼り付け", "Paste unlock key")
                });
                var manual = new Foldout
                {
                    text = L.T("手で入力する", "Enter manually"),
                    value = manualKeyFoldout
                };
                manual.RegisterValueChangedCallback(evt => manualKeyFoldout = evt.newValue);
                manual.style.marginTop = 10f;
                var row = new VisualElement { style = { flexDirection = FlexDirection.Row } };
                var key = new TextField { isPasswordField = true };
                key.style.flexGrow = 1f;
                row.Add(key);
                row.Add(new Button(() =>
                {
                    // The key is copied out and the field emptied and unfocused before
                    // verification.
                    string entered = key.value;
                    key.value = "";
                    key.Blur();
                    TryActivateFromInput(entered);
                })
                { text = L.T("確認", "Verify") });
                manual.Add(row);
                scroll.Add(manual);
            }
            if (!string.IsNullOrEmpty(activationError))
            {
                var error = new HelpBox(activationError, HelpBoxMessageType.Warning);
                error.style.marginTop = 12f;
                scroll.Add(error);
            }
            AddSupportInfo(scroll, false);
            var close = new Button(() =>
            {
                if (CatalogActivation.IsActive) CloseActivationScreen();
                else Close();
            })
            {
                text = CatalogActivation.IsActive
                    ? L.T("さっそく使う", "Start using Asset Notebook")
                    : L.T("画面を閉じる", "Close window")
            };
            close.style.height = 38f;
            close.style.marginTop = 8f;
            root.Add(close);
        }

        /// <summary>
        /// Empty input, a storage exception and a rejected key each set activationError and redraw.
        /// activationAttemptInProgress is set only around TryActivate and cleared in finally, even
        /// when it throws.
        /// </summary>
        void TryActivateFromInput(string input)
        {
            activationError = null;
            if (string.IsNullOrWhiteSpace(input))
            {
                activationError = L.T("解除キーが空です。", "The unlock key is empty.");
                CreateGUI();
                return;
            }
            bool accepted;
            try
            {
                activationAttemptInProgress = true;
                accepted = CatalogActivation.TryActivate(input);
            }
            catch
            {
                activationError = L.T(
                    "有効化情報を保存できませんでした。",
                    "Could not save activation data.");
                CreateGUI();
                return;
            }
            finally { activationAttemptInProgress = false; }
            if (!accepted)
            {
                activationError = L.T(
                    "解除キーとして認識できませんでした。",
                    "This is not a valid unlock key.");
                CreateGUI();
                return;
            }
            // Activation updates the window. Keep the message modal so it is not
            // immediately covered by the newly activated catalog screen.
            if (EditorUtility.DisplayDialog(
                L.T("製品版へようこそ！", "Welcome to the full version!"),
                L.T(
                    "ご購入ありがとうございます。アセットノートの機能が使えるようになりました。",
                    "Thank you for your purchase. Asset Notebook is now unlocked."),
                L.T("さっそく使う", "Start using Asset Notebook"), L.T("閉じる", "Close")))
                CloseActivationScreen();
            else
            {
                // Choosing Close keeps the licence screen open in its active state instead of
                // switching to the catalog.
                manualKeyFoldout = false;
                showingActivationScreen = true;
                CreateGUI();
            }
        }

        /// <summary>
        /// Settings is drawn into the generic detail area. The review buttons are kept in fields so
        /// RefreshReviewIndicators can update their counts later without a redraw.
        /// </summary>
        void ShowSettings()
        {
            // detail is null until the catalog UI exists, for example while the activation screen
            // is shown.
            if (!CatalogActivation.IsActive || detail == null) return;
            showingSettings = true;
            showingPending = false;
            showingDatabaseSetup = false;
            PrepareDetail(false);
            var titleLabel = new Label(L.T("設定", "Settings"));
            titleLabel.style.fontSize = 17f;
            detail.Add(titleLabel);
            detail.Add(new Button(ChooseDatabase) { text = L.T(
                "BOOTH Library Managerのデータ",
                "BOOTH Library Manager data") });
            pendingSettingsButton = new Button(OpenPendingReview) { name = "pending-review-settings" };
            detail.Add(pendingSettingsButton);
            automaticSettingsButton = new Button(ExistingAssetsBulkWindow.Open) { name = "automatic-review-settings" };
            detail.Add(automaticSettingsButton);
            RefreshReviewIndicators();
            detail.Add(new Button(OpenActivationScreen) { text = L.T(
                "ライセンス情報",
                "License information") });
            AddSupportInfo(detail);
        }

        Label SupportVersionLabel()
        {
            var label = new Label(supportVersion.Label(L.Japanese));
            label.style.fontSize = 11f;
            label.style.whiteSpace = WhiteSpace.Normal;
            label.style.flexShrink = 1f;
            label.style.marginBottom = 6f;
            return label;
        }

        /// <summary>
        /// Returns early when the window is closing or the catalog UI that owns these buttons has
        /// not been built. The retry button reads Continue after a cancelled run and appears only
        /// when something can be resumed or retried. The details button appears only after a
        /// finished run that reported issues.
        /// </summary>
        void RefreshAutomaticLinkStatus()
        {
            if (closing || autoLinkButton == null || !CatalogActivation.IsActive) return;
            bool running = AutomaticLinkService.Running;
            var execution = AutomaticLinkService.Current;
            autoLinkButton.SetEnabled(!running);
            autoCancelButton.style.display = running ? DisplayStyle.Flex : DisplayStyle.None;
            autoLinkFeedback.style.display = execution == null ? DisplayStyle.None : DisplayStyle.Flex;
            autoLinkStatus.text = AutomaticLinkService.Summary;
            autoRetryButton.text = execution != null && execution.Cancelled
                ? L.T("続ける", "Continue")
                : L.T("再試行", "Retry");
            autoRetryButton.style.display = !running && execution != null &&
                (execution.Cancelled || execution.issues.Any(issue => issue.Retryable))
                ? DisplayStyle.Flex : DisplayStyle.None;
            autoDetailsButton.style.display = !running && execution != null && execution.issues.Count > 0
                ? DisplayStyle.Flex : DisplayStyle.None;
            RefreshReviewIndicators();
        }

        /// <summary>
        /// Combines two review sources into the settings badge. Example: 2 pending imports and 3
        /// auto-link issues give "Settings (5)"; the pending-review button inside settings shows
        /// (2) and is hidden at 0.
        /// </summary>
        void RefreshReviewIndicators()
        {
            if (!CatalogActivation.IsActive) return;
            int pending = AssetLinkStore.Pending.Count;
            int automatic = AutomaticLinkService.ReviewIssueCount;
            int total = pending + automatic;
            if (settingsButton != null)
            {
                settingsButton.text = L.T("設定", "Settings") + (total == 0 ? "" : " (" + total + ")");
                settingsButton.tooltip = total == 0
                    ? L.T("設定を開きます。", "Open settings.")
                    : L.T("要確認の項目: ", "Items to review: ") + total +
                        L.T("件。設定から各一覧を開けます。", ". Open settings to review each list.");
            }
            if (pendingSettingsButton != null)
            {
                pendingSettingsButton.text = L.T("商品との紐づけを確認", "Review product links") + " (" + pending + ")";
                pendingSettingsButton.style.display = pending == 0 ? DisplayStyle.None : DisplayStyle.Flex;
            }
            if (automaticSettingsButton != null)
                automaticSettingsButton.text = automatic == 0
                    ? L.T("自動連携の設定", "Auto link settings")
                    : L.T("自動連携の要確認", "Review auto link issues") + " (" + automatic + ")";
        }

        /// <summary>
        /// showVersion is false on the activation screen, whose top row already shows the version.
        /// The copy handler writes to the system clipboard and reports success or failure in its
        /// own label.
        /// </summary>
        void AddSupportInfo(VisualElement parent, bool showVersion = true)
        {
            VisualElement support = new VisualElement
            {
                style =
                {
                    marginTop = 12f,
                    marginBottom = 8f
                }
            };
            if (showVersion) support.Add(SupportVersionLabel());
            var feedback = new Label { style = { whiteSpace = WhiteSpace.Normal } };
            var copy = new Button(() =>
            {
                try
                {
                    EditorGUIUtility.systemCopyBuffer = CatalogSupportInfo.CaptureText(supportVersion, L.Japanese);
                    feedback.text = L.T(
                        "コピーしました。問い合わせ文に貼り付けてください。",
                        "Copied. Paste this into your support message.");
                }
                catch
                {
                    feedback.text = L.T(
                        "コピーできませんでした。版表示を手で問い合わせ文に記載してください。",
                        "Could not copy. Include the displayed version in your support message manually.");
                }
            })
            {
                text = L.T("問い合わせ情報をコピー", "Copy support info"),
            };
            copy.style.whiteSpace = WhiteSpace.Normal;
            support.Add(copy);
            support.Add(new Label(L.T(
                "版・Unity・OS・表示言語だけをコピーします。自動送信はしません。",
                "Copies version, Unity, OS and UI language only. Nothing is sent automatically."))
            {
                style = { whiteSpace = WhiteSpace.Normal, marginTop = 4f }
            });
            support.Add(feedback);
            parent.Add(support);
        }

        void ChooseDatabase()
        {
            ShowDatabaseSetup(null);
        }

        /// <summary>
        /// The file dialog starts in the current file's folder, then the default file's folder,
        /// then the roaming application data folder, using the first one that exists.
        /// </summary>
        void BrowseDatabase()
        {
            string initialDirectory = Path.GetDirectoryName(databasePath);
            if (string.IsNullOrEmpty(initialDirectory) || !Directory.Exists(initialDirectory))
                initialDirectory = Path.GetDirectoryName(BoothCatalogReader.DefaultPath);
            if (!Directory.Exists(initialDirectory))
                initialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string path = EditorUtility.OpenFilePanel(
                L.T("BOOTH Library Manager の管理ファイル data.db を選択", "Select BOOTH Library Manager's data.db catalog"),
                initialDirectory,
                "db");
            if (string.IsNullOrEmpty(path)) return;
            ApplyDatabase(path);
        }

        /// <summary>
        /// The file is read once as a check before anything changes, so an unreadable choice leaves
        /// the previous path and preference untouched and shows the setup panel with the error. A
        /// running auto-link pass is cancelled before the path switches, and the new path is stored
        /// in EditorPrefs.
        /// </summary>
        void ApplyDatabase(string path)
        {
            try
            {
                BoothCatalogReader.Read(path);
                AutomaticLinkService.Cancel();
                databasePath = path;
                EditorPrefs.SetString("IxbeTix.BoothLibraryUnity.DatabasePath", path);
                Reload();
            }
            catch (Exception exception)
            {
                ShowDatabaseSetup(L.T(
                    "このファイルを読み込めません。BOOTH Library Manager の data.db を選んでください。\n",
                    "Unable to read this file. Select BOOTH Library Manager's data.db.\n") +
                    L.Message(exception.Message));
            }
        }

        /// <summary>
        /// The current file row appears only when the current path differs from the default,
        /// compared ignoring case.
        /// </summary>
        void ShowDatabaseSetup(string error)
        {
            if (!CatalogActivation.IsActive) return;
            if (detail == null) return;
            showingDatabaseSetup = true;
            showingPending = false;
            showingSettings = false;
            databaseSetupError = error;
            PrepareDetail(false);
            var setupTitle = new Label(L.T(
                "BOOTH Library Managerのデータを選ぶ",
                "Choose BOOTH Library Manager data"));
            setupTitle.style.fontSize = 17f;
            setupTitle.style.whiteSpace = WhiteSpace.Normal;
            setupTitle.style.marginBottom = 10f;
            detail.Add(setupTitle);
            if (!string.IsNullOrEmpty(error))
                detail.Add(new HelpBox(L.Message(error), HelpBoxMessageType.Error));
            var guidance = new Label(L.T(
                "通常は自動で読み込みます。手動で選ぶ場合は、BOOTH Library Managerの管理ファイル data.db を指定してください。",
                "The default catalog loads automatically. To choose it manually, select BOOTH Library Manager's data.db file."));
            guidance.style.whiteSpace = WhiteSpace.Normal;
            guidance.style.marginBottom = 10f;
            detail.Add(guidance);
            var defaultPath = new TextField(L.T("標準のファイル", "Default file")) { value = BoothCatalogReader.DefaultPath, isReadOnly = true };
            defaultPath.tooltip = BoothCatalogReader.DefaultPath;
            detail.Add(defaultPath);
            detail.Add(new Button(() => EditorGUIUtility.systemCopyBuffer = BoothCatalogReader.DefaultPath)
            {
                text = L.T("場所をコピー", "Copy location")
            });
            detail.Add(new Button(() => ApplyDatabase(BoothCatalogReader.DefaultPath))
            {
                text = L.T("標準の場所を使う", "Use default catalog")
            });
            detail.Add(new Button(BrowseDatabase) { text = L.T("data.db を選ぶ…", "Choose data.db…") });
            if (!string.Equals(databasePath, BoothCatalogReader.DefaultPath, StringComparison.OrdinalIgnoreCase))
                detail.Add(new TextField(L.T("現在のファイル", "Current file")) { value = databasePath, isReadOnly = true });
            var help = new Label(L.T(
                "選択画面のファイル名欄に、コピーした場所を貼り付けて開けます。\nBOOTH Library Managerをまだ使っていない場合は、一度起動して商品を登録してください。商品ファイルの保存先はDBから読み取ります。DBへの書き込みは行いません。",
                "Paste the copied location into the file dialog's file name field.\nIf you have not used BOOTH Library Manager yet, launch it and add products first. Download folders are read from the catalog. The catalog is read-only."));
            help.style.whiteSpace = WhiteSpace.Normal;
            help.style.marginTop = 10f;
            detail.Add(help);
        }

        /// <summary>
        /// Returns every view to its default: the list, no selection, no special panel. A read
        /// failure is kept in loadError and logged rather than thrown, leaving items empty. The
        /// three redraws that follow then show the setup panel and the error status.
        /// </summary>
        void Reload()
        {
            if (!CatalogActivation.IsActive) return;
            items.Clear();
            selected = null;
            showingPending = false;
            showingDatabaseSetup = false;
            showingSettings = false;
            databaseSetupError = null;
            loadError = null;
            try { items.AddRange(BoothCatalogReader.Read(databasePath)); }
            catch (Exception exception)
            {
                loadError = L.T("読み込めません: ", "Unable to load: ") + L.Message(exception.Message);
                Debug.LogWarning(L.ProductName + ": " + exception);
            }
            BuildFilters();
            RefreshList();
            ShowDetail();
        }

        /// <summary>
        /// Rebuilds the overlay contents from the current items and filter fields. Option lists
        /// come from the loaded catalog, so they only offer values that exist. Subcategories are
        /// limited to items in the chosen category, and the subcategory field is disabled until a
        /// category is chosen.
        /// </summary>
        void BuildFilters()
        {
            if (filterPanel == null) return;
            filterPanel.Clear();
            filterPanel.style.paddingTop = 6f;
            filterPanel.style.paddingBottom = 6f;

            var filterHeader = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center,
                    marginBottom = 10f
                }
            };
            filterSummary = new Label { style = { flexGrow = 1f } };
            filterHeader.Add(filterSummary);
            filterHeader.Add(new Button(ClearFilters) { text = L.T("クリア", "Clear") });
            filterHeader.Add(new Button(() => SetFilterOpen(false))
            {
                text = "×",
                tooltip = L.T("閉じる", "Close")
            });
            filterPanel.Add(filterHeader);

            AddFilterChoice(filterPanel, L.T("カテゴリ", "Category"), items.Select(item => item.parentCategory),
                categoryFilter, SetCategoryFilter);
            var subcategoryField = AddFilterChoice(filterPanel, L.T("サブカテゴリ", "Subcategory"),
                items.Where(item => item.parentCategory == categoryFilter).Select(item => item.subCategory),
                subCategoryFilter, value => subCategoryFilter = value);
            subcategoryField.SetEnabled(!string.IsNullOrEmpty(categoryFilter));
            subcategoryField.tooltip = L.T(
                "カテゴリを選ぶと、その中のサブカテゴリを選べます。",
                "Choose a category to select one of its subcategories.");

            AddFilterHeading(filterPanel, L.T("年齢制限", "Age restriction"));
            var ageRow = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    marginBottom = 8f
                }
            };
            Button allAges = new Button(() => SetAgeFilter(1)) { text = L.T("全年齢のみ", "All-ages only") };
            Button adult = new Button(() => SetAgeFilter(2)) { text = L.T("R-18商品のみ", "R-18 only") };
            foreach (Button button in new[] { allAges, adult })
            {
                button.style.flexGrow = 1f;
                button.style.flexBasis = 0f;
                // Match the filter panel's single top-row action button.
                button.style.height = 26f;
                ageRow.Add(button);
            }
            // MarkSelected runs on buttons created in this pass, so the check-mark prefix is added
            // only once.
            MarkSelected(allAges, ageFilter == 1);
            MarkSelected(adult, ageFilter == 2);
            filterPanel.Add(ageRow);

            // The field's own callback keeps tagSearchTerm in sync. The detail panel's tag buttons
            // instead set it without notify and refresh the list directly.
            filterTagSearch = new TextField(L.T("タグ", "Tags")) { value = tagSearchTerm };
            filterTagSearch.tooltip = L.T(
                "タグの一部を入力して絞り込みます。",
                "Type part of a tag to filter products.");
            filterTagSearch.RegisterValueChangedCallback(evt =>
            {
                tagSearchTerm = evt.newValue;
                RefreshList();
            });
            filterPanel.Add(filterTagSearch);

            // The foldout starts open when either of its filters is active, so an applied filter
            // is visible.
            var shopListSection = new Foldout
            {
                text = L.T("ショップ・リスト", "Shop and lists"),
                value = !string.IsNullOrEmpty(shopFilter) || !string.IsNullOrEmpty(listFilter)
            };
            shopListSection.style.marginTop = 8f;
            filterPanel.Add(shopListSection);
            AddFilterChoice(shopListSection, L.T("ショップ", "Shop"), items.Select(item => item.shop),
                shopFilter, value => shopFilter = value);
            AddFilterChoice(shopListSection, L.T("リスト", "Lists"), items.SelectMany(item => item.lists),
                listFilter, value => listFilter = value);
            UpdateFilterSummary();
        }

        static void AddFilterHeading(VisualElement parent, string text)
        {
            parent.Add(new Label(text)
            {
                style =
                {
                    unityFontStyleAndWeight = FontStyle.Bold,
                    marginTop = 5f,
                    marginBottom = 4f
                }
            });
        }

        static void MarkSelected(Button button, bool selected)
        {
            button.style.unityFontStyleAndWeight = selected ? FontStyle.Bold : FontStyle.Normal;
            button.style.borderBottomWidth = selected ? 3f : 1f;
            if (selected) button.text = "✓ " + button.text;
        }

        /// <summary>
        /// Changing the category clears the subcategory and rebuilds the overlay so the subcategory
        /// options follow it. The list refresh comes from AddFilterChoice's callback.
        /// </summary>
        void SetCategoryFilter(string value) { categoryFilter = value; subCategoryFilter = null; BuildFilters(); }
        /// <summary>
        /// Pressing the active age button turns the filter off. With ageFilter 1, SetAgeFilter(1)
        /// gives 0 and SetAgeFilter(2) gives 2.
        /// </summary>
        void SetAgeFilter(int value) { ageFilter = ageFilter == value ? 0 : value; BuildFilters(); RefreshList(); }

        /// <summary>
        /// Resets every filter. The project dropdown is set without notify, so it does not start a
        /// second list refresh.
        /// </summary>
        void ClearFilters()
        {
            tagSearchTerm = "";
            categoryFilter = subCategoryFilter = shopFilter = listFilter = null;
            importFilter = ageFilter = 0;
            projectFilterChoice?.SetValueWithoutNotify(projectFilterChoice.choices[0]);
            BuildFilters();
            RefreshList();
        }

        /// <summary>
        /// Counts active filters for the button badge; the free-text search box is not counted.
        /// With a category, a subcategory and the age filter set, it returns 3.
        /// </summary>
        int FilterCount()
        {
            return (string.IsNullOrWhiteSpace(tagSearchTerm) ? 0 : 1) +
                (string.IsNullOrEmpty(categoryFilter) ? 0 : 1) +
                (string.IsNullOrEmpty(subCategoryFilter) ? 0 : 1) +
                (string.IsNullOrEmpty(shopFilter) ? 0 : 1) + (string.IsNullOrEmpty(listFilter) ? 0 : 1) +
                (importFilter == 0 ? 0 : 1) + (ageFilter == 0 ? 0 : 1);
        }

        /// <summary>
        /// Both callers run only after CreateGUI has built the catalog UI, so filterButton exists
        /// here.
        /// </summary>
        void UpdateFilterSummary()
        {
            int count = FilterCount();
            filterButton.text = L.T("フィルタ", "Filters") + (count == 0 ? "" : " (" + count + ")");
            if (filterSummary != null)
                filterSummary.text = count + L.T("件のフィルタを適用中", " filters applied");
        }

        /// <summary>
        /// The first entry is the localised "All", which the callback maps to null. Values are
        /// de-duplicated, empties dropped, and the rest sorted ignoring case. A current value that
        /// is null or missing from the list selects index 0, because IndexOf returns -1.
        /// </summary>
        DropdownField AddFilterChoice(VisualElement parent, string label, IEnumerable<string> values, string current, Action<string> changed)
        {
            var options = new List<string> { L.T("すべて", "All") };
            options.AddRange(values.Where(value => !string.IsNullOrEmpty(value)).Distinct()
                .OrderBy(value => value, StringComparer.OrdinalIgnoreCase));
            AddFilterHeading(parent, label);
            var field = new DropdownField(options,
                Math.Max(0, options.IndexOf(current ?? "")));
            field.style.marginBottom = 6f;
            field.RegisterValueChangedCallback(evt =>
            {
                changed(evt.newValue == options[0] ? null : evt.newValue);
                RefreshList();
            });
            parent.Add(field);
            return field;
        }

        /// <summary>
        /// Three-state link status: true when a link is confirmed, false when unlinked and the
        /// registrations were readable, and null when they could not be read, since "unlinked"
        /// would then be a guess. Example: (false, false) gives null.
        /// </summary>
        internal static bool? RegistrationState(bool confirmedLinked, bool foldersReadable)
        {
            return confirmedLinked ? true : foldersReadable ? false : (bool?)null;
        }

        /// <summary>
        /// Applies the overlay filters first, then the free-text search. A null link state passes
        /// both project filters, so products with unknown status stay visible. The search term is
        /// matched, ignoring case, against name, shop, category, id, tags, lists and local tags; an
        /// empty term matches everything.
        /// </summary>
        bool MatchesFilters(BoothCatalogItem item, IReadOnlyList<string> extraTags, bool? linked, string term)
        {
            if (linked.HasValue && (importFilter == 1 && !linked.Value || importFilter == 2 && linked.Value)) return false;
            if (!string.IsNullOrEmpty(categoryFilter) && item.parentCategory != categoryFilter) return false;
            if (!string.IsNullOrEmpty(subCategoryFilter) && item.subCategory != subCategoryFilter) return false;
            if (ageFilter == 1 && item.adult || ageFilter == 2 && !item.adult) return false;
            if (!string.IsNullOrEmpty(shopFilter) && item.shop != shopFilter) return false;
            if (!string.IsNullOrEmpty(listFilter) && !item.lists.Contains(listFilter)) return false;
            if (!MatchesTagText(item.tags, extraTags, tagSearchTerm)) return false;
            return term.Length == 0 || new[] { item.name, item.shop, item.category, item.id.ToString() }
                .Concat(item.tags).Concat(item.lists).Concat(extraTags ?? Array.Empty<string>())
                .Any(value => value != null && value.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Link state combines folder registrations with asset links whose GUID still resolves to a
        /// path, so deleted assets do not count. Each row is named after its product id so
        /// DisplayReviewProduct can find it.
        /// </summary>
        void RefreshList()
        {
            if (!CatalogActivation.IsActive) return;
            if (itemList == null) return;
            itemList.Clear();
            receivers.Clear();
            activeFilter.Clear();
            // Each chip clears its filter, then rebuilds both the overlay and the list so both
            // show the change.
            Action<string, Action> addTag = (text, clear) =>
            {
                activeFilter.Add(new Button(() => { clear(); BuildFilters(); RefreshList(); })
                { text = DisplayText(text) + "  ×" });
            };
            if (!string.IsNullOrEmpty(categoryFilter))
                addTag(categoryFilter, () => { categoryFilter = null; subCategoryFilter = null; });
            if (!string.IsNullOrEmpty(subCategoryFilter)) addTag(subCategoryFilter, () => subCategoryFilter = null);
            if (ageFilter != 0) addTag(ageFilter == 1 ? L.T("全年齢のみ", "All-ages only") : L.T("R-18商品のみ", "R-18 only"), () => ageFilter = 0);
            if (!string.IsNullOrEmpty(shopFilter)) addTag(shopFilter, () => shopFilter = null);
            if (!string.IsNullOrEmpty(listFilter)) addTag(listFilter, () => listFilter = null);
            if (!string.IsNullOrWhiteSpace(tagSearchTerm)) addTag(L.T("タグ: ", "Tag: ") + tagSearchTerm.Trim(), () => tagSearchTerm = "");
            string term = search.value == null ? "" : search.value.Trim();
            Dictionary<long, IReadOnlyList<string>> ownTags;
            string tagError = null;
            // A tag store failure is shown in the status line but does not stop the list; products
            // are then matched without local tags.
            try { ownTags = UnityTagStore.Snapshot(); }
            catch (Exception exception)
            {
                tagError = L.T("Unityタグを読めません: ", "Unable to read Unity tags: ") + L.Message(exception.Message);
                ownTags = new Dictionary<long, IReadOnlyList<string>>();
            }
            var registeredProductIds = new HashSet<long>(AssetLinkStore.Links
                .Where(link => !string.IsNullOrEmpty(AssetDatabase.GUIDToAssetPath(link.assetGuid)))
                .Select(link => link.productId));
            folderReadError = null;
            HashSet<long> folderRegisteredProductIds;
            try
            {
                // Preserve the underlying load error. Do not turn one unreadable registration
                // file into an empty catalog; unknown-state entries stay visible and labelled.
                FolderLinkStore.Find("");
                folderRegisteredProductIds = new HashSet<long>();
                foreach (var item in items)
                    if (FolderLinkStore.FoldersFor(item.id).Count > 0) folderRegisteredProductIds.Add(item.id);
                // Folder ids are merged only after every item has been checked. If a read throws
                // IOException midway, none of them are added, registeredProductIds keeps only
                // asset-link ids, and the non-null folderReadError marks the remaining products as
                // unknown rather than unlinked.
                registeredProductIds.UnionWith(folderRegisteredProductIds);
            }
            catch (IOException exception) { folderReadError = L.Message(exception.Message); }
            RefreshFolderReadNotice();
            int shown = 0;
            foreach (var item in items)
            {
                IReadOnlyList<string> extraTags;
                ownTags.TryGetValue(item.id, out extraTags);
                bool? linked = RegistrationState(registeredProductIds.Contains(item.id), folderReadError == null);
                if (!MatchesFilters(item, extraTags, linked, term)) continue;
                shown++;
                VisualElement row = new VisualElement
                {
                    name = "catalog-product-" + item.id,
                    style =
                    {
                        flexDirection = FlexDirection.Row,
                        alignItems = Align.Center,
                        height = 58f,
                        marginBottom = 2f
                    }
                };
                // Selection is compared by reference, so the highlight needs selected to point at
                // an object from the current items.
                row.style.backgroundColor = item == selected ? new Color(0.25f, 0.36f, 0.48f, 0.5f) : Color.clear;
                Image image = new Image { scaleMode = ScaleMode.ScaleAndCrop };
                image.style.width = 48f;
                image.style.height = 48f;
                image.style.marginRight = 8f;
                image.style.flexShrink = 0f;
                row.Add(image);
                Label name = new Label(DisplayText(item.name));
                name.style.flexGrow = 1f;
                name.style.flexShrink = 1f;
                name.style.whiteSpace = WhiteSpace.Normal;
                row.Add(name);
                // A confirmed link wins over unknown: an id found through asset or folder links
                // shows Linked even when folder reads failed.
                if (registeredProductIds.Contains(item.id))
                {
                    Label registered = new Label(L.T("登録済", "Linked"));
                    registered.style.marginLeft = 4f;
                    row.Add(registered);
                }
                else if (linked == null)
                    row.Add(new Label(L.T("登録状態不明", "Link status unknown")) { name = "registration-unknown" });
                row.RegisterCallback<MouseUpEvent>(_ => Select(item), TrickleDown.NoTrickleDown);
                itemList.Add(row);
                // The image may arrive later; LoadThumbnail registers this element as a receiver.
                LoadThumbnail(item, image);
            }
            UpdateFilterSummary();
            int pending = AssetLinkStore.Pending.Count;
            pendingButton.text = L.T("商品との紐づけを確認（", "Review product links (") + pending + L.T("件）", ")");
            pendingButton.style.display = pending == 0 ? DisplayStyle.None : DisplayStyle.Flex;
            RefreshReviewIndicators();
            // Status priority is load error, then tag error, then counts such as "12 / 80 items".
            status.text = loadError ?? tagError ?? (shown + " / " + items.Count + L.T(" 件", " items"));
            // The empty-result hint is left out on load errors, where the status line already
            // explains why the list is empty.
            if (shown == 0 && loadError == null)
                itemList.Add(new Label(L.T(
                    "一致する商品がありません。「フィルタをクリア」で条件を戻せます。",
                    "No matching products. Clear filters to show all products.")));
        }

        /// <summary>
        /// Shows or hides the folder registration warning according to folderReadError; the
        /// tooltips carry the underlying message.
        /// </summary>
        void RefreshFolderReadNotice()
        {
            if (folderReadNotice == null) return;
            folderReadNotice.Clear();
            folderReadNotice.style.display = folderReadError == null ? DisplayStyle.None : DisplayStyle.Flex;
            if (folderReadError == null) return;
            folderReadNotice.Add(new Label(L.T(
                "フォルダー登録を読めません。登録状態が不明な商品も表示しています。",
                "Folder registrations cannot be read. Products with unknown link status are also shown."))
            { tooltip = folderReadError, style = { whiteSpace = WhiteSpace.Normal } });
            var actions = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    flexWrap = Wrap.Wrap
                }
            };
            actions.Add(new Button(RetryFolderRegistrations)
            {
                text = L.T("登録データを再読込", "Reload registrations"),
                name = "reload-folder-registrations"
            });
            actions.Add(new Button(BoothFolderLinkWindow.Open)
            {
                text = L.T("フォルダー設定", "Folder links"),
                tooltip = folderReadError
            });
            folderReadNotice.Add(actions);
        }

        // Retry only the local Folder Link JSON read. This never indexes, migrates or writes.
        void RetryFolderRegistrations()
        {
            try { FolderLinkStore.Reload(); }
            catch (IOException exception) { folderReadError = L.Message(exception.Message); }
            // RefreshList evaluates the registrations again and resets folderReadError to match,
            // so a successful reload removes the notice.
            RefreshList();
            ShowDetail();
        }

        /// <summary>
        /// Changing the selection leaves any special panel, then redraws the list highlight and the
        /// detail.
        /// </summary>
        void Select(BoothCatalogItem item)
        {
            if (!CatalogActivation.IsActive) return;
            selected = item;
            showingPending = false;
            showingDatabaseSetup = false;
            showingSettings = false;
            RefreshList();
            ShowDetail();
        }

        /// <summary>
        /// Both pendingButton and the settings panel lead here.
        /// </summary>
        void OpenPendingReview()
        {
            showingDatabaseSetup = false;
            showingSettings = false;
            showingPending = true;
            ShowPending();
        }

        /// <summary>
        /// Errors go to the caller's feedback label instead of opening the window. On success the
        /// freshly read catalog is passed to the window, so its list and the opened product come
        /// from the same read.
        /// </summary>
        internal static void OpenReviewProduct(long productId, Label feedback)
        {
            if (!CatalogActivation.IsActive) return;
            string message = null;
            BoothCatalogItem item = null;
            var current = new List<BoothCatalogItem>();
            if (productId <= 0)
                message = L.T("商品を特定できない項目です。理由を確認してください。", "This issue does not identify a product. Review its reason.");
            else
            {
                try
                {
                    // Read the actually configured catalog, not the window's possibly older
                    // working list. A just-updated BOOTH DB may legitimately contain the
                    // product while an open window is selecting another catalog path.
                    current = BoothCatalogReader.Read(BoothCatalogReader.ConfiguredPath);
                    item = current.Find(value => value.id == productId);
                }
                catch (Exception exception)
                {
                    message = L.T("商品一覧を読み直せません: ", "Unable to reload products: ") + L.Message(exception.Message);
                }
                if (message == null && item == null)
                    message = L.T("現在の商品一覧にこの商品はありません。データの選択や更新状態を確認してください。", "This product is not in the current catalog. Check the selected data and its update status.");
            }
            if (message != null)
            {
                if (feedback != null) feedback.text = message;
                return;
            }
            var window = GetWindow<BoothCatalogWindow>(L.ProductName);
            // GetWindow may have just created the window without its catalog UI, so the UI is
            // built before use.
            if (window.search == null || window.itemList == null || window.detail == null) window.CreateGUI();
            window.DisplayReviewProduct(item, current);
            window.Focus();
        }

        /// <summary>
        /// The row lookup after RefreshList shows whether the current search or filters hide the
        /// product. Only then are they cleared, and the status line says so.
        /// </summary>
        void DisplayReviewProduct(BoothCatalogItem item, List<BoothCatalogItem> current)
        {
            long productId = item.id;
            databasePath = BoothCatalogReader.ConfiguredPath;
            loadError = null;
            items.Clear();
            items.AddRange(current);
            // Keep one authoritative catalog in the window. Rebuild the filter
            // options from it, then clear only the filters that would hide this
            // product and say so in the normal status line.
            BuildFilters();
            RefreshList();
            string rowName = "catalog-product-" + productId;
            bool concealed = itemList.Q<VisualElement>(rowName) == null;
            if (concealed)
            {
                search.SetValueWithoutNotify("");
                // ClearFilters rebuilds the overlay and the list; Select then redraws the list
                // again with the highlight.
                ClearFilters();
            }
            Select(item);
            SetFilterOpen(false);
            if (concealed)
                status.text += L.T(" · 商品を表示するため検索・絞り込みを解除しました。", " · Search and filters were cleared to show this product.");
            // Scrolling waits until the rebuilt list is laid out, and is skipped if another
            // product or panel was chosen in the meantime.
            itemList.schedule.Execute(() =>
            {
                if (selected == null || selected.id != productId || showingPending || showingSettings || showingDatabaseSetup) return;
                var row = itemList.Q<VisualElement>(rowName);
                if (row != null) itemList.ScrollTo(row);
            });
        }

        // List every imported extraction separately. Physical imports remain in the
        // database as evidence, and extractions are not merged merely by sharing a product.
        void ShowPending()
        {
            if (!CatalogActivation.IsActive) return;
            if (detail == null) return;
            PrepareDetail(false);
            var pendingTitle = new Label(L.T(
                "取り込んだAssetsと商品を紐づける",
                "Link imported Assets to products"));
            pendingTitle.style.fontSize = 17f;
            pendingTitle.style.marginBottom = 8f;
            detail.Add(pendingTitle);
            var explanation = new Label(L.T(
                "Assetsへの取り込みは完了しています。どのBOOTH商品に属するか自動で特定できなかった項目を確認してください。商品を選ぶと、商品ページへの移動や「Assetsで開く」などの連携が使えるようになります。",
                "The Assets import is complete. Review items whose BOOTH product could not be identified automatically. Linking a product enables its page and Open in Assets actions."));
            explanation.style.whiteSpace = WhiteSpace.Normal;
            explanation.style.marginBottom = 10f;
            detail.Add(explanation);
            if (AssetLinkStore.Pending.Count == 0)
            {
                detail.Add(new Label(L.T(
                    "確認が必要な取り込みはありません。",
                    "There are no imports to review.")));
                return;
            }
            foreach (var pending in AssetLinkStore.Pending.ToArray())
            {
                var block = new VisualElement { style = { marginBottom = 14f } };
                detail.Add(block);
                block.Add(new Label(DisplayText(Path.GetFileName(pending.packageName))));
                block.Add(new Label(L.T("対象のAssets: ", "Assets: ") + pending.assetGuids.Count + L.T("件", " items")));
                var reason = new Label(L.Message(pending.reason));
                reason.style.whiteSpace = WhiteSpace.Normal;
                block.Add(reason);
                // With no candidate ids every catalog product is offered; otherwise only
                // candidates present in the current catalog. Example: candidates 10 and 20 with
                // only 10 loaded give one option.
                List<BoothCatalogItem> options = pending.candidateIds.Count == 0
                    ? items
                    : items.Where(item => pending.candidateIds.Contains(item.id)).ToList();
                if (options.Count > 0)
                {
                    var labels = options.Select(item => DisplayText(item.name) + " (#" + item.id + ")")
                        .ToList();
                    var existingIds = AssetLinkStore.ExistingProductIds(pending.assetGuids);
                    // The popup starts at the product these assets are already linked to, or at
                    // the first option when there is none (FindIndex -1 clamped to 0).
                    int existing = options.FindIndex(item => existingIds.Contains(item.id));
                    var choice = new PopupField<string>(
                        labels,
                        Math.Max(0, existing))
                    { name = "pending-product-choice" };
                    block.Add(choice);
                    Label openFeedback = new Label { style = { whiteSpace = WhiteSpace.Normal } };
                    var openButton = new Button(() =>
                    {
                        // The popup value is its label text, mapped back to an option by index.
                        var index = labels.IndexOf(choice.value);
                        if (index >= 0) OpenReviewProduct(options[index].id, openFeedback);
                    })
                    {
                        text = L.T("選んだ商品を開く", "Open selected product"),
                        name = "open-pending-product",
                        tooltip = L.T("商品詳細を表示します。紐づけの決定はしません。", "Show product details without confirming a link.")
                    };
                    block.Add(openButton);
                    block.Add(openFeedback);
                    var button = new Button(() =>
                    {
                        if (pending.assetGuids.Count == 0) return;
                        int index = labels.IndexOf(choice.value);
                        if (index < 0) return;
                        // Asks before overwriting when the assets already belong to a different
                        // product. The list and panel are redrawn afterwards so the pending count
                        // and review entries reflect the confirmation.
                        if (existingIds.Any(id => id != options[index].id) &&
                            !EditorUtility.DisplayDialog(L.T("紐づけの変更", "Change link"), L.T("既存の商品の紐づけを変更しますか？", "Change the existing product link?"), L.T("変更する", "Change"), L.T("戻る", "Cancel")))
                            return;
                        ImportSetup.Confirm(pending, options[index]);
                        RefreshList();
                        ShowPending();
                    })
                    {
                        text = L.T("選んだ商品に紐づける", "Link to selected product"),
                        name = "confirm-pending-product"
                    };
                    button.SetEnabled(pending.assetGuids.Count > 0);
                    block.Add(button);
                    if (pending.assetGuids.Count == 0)
                        block.Add(new Label(L.T("対象のAssetsがないため、商品閲覧のみできます。", "There are no target Assets; product details can still be viewed.")) { style = { whiteSpace = WhiteSpace.Normal } });
                }
                else
                {
                    // The open button is still shown, but disabled, and the reason is explained
                    // below it.
                    block.Add(new Button
                    {
                        text = L.T("商品を開く", "Open product"),
                        name = "open-pending-product"
                    });
                    block.Q<Button>("open-pending-product").SetEnabled(false);
                    block.Add(new Label(L.T("現在の一覧に開ける候補商品がありません。", "There are no available candidate products in the current catalog.")) { style = { whiteSpace = WhiteSpace.Normal } });
                }
                block.Add(new Button(() =>
                {
                    if (!EditorUtility.DisplayDialog(
                        L.T("確認対象から外す", "Remove from review"),
                        L.T(
                            "この候補を確認対象から外しますか？Assetsのファイルは消えません。商品との連携も行いません。",
                            "Remove this item from review? Asset files remain, and no product link is created."),
                        L.T("外す", "Remove"), L.T("戻る", "Cancel")))
                        return;
                    AssetLinkStore.Dismiss(pending);
                    RefreshList();
                    ShowPending();
                })
                { text = L.T(
                    "この候補を確認対象から外す",
                    "Remove this item from review") });
            }
        }

        /// <summary>
        /// Priority: pending review, database setup, settings, load error, no-selection help, then
        /// the product view. Only the product view gets the fixed header from PrepareDetail.
        /// </summary>
        void ShowDetail()
        {
            if (!CatalogActivation.IsActive) return;
            if (detail == null) return;
            PrepareDetail(selected != null && !showingPending && !showingDatabaseSetup && !showingSettings &&
                string.IsNullOrEmpty(loadError));
            if (showingPending) { ShowPending(); return; }
            if (showingDatabaseSetup) { ShowDatabaseSetup(databaseSetupError); return; }
            if (showingSettings) { ShowSettings(); return; }
            if (!string.IsNullOrEmpty(loadError)) { ShowDatabaseSetup(loadError); return; }
            if (selected == null)
            {
                var help = new Label(L.T(
                    "商品を選んで、エクスプローラーでUnityPackageを開きます。\n取り込み後、照合できた商品は自動で紐づけ・画像保存します。確認が必要な場合は理由を表示します。",
                    "Choose a product, then open its UnityPackage in Explorer.\nAfter import, matched products are linked and their images saved automatically. If a match needs review, the reason is shown."));
                help.style.whiteSpace = WhiteSpace.Normal;
                help.style.marginTop = 12f;
                detail.Add(help);
                return;
            }
            BoothCatalogItem item = selected;
            var actionInfo = new Label();
            Image image = new Image { scaleMode = ScaleMode.ScaleToFit };
            // Keep a 204 px footprint, but let flex layout reduce it before
            // the inspector's horizontal scroller appears.
            image.style.width = 204f;
            image.style.height = 204f;
            image.style.maxWidth = Length.Percent(66f);
            image.style.flexShrink = 1f;
            image.style.marginBottom = 0f;
            // Resize the header frame with the image; otherwise both scale to zero
            // when the window or detail column becomes very small.
            var thumbnailHeader = new VisualElement
            {
                name = "thumbnail-header",
                style =
                {
                    flexDirection = FlexDirection.Row,
                    height = 204f,
                    flexShrink = 0f,
                    marginBottom = 6f
                }
            };
            thumbnailHeader.Add(image);
            detailHeader.Add(thumbnailHeader);
            thumbnailFrame = thumbnailHeader;
            thumbnailImage = image;
            // The header is sized from the current column height now; the detailHost resize
            // callback corrects it after layout.
            FitThumbnailHeader();
            LoadThumbnail(selected, image);
            VisualElement thumbnailActions = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Column,
                    flexGrow = 1f,
                    minWidth = 72f,
                    marginBottom = 8f
                }
            };
            thumbnailHeader.Add(thumbnailActions);
            var imageFeedback = new Label
            {
                style =
                {
                    whiteSpace = WhiteSpace.Normal,
                    display = DisplayStyle.None,
                    maxHeight = 28f
                }
            };
            // Errors from setting or clearing the override are shown in imageFeedback below the
            // header.
            thumbnailActions.Add(new Button(() =>
            {
                var path = EditorUtility.OpenFilePanelWithFilters(
                    L.T("差し替え画像を選ぶ", "Choose replacement image"), "", new[]
                    { "Image files", "png,jpg,jpeg" });
                if (string.IsNullOrEmpty(path)) return;
                try { ProductImageOverride.Set(item.id, path); }
                catch (Exception exception)
                {
                    imageFeedback.text = L.Message(exception.Message);
                    imageFeedback.style.display = DisplayStyle.Flex;
                }
            })
            {
                text = L.T("表示画像を差し替える", "Replace display image"),
                style = { whiteSpace = WhiteSpace.Normal },
                tooltip = L.T("PNG/JPEGを表示用にコピーします。", "Copy a PNG/JPEG for display in this project.")
            });
            // The restore button exists only while a local override is stored for this product.
            if (ProductImageOverride.Has(item.id))
                thumbnailActions.Add(new Button(() =>
                {
                    if (!EditorUtility.DisplayDialog(
                        L.T("標準画像に戻す", "Restore standard image"),
                        L.T(
                            "この商品に設定したローカルの差し替え画像を削除して、元の画像表示に戻しますか？BOOTH画像やAssets内の保存画像は変更しません。",
                            "Remove this product's local replacement and restore its previous image display? BOOTH and saved Assets images stay unchanged."),
                        L.T("戻す", "Restore"), L.T("キャンセル", "Cancel")))
                        return;
                    try { ProductImageOverride.Clear(item.id); }
                    catch (Exception exception)
                    {
                        imageFeedback.text = L.Message(exception.Message);
                        imageFeedback.style.display = DisplayStyle.Flex;
                    }
                }) { text = L.T("標準画像に戻す", "Restore standard image") });
            detailHeader.Add(imageFeedback);
            var title = new Label(DisplayText(selected.name));
            title.style.fontSize = 17f;
            title.style.whiteSpace = WhiteSpace.Normal;
            title.style.marginBottom = 4f;
            // A fixed height with hidden overflow keeps the header the same height whatever the
            // name's length.
            title.style.height = 42f;
            title.style.overflow = Overflow.Hidden;
            title.tooltip = selected.name;
            detailHeader.Add(title);
            var locations = new VisualElement
            {
                name = "product-locations",
                style =
                {
                    flexDirection = FlexDirection.Row,
                    flexShrink = 0f
                }
            };
            detailHeader.Add(locations);
            var explorer = new Button(() => OpenExplorer(item.localFolderPath, actionInfo))
            {
                text = L.T("エクスプローラーで開く", "Open in Explorer")
            };
            explorer.style.flexGrow = 1f;
            explorer.style.flexBasis = 0f;
            explorer.style.minWidth = 140f;
            explorer.tooltip = L.T(
                "商品フォルダーの中身を直接開きます。UnityPackageをダブルクリックして取り込めます。",
                "Open inside the downloaded product folder. Double-click a UnityPackage to import it.");
            // Disabled when the catalog has no local folder for the product or that folder no
            // longer exists.
            explorer.SetEnabled(!string.IsNullOrEmpty(item.localFolderPath) && Directory.Exists(item.localFolderPath));
            locations.Add(explorer);
            bool foldersReadable = true;
            List<string> folders;
            // A registration read failure disables Open in Assets and folder linking, puts the
            // error in the tooltip and shows the folder notice.
            try { folders = AssetFolders(item.id); }
            catch (IOException exception)
            {
                folders = new List<string>();
                foldersReadable = false;
                folderReadError = L.Message(exception.Message);
                RefreshFolderReadNotice();
            }
            var openAssets = new Button(() => OpenAssets(folders))
            {
                text = L.T("Assetsで開く", "Open in Assets")
            };
            openAssets.style.flexGrow = 1f;
            openAssets.style.flexBasis = 0f;
            openAssets.style.minWidth = 140f;
            openAssets.tooltip = !foldersReadable ? folderReadError : folders.Count > 0
                ? string.Join("\n", folders)
                : L.T("取り込み・登録後に開けます。", "Available after importing or linking a folder.");
            openAssets.SetEnabled(folders.Count > 0);
            locations.Add(openAssets);
            // stacked starts null, so the first geometry event always applies a layout. After
            // that, styles change only when the 296 px threshold is crossed, not on every resize
            // event.
            bool? stacked = null;
            locations.RegisterCallback<GeometryChangedEvent>(evt =>
            {
                bool narrow = evt.newRect.width < 296f;
                if (stacked == narrow) return;
                stacked = narrow;
                locations.style.flexDirection = narrow ? FlexDirection.Column : FlexDirection.Row;
                foreach (VisualElement child in locations.Children())
                {
                    child.style.flexShrink = 0f;
                    child.style.flexGrow = narrow ? 0f : 1f;
                    child.style.flexBasis = narrow ? new StyleLength(StyleKeyword.Auto) : new StyleLength(0f);
                    child.style.minWidth = narrow ? 0f : 140f;
                }
            }, TrickleDown.NoTrickleDown);
            // Opens the product's web page, built from its numeric id.
            detailHeader.Add(new Button(() => Application.OpenURL(
                "https://booth.pm/ja/items/" + item.id)) { text = L.T("商品ページを開く", "Open product page") });
            // Either source is enough to count as linked: folder targets, which include
            // asset-derived paths, or stored asset paths for the product.
            bool destinationConfirmed = folders.Count > 0 || AssetLinkStore.AssetPaths(item.id).Count > 0;
            ShowImportStatus(item, RegistrationState(destinationConfirmed, foldersReadable), detailHeader);
            // Header children are not allowed to shrink, so any overflow goes to the scroll view
            // below.
            foreach (VisualElement child in detailHeader.Children()) child.style.flexShrink = 0f;
            // Everything from the separator below is the expandable content below
            // the fixed thumbnail+title header.
            VisualElement drop = new VisualElement
            {
                style =
                {
                    marginTop = 16f,
                    paddingTop = 8f,
                    borderTopWidth = 1f,
                    borderTopColor = new Color(0.35f, 0.35f, 0.35f)
                }
            };
            detail.Add(drop);
            drop.Add(new Label(L.T("導入済みのアセットを登録", "Link assets already in this project")));
            // GetAssetPath returns an empty string when nothing is selected, which fails the
            // Assets/ prefix test; the Assets root itself and files are rejected as well.
            string selectedPath = AssetDatabase.GetAssetPath(Selection.activeObject);
            bool persistedFolder = selectedPath.StartsWith("Assets/", StringComparison.Ordinal) && AssetDatabase.IsValidFolder(selectedPath);
            var projectPath = new Label(persistedFolder ? selectedPath : L.T(
                "Projectで商品フォルダーを選択", "Select the product folder in Project"));
            projectPath.style.whiteSpace = WhiteSpace.Normal;
            projectPath.style.marginTop = 4f;
            drop.Add(projectPath);
            var linkExisting = new Button(() =>
            {
                try
                {
                    string folderGuid = AssetDatabase.AssetPathToGUID(selectedPath);
                    FolderLink existingLink = FolderLinkStore.Find(folderGuid);
                    var existingProducts = AssetLinkStore.ProductsForFolder(selectedPath);
                    // A confirmation is needed when the folder's registration names another
                    // product or, if it has no registration, when asset links inside it belong to
                    // another product.
                    if ((existingLink != null
                            ? existingLink.boothItemId != item.id.ToString()
                            : existingProducts.Any(id => id != item.id)) &&
                        !EditorUtility.DisplayDialog(L.T("紐づけの変更", "Change folder link"), L.T("このフォルダーは別の商品に紐づいています。変更しますか？", "This folder is linked to another product. Change its link?"), L.T("変更する", "Change"), L.T("戻る", "Cancel")))
                        return;
                    // After registering, an image save is requested and both views are redrawn so
                    // the Linked state appears.
                    FolderLinkStore.Set(folderGuid, item.id.ToString(), ThumbnailCache.AssetPathFor(item.id));
                    ImportSetup.Request(item);
                    RefreshList(); ShowDetail();
                }
                catch (Exception exception) { actionInfo.text = L.Message(exception.Message); }
            })
            {
                text = L.T("選択フォルダーをこの商品に登録", "Link selected folder to this product"),
            };
            linkExisting.SetEnabled(persistedFolder && foldersReadable);
            linkExisting.tooltip = L.T(
                "取り込み済みのフォルダーを紐づけ、商品画像も自動で保存します。",
                "Link an existing folder and save the product image automatically.");
            drop.Add(linkExisting);
            drop.Add(actionInfo);
            // Each list name is shown once, even when the catalog repeats it.
            foreach (string list in item.lists.Distinct())
            {
                var label = new Label(DisplayText(list));
                label.style.marginTop = 8f;
                detail.Add(label);
            }
            if (item.tags.Count > 0)
            {
                var tags = new VisualElement { style = { flexDirection = FlexDirection.Row, flexWrap = Wrap.Wrap } };
                tags.style.marginTop = 10f;
                detail.Add(tags);
                foreach (string tag in item.tags.Distinct().OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
                {
                    // The overlay field is updated without notify because RefreshList is called
                    // directly.
                    var button = new Button(() =>
                    {
                        // Local view filter only; never writes BOOTH account data.
                        tagSearchTerm = tag;
                        filterTagSearch?.SetValueWithoutNotify(tag);
                        RefreshList();
                    })
                    { text = DisplayText(tag) };
                    button.style.marginRight = 4f;
                    button.style.marginBottom = 4f;
                    tags.Add(button);
                }
            }

            // Custom tags are stored locally by product ID and removeable without
            // waiting for a BOOTH Library Manager re-scan.
            IReadOnlyList<string> ownedTags = UnityTagStore.For(item.id);
            VisualElement ownedTagRow = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    flexWrap = Wrap.Wrap,
                    marginTop = 8f
                }
            };
            detail.Add(ownedTagRow);
            foreach (string tag in ownedTags)
            {
                // Tag edits redraw both detail and list, since local tags also take part in
                // searching and filtering.
                Button button = new Button(() =>
                {
                    try
                    {
                        UnityTagStore.Remove(item.id, tag);
                        ShowDetail();
                        RefreshList();
                    }
                    catch (Exception exception) { actionInfo.text = L.Message(exception.Message); }
                })
                { text = DisplayText(tag) + "  ×" };
                button.style.marginRight = 4f;
                ownedTagRow.Add(button);
            }
            VisualElement tagEditor = new VisualElement { style = { flexDirection = FlexDirection.Row, marginTop = 6f } };
            var newTag = new TextField(L.T("Unityタグ", "Unity tag"));
            newTag.style.flexGrow = 1f;
            tagEditor.Add(newTag);
            tagEditor.Add(new Button(() =>
            {
                try
                {
                    UnityTagStore.Add(item.id, newTag.value);
                    ShowDetail();
                    RefreshList();
                }
                catch (Exception exception) { actionInfo.text = L.Message(exception.Message); }
            })
            { text = L.T("追加", "Add") });
            detail.Add(tagEditor);
        }

        /// <summary>
        /// Fails early with a localised message for a missing folder. Shell execution with the open
        /// verb lets the operating system open the folder in its file manager.
        /// </summary>
        static System.Diagnostics.ProcessStartInfo ExplorerStartInfo(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                throw new DirectoryNotFoundException(L.T(
                    "商品の保存先が見つかりません。",
                    "The product download folder was not found."));
            return new System.Diagnostics.ProcessStartInfo
            {
                FileName = Path.GetFullPath(path),
                UseShellExecute = true,
                Verb = "open"
            };
        }

        static void OpenExplorer(string path, Label feedback)
        {
            try { System.Diagnostics.Process.Start(ExplorerStartInfo(path)); }
            catch (Exception exception) { feedback.text = L.Message(exception.Message); }
        }

        /// <summary>
        /// Collects what Open in Assets offers: registered folders plus one entry per linked asset.
        /// An asset in a folder shared with another product is offered as the file itself.
        /// Otherwise its folder is widened upward while the parent is wholly owned by this product
        /// and not registered to another, stopping below Assets. Example:
        /// Assets/Shop/Hat/Mesh/a.fbx with Mesh and Hat owned but Shop shared gives
        /// Assets/Shop/Hat.
        /// </summary>
        static List<string> AssetFolders(long productId)
        {
            var paths = FolderLinkStore.FoldersFor(productId);
            // A single imported file must open the actual file it shipped, not
            // merely its imported category folder. Multi-file evidence is
            // collapsed only when every stored file resolves to one folder that
            // contains no file belonging to some other BOOTH product.
            foreach (string assetPath in AssetLinkStore.AssetPaths(productId))
            {
                string folder = Path.GetDirectoryName(assetPath)?.Replace('\\', '/');
                if (string.IsNullOrEmpty(folder)) continue;
                if (folder == "Assets" || !AssetLinkStore.IsEntireFolderOwnedByProduct(folder, productId))
                {
                    paths.Add(assetPath);
                    continue;
                }
                while (true)
                {
                    string parent = Path.GetDirectoryName(folder)?.Replace('\\', '/');
                    if (string.IsNullOrEmpty(parent) || parent == "Assets" ||
                        !AssetLinkStore.IsEntireFolderOwnedByProduct(parent, productId))
                        break;
                    FolderLink parentMark = FolderLinkStore.Find(AssetDatabase.AssetPathToGUID(parent));
                    if (parentMark != null && parentMark.boothItemId != productId.ToString()) break;
                    folder = parent;
                }
                paths.Add(folder);
            }
            // Duplicates are removed and paths sorted ignoring case. AssetNavigation.Targets then
            // receives two checks: a valid folder, or a folder or file that exists under the
            // project root (the parent of Application.dataPath).
            return AssetNavigation.Targets(paths.Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList(),
                AssetDatabase.IsValidFolder,
                path => AssetDatabase.IsValidFolder(path) ||
                    File.Exists(Path.Combine(Directory.GetParent(Application.dataPath).FullName, path)));
        }

        // Force the Unity Asset folder to be opened, not merely the default app
        // associated with the imported controller/material/prefab.
        static void OpenAssets(List<string> folders)
        {
            // A single target is selected directly; several are offered in a context menu.
            // GenericMenu treats '/' as a submenu separator, so paths are shown with a look-alike
            // slash.
            if (folders.Count == 1) { SelectAsset(folders[0]); return; }
            var menu = new GenericMenu();
            foreach (string path in folders)
            {
                menu.AddItem(new GUIContent(path.Replace('/', '∕')), false, () => SelectAsset(path));
            }
            menu.ShowAsContext();
        }

        /// <summary>
        /// Paths that no longer load are ignored.
        /// </summary>
        static void SelectAsset(string path)
        {
            var asset = AssetDatabase.LoadMainAssetAtPath(path);
            if (asset == null) return;
            EditorUtility.FocusProjectWindow();
            Selection.activeObject = asset;
            EditorGUIUtility.PingObject(asset);
        }

        /// <summary>
        /// Picks one status line, first match wins: unknown, save failed, saving, saved, not saved,
        /// not linked. Example: a linked product with a cached image and no setup record shows
        /// "Linked · Product image saved".
        /// </summary>
        void ShowImportStatus(BoothCatalogItem item, bool? linked, VisualElement destination)
        {
            ProductImageSetup setup = ImportSetup.Find(item.id);
            string text;
            bool imageFailed = setup != null && setup.status == "failed";
            if (linked == null) text = L.T("登録状態不明 · フォルダー登録を確認してください", "Link status unknown · Check folder registrations");
            else if (imageFailed) text = L.T("紐づけ済み · 画像の保存に失敗", "Linked · Image saving failed");
            else if (setup != null && (setup.status == "queued" || setup.status == "saving"))
                text = L.T("紐づけ済み · 商品画像を自動保存中…", "Linked · Saving product image…");
            else if (linked == true && ThumbnailCache.HasAsset(item.id))
                text = L.T("紐づけ済み · 商品画像を保存済み", "Linked · Product image saved");
            else if (linked == true)
                text = L.T("紐づけ済み · 商品画像は未保存", "Linked · Product image not saved");
            else text = L.T("取り込み後：商品を照合 → 紐づけ・画像保存", "After import: match product → link assets and save image");
            var state = new Label(text);
            state.style.whiteSpace = WhiteSpace.Normal;
            state.style.marginTop = 4f;
            state.style.height = 32f;
            destination.Add(state);
            // The failure details go into the scrolling area below the fixed header.
            if (setup != null && setup.status == "failed")
                detail.Add(new HelpBox(L.T(
                    "画像を保存できませんでした。紐づけは完了しています。\n",
                    "Image saving failed. Asset links are preserved.\n") + L.Message(setup.error), HelpBoxMessageType.Warning));
            // The save button appears for linked products that have no saved image or a failed
            // save, and never while a save is queued or running.
            if ((setup == null || (setup.status != "queued" && setup.status != "saving")) &&
                linked == true && (!ThumbnailCache.HasAsset(item.id) || imageFailed))
                destination.Add(new Button(() =>
                {
                    try { ImportSetup.Request(item); ShowDetail(); }
                    catch (Exception exception) { Debug.LogWarning(L.ProductName + ": " + L.Message(exception.Message)); }
                })
                { text = setup != null && setup.status == "failed" ? L.T("画像の保存を再試行", "Retry image saving") : L.T("商品画像を保存", "Save product image") });
            // The select button requires the cached asset to load as a texture, not just to exist.
            if (ThumbnailCache.HasAsset(item.id) &&
                AssetDatabase.LoadAssetAtPath<Texture2D>(ThumbnailCache.AssetPathFor(item.id)) != null)
                destination.Add(new Button(() => SelectAsset(ThumbnailCache.AssetPathFor(item.id)))
                {
                    text = L.T("サムネ画像を選択", "Select thumbnail")
                });
        }

        /// <summary>
        /// Drops every surrogate half (so every character outside the basic plane), zero-width
        /// joiners, emoji presentation selectors and characters in the OtherSymbol category.
        /// Example: "Hat ✨" becomes "Hat ". Null becomes an empty string.
        /// </summary>
        static string DisplayText(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            var builder = new System.Text.StringBuilder(value.Length);
            // A UI Toolkit text element does not support color-emoji clusters.
            // Keep tags readable by excluding such decorative code points.
            foreach (char character in value)
            {
                if (char.IsSurrogate(character) || character == 0x200D || character == 0xFE0F ||
                    System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) == System.Globalization.UnicodeCategory.OtherSymbol)
                    continue;
                builder.Append(character);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Tries the window cache, then the local override, then the disk cache; the first hit sets
        /// the image at once. Otherwise the element is registered as a receiver before the
        /// duplicate check, so rows for a product that is already downloading still get the result.
        /// Only https URLs are downloaded.
        /// </summary>
        void LoadThumbnail(BoothCatalogItem item, Image target)
        {
            if (!CatalogActivation.IsActive) return;
            if (thumbnails.TryGetValue(item.id, out var cached)) { target.image = cached; return; }
            var replacement = ProductImageOverride.Load(item.id);
            if (replacement != null) { thumbnails[item.id] = replacement; target.image = replacement; return; }
            var thumbnail = ThumbnailCache.Load(item.id);
            if (thumbnail != null) { thumbnails[item.id] = thumbnail; target.image = thumbnail; return; }
            if (!receivers.TryGetValue(item.id, out var waiting)) receivers[item.id] = waiting = new List<Image>();
            waiting.Add(target);
            if (requested.Contains(item.id) || string.IsNullOrEmpty(item.thumbnailUrl) ||
                    !item.thumbnailUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            requested.Add(item.id);
            thumbnailQueue.Enqueue(item);
            PumpThumbnails();
        }

        /// <summary>
        /// At most four requests run at once, and each completion calls back here to start the next
        /// one.
        /// </summary>
        void PumpThumbnails()
        {
            // A queued request may complete after focus or modal activation has switched
            // this window away from the licensed catalog. Do not write a stale product
            // image cache or mutate the paid product UI from deactivated state.
            while (!closing && CatalogActivation.IsActive && requests.Count < 4 && thumbnailQueue.Count > 0)
            {
                var item = thumbnailQueue.Dequeue();
                StartThumbnailRequest(item);
            }
        }

        /// <summary>
        /// On success the raw bytes are saved to the disk cache (a failure is only logged). The
        /// texture is then discarded if a local override exists, or stored and given to every
        /// waiting image. The request is removed and disposed on every path, freeing a slot before
        /// the next pump.
        /// </summary>
        void StartThumbnailRequest(BoothCatalogItem item)
        {
            if (!CatalogActivation.IsActive) return;
            var request = UnityWebRequestTexture.GetTexture(item.thumbnailUrl);
            requests.Add(request);
            request.SendWebRequest().completed += _ =>
            {
                // Even when activation is lost, retire this completed UnityWebRequest. Its
                // image data is not committed to the image cache or mutated UI below.
                if (closing || !CatalogActivation.IsActive)
                {
                    requests.Remove(request);
                    request.Dispose();
                    return;
                }
                // A failed download is not retried, because its id stays in requested.
                if (request.result == UnityWebRequest.Result.Success)
                {
                    var texture = DownloadHandlerTexture.GetContent(request);
                    try { ThumbnailCache.Save(item.id, request.downloadHandler.data); }
                    catch (Exception exception)
                    { Debug.LogWarning(L.Message("BOOTH画像を保存できません: " + exception.Message)); }
                    if (ProductImageOverride.Has(item.id)) DestroyImmediate(texture);
                    else
                    {
                        thumbnails[item.id] = texture;
                        if (receivers.TryGetValue(item.id, out var targets))
                            foreach (Image target in targets) target.image = texture;
                    }
                    Repaint();
                }
                requests.Remove(request);
                request.Dispose();
                PumpThumbnails();
            };
        }
    }
}
