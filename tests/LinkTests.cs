/*
 * Tests linking project content to catalog products: folder links from the main window and the
 * folder-links window, the Project overlay, opening a product page, the review queue, "Open in
 * Assets" and damaged folder registrations. Each test starts from Open's catalog of products 101,
 * 102 and 103. Fixtures are project files with Guid32 GUIDs plus links made directly through
 * FolderLinkStore.Set and AssetLinkStore.Assign.
 */
using System.IO;
using System.Linq;
using IxbeTix.BoothLibraryUnity.Editor;
using UnityEditor;
using UnityEngine;
using Xunit;

namespace IxbeTix.BoothLibraryUnity.Tests
{
    public class LinkTests
    {
        private static Kit Open()
        {
            var kit = new Kit();
            // Products 101 Hair, 102 Dress and 103 Tool are the ids and labels that the tests
            // below refer to.
            kit.Catalog(new Product(101, "Hair"), new Product(102, "Dress"), new Product(103, "Tool"));
            return kit;
        }

        private static string FolderPath(Kit kit, string assetPath) => Path.Combine(kit.Project, assetPath);

        [Fact]
        public void LinkSelectedFolderAsksBeforeRelinkingAndQueuesTheImage()
        {
            var kit = Open();
            kit.Asset("Assets/Hair/hair.prefab", Kit.Guid32(1));
            // The folder's GUID is not fixed; AssetDatabase assigns it when Kit.Asset refreshes,
            // so it is read only after the file exists.
            string guid = AssetDatabase.AssetPathToGUID("Assets/Hair");
            kit.Run("menu Window/IxbeTix/Asset Notebook", "click catalog-product-101", "select Assets/Hair");
            Assert.Contains("Label \"Assets/Hair\"", kit.Show());
            kit.Run("click Link selected folder to this product");
            Assert.Equal("101", FolderLinkStore.Find(guid).boothItemId);
            // Linking also queues an image import for the product, shown as "Saving product
            // image…".
            Assert.Equal("queued", ImportSetup.Find(101).status);
            Assert.Contains("Linked · Saving product image…", kit.Show());
            // Relinking a folder that is already linked asks first; "no" keeps the link to 101.
            kit.Run("click catalog-product-102", "answer no", "click Link selected folder to this product");
            Assert.Equal("101", FolderLinkStore.Find(guid).boothItemId);
            kit.Run("answer yes", "click Link selected folder to this product");
            Assert.Equal("102", FolderLinkStore.Find(guid).boothItemId);
        }

        [Fact]
        public void FolderLinksWindowChecksIdAndImageThenSavesAndRemoves()
        {
            var kit = Open();
            kit.Asset("Assets/Pack/a.txt", Kit.Guid32(1));
            string image = Path.Combine(kit.Root, "image.png");
            File.WriteAllBytes(image, Kit.Png());
            kit.Run("menu Window/IxbeTix/Asset Notebook Folder links");
            string empty = kit.Show();
            Assert.Contains("Select a folder in Project.", empty);
            Assert.Contains("Button \"Save\" (disabled)", empty);
            // With a file selected instead of a folder, the link menu item is disabled.
            Assert.Equal("disabled: Assets/IxbeTix/Link BOOTH product", kit.Run("select Assets/Pack/a.txt", "menu Assets/IxbeTix/Link BOOTH product"));
            // "12a" is refused as non-numeric before the image is checked.
            kit.Run("select Assets/Pack", "menu Assets/IxbeTix/Link BOOTH product", "set Product ID 12a", "click Save");
            Assert.Contains("Enter a numeric product ID.", kit.Show());
            kit.Run("set Product ID 101", "set Product image " + Path.Combine(kit.Root, "missing.png"), "click Save");
            Assert.Contains("Image file not found.", kit.Show());
            kit.Run("set Product image " + image, "click Save");
            Assert.Contains("Saved.", kit.Show());
            string guid = AssetDatabase.AssetPathToGUID("Assets/Pack");
            // The image path is stored exactly as it was entered.
            Assert.Equal(image, FolderLinkStore.Find(guid).thumbnailPath);
            // Reopening through the other menu entry still holds Assets/Pack, so Remove acts on
            // that folder's link.
            kit.Run("menu Window/IxbeTix/Asset Notebook フォルダー設定", "click Remove");
            Assert.Contains("Removed.", kit.Show());
            Assert.Null(FolderLinkStore.Find(guid));
        }

