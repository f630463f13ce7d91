/*
 * Pulls storage credentials out of a small settings text written as "label: value" lines or as a
 * label line followed by its value. Lines are split, trimmed and cleared of blanks, then each
 * field is found by label, compared after normalization so case and punctuation do not matter. The
 * API key falls back to the first value no other label claims.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WELVORO.Core.Security;

namespace Archive
{
    internal static class CredentialsLoader
    {
        private const int MaximumFileBytes = 64 * 1024;
        /// <summary>
        /// Bare words that name the API key; they are skipped during lookups and never returned as
        /// a value.
        /// </summary>
        private static readonly HashSet<string> ApiLabels = new(StringComparer.OrdinalIgnoreCase) { "api", "key", "apikey", "api_key" };
        /// <summary>
        /// Every recognized label. A line carrying one ends a value search and is never taken as a
        /// value.
        /// </summary>
        private static readonly string[] NeedLabels = ["api_key", "access key id", "secret access key", "endpoint", "s3_endpoint", "bucket"];

        public static StorageCredentials? LoadFromFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return null;
            string text = OwnerOnlySecretFile.ReadUtf8(filePath, nameof(filePath), MaximumFileBytes);
            return ParseSettings(text);
        }

        public static StorageCredentials ParseSettings(string text)
        {
            // Splitting on both CR and LF with empty entries removed handles Windows and Unix line
            // endings alike.
            string[] lines = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(static line => line.Trim()).Where(static line => !string.IsNullOrWhiteSpace(line)).ToArray();
            return new StorageCredentials(
                FindApiKey(lines),
                FindValue(lines, "access key id"),
                FindValue(lines, "secret access key"),
                FindValue(lines, "endpoint", "s3_endpoint"),
                FindValue(lines, "bucket"));
        }

        private static string? FindApiKey(IReadOnlyList<string> lines)
        {
            string? labeled = FindValue(lines, "api_key");
            if (!string.IsNullOrWhiteSpace(labeled)) return labeled;

            bool awaitingLabeledValue = false;
            foreach (string line in lines)
            {
                if (IsNeedKeyLabeled(line))
                {
                    // A label with its value inline leaves nothing pending. A bare label such as
                    // "Bucket" claims the next concrete value, which is then skipped rather than
                    // taken as the API key.
                    awaitingLabeledValue = !TryReadLabeled(line, NeedLabels, out _);
                    continue;
                }

                if (!IsConcreteCredentialValue(line)) continue;
                // Example: "Access Key ID", "AKIA1", "k9" skips AKIA1 and returns k9.
                if (!awaitingLabeledValue) return line;
                awaitingLabeledValue = false;
            }

            return null;
        }

        private static string? FindValue(IReadOnlyList<string> lines, params string[] labels)
        {
            for (int index = 0; index < lines.Count; index++)
            {
                string line = lines[index];
                if (TryReadLabeled(line, labels, out string? value)) return value;
                // A bare label, or a label with an empty inline value, looks ahead: API words are
                // skipped, the next recognized label stops the search, and the first concrete line
                // wins.
                if (!HasLabel(line, labels)) continue;

                for (int next = index + 1; next < lines.Count; next++)
                {
                    string candidate = lines[next];
                    if (ApiLabels.Contains(candidate)) continue;
                    if (IsNeedKeyLabeled(candidate)) break;
                    if (IsConcreteCredentialValue(candidate)) return candidate;
                }
            }

            return null;
        }

        private static bool TryReadLabeled(string line, IReadOnlyList<string> labels, out string? value)
        {
            value = null;
            int separatorIndex = line.IndexOf(':');
            if (separatorIndex <= 0) return false;
            string label = line[..separatorIndex].Trim();
            string candidate = line[(separatorIndex + 1)..].Trim();
            if (!IsConcreteCredentialValue(candidate)) return false;
            if (!HasLabel(label, labels)) return false;
            value = candidate;
            return true;
        }

        private static bool IsConcreteCredentialValue(string value) =>
            !string.IsNullOrWhiteSpace(value) &&
            !ApiLabels.Contains(value) &&
            !IsNeedKeyLabeled(value);

        private static bool IsNeedKeyLabeled(string line)
        {
            int separatorIndex = line.IndexOf(':');
            string label = separatorIndex > 0 ? line[..separatorIndex].Trim() : line;
            return HasLabel(label, NeedLabels);
        }

        private static bool HasLabel(string label, IReadOnlyList<string> labels)
        {
            if (string.IsNullOrWhiteSpace(label)) return false;
            string normalized = NormalizeLabel(label);
            return labels.Any(candidate => string.Equals(normalized, NormalizeLabel(candidate), StringComparison.Ordinal));
        }

        /// <summary>
        /// Runs of non-alphanumerics become one underscore and the edges are trimmed, so
        /// "Secret-Access Key:" and "secret access key" both give "secret_access_key".
        /// </summary>
        private static string NormalizeLabel(string value) => Regex.Replace(value.Trim(), "[^0-9A-Za-z]+", "_").Trim(':', '-', ' ', '_').ToLowerInvariant();
    }
}
