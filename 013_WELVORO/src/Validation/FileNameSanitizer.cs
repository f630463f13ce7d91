/*
 * Turns a raw name into a usable file name by trimming it, replacing path separators and
 * platform-invalid characters with underscores, stripping edge dots and spaces, and capping it at
 * 160 characters.
 */
using System;
using System.IO;

namespace Validation
{
    internal static class FileNameSanitizer
    {
        public static string Sanitize(string name)
        {
            // Null, empty or whitespace-only input returns an empty string.
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            var trimmed = name.Trim();
            var invalid = Path.GetInvalidFileNameChars();
            var chars = new char[trimmed.Length];
            var idx = 0;

            for (var i = 0; i < trimmed.Length; i++)
            {
                var c = trimmed[i];
                // Slashes and backslashes are tested explicitly as well as the platform's invalid
                // set, and each match becomes '_'.
                if (c == '/' || c == '\\' || Array.IndexOf(invalid, c) >= 0)
                {
                    chars[idx++] = '_';
                }
                else
                {
                    chars[idx++] = c;
                }
            }

            // Only the edge dots and spaces go, so " ..a/b. " becomes "a_b".
            var result = new string(chars, 0, idx).Trim('.', ' ');
            if (result.Length > 160)
            {
                result = result.Substring(0, 160);
            }

            return result == "." || result == ".." ? string.Empty : result;
        }
    }
}