        [Fact]
        public void FolderLinksWindowFindsAProjectRelativeImageFromTheProjectFolder()
        {
            var kit = Open();
            kit.Asset("Assets/Pack/a.txt", Kit.Guid32(1));
            // The image is given as a project-relative path, and it is found from the project
            // folder.
            kit.Asset("Assets/IxbeTix/BoothLibraryUnity/Thumbnails/101.png", Kit.Guid32(2), Kit.Png());
            kit.Run("select Assets/Pack", "menu Window/IxbeTix/Asset Notebook Folder links", "set Product ID 101",
                "set Product image Assets/IxbeTix/BoothLibraryUnity/Thumbnails/101.png", "click Save");
            Assert.Contains("Saved.", kit.Show());
        }

        [Fact]
        public void ProjectOverlayDrawsTheLinkedImageAndCountsMixedFolders()
        {
            var kit = Open();
            kit.Asset("Assets/Linked/a.txt", Kit.Guid32(1));
            kit.Asset("Assets/Mixed/b.txt", Kit.Guid32(2));
            kit.Asset("Assets/Mixed/c.txt", Kit.Guid32(3));
            string image = Path.Combine(kit.Root, "image.png");
            File.WriteAllBytes(image, Kit.Png(5, 5));
            // Linked gets a folder link with a 5x5 image. Mixed holds two assets linked to two
            // different products.
            FolderLinkStore.Set(AssetDatabase.AssetPathToGUID("Assets/Linked"), "101", image);
            AssetLinkStore.Assign(new[] { Kit.Guid32(2) }, 102, "manual");
            AssetLinkStore.Assign(new[] { Kit.Guid32(3) }, 103, "manual");
            string drawn = kit.Run("project");
            // The linked folder draws its image at 72px over the folder icon; the mixed folder is
            // labelled with the count of its products, 2.
            Assert.Contains("Assets/Linked: image  5x5 at 72px, image Folder Icon 16x16", drawn);
            Assert.Contains("Assets/Mixed: label 2", drawn);
            // The drawn image is hidden and cached; a script reload must not leave it loaded.
            kit.Run("recompile");
            // After the reload no Texture2D is left, including the one the overlay cached.
            Assert.Empty(Resources.FindObjectsOfTypeAll<Texture2D>());
        }

        [Fact]
        public void OpenProductPageFromProjectOnlyForALinkedFolder()
        {
            var kit = Open();
            kit.Asset("Assets/Linked/a.txt", Kit.Guid32(1));
            kit.Asset("Assets/Other/b.txt", Kit.Guid32(2));
            // Only the asset inside Linked is assigned and the folder gets no folder link, yet the
            // menu item is enabled for the folder.
            AssetLinkStore.Assign(new[] { Kit.Guid32(1) }, 103, "manual");
            Assert.Equal("disabled: Assets/IxbeTix/Open product page", kit.Run("select Assets/Other", "menu Assets/IxbeTix/Open product page"));
            kit.Run("select Assets/Linked", "menu Assets/IxbeTix/Open product page");
            // The opened page is built from product id 103.
            Assert.Equal(new[] { "https://booth.pm/ja/items/103" }, Application.OpenedUrls);
        }

        [Fact]
        public void ReviewEntryIsRemovedOnlyWhenConfirmedAndOffersNoAbsentProduct()
        {
            var kit = Open();
            kit.Asset("Assets/Pack/a.txt", Kit.Guid32(1));
            // Candidate 999 is not in the catalog, so the entry offers no product and its open
            // button is disabled.
            AssetLinkStore.AddPending(new PendingMatch { packageName = "Gone", reason = "照合中です。", assetGuids = { Kit.Guid32(1) }, candidateIds = { 999 } });
            kit.Run("menu Window/IxbeTix/Asset Notebook", "click Review product links (1)");
            string review = kit.Show();
            Assert.Contains("There are no available candidate products in the current catalog.", review);
            Assert.Contains("Button #open-pending-product \"Open product\" (disabled)", review);
            kit.Run("answer no", "click Remove this item from review");
            Assert.Single(AssetLinkStore.Pending);
            kit.Run("answer yes", "click Remove this item from review");
            Assert.Empty(AssetLinkStore.Pending);
            Assert.Contains("There are no imports to review.", kit.Show());
        }

