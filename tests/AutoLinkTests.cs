/*
 * Drives the automatic linking flow end to end through Kit, which builds a catalog, product
 * download folders holding unitypackages, and matching project files, then issues editor menu,
 * click and wait commands. Every test starts from the same Library setup, runs Auto link, and
 * reads results back from AssetLinkStore, ImportSetup, AutomaticLinkService and the rendered
 * window text. Between them the tests check which matches are applied or listed for attention,
 * that Undo reverts only what the run added, that a stopped run applies nothing until Continue,
 * that one unreadable package holds back the whole run, and that extra library locations are
 * deduplicated and scanned.
 */
using System.IO;
using System.Linq;
using IxbeTix.BoothLibraryUnity.Editor;
using Xunit;

namespace IxbeTix.BoothLibraryUnity.Tests
{
    public class AutoLinkTests
    {
        /// <summary>
        /// 101 has two exclusive matches, 102 one, 103 two of which one is linked to another
        /// product; the project holds all their files.
        /// </summary>
        private static Kit Library()
        {
            var kit = new Kit();
            kit.Catalog(new Product(101, "Hair"), new Product(102, "Dress"), new Product(103, "Tool"));
            Kit.UnityPackage(Path.Combine(kit.Library, "b101", "Hair.unitypackage"), (Kit.Guid32(1), "Assets/Hair/a.prefab"), (Kit.Guid32(2), "Assets/Hair/b.mat"));
            Kit.UnityPackage(Path.Combine(kit.Library, "b102", "Dress.unitypackage"), (Kit.Guid32(3), "Assets/Dress/a.prefab"));
            Kit.UnityPackage(Path.Combine(kit.Library, "b103", "Tool.unitypackage"), (Kit.Guid32(4), "Assets/Tool/a.cs"), (Kit.Guid32(5), "Assets/Tool/b.cs"));
            // Every GUID from the three packages also exists as a project file, so each match has
            // a file to link; GUIDs 1 to 5 cover exactly the ones packaged above.
            foreach (int n in new[] { 1, 2, 3, 4, 5 }) kit.Asset("Assets/Files/f" + n + ".asset", Kit.Guid32(n));
            // Linking GUID 4 to 102 by hand before the run is what turns 103's package into a
            // conflict rather than a clean match, and it is the link Undo must leave in place.
            AssetLinkStore.Assign(new[] { Kit.Guid32(4) }, 102, "manual");
            kit.Run("menu Window/IxbeTix/Asset Notebook");
            return kit;
        }

        /// <summary>
        /// Parses each link's GUID as hexadecimal and sorts, so a GUID built by Kit.Guid32(n)
        /// compares as plain n, as the assertions rely on; links for Guid32(2) and Guid32(1) come
        /// back as {1, 2}.
        /// </summary>
        private static long[] LinkedTo(long productId) => AssetLinkStore.Links.Where(link => link.productId == productId).Select(link => long.Parse(link.assetGuid, System.Globalization.NumberStyles.HexNumber)).OrderBy(n => n).ToArray();

        [Fact]
        public void AutoLinkLinksSafeMatchesListsTheRestAndUndoRemovesExactlyTheAdded()
        {
            var kit = Library();
            string summary = kit.Run("click Auto link", "wait", "show");
            // One clean product with two files is linked, while 102 with a single exclusive GUID
            // and 103 with its conflict make up the two that need attention.
            Assert.Contains("Linked: 1 products, 2 files · Needs attention: 2", summary);
            Assert.Equal(new long[] { 1, 2 }, LinkedTo(101));
            // Requested, then failed here: the catalog has no image URL for it.
            Assert.Equal("failed", ImportSetup.Find(101).status);
            string attention = kit.Run("click Details", "show");
            Assert.Contains("Foldout \"Needs attention: 2\" (open)", attention);
            Assert.Contains("Dress\nAt most one exclusive GUID matches.", attention);
            Assert.Contains("Tool\nThis conflicts with an existing product link.", attention);
            Assert.Contains("Button #open-review-product-103 \"Open product\"", attention);
            kit.Run("click open-review-product-103");
            Assert.Contains("#product-header", kit.Show());
            // Undo reports 2 links, so both automatic links to 101 go while the earlier manual
            // link of GUID 4 to 102 survives.
            kit.Run("menu Window/IxbeTix/Asset Notebook Auto link", "click Undo");
            Assert.Empty(LinkedTo(101));
            Assert.Equal(new long[] { 4 }, LinkedTo(102));
            Assert.Contains("Undid the last auto link: 2 links", kit.Show());
        }

