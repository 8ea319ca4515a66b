/*
 * Tests the activation gate from the user's side. Without activation, every window shows only the
 * licence screen and the stores throw. In a configured build, empty and wrong keys are refused.
 * Removing activation needs a confirmation. Support info carries the version, OS and UI language.
 * Most tests build Kit with active set to false; ConfigureUnknownKey switches the build to a
 * configured key that no pasted text can match.
 */
using System;
using System.Reflection;
using IxbeTix.BoothLibraryUnity.Editor;
using UnityEditor;
using Xunit;

namespace IxbeTix.BoothLibraryUnity.Tests
{
    public class LicenceTests
    {
        /// <summary>A configured build whose key nobody knows: the hash of a discarded random value.</summary>
        private static void ConfigureUnknownKey()
        {
            // Hashes 16 random bytes and keeps only the 64-character lowercase hex digest; the
            // bytes are thrown away, so no matching key exists.
            using var sha = System.Security.Cryptography.SHA256.Create();
            string hash = Convert.ToHexString(sha.ComputeHash(Guid.NewGuid().ToByteArray())).ToLowerInvariant();
            // Kit sets this field back to null before every test, so only the tests that call this
            // method see a configured build.
            typeof(CatalogActivation).GetField("configuredHash", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, hash);
        }

        [Fact]
        public void BuildWithoutKeyShowsOnlyTheLicenceScreenAndStoresRefuseWork()
        {
            var kit = new Kit(active: false);
            kit.Catalog(new Product(101, "Hair"));
            string screen = kit.Run("menu Window/IxbeTix/Asset Notebook", "show");
            Assert.Contains("Asset Notebook v1.0.0", screen);
            Assert.Contains("This build has no activation key configured.", screen);
            Assert.Contains("Copy support info", screen);
            Assert.Contains("Close window", screen);
            // The catalog is written but its product name must not appear while the build is not
            // activated.
            Assert.DoesNotContain("Hair", screen);
            // The other windows open the licence screen instead of their own.
            kit.Run("click Close window", "menu Window/IxbeTix/Asset Notebook Auto link");
            Assert.Contains("no activation key configured", kit.Show());
            // The exact Japanese message is compared, not just the exception type.
            Assert.Equal("アセットノートは有効化されていません。", Assert.Throws<InvalidOperationException>(() => AssetLinkStore.Links).Message);
            Assert.Throws<InvalidOperationException>(() => BoothCatalogReader.Read(kit.DatabasePath));
            // The host reports a greyed-out menu item as "disabled: " followed by its path.
            Assert.Equal("disabled: Assets/IxbeTix/Open product page", kit.Run("menu Assets/IxbeTix/Open product page"));
            // Preferences that cannot be read are reported as such, not as a missing activation.
            string preferences = System.IO.Path.Combine(kit.Root, "user", "UnityStandIn", "EditorPrefs.json");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(preferences));
            System.IO.File.WriteAllText(preferences, "{ damaged");
            Assert.StartsWith("アセットノートの有効化情報を読めません: ", Assert.Throws<InvalidOperationException>(() => AssetLinkStore.Links).Message);
        }

        [Fact]
        public void ConfiguredBuildRefusesEmptyAndWrongKeys()
        {
            var kit = new Kit(active: false);
            ConfigureUnknownKey();
            // "paste" with only spaces puts blank text on the clipboard, which counts as an empty
            // key.
            kit.Run("menu IxbeTix/Asset Notebook", "paste  ", "click Paste unlock key");
            Assert.Contains("The unlock key is empty.", kit.Show());
            kit.Run("paste not-the-key", "click Paste unlock key");
            Assert.Contains("This is not a valid unlock key.", kit.Show());
            kit.Run("click Enter manually", "set TextField typed-wrong-key", "click Verify");
            string screen = kit.Show();
            Assert.Contains("This is not a valid unlock key.", screen);
            // Text typed as a key is not echoed back on the screen.
            Assert.DoesNotContain("typed-wrong-key", screen);
            Assert.False(CatalogActivation.IsActive);
            // A refused key leaves no saved preference behind.
            Assert.False(EditorPrefs.HasKey(CatalogActivation.PreferenceKey));
        }

        [Fact]
        public void LicenceScreenReturnsToTheCatalogAndRemovesActivationOnlyWhenConfirmed()
        {
            var kit = new Kit();
            // Kit has already set the cached answer to active, so the newly configured hash does
            // not change it and the screen shows Active.
            ConfigureUnknownKey();
            kit.Catalog(new Product(101, "Hair"), new Product(102, "Dress"));
            // The search and selection are set before the detour, and the checks after "Start
            // using" show the filter, the "1 / 2 items" count and the product header all survive
            // it.
            kit.Run("menu Window/IxbeTix/Asset Notebook", "set Search Dre", "click catalog-product-102");
            Assert.Equal("menu item: License information", kit.Run("windowmenu"));
            kit.Run("pick License information");
            Assert.Contains("Active (saved for this PC and OS user)", kit.Show());
            kit.Run("click Start using Asset Notebook");
            string catalog = kit.Show();
            Assert.Contains("[Search] = Dre", catalog);
            Assert.Contains("1 / 2 items", catalog);
            Assert.Contains("#product-header", catalog);
            // "answer no" is queued before the click, so the confirmation dialog receives it and
            // activation stays.
            kit.Run("click Settings", "click License information", "answer no", "click Remove activation for this OS user");
            Assert.True(CatalogActivation.IsActive);
            kit.Run("answer yes", "click Remove activation for this OS user");
            Assert.False(CatalogActivation.IsActive);
            Assert.Contains("Paste unlock key", kit.Show());
        }

        [Fact]
        public void SupportInfoCopiesVersionOsAndLanguageAndNamesAMismatch()
        {
            var kit = new Kit(active: false);
            kit.Run("menu Window/IxbeTix/Asset Notebook", "click Copy support info");
            string copied = kit.Run("clipboard");
            Assert.StartsWith("Asset Notebook v1.0.0\n", copied.Replace("\r", ""));
            Assert.Contains("OS: Linux ", copied);
            Assert.Contains("UI: English (en)", copied);
            // Changes the loaded package's version so that it no longer matches the built-in one;
            // finally restores it so later tests see the real value.
            var info = UnityEditor.PackageManager.PackageInfo.Loaded[EditorHost.Host.Package];
            string version = info.version;
            info.version = "9.9.9";
            try
            {
                kit.Run("click Close window", "menu Window/IxbeTix/Asset Notebook", "click 日本語", "click 問い合わせ情報をコピー");
                // On a mismatch, the screen header switches to its unknown-version wording, while
                // the copied text still names the package version 1.0.0.
                Assert.Contains("アセットノート v不明（版情報の不一致）", kit.Show());
                Assert.Contains("パッケージ版: 1.0.0", kit.Run("clipboard"));
                Assert.Contains("UI: 日本語 (ja)", kit.Run("clipboard"));
            }
            finally { info.version = version; }
        }
    }
}
