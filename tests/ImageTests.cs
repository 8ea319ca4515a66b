/*
 * Checks product thumbnails end to end against ImageServer: download into ThumbnailCache, display
 * in the catalog list, saving into the project when a folder is linked, retry after failure,
 * resuming after an editor restart, and replacing the display image by hand. The Linked helper
 * serves a valid 4x3 PNG for product 101 and HTML for 102, links a project file under Assets/Hair
 * and selects that folder, so "Link selected folder to this product" applies to it. Results are
 * read from ImportSetup status, files on disk, the rendered window, and the server's per-name hit
 * counts, which show whether a cached file or a fresh download was used.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using IxbeTix.BoothLibraryUnity.Editor;
using UnityEditor;
using Xunit;

namespace IxbeTix.BoothLibraryUnity.Tests
{
    public class ImageTests
    {
        private static Kit Linked(ImageServer server, out string folderGuid)
        {
            var kit = new Kit();
            // A valid 4x3 PNG for 101 and HTML for 102 give one image that decodes and one that
            // must fail.
            server.Files["101.png"] = Kit.Png(4, 3);
            server.Files["102.png"] = System.Text.Encoding.UTF8.GetBytes("<html>not an image</html>");
            kit.Catalog(new Product(101, "Hair") { thumb = server.Url("101.png") }, new Product(102, "Dress") { thumb = server.Url("102.png") });
            kit.Asset("Assets/Hair/hair.prefab", Kit.Guid32(1));
            // The folder GUID is returned so tests can link the folder directly through
            // FolderLinkStore without the UI.
            folderGuid = AssetDatabase.AssetPathToGUID("Assets/Hair");
            kit.Run("menu Window/IxbeTix/Asset Notebook", "select Assets/Hair");
            return kit;
        }

        [Fact]
        public void ThumbnailIsDownloadedOnceCachedAndSavedIntoTheProject()
        {
            using var server = new ImageServer();
            var kit = Linked(server, out _);
            kit.Wait();
            Assert.Contains("#catalog-product-101\n        Image (4x3)", kit.Show());
            Assert.True(File.Exists(ThumbnailCache.PathFor(101)));
            // The HTML body for 102 does not decode, so nothing is cached for it.
            Assert.False(File.Exists(ThumbnailCache.PathFor(102)));
            kit.Run("click catalog-product-101", "click Link selected folder to this product", "wait");
            Assert.Equal("saved", ImportSetup.Find(101).status);
            // Saving writes the image and its .meta file inside the project, under the path the
            // thumbnail button later selects.
            string saved = Path.Combine(kit.Project, "Assets/IxbeTix/BoothLibraryUnity/Thumbnails/101.png");
            Assert.True(File.Exists(saved) && File.Exists(saved + ".meta"));
            string detail = kit.Show();
            Assert.Contains("Linked · Product image saved", detail);
            Assert.Contains("Select thumbnail", detail);
            kit.Run("click Select thumbnail");
            Assert.Equal("Assets/IxbeTix/BoothLibraryUnity/Thumbnails/101.png", AssetDatabase.GetAssetPath(Selection.activeObject));
            // A new window finds the cached download instead of asking again.
            Kit.Window<BoothCatalogWindow>().Close();
            kit.Run("menu Window/IxbeTix/Asset Notebook", "wait");
            Assert.Contains("#catalog-product-101\n        Image (4x3)", kit.Show());
            // One hit across two windows and a save shows every later use read the cached file.
            Assert.Equal(1, server.HitsFor("101.png"));
        }

        [Fact]
        public void ADamagedCachedDownloadIsDownloadedAgainForTheListAndTheSave()
        {
            using var server = new ImageServer();
            var kit = Linked(server, out _);
            kit.Wait();
            Kit.Window<BoothCatalogWindow>().Close();
            File.WriteAllText(ThumbnailCache.PathFor(101), "damaged");
            kit.Run("menu Window/IxbeTix/Asset Notebook", "wait");
            Assert.Contains("#catalog-product-101\n        Image (4x3)", kit.Show());
            File.WriteAllText(ThumbnailCache.PathFor(101), "damaged");
            kit.Run("click catalog-product-101", "click Link selected folder to this product", "wait");
            Assert.Equal("saved", ImportSetup.Find(101).status);
            // Three hits: the first list download, a new one after the cache was damaged for the
            // reopened window, and another when saving found it damaged again.
            Assert.Equal(3, server.HitsFor("101.png"));
        }

        [Fact]
        public void AnUrlThatServesNoImageFailsWithRetry()
        {
            using var server = new ImageServer();
            var kit = Linked(server, out _);
            kit.Run("click catalog-product-102", "click Link selected folder to this product", "wait");
            Assert.Equal("failed", ImportSetup.Find(102).status);
            string failed = kit.Show();
            Assert.Contains("Linked · Image saving failed", failed);
            Assert.Contains("Image saving failed. Asset links are preserved.\nUnable to decode the product image.", failed);
            // Serving a valid 6x6 PNG under the same name lets Retry succeed without any other
            // change.
            server.Files["102.png"] = Kit.Png(6, 6);
            kit.Run("click Retry image saving", "wait");
            Assert.Equal("saved", ImportSetup.Find(102).status);
        }

        [Fact]
        public void EntriesLeftSavingResumeAfterARestart()
        {
            using var server = new ImageServer();
            var kit = Linked(server, out string guid);
            FolderLinkStore.Set(guid, "101", "");
            string file = Path.Combine(kit.Project, "UserSettings", "IxbeTixBoothLibrary", "import-setup.json");
            // A queue entry left in "saving" is written straight to the settings file, and
            // clearing the static state through reflection makes ImportSetup read the file again.
            File.WriteAllText(file, "{\"images\":[{\"productId\":101,\"thumbnailUrl\":\"" + server.Url("101.png") + "\",\"status\":\"saving\",\"error\":\"\"}]}");
            typeof(ImportSetup).GetField("state", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            // The editor starting again runs the activation check, which resumes the queue.
            Kit.Activate(true);
            kit.Wait();
            Assert.Equal("saved", ImportSetup.Find(101).status);
        }

        [Fact]
        public void ReplacedDisplayImageIsShownUntilRestoredAndANonImageIsRefused()
        {
            using var server = new ImageServer();
            var kit = Linked(server, out string guid);
            FolderLinkStore.Set(guid, "101", "");
            string replacement = Path.Combine(kit.Root, "mine.jpg");
            File.WriteAllBytes(replacement, Kit.Png(7, 7));
            // The override is shown in the detail header and on the linked folder in the project
            // view, both at 7x7.
            kit.Run("wait", "click catalog-product-101", "choose " + replacement, "click Replace display image");
            Assert.Contains("#thumbnail-header\n        Image (7x7)", kit.Show());
            Assert.Contains("Assets/Hair: image  7x7", kit.Run("project"));
            // "answer yes" confirms the dialog that restoring asks for; the standard 4x3 image
            // then returns in both places.
            kit.Run("answer yes", "click Restore standard image", "wait");
            Assert.Contains("#thumbnail-header\n        Image (4x3)", kit.Show());
            Assert.Contains("Assets/Hair: image  4x3", kit.Run("project"));
            string notImage = Path.Combine(kit.Root, "notes.png");
            File.WriteAllText(notImage, "words");
            kit.Run("choose " + notImage, "click Replace display image");
            Assert.Contains("Could not read the image override: Unable to decode the product image.", kit.Show());
            // A file that fails to decode leaves no override stored for the product.
            Assert.False(ProductImageOverride.Has(101));
        }
    }
}
