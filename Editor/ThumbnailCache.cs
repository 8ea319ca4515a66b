using System;
using System.IO;
using UnityEditor;
using UnityEngine;

namespace IxbeTix.BoothLibraryUnity.Editor
{
    /// <summary>
    /// Downloaded product images, cached per user beside the shared tag file, and their PNG copies
    /// in the project's Thumbnails folder.
    /// </summary>
    internal static class ThumbnailCache
    {
        internal const string AssetFolder = "Assets/IxbeTix/BoothLibraryUnity/Thumbnails";
        private static string CacheFolder
        { get { return Path.Combine(Path.GetDirectoryName(StateFiles.GlobalTagPath), "thumbnails"); } }
        private static string ProjectRoot { get { return Directory.GetParent(Application.dataPath).FullName; } }

        /// <summary>One file per product id; it holds the downloaded bytes as they came.</summary>
        public static string PathFor(long id)
        {
            CatalogActivation.RequireActive();
            return Path.Combine(CacheFolder, id + ".image");
        }

        public static void Save(long id, byte[] bytes)
        {
            CatalogActivation.RequireActive();
            WriteWhole(PathFor(id), bytes);
        }

        public static Texture2D Load(long id)
        {
            string path = PathFor(id);
            if (!File.Exists(path)) return null;
            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            { throw new IOException("BOOTH画像キャッシュを読めません: " + exception.Message, exception); }
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            if (texture.LoadImage(bytes)) return texture;
            // A file that does not decode counts as no cache, so the image is downloaded again.
            UnityEngine.Object.DestroyImmediate(texture);
            return null;
        }

        public static string AssetPathFor(long id)
        {
            CatalogActivation.RequireActive();
            return AssetFolder + "/" + id + ".png";
        }

        public static bool HasAsset(long id) { return File.Exists(Path.Combine(ProjectRoot, AssetPathFor(id))); }

        public static void ExportToAssets(long id, Texture2D texture)
        {
            string assetPath = AssetPathFor(id);
            WriteWhole(Path.Combine(ProjectRoot, assetPath), texture.EncodeToPNG());
            AssetDatabase.ImportAsset(assetPath);
        }

        /// <summary>
        /// A unique temp file swapped in whole, as StateFiles.Write does, so a reader never sees a
        /// half-written image.
        /// </summary>
        internal static void WriteWhole(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, bytes);
                StateFiles.CommitTemp(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    /// <summary>
    /// A product's local replacement image for this project, kept in the project's UserSettings.
    /// It wins over the downloaded image in the list, the detail and the Project overlay.
    /// </summary>
    internal static class ProductImageOverride
    {
        private static string Folder
        { get { return Path.GetDirectoryName(StateFiles.ProjectPath); } }

        public static string PathFor(long id)
        {
            CatalogActivation.RequireActive();
            return Path.Combine(Folder, "display-image-" + id);
        }

        public static bool Has(long id) { return File.Exists(PathFor(id)); }

        /// <summary>Only a file that decodes as an image is copied.</summary>
        public static void Set(long id, string sourcePath)
        {
            CatalogActivation.RequireActive();
            byte[] bytes;
            try { bytes = File.ReadAllBytes(sourcePath); }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            { throw new IOException("差し替え画像を読めません: " + exception.Message, exception); }
            var probe = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                if (!probe.LoadImage(bytes)) throw new IOException("差し替え画像を読めません: " + "商品画像を読み取れません。");
            }
            finally { UnityEngine.Object.DestroyImmediate(probe); }
            ThumbnailCache.WriteWhole(PathFor(id), bytes);
            Shown(id);
        }

        public static Texture2D Load(long id)
        {
            if (!Has(id)) return null;
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            if (texture.LoadImage(File.ReadAllBytes(PathFor(id)))) return texture;
            UnityEngine.Object.DestroyImmediate(texture);
            return null;
        }

        public static void Clear(long id)
        {
            if (!Has(id)) return;
            File.Delete(PathFor(id));
            Shown(id);
        }

        private static void Shown(long id)
        {
            BoothCatalogWindow.RefreshProductImage(id);
            BoothFolderOverlay.ClearImageCache();
            EditorApplication.RepaintProjectWindow();
        }
    }
}