        [Fact]
        public void OpenInAssetsSelectsOneTargetAndOffersSeveralInAMenu()
        {
            var kit = Open();
            kit.Asset("Assets/A/x.prefab", Kit.Guid32(1));
            kit.Asset("Assets/A/w.prefab", Kit.Guid32(4));
            kit.Asset("Assets/B/y.prefab", Kit.Guid32(2));
            kit.Asset("Assets/B/z.prefab", Kit.Guid32(3));
            FolderLinkStore.Set(AssetDatabase.AssetPathToGUID("Assets/A"), "101", "");
            // Product 101 owns folder A through its folder link, plus y in B; w in A belongs to
            // 103. So 101's targets are the folder as a whole and y alone.
            AssetLinkStore.Assign(new[] { Kit.Guid32(1), Kit.Guid32(2) }, 101, "manual");
            AssetLinkStore.Assign(new[] { Kit.Guid32(3) }, 102, "manual");
            AssetLinkStore.Assign(new[] { Kit.Guid32(4) }, 103, "manual");
            string menu = kit.Run("menu Window/IxbeTix/Asset Notebook", "click catalog-product-101", "click Open in Assets");
            // Menu text shows paths with the division slash ∕, while pick takes the path with
            // ordinary slashes.
            Assert.Equal("menu item: Assets∕A\nmenu item: Assets∕B∕y.prefab", menu);
            kit.Run("pick Assets/B/y.prefab");
            Assert.Equal("Assets/B/y.prefab", AssetDatabase.GetAssetPath(Selection.activeObject));
            // Product 102 has a single target, z, so no menu appears, the output is empty and z is
            // selected directly.
            Assert.Equal("", kit.Run("click catalog-product-102", "click Open in Assets"));
            Assert.Equal("Assets/B/z.prefab", AssetDatabase.GetAssetPath(Selection.activeObject));
        }

        [Theory]
        [InlineData("{\"links\":[null]}")]
        [InlineData("not json at all")]
        [InlineData("{\"links\":[{\"folderGuid\":1}]}")]
        public void DamagedRegistrationsShowTheNoticeKeepTheFileAndRecoverOnReload(string damaged)
        {
            var kit = Open();
            string file = Path.Combine(kit.Project, "UserSettings", "IxbeTixBoothLibrary", "folder-links.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, damaged);
            kit.Asset("Assets/Pack/a.txt", Kit.Guid32(1));
            string notice = kit.Run("menu Window/IxbeTix/Asset Notebook", "select Assets/Pack", "click catalog-product-101", "show");
            Assert.Contains("Folder registrations cannot be read.", notice);
            // There are three "Link status unknown" rows, the same number as the products in the
            // catalog.
            Assert.Equal(3, notice.Split('\n').Count(line => line.Contains("\"Link status unknown\"")));
            Assert.Contains("Button \"Link selected folder to this product\" (disabled)", notice);
            // The damaged file is left exactly as written.
            Assert.Equal(damaged, File.ReadAllText(file));
            // A valid file linking Pack to 102 is written in its place; "Reload registrations"
            // reads it without reopening the project.
            File.WriteAllText(file, "{\"links\":[{\"folderGuid\":\"" + AssetDatabase.AssetPathToGUID("Assets/Pack") + "\",\"boothItemId\":\"102\",\"thumbnailPath\":\"\"}]}");
            string recovered = kit.Run("click Reload registrations", "show");
            Assert.DoesNotContain("Folder registrations cannot be read.", recovered);
            // The Dress label is directly followed by its Linked status on the next indented line.
            Assert.Contains("Label \"Dress\"\n        Label \"Linked\"", recovered);
        }
    }
}
