/*
 * Tests what happens when a unitypackage is imported into the project and how its GUIDs are read.
 * An import is matched against library packages of the same file name in the product download
 * folders: GUIDs found for one product are linked automatically and its image is queued, GUIDs
 * shared by several products or an unreadable source wait in AssetLinkStore.Pending for review,
 * and a package with no same-named source links nothing. The last test damages a valid package's
 * tar data in four ways and checks the message UnityPackageManifest.ReadGuids throws for each.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using IxbeTix.BoothLibraryUnity.Editor;
using UnityEditor;
using Xunit;

namespace IxbeTix.BoothLibraryUnity.Tests
{
    public class ImportTests
    {
        private static Kit Catalog()
        {
            var kit = new Kit();
            kit.Catalog(new Product(101, "Hair"), new Product(102, "Dress"));
            kit.Run("menu Window/IxbeTix/Asset Notebook");
            return kit;
        }

        [Fact]
        public void PackageFromOneProductsFolderIsLinkedAndItsImageQueued()
        {
            var kit = Catalog();
            // The package sits in a subfolder of 101's folder, and a differently named package in
            // 102's folder shares GUID 1, yet both GUIDs link only to 101.
            string package = Kit.UnityPackage(Path.Combine(kit.Library, "b101", "v2", "Hair.unitypackage"), (Kit.Guid32(1), "Assets/Hair/a.prefab"), (Kit.Guid32(2), "Assets/Hair/b.mat"));
            Kit.UnityPackage(Path.Combine(kit.Library, "b102", "Dress.unitypackage"), (Kit.Guid32(1), "Assets/Dress/a.prefab"));
            kit.Run("import " + package);
            Assert.Equal(new[] { (Kit.Guid32(1), 101L, "automatic"), (Kit.Guid32(2), 101L, "automatic") },
                AssetLinkStore.Links.Select(link => (link.assetGuid, link.productId, link.source)).OrderBy(link => link.assetGuid));
            Assert.Empty(AssetLinkStore.Pending);
            Assert.Equal("queued", ImportSetup.Find(101).status);
            Assert.Contains("Label \"Hair\"\n        Label \"Linked\"", kit.Show());
        }

        [Fact]
        public void SharedGuidsWaitForReviewAndLinkToTheChosenProduct()
        {
            var kit = Catalog();
            // Same-named packages in two product folders carry the same GUID, so neither product
            // can be chosen automatically.
            Kit.UnityPackage(Path.Combine(kit.Library, "b101", "Shared.unitypackage"), (Kit.Guid32(5), "Assets/Shared/s.shader"));
            string package = Kit.UnityPackage(Path.Combine(kit.Library, "b102", "Shared.unitypackage"), (Kit.Guid32(5), "Assets/Shared/s.shader"));
            kit.Run("import " + package);
            PendingMatch pending = Assert.Single(AssetLinkStore.Pending);
            Assert.Equal("共有GUIDのみ一致しました。", pending.reason);
            Assert.Equal(new[] { 101L, 102L }, pending.candidateIds.OrderBy(id => id));
            Assert.Empty(AssetLinkStore.Links);
            string review = kit.Run("click Review product links (1)", "show");
            Assert.Contains("Only shared GUIDs matched.", review);
            // Choosing Dress links the GUID to 102, empties the pending list and queues 102's
            // image.
            kit.Run("set pending-product-choice Dress (#102)", "click Link to selected product");
            Assert.Equal(102, Assert.Single(AssetLinkStore.Links).productId);
            Assert.Empty(AssetLinkStore.Pending);
            Assert.Equal("queued", ImportSetup.Find(102).status);
        }

        [Fact]
        public void LinkingAReviewEntryAsksBeforeMovingAnotherProductsLink()
        {
            var kit = new Kit();
            kit.Catalog(new Product(101, "Hair"), new Product(102, "Dress"), new Product(103, "Tool"));
            kit.Run("menu Window/IxbeTix/Asset Notebook");
            kit.Run("import " + Kit.UnityPackage(Path.Combine(kit.Library, "b101", "v2", "Hair.unitypackage"), (Kit.Guid32(1), "Assets/Hair/a.prefab"), (Kit.Guid32(2), "Assets/Hair/b.mat")));
            kit.Run("import " + Kit.UnityPackage(Path.Combine(kit.Library, "b102", "Dress.unitypackage"), (Kit.Guid32(3), "Assets/Dress/c.prefab")));
            var combo = new[] { (Kit.Guid32(2), "Assets/Hair/b.mat"), (Kit.Guid32(3), "Assets/Dress/c.prefab") };
            // Combo appears in both 103's and 102's folders and holds GUID 2, already linked to
            // 101, and GUID 3, already linked to 102, so it goes to review.
            Kit.UnityPackage(Path.Combine(kit.Library, "b103", "Combo.unitypackage"), combo);
            kit.Run("import " + Kit.UnityPackage(Path.Combine(kit.Library, "b102", "Combo.unitypackage"), combo));
            // Answering no to the question about moving GUID 2 from 101 leaves that link and the
            // pending entry unchanged.
            kit.Run("click Review product links (1)", "answer no", "click Link to selected product");
            Assert.Equal(101, AssetLinkStore.Links.Single(link => link.assetGuid == Kit.Guid32(2)).productId);
            Assert.Single(AssetLinkStore.Pending);
        }

        [Fact]
        public void PackageWithoutASameNamedSourceLinksNothing()
        {
            var kit = Catalog();
            string package = Kit.UnityPackage(Path.Combine(kit.Root, "Elsewhere.unitypackage"), (Kit.Guid32(9), "Assets/Else/e.txt"));
            // A library package holds the same GUID but has a different file name, so the import
            // finds no source and links nothing even though the file itself is imported.
            Kit.UnityPackage(Path.Combine(kit.Library, "b101", "Hair.unitypackage"), (Kit.Guid32(9), "Assets/Else/e.txt"));
            kit.Run("import " + package);
            Assert.True(File.Exists(Path.Combine(kit.Project, "Assets/Else/e.txt")));
            Assert.Empty(AssetLinkStore.Links);
            Assert.Empty(AssetLinkStore.Pending);
        }

        [Fact]
        public void AnUnreadableSourcePackageWaitsForReviewWithItsReason()
        {
            var kit = Catalog();
            string package = Kit.UnityPackage(Path.Combine(kit.Root, "Hair.unitypackage"), (Kit.Guid32(1), "Assets/Hair/a.prefab"));
            Directory.CreateDirectory(Path.Combine(kit.Library, "b101"));
            // 300 zero bytes, gzipped, decompress fine but end inside the first 512-byte tar
            // header, so the source cannot be read and its reason is stored for review.
            File.WriteAllBytes(Path.Combine(kit.Library, "b101", "Hair.unitypackage"), Gzip(new byte[300]));
            kit.Run("import " + package);
            Assert.StartsWith("一部のunitypackageを読めませんでした: ", Assert.Single(AssetLinkStore.Pending).reason);
            Assert.Contains("The unitypackage tar is truncated.", kit.Run("click Review product links (1)", "show"));
        }

        /// <summary>
        /// Gzips a byte array in memory; the GZipStream is closed before ToArray so the gzip
        /// trailer is written into output.
        /// </summary>
        private static byte[] Gzip(byte[] data)
        {
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionLevel.Fastest)) gzip.Write(data);
            return output.ToArray();
        }

        [Theory]
        [InlineData("header", "unitypackageのtarが途中で終わりました。")]
        [InlineData("data", "unitypackageのデータが途中で終わりました。")]
        [InlineData("octal", "tarサイズが8進数ではありません。")]
        [InlineData("end", "unitypackageのtar終端がありません。")]
        public void ReadGuidsRefusesDamagedPackages(string damage, string message)
        {
            // A fresh random folder under the temp path keeps each theory case's package separate;
            // the undamaged read first shows the package itself is valid.
            string path = Kit.UnityPackage(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "p.unitypackage"), (Kit.Guid32(1), "Assets/a.txt"));
            Assert.Equal(new[] { Kit.Guid32(1) }, UnityPackageManifest.ReadGuids(path, CancellationToken.None));
            byte[] tar;
            using (var gzip = new GZipStream(File.OpenRead(path), CompressionMode.Decompress))
            using (var copy = new MemoryStream()) { gzip.CopyTo(copy); tar = copy.ToArray(); }
            // A tar ends with two 512-byte zero blocks, and any further all-zero blocks before
            // them are padding; stepping back leaves entriesEnd just after the last entry's data.
            int entriesEnd = tar.Length - 1024;
            while (tar.Skip(entriesEnd - 512).Take(512).All(value => value == 0)) entriesEnd -= 512;
            tar = damage switch
            {
                "header" => tar.Take(300).ToArray(),
                "data" => tar.Take(520).ToArray(),
                "octal" => tar.Select((value, index) => index == 130 ? (byte)'9' : value).ToArray(),
                _ => tar.Take(entriesEnd).ToArray(),
            };
            File.WriteAllBytes(path, Gzip(tar));
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => UnityPackageManifest.ReadGuids(path, CancellationToken.None)).Message);
        }
    }
}
