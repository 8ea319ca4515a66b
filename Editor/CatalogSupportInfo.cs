/*
 * Works out the package's own version by cross-checking package-manager data, the package.json
 * manifest and an assembly metadata attribute, and builds a bilingual support-report text.
 * ReadVersion gathers those inputs and passes them to Resolve; any failure along the way yields a
 * CatalogPackageVersion with issue "unknown". CaptureText reads Unity and OS details, and
 * BuildText passes them through SafeUnityVersion and SafeOS so that only values in an expected
 * format reach the text and anything else becomes "Unknown".
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace IxbeTix.BoothLibraryUnity.Editor
{
    /// <summary>
    /// A null issue marks the version as known; otherwise issue is "unknown" or "mismatch", and
    /// value stays null.
    /// </summary>
    internal sealed class CatalogPackageVersion
    {
        internal readonly string value;
        internal readonly string issue;
        internal readonly string packageVersion;
        internal readonly string dllVersion;
        internal bool Known { get { return issue == null; } }
        internal CatalogPackageVersion(string value, string issue, string packageVersion = null, string dllVersion = null)
        {
            this.value = value;
            this.issue = issue;
            this.packageVersion = packageVersion;
            this.dllVersion = dllVersion;
        }
        internal string Text(bool japanese)
        {
            // Only a mismatch gets its own wording; any other issue prints as plain unknown.
            if (!Known) return issue == "mismatch" ? (japanese ? "不明（版情報の不一致）" : "Unknown (version mismatch)") : (japanese ? "不明" : "Unknown");
            return value;
        }
        internal string Label(bool japanese) { return (japanese ? "アセットノート" : "Asset Notebook") + " v" + Text(japanese); }
    }

    internal static class CatalogSupportInfo
    {
        internal const string PackageName = "com.ixbetix.booth-library-unity";
        internal const string VersionMetadataKey = "IxbeTix.AssetCatalog.PackageVersion";
        /// <summary>
        /// Strict semantic-version pattern: no leading zeros in the three numbers, with optional
        /// prerelease and build parts.
        /// </summary>
        private static readonly Regex SemVersion = new Regex(@"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(-[0-9A-Za-z-]+(\.[0-9A-Za-z-]+)*)?(\+[0-9A-Za-z-]+(\.[0-9A-Za-z-]+)*)?$", RegexOptions.CultureInvariant);

        [Serializable]
        private sealed class Manifest { public string name; public string version; }

        /// <summary>
        /// Checks run in order: both names must equal PackageName, both versions must be valid,
        /// then they must agree. E.g. package 1.2.0, manifest 1.2.0, compiled 1.1.0 gives a
        /// mismatch with packageVersion 1.2.0 and dllVersion 1.1.0. An empty compiled version
        /// passes the agreement check but is accepted only for a source package.
        /// </summary>
        internal static CatalogPackageVersion Resolve(string packageName, string packageVersion, string manifestName, string manifestVersion, string compiledVersion, bool sourcePackage)
        {
            if (packageName != PackageName || manifestName != PackageName) return new CatalogPackageVersion(null, "unknown");
            if (!ValidVersion(packageVersion) || !ValidVersion(manifestVersion)) return new CatalogPackageVersion(null, "unknown");
            if (packageVersion != manifestVersion || (!string.IsNullOrEmpty(compiledVersion) && compiledVersion != manifestVersion))
                return new CatalogPackageVersion(null, "mismatch", manifestVersion, ValidVersion(compiledVersion) ? compiledVersion : null);
            if (!sourcePackage && !ValidVersion(compiledVersion)) return new CatalogPackageVersion(null, "unknown");
            return new CatalogPackageVersion(manifestVersion, null);
        }

        private static bool ValidVersion(string text)
        { return text != null && text.Length <= 96 && text.IndexOf('\n') < 0 && text.IndexOf('\r') < 0 && SemVersion.IsMatch(text); }

        internal static string SafeUnityVersion(string value)
        {
            // Accepts editor versions such as "2022.3.22f1", optionally with a "c" suffix, up to
            // 64 characters.
            if (value == null || value.Length > 64 || !Regex.IsMatch(value, @"\A[0-9]{1,6}\.[0-9]{1,6}\.[0-9]{1,6}[abfp][0-9]{1,6}(c[0-9]{1,6})?\z", RegexOptions.CultureInvariant))
                return "Unknown";
            return value;
        }

        /// <summary>
        /// Each part is checked on its own, e.g. ("Windows", "10.0.19045.0", "X64") gives "Windows
        /// 10.0.19045.0 (X64)", and an unrecognised family or CPU alone becomes "Unknown".
        /// </summary>
        internal static string SafeOS(string family, string version, string architecture)
        {
            string familyName = family == "Windows" || family == "Linux" || family == "MacOSX" ? family : "Unknown";
            string osVersion = version != null && version.Length <= 32 && Regex.IsMatch(version, @"\A[0-9]{1,9}(\.[0-9]{1,9}){1,3}\z", RegexOptions.CultureInvariant) ? version : "Unknown";
            string cpu = architecture == "X64" || architecture == "X86" || architecture == "Arm64" || architecture == "Arm" ? architecture : "Unknown";
            return familyName + " " + osVersion + " (" + cpu + ")";
        }

        internal static string BuildText(CatalogPackageVersion version, string unityVersion, string osFamily, string osVersion, string architecture, bool japanese)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(version.Label(japanese));
            sb.AppendLine("Package: " + PackageName);
            // Only the mismatch case prints both versions, so a report shows which side disagrees.
            if (version.issue == "mismatch")
            {
                sb.AppendLine((japanese ? "DLL版: " : "DLL version: ") + (version.dllVersion ?? "Unknown"));
                sb.AppendLine((japanese ? "パッケージ版: " : "Package version: ") + (version.packageVersion ?? "Unknown"));
            }
            sb.AppendLine("Unity: " + SafeUnityVersion(unityVersion));
            sb.AppendLine("OS: " + SafeOS(osFamily, osVersion, architecture));
            sb.AppendLine("UI: " + (japanese ? "日本語 (ja)" : "English (en)"));
            sb.AppendLine();
            // Blank report headings for the user to fill in; the last uses Append, so the text has
            // no trailing newline.
            sb.AppendLine(japanese ? "発生したこと:" : "What happened:");
            sb.AppendLine(japanese ? "再現手順:" : "Steps to reproduce:");
            sb.AppendLine(japanese ? "期待する動作:" : "Expected:");
            sb.Append(japanese ? "実際の動作:" : "Actual:");
            return sb.ToString();
        }

        internal static CatalogPackageVersion ReadVersion()
        {
            try
            {
                Assembly assembly = typeof(CatalogSupportInfo).Assembly;
                UnityEditor.PackageManager.PackageInfo info = UnityEditor.PackageManager.PackageInfo.FindForAssembly(assembly);
                // Requires that the package manager places this assembly in a package whose name
                // matches and which has a resolved path on disk.
                if (info == null || info.name != PackageName || string.IsNullOrEmpty(info.resolvedPath)) return new CatalogPackageVersion(null, "unknown");
                string manifestPath = Path.Combine(info.resolvedPath, "package.json");
                FileInfo file = new FileInfo(manifestPath);
                // Manifests over 64 KiB are refused before being read into memory.
                if (!file.Exists || file.Length > 65536) return new CatalogPackageVersion(null, "unknown");
                Manifest manifest = UnityEngine.JsonUtility.FromJson<Manifest>(File.ReadAllText(manifestPath));
                if (manifest == null) return new CatalogPackageVersion(null, "unknown");
                string compiled = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(attribute => attribute.Key == VersionMetadataKey)?.Value;
                // Counts as a source package only when both this source file and the assembly's
                // asmdef sit in the package's Editor folder.
                bool sourcePackage = File.Exists(Path.Combine(info.resolvedPath, "Editor", "CatalogSupportInfo.cs")) &&
                                     File.Exists(Path.Combine(info.resolvedPath, "Editor", assembly.GetName().Name + ".asmdef"));
                return Resolve(info.name, info.version, manifest.name, manifest.version, compiled, sourcePackage);
            }
            catch { return new CatalogPackageVersion(null, "unknown"); }
        }

        internal static string CaptureText(CatalogPackageVersion version, bool japanese)
        {
            // Each value is read in its own try block, so one failing call leaves only that field
            // "Unknown".
            string os = "Unknown", osVersion = "Unknown", architecture = "Unknown", unity = "Unknown";
            try { os = UnityEngine.SystemInfo.operatingSystemFamily.ToString(); } catch { }
            try { osVersion = Environment.OSVersion.Version.ToString(); } catch { }
            try { architecture = RuntimeInformation.OSArchitecture.ToString(); } catch { }
            try { unity = UnityEngine.Application.unityVersion; } catch { }
            return BuildText(version, unity, os, osVersion, architecture, japanese);
        }
    }
}
