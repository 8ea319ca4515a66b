/*
 * Exercises the catalog window through Kit: language switching, list order and counts, search and
 * filters, the product detail panel, Unity tags and the choice of catalog file. Most tests open
 * the window on the same three products, which differ in shop, category, subcategory, tags, adult
 * flag and lists, so each filter narrows the list to a known count. Assertions read the rendered
 * element tree from Kit.Show, matching labels, buttons, chips and the "n / m items" counter, and
 * check the stores behind the window directly where the UI alone cannot show a result.
 */
using System.IO;
using System.Linq;
using IxbeTix.BoothLibraryUnity.Editor;
using UnityEditor;
using UnityEngine;
using Xunit;

namespace IxbeTix.BoothLibraryUnity.Tests
{
    public class CatalogTests
    {
        private static Kit Open(params Product[] products)
        {
            var kit = new Kit();
            kit.Catalog(products);
            kit.Run("menu Window/IxbeTix/Asset Notebook");
            return kit;
        }

        /// <summary>
        /// Each product differs in exactly the fields the filters test, so every filter step below
        /// narrows the list to a predictable count.
        /// </summary>
        private static Product[] Three() => new[]
        {
            new Product(101, "hair A") { shop = "alpha", parent = "3D", sub = "Hair", tags = new[] { "long" } },
            new Product(102, "Dress B") { shop = "beta", parent = "3D", sub = "Clothes", adult = true, lists = new[] { "Fav" } },
            new Product(103, "Tool C") { parent = "Tools", sub = "Script" },
        };

        [Fact]
        public void LanguageRelabelsOpenWindowsIsRememberedAndTranslatesStoredMessages()
        {
            var kit = Open(Three());
            AssetLinkStore.AddPending(new PendingMatch { packageName = "Pack", reason = "複数の商品にGUIDが一致しました。", assetGuids = { Kit.Guid32(1) }, candidateIds = { 101, 102 } });
            // A pending match with a Japanese reason is stored first so that switching back to
            // English later has a stored message to translate.
            kit.Run("menu Window/IxbeTix/Asset Notebook Auto link", "focus Asset Notebook", "click 日本語");
            Assert.Contains("Button \"自動連携\"", kit.Show());
            kit.Run("focus 自動連携");
            Assert.Contains("Foldout \"保存先\"", kit.Show());
            // Closing every editor window before reopening makes the next window start fresh, so a
            // Japanese label afterwards shows the choice was kept beyond the open windows.
            foreach (var window in Resources.FindObjectsOfTypeAll<EditorWindow>()) window.Close();
            typeof(L).GetField("languageChoice", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, -2);
            kit.Run("menu Window/IxbeTix/Asset Notebook");
            Assert.Contains("Button \"更新\"", kit.Show());
            kit.Run("click English", "click Review product links");
            // The review list shows the Japanese reason stored above in English, so stored
            // messages are translated on display rather than kept in the language they were
            // written in.
            Assert.Contains("GUIDs match multiple products. Select the correct product.", kit.Show());
        }

        [Fact]
        public void ListIsSortedCountedMarksLinkedAndLoadsWithoutOptionalTables()
        {
            var kit = new Kit();
            kit.Catalog(kit.DatabasePath, false, Three());
            kit.Asset("Assets/Hair/hair.prefab", Kit.Guid32(7));
            AssetLinkStore.Assign(new[] { Kit.Guid32(7) }, 103, "manual");
            // GUID 7 sits under Assets/Hair but is linked to 103, so the Linked mark follows the
            // stored link, not the file's folder.
            string list = kit.Run("menu Window/IxbeTix/Asset Notebook", "show");
            Assert.Contains("3 / 3 items", list);
            int dress = list.IndexOf("Dress B"), hair = list.IndexOf("hair A"), tool = list.IndexOf("Tool C");
            // With ordinal sorting "Tool C" would come before "hair A"; requiring Dress, hair,
            // Tool shows the list sorts names without regard to case.
            Assert.True(dress < hair && hair < tool, list);
            Assert.Contains("Label \"Tool C\"\n        Label \"Linked\"", list);
            Assert.Single(list.Split('\n'), line => line.Trim() == "Label \"Linked\"");
        }

