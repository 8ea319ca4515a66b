/*
 * Parses JSON by recursive descent only to check a folder-link file's shape; the parsed tree is
 * discarded. ReadValue and ReadString share one position index passed by ref and advance it past
 * what they consume with Peek, SkipSpace and Expect. They throw FormatException at the first
 * deviation. AssetNavigation.Targets, also here, trims the path list for Open in Assets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxbeTix.BoothLibraryUnity.Editor
{
    /// <summary>
    /// Checks a saved file's shape before JsonUtility reads it. JsonUtility accepts damaged text
    /// silently and Unity has no JSON validator, so this is a small reader of its own.
    /// </summary>
    internal static class SavedJson
    {
        /// <summary>
        /// Throws unless the text is one JSON object whose links, when present, is an array of
        /// objects whose fields are all strings.
        /// </summary>
        internal static void ValidateFolderLinks(string text)
        {
            int position = 0;
            // Null text is read as empty and fails in ReadValue, before the lines below use text
            // directly.
            object root = ReadValue(text ?? "", ref position);
            SkipSpace(text, ref position);
            // Whitespace may follow the root but nothing else may, so "{} {}" fails.
            if (position != text.Length) throw new FormatException("Unexpected text after the JSON object.");
            if (!(root is Dictionary<string, object> file)) throw new FormatException("The folder-link file is not a JSON object.");
            // A file without links passes, and fields other than links are checked for syntax
            // only.
            if (!file.TryGetValue("links", out object links)) return;
            if (!(links is List<object> entries)) throw new FormatException("links is not an array.");
            foreach (object entry in entries)
            {
                if (!(entry is Dictionary<string, object> fields)) throw new FormatException("A folder link is not an object.");
                // An empty link object passes. A null field holds the Null marker, not a string,
                // so it fails here.
                if (fields.Values.Any(value => !(value is string))) throw new FormatException("A folder link field is not a string.");
            }
        }

        /// <summary>
        /// Marks a JSON null so ReadValue can return it; arrays turn it back into null, while
        /// object fields keep the marker.
        /// </summary>
        private static readonly object Null = new object();

        /// <summary>Objects become dictionaries, arrays lists, strings strings; other literals are markers.</summary>
        private static object ReadValue(string text, ref int position)
        {
            SkipSpace(text, ref position);
            if (position >= text.Length) throw new FormatException("The JSON text ends early.");
            char c = text[position];
            if (c == '{')
            {
                var fields = new Dictionary<string, object>(StringComparer.Ordinal);
                position++;
                SkipSpace(text, ref position);
                if (Peek(text, position) == '}') { position++; return fields; }
                while (true)
                {
                    SkipSpace(text, ref position);
                    if (Peek(text, position) != '"') throw new FormatException("A JSON field name is missing.");
                    string key = ReadString(text, ref position);
                    SkipSpace(text, ref position);
                    Expect(text, ref position, ':');
                    fields[key] = ReadValue(text, ref position);
                    SkipSpace(text, ref position);
                    // After a comma another field must follow, so a trailing comma such as
                    // {"a":1,} fails on the missing name.
                    if (Peek(text, position) == ',') { position++; continue; }
                    Expect(text, ref position, '}');
                    return fields;
                }
            }
            if (c == '[')
            {
                var items = new List<object>();
                position++;
                SkipSpace(text, ref position);
                if (Peek(text, position) == ']') { position++; return items; }
                while (true)
                {
                    object item = ReadValue(text, ref position);
                    items.Add(item == Null ? null : item);
                    SkipSpace(text, ref position);
                    if (Peek(text, position) == ',') { position++; continue; }
                    Expect(text, ref position, ']');
                    return items;
                }
            }
            if (c == '"') return ReadString(text, ref position);
            // Literals match by prefix, so trueX reads true and then fails on the X afterwards.
            foreach (string literal in new[] { "true", "false", "null" })
                if (string.CompareOrdinal(text, position, literal, 0, literal.Length) == 0) { position += literal.Length; return literal == "null" ? Null : (object)(literal == "true"); }
            // Takes the longest run of number characters and lets double.TryParse decide, so +1,
            // .5 or 01 read as numbers, while a lone - or an empty run throws.
            int start = position;
            while (position < text.Length && "+-0123456789.eE".IndexOf(text[position]) >= 0) position++;
            if (position == start || !double.TryParse(text.Substring(start, position - start), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double number))
                throw new FormatException("Invalid JSON value at " + start + ".");
            return number;
        }

        private static string ReadString(string text, ref int position)
        {
            var builder = new System.Text.StringBuilder();
            position++;
            while (true)
            {
                if (position >= text.Length) throw new FormatException("A JSON string is not closed.");
                char c = text[position++];
                if (c == '"') return builder.ToString();
                // Raw characters below space, such as a tab or newline, must be escaped.
                if (c < ' ') throw new FormatException("A JSON string holds a control character.");
                if (c != '\\') { builder.Append(c); continue; }
                // At the end Peek gives '\0', which no branch below accepts, so a trailing
                // backslash fails as an invalid escape.
                char escape = Peek(text, position++);
                int index = "\"\\/bfnrt".IndexOf(escape);
                // The two tables line up: n is at index 5 in the escape letters, and index 5 of
                // the decoded table gives a newline.
                if (index >= 0) { builder.Append("\"\\/\b\f\n\r\t"[index]); continue; }
                if (escape != 'u' || position + 4 > text.Length || !ushort.TryParse(text.Substring(position, 4), System.Globalization.NumberStyles.AllowHexSpecifier, null, out ushort code))
                    throw new FormatException("Invalid JSON escape.");
                builder.Append((char)code);
                position += 4;
            }
        }

        private static char Peek(string text, int position) { return position < text.Length ? text[position] : '\0'; }
        private static void SkipSpace(string text, ref int position) { while (position < text.Length && " \t\r\n".IndexOf(text[position]) >= 0) position++; }
        private static void Expect(string text, ref int position, char c)
        {
            if (Peek(text, position) != c) throw new FormatException("'" + c + "' expected at " + position + ".");
            position++;
        }
    }

    internal static class AssetNavigation
    {
        /// <summary>
        /// The targets Open in Assets offers: the candidates that still exist, without a path that
        /// lies inside another listed folder, in the given order.
        /// </summary>
        internal static List<string> Targets(List<string> paths, Func<string, bool> isFolder, Func<string, bool> exists)
        {
            // Paths are filtered by exists first, so a listed folder that is gone hides none of
            // its children.
            List<string> existing = paths.Where(exists).ToList();
            // Example: folder Assets/A, Assets/A/b.png and Assets/AB give Assets/A and Assets/AB;
            // the appended slash keeps Assets/AB outside Assets/A.
            return existing.Where(path => !existing.Any(other => !string.Equals(other, path, StringComparison.OrdinalIgnoreCase) && isFolder(other) &&
                path.StartsWith(other.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))).ToList();
        }
    }
}
