/*
 * Maps a loaded plugin type back to its source text. FindSourceForType finds the module holding
 * the type, opens that module's portable PDB and walks the type's declared methods. For each
 * method it resolves a document path and hash and hands them to LoadVerifiedSource, stopping at
 * the first file that passes. LoadVerifiedSource accepts a file only if it sits under a watched
 * folder, is small enough, matches the recorded hash and decodes as strict UTF-8.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.PortableExecutable;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Security.Cryptography;
using System.Text;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Serilog;

namespace Analytics.Series
{
    /// <summary>
    /// Recovers the source file of a plugin type from its portable PDB. A file is returned only when it lies
    /// inside a watched folder, passes through no reparse point and matches the hash recorded in the PDB.
    /// </summary>
    internal static partial class PluginSourceLocator
    {
        private const int MaxSourceFileBytes = 256 * 1024;

        // The document hash algorithms of the Portable PDB format.
        private static readonly Guid Sha1AlgorithmId = new("ff1816ec-aa5e-4d10-87f7-6f4963833460");
        private static readonly Guid Sha256AlgorithmId = new("8829d00f-11b8-4213-878b-770e8597ac16");

        public static LoadedPluginSourcePayload? FindSourceForType(PluginAlgorithmLoader loader, Type algorithmType)
        {
            // The first module in any plugin whose type list contains the full name wins. A type
            // with no full name is looked up under an empty string.
            var symbolsPath = loader.GetPlugins()
                .SelectMany(static plugin => plugin.Modules)
                .FirstOrDefault(module => module.ContainsType(algorithmType.FullName ?? string.Empty))
                ?.LoadedSymbolsPath;
            if (symbolsPath == null || !File.Exists(symbolsPath)) return null;
            try
            {
                using var pdbStream = File.OpenRead(symbolsPath);
                using var provider = MetadataReaderProvider.FromPortablePdbStream(pdbStream);
                var reader = provider.GetMetadataReader();
                // Methods are ordered by metadata token so the document chosen is stable between
                // runs.
                var methods = algorithmType.GetMethods(
                        BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .OrderBy(static method => method.MetadataToken)
                    .ThenBy(static method => unchecked((int)method.MethodHandle.Value));
                foreach (var methodInfo in methods)
                {
                    // The low 24 bits of a token are the table row. For example, 0x06000012 gives
                    // MethodDef row 18.
                    var handle = MetadataTokens.MethodDefinitionHandle(methodInfo.MetadataToken & 0x00FFFFFF);
                    var debugInfo = reader.GetMethodDebugInformation(handle);
                    var documentHandle = debugInfo.Document;
                    // When the method records no single document, the first non-nil document among
                    // its sequence points is used instead.
                    if (documentHandle.IsNil)
                    {
                        documentHandle = debugInfo.GetSequencePoints()
                            .Select(static point => point.Document)
                            .FirstOrDefault(static document => !document.IsNil);
                    }
                    if (documentHandle.IsNil) continue;
                    var document = reader.GetDocument(documentHandle);
                    var source = LoadVerifiedSource(
                        reader.GetString(document.Name),
                        loader.WatchedFolders,
                        reader.GetGuid(document.HashAlgorithm),
                        reader.GetBlobBytes(document.Hash));
                    // The first method whose document verifies decides the result. The remaining
                    // methods are not tried.
                    if (source != null) return source;
                }
                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or BadImageFormatException
                                       or ArgumentException)
            {
                return null;
            }
        }

        internal static LoadedPluginSourcePayload? LoadVerifiedSource(
            string sourcePath,
            IReadOnlyList<string> watchedFolders,
            Guid hashAlgorithm,
            byte[] expectedHash)
        {
            // Relative document paths are rejected before any folder comparison.
            if (!Path.IsPathFullyQualified(sourcePath)) return null;
            var fullPath = Path.GetFullPath(sourcePath);
            var comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // The appended separator keeps a root like C:\a from matching C:\ab\x.cs. Only strict
            // descendants of a watched folder match.
            var root = watchedFolders
                .Select(folder => Path.GetFullPath(folder))
                .FirstOrDefault(folder => fullPath.StartsWith(
                    Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar, comparison));
            if (root == null) return null;
            if (!File.Exists(fullPath)) return null;
            var canonicalRoot = Path.TrimEndingDirectorySeparator(root);
            var current = fullPath;
            // Walks upward from the file itself, checking each component below the root. The
            // root's own attributes are not checked.
            while (current != null && !string.Equals(current, canonicalRoot, comparison))
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return null;
                current = Path.GetDirectoryName(current);
            }
            using var stream = new FileStream(
                fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Files over 256 KiB are refused before any bytes are read.
            if (stream.Length > MaxSourceFileBytes) return null;
            var bytes = new byte[checked((int)stream.Length)];
            stream.ReadExactly(bytes);
            // An algorithm identifier other than the two known ones yields null, so the file is
            // rejected.
            var actualHash = hashAlgorithm == Sha256AlgorithmId
                ? SHA256.HashData(bytes) : hashAlgorithm == Sha1AlgorithmId
                    ? SHA1.HashData(bytes) : null;
            // FixedTimeEquals also returns false when the lengths differ.
            if (actualHash == null || !CryptographicOperations.FixedTimeEquals(actualHash, expectedHash))
            {
                return null;
            }
            var strictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
            var content = strictUtf8.GetString(bytes);
            // The UTF8Encoding decoder leaves a leading byte-order mark as U+FEFF, so it is
            // trimmed here.
            return new LoadedPluginSourcePayload { SourcePath = fullPath, Content = content.TrimStart('\uFEFF') };
        }
    }
}