        [Fact]
        public void SearchAndFiltersNarrowTheListAndChipsClearThem()
        {
            var kit = Open(Three());
            UnityTagStore.Add(103, "rigging");
            kit.Asset("Assets/Tool/tool.cs", Kit.Guid32(3));
            AssetLinkStore.Assign(new[] { Kit.Guid32(3) }, 103, "manual");
            // Of the three products only Dress B belongs to shop "beta", giving 1 of 3.
            Assert.Contains("1 / 3 items", kit.Run("set Search beta shop", "show"));
            // The Unity tag added above is searchable, so the search covers Unity tags and not
            // only catalog fields.
            Assert.Contains("Label \"Tool C\"", kit.Run("set Search rigging", "show"));
            Assert.Contains("No matching products.", kit.Run("set Search nothing-like-this", "show"));
            kit.Run("set Search ", "click Filters", "set Category 3D");
            Assert.Contains("2 / 3 items", kit.Show());
            string filtered = kit.Run("set Subcategory Clothes", "show");
            Assert.Contains("1 / 3 items", filtered);
            Assert.Contains("Button \"Filters (2)\"", filtered);
            Assert.Contains("Button \"Clothes  ×\"", filtered);
            // Removing the 3D chip brings back all three products, so clearing the category also
            // clears the Clothes subcategory under it.
            Assert.Contains("3 / 3 items", kit.Run("click 3D  ×", "show"));
            Assert.Contains("1 / 3 items", kit.Run("click R-18 only", "show"));
            // The R-18 button toggles: a second click, now shown with a check mark, lifts the
            // filter again.
            Assert.Contains("3 / 3 items", kit.Run("click ✓ R-18 only", "show"));
            Assert.Contains("Label \"Dress B\"", kit.Run("click Shop and lists", "set Lists Fav", "show"));
            Assert.Contains("3 / 3 items", kit.Run("click Clear", "show"));
            kit.Run("click ×");
            // Only Tool C has a link through GUID 3, so "Linked" yields 1 and "Not linked" the
            // other 2.
            Assert.Contains("1 / 3 items", kit.Run("set DropdownField Linked in this project", "show"));
            Assert.Contains("2 / 3 items", kit.Run("set DropdownField Not linked in this project", "show"));
        }

        [Fact]
        public void DetailOpensThePageReportsAMissingFolderAndFiltersByBoothTag()
        {
            var kit = Open(Three());
            Directory.CreateDirectory(Path.Combine(kit.Library, "b101"));
            kit.Run("click catalog-product-101", "click Open product page");
            Assert.Equal(new[] { "https://booth.pm/ja/items/101" }, Application.OpenedUrls);
            Directory.Delete(Path.Combine(kit.Library, "b101"));
            Assert.Contains("The product download folder was not found.", kit.Run("click Open in Explorer", "show"));
            // Clicking a catalog tag in the detail panel turns it into a filter chip; only hair A
            // carries "long".
            string tagged = kit.Run("click long", "show");
            Assert.Contains("1 / 3 items", tagged);
            Assert.Contains("Button \"Tag: long  ×\"", tagged);
        }

        [Fact]
        public void UnityTagsAreTrimmedCheckedRemovedAndSharedByProjects()
        {
            var kit = Open(Three());
            // Leading and trailing spaces are trimmed, so the second "outfit" is a duplicate and
            // must not add a second chip.
            kit.Run("click catalog-product-102", "set Unity tag   outfit  ", "click Add", "set Unity tag outfit", "click Add");
            Assert.Single(kit.Show().Split('\n'), line => line.Trim() == "Button \"outfit  ×\"");
            // 61 characters is one past the 60-character limit and is refused with the message
            // shown.
            Assert.Contains("Enter a tag between 1 and 60 characters long.", kit.Run("set Unity tag " + new string('x', 61), "click Add", "show"));
            kit.Run("set Unity tag kept", "click Add", "click outfit  ×");
            Assert.Equal(new[] { "kept" }, UnityTagStore.For(102));
            // Tags made in this project appear in a search from another project, so the tag store
            // is shared by projects.
            kit.OpenProject(Path.Combine(kit.Root, "other-project"));
            Assert.Contains("Label \"Dress B\"", kit.Run("menu Window/IxbeTix/Asset Notebook", "set Search kept", "show"));
        }

        [Fact]
        public void CatalogDataKeepsTheOldCatalogWhenAFileCannotBeRead()
        {
            var kit = Open(Three());
            kit.Run("click Settings", "click BOOTH Library Manager data", "click Copy location");
            Assert.Equal(kit.DatabasePath, kit.Run("clipboard"));
            string notDatabase = Path.Combine(kit.Root, "notes.db");
            // The text is long enough to fill a header-sized read yet is no SQLite file, so
            // opening it must fail.
            File.WriteAllText(notDatabase, "this is not a catalog, just words to fill more than one page of sqlite header room.");
            string refused = kit.Run("choose " + notDatabase, "click Choose data.db…", "show");
            Assert.Contains("Unable to read this file.", refused);
            Assert.Contains("3 / 3 items", refused);
            // After the refused choice the configured path and the list of 3 products stay as they
            // were.
            Assert.Equal(kit.DatabasePath, BoothCatalogReader.ConfiguredPath);
            string other = Path.Combine(kit.Root, "other.db");
            kit.Catalog(other, true, new Product(5, "Only one"));
            Assert.Contains("1 / 1 items", kit.Run("click Settings", "click BOOTH Library Manager data", "choose " + other, "click Choose data.db…", "show"));
            Assert.Contains("3 / 3 items", kit.Run("click Settings", "click BOOTH Library Manager data", "click Use default catalog", "show"));
        }
    }
}
