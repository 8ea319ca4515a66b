using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEditor;

namespace IxbeTix.BoothLibraryUnity.Editor
{
    /// <summary>
    /// The licence check every store and window calls. The build carries the SHA-256 hex of the
    /// expected unlock key as assembly metadata; the activation is saved as that hash in
    /// EditorPrefs, so it reaches every project of this PC and OS user.
    /// </summary>
    internal static class CatalogActivation
    {
        internal const string KeyHashMetadataKey = "IxbeTix.AssetCatalog.ActivationKeyHash";
        internal const string PreferenceKey = "IxbeTix.AssetCatalog.Activation.v1";
        /// <summary>
        /// null until first read. A build without the metadata, or with it empty, is not
        /// configured and can never be activated.
        /// </summary>
        private static string configuredHash;
        /// <summary>
        /// The answer of IsActive, kept until TryActivate or Forget changes it, so the Project
        /// window's per-row checks do not read the preferences each time.
        /// </summary>
        private static bool? active;

        internal static event Action Changed;

        private static string ConfiguredHash
        {
            get
            {
                if (configuredHash == null)
                    configuredHash = (typeof(CatalogActivation).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                        .FirstOrDefault(attribute => attribute.Key == KeyHashMetadataKey)?.Value ?? "").Trim().ToLowerInvariant();
                return configuredHash;
            }
        }

        public static bool IsConfigured { get { return ConfiguredHash.Length > 0; } }

        public static bool IsActive
        {
            get
            {
                if (active.HasValue) return active.Value;
                // A preference that cannot be read counts as inactive and is read again next time;
                // RequireActive reports why.
                try { active = IsConfigured && SavedHash() == ConfiguredHash; }
                catch { return false; }
                return active.Value;
            }
        }

        public static bool HasStaleSavedHash
        {
            get
            {
                try
                {
                    string saved = SavedHash();
                    return saved.Length > 0 && saved != ConfiguredHash;
                }
                catch { return false; }
            }
        }

        public static void RequireActive()
        {
            if (IsActive) return;
            // A failed read is reported as such, so the user is not told to activate again.
            try { SavedHash(); }
            catch (Exception exception) { throw new InvalidOperationException("アセットノートの有効化情報を読めません: " + exception.Message, exception); }
            throw new InvalidOperationException("アセットノートは有効化されていません。");
        }

        /// <summary>
        /// A key whose hash differs saves nothing. A failure to save throws, so the caller can
        /// tell a refused key from a lost activation.
        /// </summary>
        public static bool TryActivate(string key)
        {
            if (!IsConfigured || key == null) return false;
            string hash = Hash(key.Trim());
            if (hash != ConfiguredHash) return false;
            EditorPrefs.SetString(PreferenceKey, hash);
            active = true;
            RaiseChanged();
            return true;
        }

        public static void Forget()
        {
            EditorPrefs.DeleteKey(PreferenceKey);
            active = false;
            RaiseChanged();
        }

        private static string SavedHash() { return (EditorPrefs.GetString(PreferenceKey, "") ?? "").Trim().ToLowerInvariant(); }

        private static string Hash(string key)
        {
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(key)).Select(value => value.ToString("x2")));
        }

        private static void RaiseChanged() { L.Raise(Changed); }
    }
}
