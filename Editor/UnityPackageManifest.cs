using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;

namespace IxbeTix.BoothLibraryUnity.Editor
{
    /// <summary>
    /// Reads the GUIDs of a .unitypackage, a gzip tar whose entries are &lt;guid&gt;/asset,
    /// &lt;guid&gt;/asset.meta and &lt;guid&gt;/pathname. Only the headers are read; entry data is
    /// skipped, so a large package costs one pass of decompression.
    /// </summary>
    internal static class UnityPackageManifest
    {
        private const int BlockSize = 512;
        private const int MaxEntries = 200000;
        /// <summary>No entry of a product package comes near 8 GiB; a larger size is a damaged header.</summary>
        private const long MaxEntrySize = 8L * 1024 * 1024 * 1024;

        internal static HashSet<string> ReadGuids(string path, CancellationToken cancellation)
        {
            var guids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (GZipStream gzip = new GZipStream(file, CompressionMode.Decompress))
            {
                byte[] header = new byte[BlockSize];
                byte[] skip = new byte[64 * 1024];
                for (int entries = 0; ; entries++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    int read = ReadFully(gzip, header, BlockSize);
                    if (read == 0) throw new InvalidDataException("unitypackageのtar終端がありません。");
                    if (read < BlockSize) throw new InvalidDataException("unitypackageのtarが途中で終わりました。");
                    // An all-zero block is the end marker.
                    if (Array.TrueForAll(header, value => value == 0)) return guids;
                    if (entries >= MaxEntries) throw new InvalidDataException("unitypackageのエントリ数が上限を超えました。");
                    long size = ReadSize(header);
                    string name = ReadText(header, 0, 100);
                    // ustar keeps a longer path's leading part in the prefix field.
                    if (ReadText(header, 257, 5) == "ustar" && header[345] != 0) name = ReadText(header, 345, 155) + "/" + name;
                    if (name.StartsWith("./", StringComparison.Ordinal)) name = name.Substring(2);
                    string first = name.Split('/')[0];
                    // PAX and GNU extension headers ('x', 'g', 'L', 'K') carry data, not entries.
                    char type = (char)header[156];
                    if (type != 'x' && type != 'g' && type != 'L' && type != 'K' && Viewer.IsGuid(first)) guids.Add(first.ToLowerInvariant());
                    long remaining = (size + BlockSize - 1) / BlockSize * BlockSize;
                    while (remaining > 0)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        int chunk = ReadFully(gzip, skip, (int)Math.Min(skip.Length, remaining));
                        if (chunk == 0) throw new InvalidDataException("unitypackageのデータが途中で終わりました。");
                        remaining -= chunk;
                    }
                }
            }
        }

        /// <summary>The size field is octal text, ended by a space or NUL.</summary>
        private static long ReadSize(byte[] header)
        {
            string text = ReadText(header, 124, 12).Trim(' ');
            if (text.Length == 0 || (header[124] & 0x80) != 0) throw new InvalidDataException("unitypackageのtarサイズが不正です。");
            long size = 0;
            foreach (char c in text)
            {
                if (c < '0' || c > '7') throw new InvalidDataException("tarサイズが8進数ではありません。");
                size = size * 8 + (c - '0');
                if (size > MaxEntrySize) throw new InvalidDataException("tarサイズが大きすぎます。");
            }
            return size;
        }

        private static string ReadText(byte[] header, int offset, int length)
        {
            int end = offset;
            while (end < offset + length && header[end] != 0) end++;
            return Encoding.UTF8.GetString(header, offset, end - offset);
        }

        private static int ReadFully(Stream stream, byte[] buffer, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buffer, total, count - total);
                if (read == 0) break;
                total += read;
            }
            return total;
        }
    }

    internal static class Viewer
    {
        /// <summary>32 hexadecimal characters, as Unity writes a GUID.</summary>
        internal static bool IsGuid(string value)
        {
            if (value == null || value.Length != 32) return false;
            foreach (char c in value)
                if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'f' || c >= 'A' && c <= 'F')) return false;
            return true;
        }
    }
}