        [Fact]
        public void StoppedRunAppliesNothingAndContinueFinishesIt()
        {
            var kit = Library();
            kit.Run("click Auto link", "click Stop", "wait");
            Assert.True(AutomaticLinkService.Current.Cancelled);
            Assert.Empty(LinkedTo(101));
            Assert.Contains("Auto link stopped. Nothing was linked.", kit.Show());
            // The operation id is read before Continue so the test can check that the resumed run
            // keeps it instead of starting a new one.
            string operation = AutomaticLinkService.Current.operationId;
            kit.Run("click Continue", "wait");
            Assert.Equal(new long[] { 1, 2 }, LinkedTo(101));
            Assert.Equal(operation, ExistingAssetsBulkStore.Read().runId);
        }

        [Fact]
        public void UnreadablePackageHoldsTheRunBackUntilRetried()
        {
            var kit = Library();
            string broken = Path.Combine(kit.Library, "b102", "Extra.unitypackage");
            // An unreadable file in 102's folder holds back the whole run, so even 101's readable
            // package stays unlinked until Retry.
            File.WriteAllText(broken, "not gzip");
            kit.Run("click Auto link", "wait");
            Assert.Empty(LinkedTo(101));
            Assert.StartsWith("Linked: 0 products, 0 files · Needs attention: ", AutomaticLinkService.Summary);
            var unreadable = Assert.Single(AutomaticLinkService.Current.issues, issue => issue.kind == "unreadable");
            Assert.True(unreadable.Retryable);
            Assert.Contains("Automatic linking was held because some packages could not be read.", kit.Run("click Details", "show"));
            File.Delete(broken);
            kit.Run("focus Asset Notebook", "click Retry", "wait");
            Assert.Equal(new long[] { 1, 2 }, LinkedTo(101));
        }

        [Fact]
        public void LocationsAreAddedOnceRemovedAndScanned()
        {
            var kit = Library();
            string old = Path.Combine(kit.Root, "old-library");
            kit.Catalog(new Product(101, "Hair"), new Product(105, "Shoes"));
            Kit.UnityPackage(Path.Combine(old, "b105", "Shoes.unitypackage"), (Kit.Guid32(7), "Assets/Shoes/a.fbx"), (Kit.Guid32(8), "Assets/Shoes/b.fbx"));
            kit.Asset("Assets/Shoes/a.fbx", Kit.Guid32(7));
            kit.Asset("Assets/Shoes/b.fbx", Kit.Guid32(8));
            // The same folder is added a second time in upper case; only one entry may result, so
            // location paths compare without regard to case.
            kit.Run("menu Window/IxbeTix/Asset Notebook Auto link", "click Library locations", "choose " + old, "click Add location", "choose " + old.ToUpperInvariant(), "click Add location");
            string locations = kit.Show();
            Assert.Contains("TextField [Current] = " + kit.Library, locations);
            Assert.Single(locations.Split('\n'), line => line.Contains("TextField = " + old, System.StringComparison.OrdinalIgnoreCase));
            kit.Run("click Auto link", "wait");
            Assert.Equal(new long[] { 7, 8 }, LinkedTo(105));
            // Removing the added location leaves no stored roots; the configured library appears
            // as Current and is not kept in that list.
            kit.Run("click ×");
            Assert.Empty(ExistingAssetsScanRoots.Load().roots);
        }
    }
}
